using ModLaunch.Core;

namespace ModLaunch.Features;

/// <summary>
/// The level road: one reward for each level from 2 to 50 — the frames, banners, titles and badges that no achievement
/// gives, and each creator build at its own level — and a bonus on every tenth level.
/// </summary>
public static class LevelRoad
{
    const int Top = 50;

    static readonly string[][] Pool =
    [
        ["holo", "ruby", "emerald", "sapphire", "amethyst", "obsidian", "prism", "lava", "ice", "royal", "cosmic"],
        ["vault", "ocean", "forest", "ember", "nebula", "glacier", "synth", "dawn", "void", "neon", "cosmos"],
        ["opener", "regular", "explorer", "tinkerer", "veteran", "curator", "architect", "virtuoso", "pathfinder", "grandmaster", "legend"],
        ["case", "comet", "star", "planet", "bolt", "rocket", "music", "potion", "gem", "infinity", "anvil", "sword", "shield", "key",
         "compass", "moon", "crown", "phoenix", "dragon", "controller"],
    ];

    static readonly string[] PoolKinds = ["frame", "banner", "title", "badge"];

    static (List<(int, Reward)> Road, List<(int, Reward)> Bonus)? _built;

    public static List<(int Level, Reward Reward)> Road => (_built ??= Make()).Road;

    public static List<(int Level, Reward Reward)> Bonus => (_built ??= Make()).Bonus;

    /// <summary>The pool taken in turn, frame, banner, title, badge; a level with a creator build gets the build.</summary>
    static (List<(int, Reward)>, List<(int, Reward)>) Make()
    {
        var next = new int[Pool.Length];
        int turn = 0;
        Reward Take()
        {
            while (next[turn % Pool.Length] >= Pool[turn % Pool.Length].Length) turn++;
            var k = turn++ % Pool.Length;
            return new Reward(PoolKinds[k], Pool[k][next[k]++]);
        }
        var road = new List<(int, Reward)>();
        for (int level = 2; level <= Top; level++)
            road.Add((level, CreatorBuilds.All.FirstOrDefault(b => b.Level == level) is { } b ? new Reward("config", b.Id) : Take()));
        var bonus = new List<(int, Reward)>();
        for (int level = 10; level <= Top; level += 10) bonus.Add((level, Take()));
        return (road, bonus);
    }

    /// <summary>The level on the road where this reward lies, if it is on it.</summary>
    public static int? LevelOf(Reward r) => Road.Concat(Bonus).Where(x => x.Reward == r).Select(x => (int?)x.Level).FirstOrDefault();

    public static List<Reward> Unlocked(int level) => [.. Road.Concat(Bonus).Where(x => x.Level <= level).Select(x => x.Reward)];

    /// <summary>What the road has given since the level last seen (profile.roadSeen) up to this one.</summary>
    public static List<(int Level, Reward Reward)> Fresh(int level)
    {
        var seen = JsonExt.Long(JsonExt.Obj(Settings.Data, "profile"), "roadSeen");
        return [.. Road.Concat(Bonus).Where(x => x.Level > seen && x.Level <= level).OrderBy(x => x.Level)];
    }
}
