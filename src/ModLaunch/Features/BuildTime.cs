using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using ModLaunch.Core;

namespace ModLaunch.Features;

/// <summary>
/// How long each build was played: a session the launcher counts goes to the game's set of switched-on mods at that
/// moment, in DataDir/buildtime.json {"builds": {key: {game, name, mods, ms, longest, sessions, first, last}}}.
/// Another computer's builds are adopted where they were played longer.
/// </summary>
public static class BuildTime
{
    /// <summary>The hours a build's road passes.</summary>
    public static readonly double[] Milestones = [1, 5, 10, 25, 50, 100];

    static readonly JsonFile File = new(Path.Combine(Paths.DataDir, "buildtime.json"), () => new JsonObject { ["builds"] = new JsonObject() });

    static JsonObject Builds => File.Data.Obj("builds");

    /// <summary>The game's current build: its switched-on mods.</summary>
    static (string Key, int Mods) Current(GameState g)
    {
        var ids = (g.Registry?.List() ?? []).Where(m => m.Bool("enabled", true) && !m.Bool("missing")).Select(m => m.Str("id") ?? "").Order(StringComparer.Ordinal).ToList();
        var hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(string.Join('\n', ids))))[..12].ToLowerInvariant();
        return (g.Def.Id + ":" + hash, ids.Count);
    }

    /// <summary>A counted session of the game, in its current build.</summary>
    public static void Add(GameState g, DateTime started, long ms)
    {
        var (key, mods) = Current(g);
        lock (File)
        {
            var b = Builds.Obj(key);
            b["game"] = g.Def.Id;
            b["name"] ??= mods == 0 ? g.Def.Name : g.Def.Name + " · " + I18n.T("games.mods", ("n", mods));
            b["mods"] = (long)mods;
            b["ms"] = b.Long("ms") + ms;
            b["longest"] = Math.Max(b.Long("longest"), ms);
            b["sessions"] = b.Long("sessions") + 1;
            b["first"] ??= started.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            b["last"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            File.Save();
        }
    }

    /// <summary>Every build, the longest played first.</summary>
    public static List<BuildPlay> All()
    {
        lock (File)
        {
            var running = AppState.Games.Where(g => Launcher.IsRunning(g.Def.Id)).Select(g => Current(g).Key).ToHashSet();
            return [.. Builds.Where(kv => kv.Value is JsonObject).Select(kv => (kv.Key, B: (JsonObject)kv.Value!))
                .Select(x => new BuildPlay(x.Key, x.B.Str("game") ?? "", x.B.Str("name") ?? "", (int)x.B.Long("mods"), x.B.Long("ms"),
                    (int)x.B.Long("sessions"), Time(x.B.Str("first")), Time(x.B.Str("last")), x.B.Long("longest"), running.Contains(x.Key)))
                .OrderByDescending(b => b.TotalMs)];
        }
    }

    static DateTime? Time(string? s) => DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t) ? t.ToUniversalTime() : null;

    /// <summary>The next milestone of the build (its index; Milestones.Length when all are passed) and its hours.</summary>
    public static (int Next, double Target) Milestone(BuildPlay b)
    {
        var next = Array.FindIndex(Milestones, m => b.Hours < m);
        return next < 0 ? (Milestones.Length, Milestones[^1]) : (next, Milestones[next]);
    }

    /// <summary>The builds as the cloud profile keeps them.</summary>
    public static JsonNode Snapshot() { lock (File) return Builds.DeepClone(); }

    /// <summary>Another computer's builds: each one where it was played longer there.</summary>
    public static void Adopt(JsonObject builds)
    {
        lock (File)
        {
            foreach (var (key, node) in builds)
                if (node is JsonObject theirs && theirs.Long("ms") > Builds[key].Long("ms")) Builds[key] = theirs.DeepClone();
            File.Save();
        }
    }

    /// <summary>Made-up builds for the screenshots.</summary>
    public static void Demo()
    {
        var now = DateTime.UtcNow;
        (string Game, string Name, int Mods, double Hours, int Sessions)[] made =
        [
            ("valheim", "Valheim · Builder", 14, 63.5, 41), ("lethal-company", "Lethal · Friends", 23, 27.2, 30),
            ("stardew-valley", "Stardew · Cozy farm", 9, 12.8, 16), ("subnautica", "Subnautica · QoL", 5, 3.4, 4), ("hollow-knight", "Hollow Knight", 0, 0.6, 2),
        ];
        lock (File)
        {
            foreach (var (game, name, mods, hours, sessions) in made)
                Builds["demo:" + game] = new JsonObject
                {
                    ["game"] = game, ["name"] = name, ["mods"] = (long)mods, ["ms"] = (long)(hours * 3_600_000), ["longest"] = (long)(hours * 3_600_000 / Math.Max(1, sessions) * 2),
                    ["sessions"] = (long)sessions, ["first"] = now.AddDays(-40).ToString("o"), ["last"] = now.AddHours(-5).ToString("o"),
                };
            File.Save();
        }
    }
}
