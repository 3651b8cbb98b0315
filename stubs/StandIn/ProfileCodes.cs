// Stands in for thunderstore.io's r2modman profile codes (api/experimental/legacyprofile/create/ and
// api/experimental/legacyprofile/get/{key}/), as ModLaunch shares and imports profiles the way r2modman does. It keeps
// nothing on disk: each profile, the body as r2modman sends it ("#r2modman\n" and the base64 of the profile's zip),
// lives in memory under a new key while it runs.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

static class ProfileCodes
{
    static readonly ConcurrentDictionary<string, byte[]> Profiles = new();

    public static void Map(WebApplication web)
    {
        Console.WriteLine("profile codes: thunderstore legacyprofile create and get, in memory");

        // A new profile code for the body, kept as it is.
        web.MapPost("/api/experimental/legacyprofile/create/", async (HttpRequest r) =>
        {
            using var body = new MemoryStream();
            await r.Body.CopyToAsync(body);
            if (body.Length == 0) return Error(400, "The profile is empty.");
            var key = Guid.NewGuid().ToString();
            Profiles[key] = body.ToArray();
            return Results.Text(new JsonObject { ["key"] = key }.ToJsonString(), "application/json");
        });

        // The profile a code names, the body as it was sent.
        web.MapGet("/api/experimental/legacyprofile/get/{key}/", (string key) =>
            Profiles.TryGetValue(key, out var body) ? Results.Bytes(body, "text/plain") : Error(404, "Not found."));
    }

    /// <summary>A Thunderstore-shaped error.</summary>
    static IResult Error(int status, string detail) =>
        Results.Text(new JsonObject { ["detail"] = detail }.ToJsonString(), "application/json", statusCode: status);
}
