/*
 * Builds achievement lists fresh on each call from live counters: play time, mod counts, backups,
 * install history, AI builds, favorites, collections and build hours. All joins the global list
 * with six entries for each game whose status is Found. Sets, Level, Cosmetics.Unlocked and
 * TakeNew accept that list, so one computed list can be shared instead of rebuilt. TakeNew
 * compares completed ids with the profile's "seen" array in Settings and saves the merged array
 * back.
 */
using System.Linq;
using System.Text.Json.Nodes;
using ModLaunch.Core;

namespace ModLaunch.Features;

/// <summary>
/// 成就(ModLaunch 全局 18 条 + 每款游戏 6 节点 × 游戏数)。
/// 没有贴地的死奖杯:每条都引一个真实计数器(局数/模组数/时长/备份/构建…),
/// 这些计数器我们本来就有,所以成就是"诚实的"。
/// </summary>
public static class Achievements
{
    /// <summary>
    /// Set value for global achievements; Sets always ranks this group first and Text resolves it
    /// through the older v98 keys.
    /// </summary>
    public const string Main = "modlaunch";

    /// <summary>
    /// A game without Found status contributes no per-game entries, so its six nodes disappear from
    /// the list until it is detected again.
    /// </summary>
    public static List<Achievement> All()
    {
        var r = new List<Achievement>(Global());
        foreach (var g in AppState.Games.Where(g => g.Status == Detect.Found)) r.AddRange(ForGame(g));
        return r;
    }

    /// <summary>全局 18 条(品类无关)。与游戏无关的那批:装/备份/收藏/时长/构建。</summary>
    public static List<Achievement> Global()
    {
        var games = AppState.Games.Where(g => g.Status == Detect.Found).ToList();
        long mods = 0;
        // Each ModCount read is wrapped separately, so a game that throws is skipped and the rest
        // still count toward the total.
        foreach (var g in games) { try { mods += g.ModCount; } catch { } }
        // Milliseconds are summed over every game, not only Found ones, and divided once:
        // 3,000,000 ms plus 4,000,000 ms gives 1 hour, whereas dividing per game would give 0.
        long hours = AppState.Games.Sum(g => PlayTime.Get(g.Def.Id).TotalMs) / 3600000;    // 总游戏时长(小时)
        long sessions = AppState.Games.Sum(g => PlayTime.Get(g.Def.Id).Sessions);
        long backups = 0; foreach (var g in AppState.Games) { try { backups += Backups.List(g.Def.Id).Count; } catch { } }
        int installs = History.All().Count(h => h.Ok);
        int ai = AiBuilds.All().Count;
        int favs = Favorites.All().Count;
        int cols = GameCollections.Names().Count;
        var builds = new List<BuildPlay>();
        try { builds = BuildTime.All(); } catch { }
        // An empty build list gives 0 instead of letting Max throw; otherwise the largest Hours is
        // truncated to whole hours, and that one value drives build-10, build-100 and build-500.
        long topH = builds.Count == 0 ? 0 : (long)builds.Max(b => b.Hours);
        // Counts builds with at least one hour, so briefly tried builds do not count toward
        // builds-3.
        int used = builds.Count(b => b.Hours >= 1);
        return new List<Achievement>
        {
            new("first-game", "Gamepad", games.Count, 1, "common",   Main, new("frame", "bronze"), ""),
            new("library-5",  "Grid",    games.Count, 5, "rare",     Main, new("frame", "silver"), ""),
            new("first-mod",  "Package", mods, 1,    "common",       Main, new("title", "modder"), ""),
            new("mods-25",    "Layers",  mods, 25,   "rare",         Main, new("banner","aurora"), ""),
            new("mods-100",   "Trophy",  mods, 100,  "epic",         Main, new("frame", "gold"), ""),
            new("hours-10",   "Clock",   hours, 10,  "common",       Main, new("badge", "clock"), ""),
            new("hours-100",  "Flame",   hours, 100, "epic",         Main, new("frame", "flame"), ""),
            new("sessions-50","Play",    sessions, 50, "rare",       Main, new("banner","sunset"), ""),
            new("ai-first",   "Sparkles",ai, 1,      "common",       Main, new("title", "builder"), ""),
            new("ai-5",       "Wand",    ai, 5,      "rare",         Main, new("frame", "neon"), ""),
            new("installs-50","Download",installs, 50, "rare",       Main, new("banner","midnight"), ""),
            new("backup",     "Save",    backups, 1, "common",       Main, new("title", "keeper"), ""),
            new("favorites-10","Heart",  favs, 10,   "rare",         Main, new("badge","heart"), ""),
            new("collector",  "Bag",     cols, 3,    "rare",         Main, new("title", "collector"), ""),
            new("builds-3",   "Layers",  used, 3,    "common",       Main, new("title", "tuner"), ""),
            new("build-10",   "Hourglass",topH,10,   "rare",         Main, new("badge", "build"), ""),
            new("build-100",  "Shield",  topH, 100,  "epic",         Main, new("frame", "steel"), ""),
            new("build-500",  "Trophy",  topH, 500,  "legend",       Main, new("banner","forge"), ""),
        };
    }

    /// <summary>每款游戏 6 节点。</summary>
    public static readonly string[] Slots = ["play", "mods", "hours", "backup", "marathon", "master"];

    /// <summary>
    /// Ids carry the "g:{id}:" prefix so per-game entries never collide with each other or with
    /// global ids in the TakeNew seen list.
    /// </summary>
    public static List<Achievement> ForGame(GameState g)
    {
        string id = g.Def.Id;
        var p = PlayTime.Get(id);
        long mods = 0, backups = 0;
        // A failing read leaves the counter at 0, so the node shows as not done instead of
        // throwing.
        try { mods = g.ModCount; } catch { }
        try { backups = Backups.List(id).Count; } catch { }
        long hours = p.TotalMs / 3600000;
        var slots = new List<Achievement>
        {
            new($"g:{id}:play",     "Play",      p.Sessions,        1,   "common", id, new("badge",  "game:" + id), Slots[0]),
            new($"g:{id}:mods",     "Package",   mods,              5,   "rare",   id, new("title",  "game:" + id), Slots[1]),
            new($"g:{id}:hours",    "Clock",     hours,             10,  "rare",   id, new("frame",  "game:" + id), Slots[2]),
            new($"g:{id}:backup",   "Save",      backups,           1,   "common", id, null,                      Slots[3]),
            new($"g:{id}:marathon", "Flame",     hours, 50, "epic", id, new("banner", "game:" + id), Slots[4]),
        };
        // master must be added last: its progress is how many of the five entries above are Done
        // and its target is 5, so with play and backup done it reads 2 of 5.
        slots.Add(new($"g:{id}:master", "Trophy", slots.Count(a => a.Done), slots.Count, "legend", id, new("title", "master:" + id), Slots[5]));
        return slots;
    }

    /// <summary>成就集合(组名 → 成就)。ModLaunch 自己一栏、每款游戏一栏,按"已点亮没点亮"排。</summary>
    public static List<(string set, List<Achievement> all)> Sets(List<Achievement>? all = null)
    {
        all ??= All();
        // Descending on a bool puts the global group first; the remaining groups are ordered by
        // completed count, then by total play time.
        return all.GroupBy(a => a.Set)
            .Select(x => (set: x.Key, list: x.ToList()))
            .OrderByDescending(x => x.set == Main)
            .ThenByDescending(x => x.list.Count(a => a.Done))          // 点亮最多的排前
            .ThenByDescending(x => PlayTime.Get(x.set).TotalMs)        // 玩得最久的排前
            .ToList();
    }

    /// <summary>
    /// Falls back to the raw set id when no game with that id is in AppState.
    /// </summary>
    public static string SetName(string set) =>
        set == Main ? "ModLaunch" : AppState.Games.FirstOrDefault(g => g.Def.Id == set)?.Def.Name ?? set;

    /// <summary>组名 + 该节点。ModLaunch 用既有键;游戏组用 v99.g.{id}.{slot}(缺省键回退到 v99.g.any.{slot})。</summary>
    public static string Text(Achievement a, string suffix)
    {
        if (a.Set == Main) return I18n.T("v98.ach." + a.Id + suffix);   // 走旧键,不重写
        string? game = AppState.Games.FirstOrDefault(g => g.Def.Id == a.Set)?.Def.ShortName;
        // A game-specific string is used only if it exists; otherwise the shared v99.g.any.{slot}
        // text is filled with the game's short name, or the raw id, and the Need value.
        string key = $"v99.g.{a.Set}.{a.Slot}{suffix}";
        return I18n.T(I18n.Has(key) ? key : "v99.g.any." + a.Slot + suffix,
            ("game", game ?? a.Set), ("n", a.Need));
    }

    /// <summary>跨集合总等级:既往点亮的信誉分相加,300 一级。</summary>
    public static (int level, int xp, int nextIn) Level(List<Achievement> list)
    {
        int xp = list.Where(a => a.Done).Sum(a => a.Xp);
        // Each level spans 300 xp: 650 xp gives level 3 with 250 to go, and exactly 600 gives
        // level 3 with 300 to go, never 0.
        return (1 + xp / 300, xp, 300 - xp % 300);
    }

    /// <summary>"我的 ModLaunch 本季"卡:时长 TOP + 真实数据。</summary>
    public static (long hours, long sessions, List<(GameState g, long ms)> top) Replay()
    {
        // Games with no recorded time are dropped; hours come from the summed milliseconds of the
        // remaining games and only the top five are returned.
        var rows = AppState.Games.Select(g => (g, ms: PlayTime.Get(g.Def.Id).TotalMs))
            .Where(x => x.ms > 0).OrderByDescending(x => x.ms).ToList();
        long sessions = AppState.Games.Sum(g => PlayTime.Get(g.Def.Id).Sessions);
        return (rows.Sum(r => r.ms) / 3600000, sessions, rows.Take(5).ToList());
    }

    /// <summary>"新点亮"提示:把已完成的、配置里没见过的成就当成刚点亮的。</summary>
    public static List<Achievement> TakeNew(List<Achievement>? all = null)
    {
        all ??= All();
        var profile = JsonExt.Obj(Settings.Data, "profile");
        // Checked before Arr is called, because first-run detection depends on whether "seen" is
        // currently an array.
        bool first = profile["seen"] is not JsonArray;
        var seen = JsonExt.Arr(profile, "seen");
        var known = seen.Select(n => n?.GetValue<string?>()).ToHashSet();
        var fresh = all.Where(a => a.Done && !known.Contains(a.Id)).ToList();
        // Skips the settings write when nothing is new, except on first run, when the empty array
        // still has to be stored so the next call is no longer a first run.
        if (fresh.Count == 0 && !first) return [];          // 真没有新东西,不写盘
        foreach (var f in fresh) seen.Add(f.Id);
        profile["seen"] = seen.DeepClone();
        Settings.Save();
        // On first run, every achievement already completed is recorded as seen but not returned,
        // so existing progress is not announced as a burst of new unlocks.
        return first ? [] : fresh;                          // 第一次用这套配置,不算一波新点亮
    }
}
