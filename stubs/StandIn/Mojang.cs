// Stands in for Mojang's launcher metadata and downloads (piston-meta.mojang.com: mc/game/version_manifest_v2.json,
// v1/packages/{sha1}/{version}.json; piston-data.mojang.com: v1/objects/{sha1}/server.jar), as ModLaunch asks them for
// the Minecraft versions and the server jar. Its data is the folder it is given, DATA/mojang/, read on each request:
// version_manifest_v2.json ({"latest": {"release", "snapshot"}, "versions": [{"id", "type", "url", "time",
// "releaseTime", "sha1", "complianceLevel"}]}, type being release, snapshot, old_beta or old_alpha) is sent with each
// version's url pointing at its version JSON here; server.jar, when there, is every version's server download.
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

static class Mojang
{
    /// <summary>JSON as Mojang writes it: '+' and other ASCII left as they are, not \u-escaped.</summary>
    static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static void Map(WebApplication web, string dir)
    {
        Console.WriteLine($"mojang: version manifest, version JSONs and server.jar from {dir}");

        // Every Minecraft version, the file as it is but for each version's url, which names its version JSON here.
        web.MapGet("/mc/game/version_manifest_v2.json", () =>
        {
            var file = Path.Combine(dir, "version_manifest_v2.json");
            if (!File.Exists(file)) return Results.NotFound();
            var text = File.ReadAllText(file);
            JsonNode? manifest;
            try { manifest = JsonNode.Parse(text); }
            catch (JsonException) { return Results.Text(text, "application/json"); }
            foreach (var v in (manifest?["versions"] as JsonArray ?? []).OfType<JsonObject>())
                if ((string?)v["id"] is { } id) v["url"] = Url(id);
            return Results.Text(manifest?.ToJsonString(Json) ?? text, "application/json");
        });

        // One version: its id and type, and the server download when DATA/mojang/server.jar is there.
        web.MapGet("/v1/packages/{sha}/{version}.json", (string sha, string version) =>
        {
            if (Find(dir, version) is not { } v) return Results.NotFound();
            var downloads = new JsonObject();
            if (Jar(dir) is { } jar)
            {
                var sha1 = Convert.ToHexStringLower(SHA1.HashData(jar));
                downloads["server"] = new JsonObject
                {
                    ["sha1"] = sha1, ["size"] = jar.Length,
                    ["url"] = $"https://piston-data.mojang.com/v1/objects/{sha1}/server.jar",
                };
            }
            return Results.Text(new JsonObject
            {
                ["id"] = version, ["type"] = (string?)v["type"] ?? "release", ["downloads"] = downloads,
            }.ToJsonString(Json), "application/json");
        });

        // The server jar, by its sha1.
        web.MapGet("/v1/objects/{sha1}/server.jar", (string sha1) =>
            Jar(dir) is { } jar && string.Equals(sha1, Convert.ToHexStringLower(SHA1.HashData(jar)), StringComparison.OrdinalIgnoreCase)
                ? Results.Bytes(jar, "application/java-archive") : Results.NotFound());
    }

    /// <summary>The manifest's entry for that version id in the folder given, or null (also when there is no
    /// manifest); Fabric.cs asks it which game versions there are.</summary>
    public static JsonObject? Find(string dir, string id)
    {
        var file = Path.Combine(dir, "version_manifest_v2.json");
        if (!File.Exists(file)) return null;
        try
        {
            return (JsonNode.Parse(File.ReadAllText(file))?["versions"] as JsonArray ?? [])
                .OfType<JsonObject>().FirstOrDefault(v => (string?)v["id"] == id);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Where a version's JSON is: piston-meta's packages, under the sha1 of the version id.</summary>
    static string Url(string id) =>
        $"https://piston-meta.mojang.com/v1/packages/{Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(id)))}/{Uri.EscapeDataString(id)}.json";

    static byte[]? Jar(string dir)
    {
        var file = Path.Combine(dir, "server.jar");
        return File.Exists(file) ? File.ReadAllBytes(file) : null;
    }
}
