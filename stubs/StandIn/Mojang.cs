// Stands in for Mojang's launcher metadata (piston-meta.mojang.com: mc/game/version_manifest_v2.json), as ModLaunch
// asks it for the Minecraft versions. Its data is the folder it is given, DATA/mojang/: version_manifest_v2.json is
// sent as it is, read on each request ({"latest": {"release", "snapshot"}, "versions": [{"id", "type", "url", "time",
// "releaseTime", "sha1", "complianceLevel"}]}, type being release, snapshot, old_beta or old_alpha).
static class Mojang
{
    public static void Map(WebApplication web, string dir)
    {
        Console.WriteLine($"mojang: version manifest from {dir}");

        // Every Minecraft version, the file as it is.
        web.MapGet("/mc/game/version_manifest_v2.json", () =>
        {
            var file = Path.Combine(dir, "version_manifest_v2.json");
            return File.Exists(file) ? Results.Text(File.ReadAllText(file), "application/json") : Results.NotFound();
        });
    }
}
