using System.Text.Json.Nodes;
using ModLaunch.Core;

namespace ModLaunch.Minecraft;

/// <summary>Minecraft's releases, newest first, from Mojang's version manifest (kept once read).</summary>
public static class McMeta
{
    static List<McVersion>? releases;

    public static async Task<List<McVersion>> GameVersions()
    {
        if (releases is { } known) return known;
        var manifest = await Http.GetJson("https://piston-meta.mojang.com/mc/game/version_manifest_v2.json");
        return releases = [.. manifest.Arr("versions").Where(v => v.Str("type") == "release").Select(v => new McVersion(v.Str("id")!))];
    }

    /// <summary>A new Fabric or Quilt build's loader version: the one installed for the game version in the Minecraft
    /// folder's versions, else for Fabric the newest meta.fabricmc.net gives; "" when none is known.</summary>
    public static async Task<string> LoaderVersion(string gameVersion, string loader)
    {
        if (loader is not ("fabric" or "quilt")) return "";
        var prefix = loader + "-loader-";
        if (AppState.Game("minecraft").Path is { } mc && McProfiles.VersionId(new McInstance { GameVersion = gameVersion, Loader = loader }, mc) is var id
            && id.StartsWith(prefix, StringComparison.Ordinal)) return id[prefix.Length..^(gameVersion.Length + 1)];
        if (loader != "fabric") return "";
        try { return (await Http.GetJson($"https://meta.fabricmc.net/v2/versions/loader/{gameVersion}") as JsonArray)?.FirstOrDefault()?["loader"].Str("version") ?? ""; }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { return ""; }
    }
}
