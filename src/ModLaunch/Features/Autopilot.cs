using ModLaunch.Core;
using ModLaunch.Mods;

namespace ModLaunch.Features;

/// <summary>
/// Autopilot: a game's setup checked in one pass and scored out of 100. Each thing found is a step with its
/// penalty; the ones it can fix itself (loader, missing or switched-off dependencies, files gone, stray files,
/// unused dependencies) are Auto. A quick plan leaves out the slow checks (shared files, the log, the last exit,
/// updates, a mods folder it cannot write). With the setting "autopilotBeforePlay" Play runs the Auto steps first.
/// </summary>
public static class Autopilot
{
    public static bool BeforePlay => Settings.Data.Bool("autopilotBeforePlay");

    public static (int Score, List<PilotStep> Steps) Plan(GameState g, bool quick)
    {
        var steps = new List<PilotStep>();
        if (g.Registry is not { } reg || g.Path is null) return (Score(steps), steps);
        void Add(string kind, HealthLevel level, int penalty, List<string> mods, bool auto, bool optimize = false) =>
            steps.Add(new PilotStep
            {
                Kind = kind, Level = level, Penalty = penalty, Mods = mods, Auto = auto, Optimize = optimize,
                Title = I18n.T("health." + kind, ("loader", g.Def.LoaderName), ("n", mods.Count)),
                Text = I18n.T("health." + kind + ".text", ("loader", g.Def.LoaderName), ("mods", string.Join(", ", mods.Take(5)))),
            });

        if (!g.LoaderInstalled) Add("loader", HealthLevel.Critical, 30, [], g.Def.Community is not null);
        var graph = DepGraph.Build(reg);
        if (graph.Missing(g.Def) is { Count: > 0 } missing) Add("deps", HealthLevel.Critical, 20, missing, g.Def.HasExternalCatalog);
        if (graph.Off() is { Count: > 0 } off) Add("depsOff", HealthLevel.Critical, 15, off, true);
        var disabled = reg.ModsDir.TrimEnd(Path.DirectorySeparatorChar) + ".disabled";
        var gone = reg.List().Select(m => m.Str("rel") ?? "").Where(rel => rel != "" && !Path.Exists(Path.Combine(reg.ModsDir, rel)) && !Path.Exists(Path.Combine(disabled, rel))).ToList();
        if (gone.Count > 0) Add("files", HealthLevel.Warning, 10, gone, true);
        if (reg.Unmanaged() is { Count: > 0 } stray) Add("unmanaged", HealthLevel.Warning, 5, stray, true);
        if (graph.Unused() is { Count: > 0 } unused) Add("unused", HealthLevel.Warning, 5, unused, true, true);
        if (quick) return (Score(steps), steps);

        if (Conflicts.Find(reg) is { Count: > 0 } shared) Add("conflicts", HealthLevel.Warning, 10, [.. shared.Values.SelectMany(v => v).Distinct()], false);
        if (Logs.PathFor(g.Def, g.Path) is { } log && File.Exists(log))
        {
            var named = Logs.Parse(g.Def, string.Join('\n', Logs.Tail(log))).Select(i => i.Mod).ToList();
            var rels = reg.List().Where(m => m.Bool("enabled", true) && named.Any(n => n.Contains(m.Str("name") ?? "\0", StringComparison.OrdinalIgnoreCase)
                                                                                     || n.Contains(m.Str("rel") ?? "\0", StringComparison.OrdinalIgnoreCase)))
                .Select(m => m.Str("rel")!).ToList();
            if (named.Count > 0) Add("log", HealthLevel.Warning, 10, rels, false);
        }
        if (Launcher.LastExit(g.Def.Id) is { ByUser: false, Code: not null and not 0 }) Add("crash", HealthLevel.Critical, 15, [], false);
        lock (ModUpdates.Found)
            if (ModUpdates.Found.GetValueOrDefault(g.Def.Id) is { Count: > 0 } updates) Add("updates", HealthLevel.Warning, 5, [.. updates.Select(u => u.Name)], false);
        if (!Writable(reg.ModsDir)) Add("write", HealthLevel.Critical, 20, [], false);
        return (Score(steps), steps);
    }

    public static int Score(List<PilotStep> steps) => Math.Max(0, 100 - steps.Sum(s => s.Penalty));

    public static string Grade(int score) => score >= 90 ? "great" : score >= 75 ? "good" : score >= 50 ? "fair" : "poor";

    /// <summary>A file can be made in the mods folder (or, while there is none, the nearest folder above it).</summary>
    static bool Writable(string dir)
    {
        var at = dir;
        while (!Directory.Exists(at) && Path.GetDirectoryName(at) is { } up) at = up;
        var probe = Path.Combine(at, ".modlaunch-probe");
        try
        {
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }
}
