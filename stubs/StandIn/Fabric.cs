// Stands in for Fabric's metadata (meta.fabricmc.net: v2/versions/loader/{game}, v2/versions/installer,
// v2/versions/loader/{game}/{loader}/{installer}/server/jar), as ModLaunch asks it for the loader and installer versions
// and the server launcher jar. Its data is the folder it is given, DATA/fabric/, read on each request: loaders.json,
// the loader versions as a JSON list of strings, newest first (default ["0.16.10"]); server-launch.jar, the launcher jar
// sent for every game, loader and installer version (any jar). The game versions are those of DATA/mojang/'s manifest.
using System.Text.Json;
using System.Text.Json.Nodes;

static class Fabric
{
    const string Installer = "1.0.1";

    public static void Map(WebApplication web, string dir)
    {
        Console.WriteLine($"fabric: loader versions and server launcher jar from {dir}");
        var mojang = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dir)) ?? ".", "mojang");

        // The loaders for one game version, newest first; 404 for a game version Mojang does not list.
        web.MapGet("/v2/versions/loader/{game}", (string game) =>
        {
            if (Mojang.Find(mojang, game) is null) return Results.NotFound();
            return Results.Text(new JsonArray([.. Loaders(dir).Select(l => (JsonNode)new JsonObject
            {
                ["loader"] = new JsonObject
                {
                    ["separator"] = ".", ["maven"] = $"net.fabricmc:fabric-loader:{l}", ["version"] = l,
                    ["stable"] = !l.Contains('-'),
                },
                ["intermediary"] = new JsonObject
                {
                    ["maven"] = $"net.fabricmc:intermediary:{game}", ["version"] = game, ["stable"] = true,
                },
            })]).ToJsonString(), "application/json");
        });

        // The installer versions, newest first: one.
        web.MapGet("/v2/versions/installer", () => Results.Text(new JsonArray(new JsonObject
        {
            ["maven"] = $"net.fabricmc:fabric-installer:{Installer}", ["version"] = Installer, ["stable"] = true,
        }).ToJsonString(), "application/json"));

        // The server launcher jar for a game, loader and installer version, named as Fabric names it.
        web.MapGet("/v2/versions/loader/{game}/{loader}/{installer}/server/jar", (string game, string loader, string installer) =>
        {
            var file = Path.Combine(dir, "server-launch.jar");
            if (!File.Exists(file) || !Loaders(dir).Contains(loader) || installer != Installer || Mojang.Find(mojang, game) is null)
                return Results.NotFound();
            return Results.Bytes(File.ReadAllBytes(file), "application/java-archive",
                $"fabric-server-mc.{game}-loader.{loader}-launcher.{installer}.jar");
        });
    }

    /// <summary>The loader versions in loaders.json, newest first; ["0.16.10"] when there is no such file.</summary>
    static List<string> Loaders(string dir)
    {
        var file = Path.Combine(dir, "loaders.json");
        if (!File.Exists(file)) return ["0.16.10"];
        try
        {
            return [.. (JsonNode.Parse(File.ReadAllText(file)) as JsonArray ?? []).OfType<JsonValue>()
                .Where(v => v.GetValueKind() == JsonValueKind.String).Select(v => (string)v!)];
        }
        catch (JsonException) { return ["0.16.10"]; }
    }
}
