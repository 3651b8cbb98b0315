using System.Net;
using System.Text.Json.Nodes;
using ModLaunch.Social;

namespace ModLaunch.Creator;

/// <summary>
/// The signed-in member's calls to Firestore: who they are with a fresh token, one request or a batch of writes
/// (":commit", all or none), and what a failure was, as a ServiceError code: NOT_CONFIGURED, SIGN_IN, SESSION,
/// OFFLINE, DENIED, NOT_FOUND, EXISTS, PRECONDITION, BUSY or SERVER.
/// </summary>
public static class Hub
{
    /// <summary>The tags a creation or listing may carry (hub.tag.* names them).</summary>
    public static readonly string[] Tags = ["qol", "gameplay", "graphics", "ui", "sound", "economy", "multiplayer", "fun"];

    public static async Task<(string Uid, string Token, string Name)> Member()
    {
        if (!Firebase.Configured) throw new ServiceError("NOT_CONFIGURED");
        if (!Account.SignedIn) throw new ServiceError("SIGN_IN");
        (string Uid, string Token) session;
        try { session = await Account.Token(); }
        catch (HttpRequestException e) when (e.StatusCode is null) { throw new ServiceError("OFFLINE", e.Message); }
        catch (Exception e) when (e is HttpRequestException or InvalidOperationException) { throw new ServiceError("SESSION", e.Message); }
        return (session.Uid, session.Token, Account.Get().Name ?? "");
    }

    public static async Task<JsonNode?> Call(string url, HttpMethod method, JsonObject? body, string token)
    {
        Firebase.Response r;
        try { r = await Firebase.Send(url, method, body, token, null); }
        catch (OfflineException e) { throw new ServiceError("OFFLINE", e.Message); }
        if ((int)r.Status is >= 200 and < 300) return r.Body;
        var status = r.Body?["error"]?["status"]?.ToString();
        throw new ServiceError(r.Status switch
        {
            HttpStatusCode.Unauthorized => "SESSION",
            HttpStatusCode.Forbidden => "DENIED",
            HttpStatusCode.NotFound => "NOT_FOUND",
            HttpStatusCode.Conflict when status == "ABORTED" => "BUSY",
            HttpStatusCode.Conflict => "EXISTS",
            HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable => "BUSY",
            HttpStatusCode.BadRequest when status == "FAILED_PRECONDITION" => "PRECONDITION",
            _ => "SERVER",
        }, Firebase.Reason(r));
    }

    /// <summary>The writes, together or not at all.</summary>
    public static Task Commit(JsonArray writes, string token) =>
        Call(Firebase.Url(":commit"), HttpMethod.Post, new JsonObject { ["writes"] = writes }, token);

    /// <summary>A field the server stamps with its own time.</summary>
    public static JsonObject ServerTime(string field) => new() { ["fieldPath"] = field, ["setToServerValue"] = "REQUEST_TIME" };

    /// <summary>One line, at most max characters.</summary>
    public static string Clip(string text, int max = 100)
    {
        var line = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return line.Length <= max ? line : line[..max].TrimEnd();
    }
}
