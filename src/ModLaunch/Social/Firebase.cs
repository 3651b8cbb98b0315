using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using ModLaunch.Core;

namespace ModLaunch.Social;

/// <summary>
/// The Firebase project the social pages use, as the setting "firebase" names it ({"project", "apiKey"}): its
/// Firestore documents over REST, Firestore's typed values to and from plain ones, and what an error means.
/// Without the setting the social pages say they are not set up.
/// </summary>
public static class Firebase
{
    /// <summary>What came back: the status and the JSON body, if any.</summary>
    public sealed class Response(HttpStatusCode status, JsonNode? body)
    {
        public HttpStatusCode Status { get; } = status;
        public JsonNode? Body { get; } = body;
    }

    static readonly HttpClient Client = new(new Http.Hosts(new SocketsHttpHandler { AutomaticDecompression = DecompressionMethods.All }))
    {
        Timeout = TimeSpan.FromSeconds(30),
        DefaultRequestHeaders = { { "User-Agent", $"ModLaunch/{Http.Version}" } },
    };

    static JsonNode? Config => Settings.Data["firebase"];

    public static string Project => Config.Str("project") ?? "";

    public static string ApiKey => Config.Str("apiKey") ?? "";

    public static bool Configured => Project != "" && ApiKey != "";

    /// <summary>The server's clock minus this computer's, from the last answer's Date.</summary>
    public static TimeSpan Skew { get; private set; }

    /// <summary>A document's full name.</summary>
    public static string Doc(string path) => $"projects/{Project}/databases/(default)/documents/{path}";

    /// <summary>The REST address of a path under the documents ("/servers/x", ":runQuery", ":commit").</summary>
    public static string Url(string path) =>
        $"https://firestore.googleapis.com/v1/projects/{Project}/databases/(default)/documents{path}?key={Uri.EscapeDataString(ApiKey)}";

    /// <summary>Sends a request (with the id token as bearer, when there is one) and reads what comes back.</summary>
    public static async Task<Response> Send(string url, HttpMethod method, JsonNode? body, string? token, Dictionary<string, string>? headers, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(method, url);
        if (body is not null) req.Content = JsonContent.Create(body);
        if (token is not null) req.Headers.Authorization = new("Bearer", token);
        foreach (var (k, v) in headers ?? []) req.Headers.TryAddWithoutValidation(k, v);
        try
        {
            using var res = await Client.SendAsync(req, ct);
            if (res.Headers.Date is { } date) Skew = date.UtcDateTime - DateTime.UtcNow;
            var text = await res.Content.ReadAsStringAsync(ct);
            JsonNode? json = null;
            try { json = text.Length == 0 ? null : JsonNode.Parse(text); } catch (System.Text.Json.JsonException) { }
            return new Response(res.StatusCode, json);
        }
        catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException && !ct.IsCancellationRequested)
        {
            throw new OfflineException(e.Message, e);
        }
    }

    /// <summary>The error message the service gave ("EMAIL_EXISTS", "Missing or insufficient permissions."), or the status.</summary>
    public static string Reason(Response r) => r.Body?["error"].Str("message") ?? ((int)r.Status).ToString(CultureInfo.InvariantCulture);

    // --- values ------------------------------------------------------------------------------

    public static JsonObject ToFields(IDictionary<string, object?> values) => new([.. values.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)ToValue(kv.Value)))]);

    /// <summary>A plain value as Firestore's typed value; times as timestamps.</summary>
    public static JsonObject ToValue(object? v) => v switch
    {
        null => new() { ["nullValue"] = null },
        string s => new() { ["stringValue"] = s },
        bool b => new() { ["booleanValue"] = b },
        int or long or short => new() { ["integerValue"] = Convert.ToInt64(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) },
        double or float or decimal => new() { ["doubleValue"] = Convert.ToDouble(v, CultureInfo.InvariantCulture) },
        DateTime t => new() { ["timestampValue"] = t.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) },
        IDictionary<string, object?> map => new() { ["mapValue"] = new JsonObject { ["fields"] = ToFields(map) } },
        IDictionary<string, string> map => new() { ["mapValue"] = new JsonObject { ["fields"] = ToFields(map.ToDictionary(kv => kv.Key, kv => (object?)kv.Value)) } },
        System.Collections.IEnumerable list => new() { ["arrayValue"] = new JsonObject { ["values"] = new JsonArray([.. list.Cast<object?>().Select(x => (JsonNode?)ToValue(x))]) } },
        _ => new() { ["stringValue"] = v.ToString() },
    };

    /// <summary>A document's fields as plain values: text, long, double, bool, null, lists, maps; times as ISO text.</summary>
    public static Dictionary<string, object?> FromFields(JsonObject? fields) =>
        (fields ?? []).ToDictionary(kv => kv.Key, kv => FromValue(kv.Value));

    static object? FromValue(JsonNode? v) => v switch
    {
        JsonObject o when o["stringValue"] is { } s => s.ToString(),
        JsonObject o when o["integerValue"] is { } n => long.Parse(n.ToString(), CultureInfo.InvariantCulture),
        JsonObject o when o["doubleValue"] is { } d => d.GetValue<double>(),
        JsonObject o when o["booleanValue"] is { } b => b.GetValue<bool>(),
        JsonObject o when o["timestampValue"] is { } t => t.ToString(),
        JsonObject o when o["arrayValue"] is { } a => a.Arr("values").Select(FromValue).ToList(),
        JsonObject o when o["mapValue"] is { } m => FromFields(m["fields"] as JsonObject),
        _ => null,
    };

    public static string S(Dictionary<string, object?> f, string key) => f.GetValueOrDefault(key) as string ?? "";

    public static long L(Dictionary<string, object?> f, string key) => f.GetValueOrDefault(key) switch { long l => l, double d => (long)d, _ => 0 };

    public static bool B(Dictionary<string, object?> f, string key) => f.GetValueOrDefault(key) is true;

    public static List<string> A(Dictionary<string, object?> f, string key) =>
        f.GetValueOrDefault(key) is List<object?> list ? [.. list.OfType<string>()] : [];

    public static DateTime? Time(string? iso) =>
        DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t) ? t : null;

    /// <summary>What went wrong with a social call, in words a player can act on.</summary>
    public static string Explain(string area, Exception e) => e switch
    {
        ServiceError { Code: "NOT_CONFIGURED" } => I18n.T(Account.Owner ? "v11.cm.err.config.owner" : "v11.cm.err.config"),
        ServiceError { Code: "SIGN_IN" or "SESSION" } => I18n.T("v11.cm.err.signin"),
        ServiceError { Code: "OFFLINE" } or OfflineException or HttpRequestException => I18n.T("v11.cm.err.offline"),
        ServiceError { Code: "BUSY" } => I18n.T("v11.cm.err.busy"),
        ServiceError { Code: "DENIED" } => I18n.T(Account.Owner ? "v11.cm.err.denied.owner" : "v11.cm.err.down"),
        ServiceError { Code: "NOT_FOUND" or "PRECONDITION" } => I18n.T("v11.cm.err.gone"),
        ServiceError err when I18n.Has($"v11.cm.err.{area}.{err.Code}") => I18n.T($"v11.cm.err.{area}.{err.Code}"),
        ServiceError err => Account.Owner ? I18n.T("v11.cm.err.server", ("reason", err.Message)) : I18n.T("v11.cm.err.down"),
        _ => Jobs.Explain(e),
    };
}
