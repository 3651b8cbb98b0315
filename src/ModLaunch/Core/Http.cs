using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace ModLaunch.Core;

/// <summary>
/// All web requests go through here. Env MODLAUNCH_HOSTS (<c>host=http://127.0.0.1:PORT,host2=...</c>)
/// sends a host to another address; every other HttpClient in the app takes <see cref="Hosts"/> too.
/// </summary>
public static class Http
{
    /// <summary>
    /// The first three parts of the assembly version (major.minor.build) go into the User-Agent;
    /// "1.0.0" when the assembly has no version.
    /// </summary>
    public static string Version { get; } = typeof(Http).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    static readonly HttpClient Client = new(new Hosts(new SocketsHttpHandler { AutomaticDecompression = DecompressionMethods.All }))
    {
        // There is no client-wide timeout. Send sets one per request through a linked token, while
        // Text and Download run until ct is cancelled.
        Timeout = Timeout.InfiniteTimeSpan,
        DefaultRequestHeaders = { { "User-Agent", $"ModLaunch/{Version}" } }
    };

    public static Task<JsonNode?> GetJson(string url, CancellationToken ct = default, int timeoutSeconds = 30,
        Dictionary<string, string>? headers = null) =>
        Send(new HttpRequestMessage(HttpMethod.Get, url), headers, ct, timeoutSeconds);

    public static Task<JsonNode?> PostJson(string url, JsonObject body, Dictionary<string, string>? headers,
        CancellationToken ct, int timeoutSeconds = 30) =>
        Send(new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(body) }, headers, ct, timeoutSeconds);

    /// <summary>The answer as text; a status other than 2xx throws HttpRequestException.</summary>
    public static async Task<string> Text(string url, CancellationToken ct = default)
    {
        using var res = await Client.GetAsync(url, ct);
        res.EnsureSuccessStatusCode();
        return await res.Content.ReadAsStringAsync(ct);
    }

    /// <summary>Sends a request made by the caller and reads the answer as JSON.</summary>
    public static Task<JsonNode?> Send(HttpRequestMessage req, CancellationToken ct = default) => Send(req, null, ct, 30);

    /// <summary>Saves what the address answers into a file, reporting bytes done and the total (0: unknown) as they come.</summary>
    public static async Task Download(string url, string file, Action<long, long>? progress, CancellationToken ct)
    {
        // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed to
        // disk rather than held in memory.
        using var res = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        res.EnsureSuccessStatusCode();
        // Without a Content-Length header, total stays 0 for every progress call.
        var total = res.Content.Headers.ContentLength ?? 0;
        await using var from = await res.Content.ReadAsStreamAsync(ct);
        // File.Create overwrites a file that is already there.
        await using var to = File.Create(file);
        var buffer = new byte[81920];
        long done = 0;
        for (int n; (n = await from.ReadAsync(buffer, ct)) > 0;)
        {
            await to.WriteAsync(buffer.AsMemory(0, n), ct);
            // done is the running byte count, so progress gets cumulative totals, not chunk sizes.
            progress?.Invoke(done += n, total);
        }
    }

    /// <summary>Sends, and reads the answer as JSON; a status other than 2xx throws HttpRequestException.</summary>
    static async Task<JsonNode?> Send(HttpRequestMessage req, Dictionary<string, string>? headers, CancellationToken ct, int timeoutSeconds)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timeout covers both sending and reading the body, since cts.Token is passed to both.
        cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
        foreach (var (k, v) in headers ?? []) req.Headers.TryAddWithoutValidation(k, v);
        using (req)
        using (var res = await Client.SendAsync(req, cts.Token))
        {
            res.EnsureSuccessStatusCode();
            var text = await res.Content.ReadAsStringAsync(cts.Token);
            // An empty body gives null rather than a JsonException from Parse.
            return text.Length == 0 ? null : JsonNode.Parse(text);
        }
    }

    /// <summary>Rewrites a request for a host named in MODLAUNCH_HOSTS to the address given for it.</summary>
    public sealed class Hosts(HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        /// <summary>
        /// Entries without "=" or whose value is not an absolute URI are skipped. Host names match
        /// case-insensitively.
        /// </summary>
        static Dictionary<string, Uri> Parse(string? spec) =>
            (spec ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(p => p.Split('=', 2))
                .Where(p => p.Length == 2 && Uri.IsWellFormedUriString(p[1], UriKind.Absolute))
                .ToDictionary(p => p[0], p => new Uri(p[1]), StringComparer.OrdinalIgnoreCase);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The variable is read on every request, so a change takes effect without a restart.
            // Only scheme, host and port are replaced; path and query stay.
            if (request.RequestUri is { } u && Parse(Environment.GetEnvironmentVariable("MODLAUNCH_HOSTS")).TryGetValue(u.Host, out var to))
                request.RequestUri = new UriBuilder(u) { Scheme = to.Scheme, Host = to.Host, Port = to.Port }.Uri;
            try
            {
                var answer = await base.SendAsync(request, ct);
                // Any answer counts as online, whatever its status. Only HttpRequestException
                // marks offline, so a timeout or cancellation leaves the state as it was.
                Offline.Set(false);
                return answer;
            }
            catch (HttpRequestException) { if (!Program.Demo) Offline.Set(true); throw; }   // the demo's state is Offline.Demo's
        }
    }
}
