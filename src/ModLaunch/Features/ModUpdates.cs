/*
 * Asks the catalogue for the latest version of each thunderstore or demo mod in a game's registry
 * and builds one ModUpdate per mod whose version differs and is not older. The finished list
 * replaces that game's entry in Found, under a lock on Found.
 */
using ModLaunch.Core;
using ModLaunch.Mods;
using ModLaunch.Sources;

namespace ModLaunch.Features;

/// <summary>The newer versions the catalogue has of a game's installed mods, kept per game after a check.</summary>
public static class ModUpdates
{
    public static Dictionary<string, List<ModUpdate>> Found { get; } = [];

    public static async Task<List<ModUpdate>> Check(GameState g, CancellationToken ct = default)
    {
        var found = new List<ModUpdate>();
        foreach (var m in g.Registry?.List() ?? [])
        {
            if (m.Str("source") is not ("thunderstore" or "demo") || m.Str("id") is not { } id || m.Str("version") is not { } from) continue;
            if (await Catalog.Get(g.Def, id, ct) is not { } latest || Versions.Same(from, latest.Version)) continue;
            // Only when both versions parse (after trimming 'v') is an older catalogue version
            // skipped. If either fails to parse, any differing version counts as an update.
            if (System.Version.TryParse(from.TrimStart('v'), out var have) && System.Version.TryParse(latest.Version.TrimStart('v'), out var now)
                && now < have) continue;                // an older version is not an update
            // Major compares the text before the first dot: from 1.9.2 to 2.0.0 gives "1" against
            // "2", so Major is true.
            found.Add(new ModUpdate(g.Def.Id + ":" + id, id, latest.Name, from, latest.Version, null,
                from.TrimStart('v').Split('.')[0] != latest.Version.TrimStart('v').Split('.')[0], latest.Source));
        }
        lock (Found) Found[g.Def.Id] = found;
        return found;
    }
}
