using System.IO.Compression;
using System.Text.Json.Nodes;
using ModLaunch.Core;
using ModLaunch.Features;
using ModLaunch.Sources;

namespace ModLaunch.Mods;

/// <summary>Puts a catalogue mod into a game: its zip from Thunderstore (/package/download/owner/name/version/),
/// unpacked into &lt;mods folder&gt;/&lt;Owner-Name&gt; over the copy that was there, and its registry entry with what
/// it needs ("deps") and whether it came in as another mod's dependency ("dep").</summary>
public static class Installer
{
    /// <summary>The mod is the game's loader (a BepInExPack), not a mod for it.</summary>
    public static bool IsLoader(GameDef game, string modId) =>
        game.LoaderName == "BepInEx" && Recommend.Bare(modId).Contains("BepInExPack", StringComparison.OrdinalIgnoreCase);

    public static string DownloadUrl(string id, string version)
    {
        var dash = id.IndexOf('-');
        return $"https://thunderstore.io/package/download/{id[..dash]}/{id[(dash + 1)..]}/{version}/";
    }

    /// <summary>Downloads the zip into the cache, reporting the bytes as step dl.download.</summary>
    public static async Task<string> Download(string id, string version, string name, IProgress<InstallStep> progress, CancellationToken ct)
    {
        var zip = Path.Combine(Directory.CreateDirectory(Path.Combine(Paths.CacheDir, "downloads")).FullName, $"{id}-{version}.zip");
        await Http.Download(DownloadUrl(id, version), zip + ".part", (done, total) =>
            progress.Report(new InstallStep("dl.download", name, Ratio: total > 0 ? (double)done / total : -1)), ct);
        File.Move(zip + ".part", zip, true);
        return zip;
    }

    public static async Task Install(GameState g, ModInfo mod, string version, bool dep, IProgress<InstallStep> progress, CancellationToken ct)
    {
        var reg = g.Registry ?? throw new InvalidOperationException(I18n.T("games.notFound.text", ("game", g.Def.Name)));
        var zip = await Download(mod.Id, version, mod.Name, progress, ct);
        var was = reg.Get(mod.Id);
        if (was is not null && !was.Bool("enabled", true)) reg.Remove(mod.Id);       // a switched-off mod comes back on
        var target = Path.Combine(reg.ModsDir, mod.Id);
        if (Directory.Exists(target)) Directory.Delete(target, true);
        Extract(zip, target, "", progress, mod.Name, ct);
        var entry = new JsonObject
        {
            ["id"] = mod.Id, ["rel"] = mod.Id, ["name"] = mod.Name, ["version"] = version, ["source"] = mod.Source, ["enabled"] = true,
            ["deps"] = new JsonArray([.. mod.Dependencies.Select(d => (JsonNode?)Recommend.Bare(d))]),
            ["dep"] = dep && (was?.Bool("dep", true) ?? true),
        };
        reg.Put(entry);
    }

    /// <summary>Unpacks the entries under prefix into dir (step install.extract); a path that would leave dir is skipped.</summary>
    public static void Extract(string zip, string dir, string prefix, IProgress<InstallStep> progress, string name, CancellationToken ct)
    {
        using var archive = ZipFile.OpenRead(zip);
        var entries = archive.Entries.Where(e => e.FullName.Replace('\\', '/').StartsWith(prefix, StringComparison.Ordinal) && !e.FullName.EndsWith('/')).ToList();
        Directory.CreateDirectory(dir);
        for (int i = 0; i < entries.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var rel = entries[i].FullName.Replace('\\', '/')[prefix.Length..];
            if (Creator.ProjectImport.Target(dir, rel) is { } path)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                entries[i].ExtractToFile(path, true);
            }
            progress.Report(new InstallStep("install.extract", name, i + 1, entries.Count));
        }
    }
}
