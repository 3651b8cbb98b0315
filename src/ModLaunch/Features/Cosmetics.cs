/*
 * Manages profile cosmetics (frames, banners, titles and badges) plus a "config" shelf backed by
 * CreatorBuilds. The unlocked set of "kind:id" keys combines starter rewards, rewards of completed
 * achievements and LevelRoad rewards for the current level. Equipped, Badges and IsOn read choices
 * from the settings profile and filter them through that set, so a choice that is no longer
 * unlocked falls back. Toggle writes the choice, saves settings and raises Changed.
 */
using System.Linq;
using System.Text.Json.Nodes;
using ModLaunch.Core;

namespace ModLaunch.Features;

/// <summary>
/// "账号态"装扮(头像框/卡片横幅/称号/徽章)+ 等级路线。
/// 不碰游戏、纯前端、本地存。和 ThemePack 是同一条路(命名/中文由调用方给)。
/// 解锁条件**就是**既有成就 —— 不再有单独的"皮肤商店"。
/// </summary>
public static class Cosmetics
{
    /// <summary>装扮种类 + 杂项货架。frame/banner/title/badge 存 profile;config 存 CreatorBuilds。</summary>
    public static readonly string[] Kinds = ["frame", "banner", "title", "badge"];
    public static readonly string[] Shelves = [.. Kinds, "config"];

    /// <summary>
    /// Equipped falls back to these by kind when the stored choice is missing or no longer
    /// unlocked.
    /// </summary>
    static readonly Reward[] Starter =
    [
        new("frame", "basic"),     // 默认头像框
        new("banner", "accent"),   // 默认卡片主题色(右上高光)
        new("title", "newbie"),    // 默认称号
    ];

    /// <summary>当前游戏账号已解锁的装扮 id 集合(key = "kind:id"):成就奖励 + 等级路线 + 新手档。</summary>
    public static HashSet<string> Unlocked(List<Achievement>? all = null)
    {
        all ??= Achievements.All();
        var u = Starter.Select(r => r.Key).ToHashSet();
        foreach (var a in all)
            if (a.Done && a.Reward is { } r) u.Add(r.Key);
        // The level is computed from the same achievement list, so road unlocks match the xp of
        // that list.
        foreach (var r in LevelRoad.Unlocked(Achievements.Level(all).level)) u.Add(r.Key);
        return u;   // 配置方案不在这份账号态里(读 CreatorBuilds 当下是否激活)
    }

    /// <summary>货架目录:(奖励, 解锁条件成就)。解锁条件用于页面灰态 + tooltip(等级路线为 null)。</summary>
    public static List<(Reward r, Achievement? cond)> Catalog(List<Achievement>? all = null)
    {
        all ??= Achievements.All();
        // Starter and level-road entries have a null condition, since no achievement gates them.
        var list = Starter.Select(r => (r, (Achievement?)null)).ToList();
        foreach (var a in all) if (a.Reward is { } r) list.Add((r, a));
        foreach (var (_, r) in LevelRoad.Road) list.Add((r, null));
        foreach (var (_, r) in LevelRoad.Bonus) list.Add((r, null));
        return list;
    }

    /// <summary>读取当前装扮 id(可能已被撤销 → 回退基础款)。</summary>
    public static string Equipped(string kind, HashSet<string>? unlocked = null)
    {
        string? want = JsonExt.Str(JsonExt.Obj(Settings.Data, "profile"), kind);
        unlocked ??= Unlocked();
        // A stored frame "gold" while mods-100 is not done is not in the unlocked set, so this
        // returns "basic".
        return want != null && unlocked.Contains(kind + ":" + want) ? want : Starter.First(r => r.Kind == kind).Id;
    }

    /// <summary>称号展柜:最多 3 个已点亮成就徽章。</summary>
    public static List<string> Badges(HashSet<string>? unlocked = null)
    {
        unlocked ??= Unlocked();
        // Null elements become "" and are filtered out; only the first three still-unlocked badges
        // are returned, in stored order.
        return JsonExt.Arr(JsonExt.Obj(Settings.Data, "profile"), "badges").Select(n => n?.GetValue<string>() ?? "")
            .Where(b => unlocked.Contains("badge:" + b)).Take(3).ToList();
    }

    /// <summary>该装扮是否正戴着(页面 "戴上" 和 "当前" 是两个词,避免个性化界面用"激活"这种资产管理词)。</summary>
    public static bool IsOn(Reward r, HashSet<string>? unlocked = null)
    {
        if (r.Kind == "config") return Configs.CurrentId == "creator:" + r.Id;
        if (r.Kind == "badge") return Badges(unlocked).Contains(r.Id);
        return Equipped(r.Kind, unlocked) == r.Id;
    }

    public static void Toggle(Reward r)
    {
        // The config branch applies the creator build and raises Changed without touching the
        // profile or saving settings.
        if (r.Kind == "config") { var b = CreatorBuilds.Find(r.Id); if (b != null) CreatorBuilds.Apply(b); Changed?.Invoke(); return; }
        var profile = JsonExt.Obj(Settings.Data, "profile");
        if (r.Kind == "badge")
        {
            var b = Badges();
            // Badges() has already dropped badges that are no longer unlocked, so any toggle also
            // purges them from storage; adding a fourth removes the oldest.
            if (!b.Remove(r.Id)) { b.Add(r.Id); if (b.Count > 3) b.RemoveAt(0); }   // 最多 3 个,后来居上
            profile["badges"] = new JsonArray([.. b.Select(x => (JsonNode?)x)]);
        }
        else profile[r.Kind] = r.Id;   // 同槽互斥
        Settings.Save();
        Changed?.Invoke();
    }

    /// <summary>任何一处戴装扮都广播 —— 订阅者重建。</summary>
    public static event Action? Changed;

    /// <summary>
    /// Lets another module raise Changed, for example after a configuration is applied elsewhere.
    /// </summary>
    public static void Notify() => Changed?.Invoke();   // 配置方案戴上 ⇄ 成就是另一个模块,广播给订阅者

    // —— 命名(调用方提供中文化)————————
    public static string Name(Reward r)
    {
        var (id, game) = Split(r.Id);
        string? g = game == null ? null : AppState.Games.FirstOrDefault(x => x.Def.Id == game)?.Def.ShortName ?? game;
        // For "game:x" ids the key is v99.{kind}.game with the game's short name, or the raw id,
        // passed as the game placeholder.
        return game == null ? I18n.T("v99." + r.Kind + "." + id) : I18n.T("v99." + r.Kind + "." + id, ("game", g));
    }
    public static string KindName(string kind) => I18n.T("v99.kind." + kind);

    /// <summary>方案 id 可能带 "game:"(装扮里的 "game:棱镜")。</summary>
    public static (string id, string? game) Split(string id)
    {
        // Splits at the first colon only, so "master:a:b" yields ("master", "a:b").
        int i = id.IndexOf(':');
        return i < 0 ? (id, null) : (id[..i], id[(i + 1)..]);
    }
}
