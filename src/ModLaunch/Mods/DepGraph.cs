using ModLaunch.Core;

namespace ModLaunch.Mods;

/// <summary>What the switched-on mods of a registry need ("deps" of each entry) against what is there.</summary>
public static class DepGraph
{
    public static DepGraphResult Build(ModRegistry registry)
    {
        var all = registry.List();
        var on = all.Where(m => m.Bool("enabled", true) && !m.Bool("missing")).ToList();
        var needed = on.SelectMany(m => m.Arr("deps").Select(d => d?.ToString() ?? "")).Where(d => d != "").ToHashSet(StringComparer.OrdinalIgnoreCase);
        return new DepGraphResult(all, needed);
    }
}

/// <summary>The registry's entries and the ids the switched-on ones need.</summary>
public sealed class DepGraphResult(List<System.Text.Json.Nodes.JsonObject> entries, HashSet<string> needed)
{
    /// <summary>Needed ids with no entry at all.</summary>
    public List<string> Missing(GameDef game) => [.. needed.Where(id => !entries.Any(m => Is(m, id)) && !Installer.IsLoader(game, id))];

    /// <summary>Needed mods that are there but switched off (rel).</summary>
    public List<string> Off() => [.. entries.Where(m => !m.Bool("enabled", true) && !m.Bool("missing") && needed.Any(id => Is(m, id))).Select(m => m.Str("rel")!)];

    /// <summary>Switched-on mods that came in as dependencies and that nothing switched on needs any more (rel).</summary>
    public List<string> Unused() => [.. entries.Where(m => m.Bool("dep") && m.Bool("enabled", true) && !needed.Any(id => Is(m, id))).Select(m => m.Str("rel")!)];

    static bool Is(System.Text.Json.Nodes.JsonObject m, string id) => string.Equals(m.Str("id"), id, StringComparison.OrdinalIgnoreCase);
}
