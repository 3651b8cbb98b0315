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
}
