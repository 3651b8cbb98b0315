// Stands in for thunderstore.io (c/{community}/api/v1/package, package/download, api/experimental/.../readme), as
// ModLaunch's Catalog, Details and downloads ask it. Its data is the folder it is given, DATA/thunderstore/:
// {community}.json holds that community's v1 package list as Thunderstore sends it ([{"name", "full_name", ...,
// "versions": [{"version_number", "dependencies", "download_url", ...}]}], newest version first), read on each request;
// files/{Owner}-{Name}-{version}.zip holds the packages, each with its README.md at the root.
using System.IO.Compression;
using System.Text.Json.Nodes;

static class Thunderstore
{
    public static void Map(WebApplication web, string dir)
    {
        Console.WriteLine($"thunderstore: package lists and zips from {dir}");

        // A community's whole package list, the file as it is.
        web.MapGet("/c/{community}/api/v1/package/", (string community) =>
        {
            var file = Path.Combine(dir, community + ".json");
            return Safe(community) && File.Exists(file) ? Results.Text(File.ReadAllText(file), "application/json") : Results.NotFound();
        });

        // One version's zip.
        web.MapGet("/package/download/{owner}/{name}/{version}/", (string owner, string name, string version) =>
            Zip(dir, owner, name, version) is { } file ? Results.Bytes(File.ReadAllBytes(file), "application/zip") : Results.NotFound());

        // One version's readme: the README.md at the zip's root, any case.
        web.MapGet("/api/experimental/package/{owner}/{name}/{version}/readme/", (string owner, string name, string version) =>
        {
            if (Zip(dir, owner, name, version) is not { } file) return Results.NotFound();
            using var zip = ZipFile.OpenRead(file);
            var entry = zip.Entries.FirstOrDefault(e => e.FullName.Equals("README.md", StringComparison.OrdinalIgnoreCase));
            if (entry is null) return Results.NotFound();
            using var reader = new StreamReader(entry.Open());
            return Results.Text(new JsonObject { ["markdown"] = reader.ReadToEnd() }.ToJsonString(), "application/json");
        });
    }

    /// <summary>The zip of that version, or null when there is none.</summary>
    static string? Zip(string dir, string owner, string name, string version)
    {
        if (!Safe(owner) || !Safe(name) || !Safe(version)) return null;
        var file = Path.Combine(dir, "files", $"{owner}-{name}-{version}.zip");
        return File.Exists(file) ? file : null;
    }

    /// <summary>A path part that stays inside the data folder: letters, digits, '_', '-' and '.', no "..".</summary>
    static bool Safe(string part) =>
        part.Length > 0 && !part.Contains("..") && part.All(c => char.IsLetterOrDigit(c) || c is '_' or '-' or '.');
}
