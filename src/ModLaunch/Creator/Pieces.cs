/*
 * Supplies the ModScriptX pieces a mod can pull in with a use line: sealed pieces bought through
 * Inject, whose code Inject hands back, and a starter shelf of 8 free pieces held here as source
 * text. Register makes Source the parser's resolver, so every use name goes through it. Source
 * caches each answer, including null for unknown names, until Inject raises Changed and the cache
 * is cleared. Listing, finding and matching by name or localized title build on the same two
 * sources, and a self-test swaps the resolver in and restores it.
 */
using System.Security.Cryptography;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Highlighting;
using ModLaunch.Core;
using ModScriptX;

namespace ModLaunch.Creator;

/// <summary>Pieces in plain ModScriptX text, inside the mod. Free built-ins
/// plus sealed ones earned in the workshop (their .modx comes through Inject).
/// </summary>
public static partial class Pieces
{
    /// <summary>The starter shelf: 8 free pieces. Settings name the values a user
    /// can change; their defaults come from the piece's code.</summary>
    private sealed record Builtin(string Name, string Key, string Icon, string Color,
        string[] Settings, string Code);

    /// <summary>
    /// Each Settings entry has to name a let in the same Code, since All reads its default from the
    /// parsed Shared values; a name with no matching let shows an empty default.
    /// </summary>
    private static readonly Builtin[] Starter = new[]
    {
        new Builtin("Double gold", "gold", "M12 3l1.9 5.8L20 11l-6.1 2.2L12 19l-1.9-5.8L4 11l6.1-2.2z", "#F5B94A",
            new[] { "gold_bonus" },
            "let gold_bonus = 2\n\nhook start {\n    set gold = gold * gold_bonus\n    say \"Gold x{gold_bonus}!\"\n}\n"),
        new Builtin("Healing", "heal", "M20.84 4.61a5.5 5.5 0 0 0-7.78 0L12 5.67l-1.06-1.06a5.5 5.5 0 0 0-7.78 7.78l1.06 1.06L12 21.23l7.78-7.78 1.06-1.06a5.5 5.5 0 0 0 0-7.78z", "#4CC38A",
            new[] { "heal", "every" },
            "let heal = 1\nlet every = 120\nlet heal_timer = 0\n\nhook tick {\n    add heal_timer 1\n    if heal_timer >= every {\n        set heal_timer = 0\n        set health = min(health + heal, 100)\n    }\n}\n"),
        new Builtin("Lucky find", "luck", "M12 2l3.09 6.26L22 9.27l-5 4.87 1.18 6.88L12 17.77l-6.18 3.25L7 14.14 2 9.27l6.91-1.01z", "#FFCB6B",
            new[] { "luck", "prize" },
            "let luck = 10\nlet prize = 50\nlet luck_timer = 0\n\nhook tick {\n    add luck_timer 1\n    if luck_timer >= 600 {\n        set luck_timer = 0\n        if chance(luck) {\n            add gold prize\n            say \"Lucky! +{prize} gold\"\n        }\n    }\n}\n"),
        new Builtin("Welcome", "hello", "M21 15a2 2 0 0 1-2 2H7l-4 4V5a2 2 0 0 1 2-2h14a2 2 0 0 1 2 2z", "#9B7BFF",
            new[] { "text" }, "let text = \"Hi! My mod is on\"\n\nhook start {\n    say text\n}\n"),
        new Builtin("Break reminder", "break", "M18 8h1a4 4 0 0 1 0 8h-1 M2 8h16v9a4 4 0 0 1-4 4H6a4 4 0 0 1-4-4V8z M6 1v3 M10 1v3 M14 1v3", "#36C2E0",
            new[] { "minutes" },
            "let minutes = 30\nlet play_ticks = 0\n\nhook tick {\n    add play_ticks 1\n    if play_ticks >= minutes * 3600 {\n        set play_ticks = 0\n        say \"You've played {minutes} min. Time for a break!\"\n    }\n}\n"),
        new Builtin("Hard mode", "hard", "M12 2c1 3.5 5 6 5 11a5 5 0 0 1-10 0c0-2.5 1.2-4 2.5-5.5.3 1.5 1 2.5 2.5 3 0-3-1-5.5 0-8.5z", "#FF5A5F",
            new[] { "enemy_power" }, "let enemy_power = 2\n\nhook start {\n    set enemy_damage = enemy_damage * enemy_power\n    say \"Hard mode x{enemy_power}\"\n}\n"),
        new Builtin("God mode", "god", "M12 22s8-4 8-10V5l-8-3-8 3v7c0 6 8 10 8 10z", "#FF6FB1",
            new[] { "max_health" }, "let max_health = 100\n\nhook tick {\n    set health = max_health\n}\n"),
        new Builtin("Speed boost", "speed", "M13 2L3 14h9l-1 8 10-12h-9l1-8z", "#4C8DFF",
            new[] { "boost" }, "let boost = 1.5\n\nhook start {\n    set speed = speed * boost\n    say \"Speed x{boost}\"\n}\n")
    };

    /// <summary>The live list: sealed pieces first, then the starter shelf.</summary>
    public static List<Piece> All()
    {
        // Sealed pieces go in before built-ins so that, when DistinctBy drops case-insensitive
        // duplicate names at the end, a sealed piece sharing a built-in's name is the one kept.
        var list = new List<Piece>();
        foreach (var i in Bought())
        {
            // A sealed piece whose code Inject cannot return is still listed, just with an empty
            // hook list instead of parsed events.
            var code = Source(i.Title);
            var doc = code is not null ? ModxDoc.Parse(code) : null;
            list.Add(new Piece(i.Title, i.Title, i.Changes,
                "M16.5 9.4l-9-5.19 M21 16V8a2 2 0 0 0-1-1.73l-7-4a2 2 0 0 0-2 0l-7 4A2 2 0 0 0 3 8v8a2 2 0 0 0 1 1.73l7 4a2 2 0 0 0 2 0l7-4A2 2 0 0 0 21 16z M3.27 6.96L12 12.01l8.73-5.05 M12 22.08V12",
                "#C9A8FF", i.Seller, false, i.Listing, Array.Empty<(string, string)>(),
                doc?.Hooks.Select(h => h.Event).Distinct().ToList() ?? new()));
        }
        foreach (var b in Starter)
        {
            var doc = ModxDoc.Parse(b.Code);
            // Defaults are the JSON text of the parsed let value, e.g. "2" for gold_bonus in
            // Double gold, or "" when the code has no let of that name.
            var values = b.Settings.Select(s => (s,
                doc.Shared.FirstOrDefault(x => x.key == s).value?.ToJsonString() ?? "")).ToList();
            list.Add(new Piece(b.Name, Title(b), I18n.T("v21.piece." + b.Key + ".text"),
                b.Icon, b.Color, "ModLaunch", true, null, values,
                doc.Hooks.Select(h => h.Event).Distinct().ToList()));
        }
        return list.DistinctBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>A built-in answers to its own name, its title, or its title in
    /// any of the known languages.</summary>
    private static string Title(Builtin b) => I18n.T("v21.piece." + b.Key);
    /// <summary>
    /// Matching is case-insensitive against the English name, the title in the current language,
    /// and the raw title in each of Langs, so a use line written under any of those titles still
    /// finds the piece.
    /// </summary>
    private static bool Named(Builtin b, string name) =>
        string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(Title(b), name, StringComparison.OrdinalIgnoreCase) ||
        Langs.Any(l => string.Equals(I18n.Raw(l, "v21.piece." + b.Key), name, StringComparison.OrdinalIgnoreCase));
    private static readonly string[] Langs = ["ru", "en", "de", "es", "fr", "pt-BR", "uk", "zh-CN"];

    /// <summary>The piece known under this name or title, in any language.</summary>
    public static Piece? Find(string name)
    {
        // Rebuilds the whole list, parsing included, on every call and takes the first match, so
        // sealed pieces win over built-ins.
        return All().FirstOrDefault(x => Same(x, name));
    }

    private static bool Same(Piece p, string name)
    {
        if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(p.Title, name, StringComparison.OrdinalIgnoreCase)) return true;
        // Sealed pieces answer only to their name or title; localized titles apply only to
        // built-ins.
        if (!p.Free) return false;
        // Looked up by exact Name, which for free pieces is the Builtin's English name that All
        // passed in.
        var b = Starter.FirstOrDefault(b => b.Name == p.Name);
        return b is not null && Named(b, name);
    }

    /// <summary>A used piece, as a use line with its non-empty settings.</summary>
    public static string Line(string name, IEnumerable<(string, string)>? settings = null)
    {
        // Blank values are dropped and the rest trimmed: name Double gold with (gold_bonus, " 3 ")
        // and (x, " ") gives use "Double gold" (gold_bonus = 3); with nothing kept the parentheses
        // are left off.
        var rest = settings?.Where(s => s.Item2.Trim() != "").Select(s => s.Item1 + " = " + s.Item2.Trim()).ToList() ?? new List<string>();
        // Double quotes in the name become single quotes so the name cannot close the quoted
        // string early.
        return "use \"" + name.Replace("\"", "'") + "\"" + (rest.Count > 0 ? " (" + string.Join(", ", rest) + ")" : "");
    }

    /// <summary>Is a piece already laid here, under this name or any other?</summary>
    public static bool Used(string text, string name)
    {
        // Normalizing CRLF first keeps a trailing carriage return off each line before ReadUse,
        // which is given 1-based line numbers.
        var lines = text.Replace("\r\n", "\n").Split('\n');
        // A line counts when its use name equals name outright, or when it resolves through Find
        // to a piece that Same matches with name, so a use written under a translated title counts
        // for the English name too.
        for (int i = 0; i < lines.Length; i++)
            if (ModxDoc.ReadUse(lines[i], i + 1) is { } u &&
                (string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase) ||
                 Find(u.Name) is { } p && Same(p, name))) return true;
        return false;
    }

    [SelfTest]
    private static string PiecesExpandByName()
    {
        // The resolver is global, so the test saves it and restores it in finally whatever the
        // outcome.
        var old = ModxDoc.Pieces;
        try
        {
            ModxDoc.Pieces = Source;
            var doc = ModxDoc.Parse("mod \"Kid mod\"\nengine renpy\nuse \"Double gold\" (gold_bonus = 3)\nuse \"Welcome\" (text = \"Hey, it works\")\n\nhook start {\n    say \"Gold: {gold}\"\n}\n");
            if (!doc.Ok) throw new Exception("diags: " + string.Join("; ", doc.Diags.Select(d => d.Message)));
            var hook = doc.Hooks.Single(h => h.Event == "start").Body;
            if (hook.Count != 4 || hook[0].Line != 3 || hook[2].Line != 4 || hook[3].Kind != "say" || hook[3].Line != 7)
                throw new Exception("merge: " + string.Join(", ", hook.Select(s => $"{s.Kind}@{s.Line}")));
            // The use setting overrides the piece's let, 3 replacing the default 2, so with gold
            // 100 the sandbox run below must print Gold: 300.
            if (doc.Shared.FirstOrDefault(s => s.key == "gold_bonus").value?.ToJsonString() != "3") throw new Exception("setting not applied");
            if (doc.Shared.FirstOrDefault(s => s.key == "text").value?.GetValue<string>() != "Hey, it works") throw new Exception("text setting");
            var r = Sandbox.Run(doc, Sandbox.ParseVars("gold = 100", new List<Diag>()));
            if (!r.Ok || !string.Join("\n", r.Output).Contains("Gold: 300")) throw new Exception("sandbox: " + string.Join(" | ", r.Output));
            var bad = ModxDoc.Parse("mod \"x\"\nuse \"No such piece\"\nhook start {\n    log \"a\"\n}\n");
            if (bad.Ok || bad.Diags[0].Line != 2) throw new Exception("missing piece passed");
            var u = ModxDoc.ReadUse("use \"A b\" (x = 1, s = \"a, b\")", 1);
            // The comma inside the quoted value must not split the settings, and the quotes stay
            // part of the value.
            if (u is null || u.Settings is not { Count: 2 } || u.Settings[0] != ("x", "1") || u.Settings[1] != ("s", "\"a, b\""))
                throw new Exception("use settings");
            // The Ren'Py target must carry the piece's setting into at least one emitted file.
            if (!Target.Find("renpy").Emit(doc, null).Any(f => f.Text.Contains("gold_bonus")))
                throw new Exception("renpy lost the piece");
            return $"{Starter.Length} free pieces, use + settings merge into hooks, sandbox and Ren'Py";
        }
        finally { ModxDoc.Pieces = old; }
    }

    // Every sealed piece in the Inject folder, its .modx the one
    // the workshop wrote (its file is removed with the piece). The reader is not
    // linked to that folder, so Inject tells us when the list changes.
    private static readonly Dictionary<string, string?> Cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set on the first Bought call so the Changed handler is attached only once.
    /// </summary>
    private static bool _watching;

    /// <summary>
    /// Has to run before any use line is parsed, or ModxDoc has no way to resolve pieces through
    /// Source.
    /// </summary>
    public static void Register() => ModxDoc.Pieces = Source;

    /// <summary>The code of the piece known under this name: a sealed one by its title, else a built-in in any language.</summary>
    public static string? Source(string name)
    {
        // Cached nulls count as hits, so an unknown name is not looked up again until the cache is
        // cleared.
        lock (Cache) if (Cache.TryGetValue(name, out var hit)) return hit;
        var bought = Bought().FirstOrDefault(i => string.Equals(i.Title, name, StringComparison.OrdinalIgnoreCase));
        // Sealed titles are checked first, so a sealed piece shadows a built-in answering to the
        // same name.
        var code = bought is not null ? Features.Inject.Code(bought) : Starter.FirstOrDefault(b => Named(b, name))?.Code;
        // Computed outside the lock; two threads asking at once may both compute, and the later
        // write stands.
        lock (Cache) Cache[name] = code;
        return code;
    }

    private static IEnumerable<Features.InjectItem> Bought()
    {
        // Clearing on Changed drops both stale code and cached misses, so pieces bought or removed
        // since are seen on the next lookup.
        if (!_watching) { _watching = true; Features.Inject.Changed += () => { lock (Cache) Cache.Clear(); }; }
        // Only sealed items of kind modx count as pieces; every other Inject item is left out.
        return Features.Inject.All().Where(i => i.Kind == "modx" && i.Sealed);
    }
}
