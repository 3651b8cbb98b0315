using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ModLaunch.Core;

namespace ModLaunch.Minecraft;

/// <summary>Builds as profiles of the Minecraft Launcher, in &lt;.minecraft&gt;/launcher_profiles.json: name, game
/// folder and the version it starts (the loader's installed version when there is one).</summary>
public static class McProfiles
{
    public static string Key(McInstance i) => "modlaunch-" + i.Id;

    /// <summary>Writes the build's profile. Without force only a profile that is there already is updated; with
    /// force it is made if need be and marked last used, so the launcher opens on it.</summary>
    public static void Sync(McInstance i, bool force)
    {
        // Without a launcher folder a forced sync fails loudly, and an unforced one does nothing.
        if (AppState.Game("minecraft").Path is not { } mc) { if (force) throw new InvalidOperationException(I18n.T("mc.noLauncherData")); return; }
        var file = Path.Combine(mc, "launcher_profiles.json");
        // A file whose root is not a JSON object is replaced by a fresh object on write.
        var root = File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) as JsonObject ?? [] : [];
        var profiles = root.Obj("profiles");
        if (profiles[Key(i)] is not JsonObject p)
        {
            if (!force) return;
            // type and created are set only when the profile is made, so later syncs keep the
            // original creation time.
            profiles[Key(i)] = p = new JsonObject { ["type"] = "custom", ["created"] = Now() };
        }
        p["name"] = i.Name;
        p["gameDir"] = i.Dir;
        p["lastVersionId"] = VersionId(i, mc);
        if (force) p["lastUsed"] = Now();
        File.WriteAllText(file, root.ToJsonString(new() { WriteIndented = true }));
    }

    /// <summary>The version the launcher starts: the loader's newest installed one for this game version
    /// (versions/fabric-loader-0.16.10-1.21.1), the one its loader version names, else the game version.</summary>
    public static string VersionId(McInstance i, string minecraftDir)
    {
        // An explicit loader version is used as named, without checking that it is installed.
        string? named = i.LoaderVersion == "" ? null : i.Loader switch
        {
            "fabric" => $"fabric-loader-{i.LoaderVersion}-{i.GameVersion}",
            "quilt" => $"quilt-loader-{i.LoaderVersion}-{i.GameVersion}",
            "neoforge" => $"neoforge-{i.LoaderVersion}",
            "forge" => $"{i.GameVersion}-forge-{i.LoaderVersion}",
            _ => null,
        };
        if (named is not null) return named;
        // "1.21.1" becomes "21.1" and "1.21" becomes "21", so the pattern becomes
        // "neoforge-21.0.*".
        var neo = i.GameVersion.StartsWith("1.", StringComparison.Ordinal) ? i.GameVersion[2..] : i.GameVersion;   // 1.21.1 is NeoForge 21.1.x, 1.21 is 21.0.x
        var pattern = i.Loader switch
        {
            "fabric" => $"fabric-loader-*-{i.GameVersion}", "quilt" => $"quilt-loader-*-{i.GameVersion}",
            "neoforge" => $"neoforge-{(neo.Contains('.') ? neo : neo + ".0")}.*", "forge" => $"{i.GameVersion}-forge-*", _ => null,
        };
        var versions = Path.Combine(minecraftDir, "versions");
        return pattern is not null && Directory.Exists(versions)
            && Directory.EnumerateDirectories(versions, pattern).Select(Path.GetFileName)       // 0.16.10 after 0.16.9
                .OrderBy(n => Regex.Replace(n!, @"\d+", d => d.Value.PadLeft(10, '0')), StringComparer.Ordinal).LastOrDefault() is { } found
            ? found : i.GameVersion;
    }

    static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
}
