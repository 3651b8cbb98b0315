/*
 * Creates, lists, loads and deletes ModScript X project folders under one root folder, and writes
 * the starter script for each new project. Root resolves that folder on every read and creates it
 * if it is missing. Create picks a free folder id from the mod name, fills an XProject from the
 * form, saves it, then writes the script built by Template and a README. Template takes the header
 * from the project and the variables, helper function and hook bodies from the tables in Kind,
 * keeping only events the chosen engine supports. A self-test runs every kind against every engine
 * in a temporary folder.
 */
using System.Text;
using ModLaunch.Core;
using static System.Environment;
using static System.IO.Path;

namespace ModLaunch.Creator;

/// <summary>
/// ModScript X project folders on disk — ~/Documents/ModScript X/Projects/&lt;name&gt;/.
/// </summary>
public static class XProjects
{
    /// <summary>
    /// "gameplay" has no case of its own in Kind and gets the default branch; the self-test loops
    /// over every entry here.
    /// </summary>
    public static readonly string[] Kinds = ["gameplay", "economy", "messages", "difficulty", "cheats", "empty"];

    /// <summary>
    /// The first entry is the fallback for unknown colour names.
    /// </summary>
    public static readonly (string Name, string Hex)[] Colors =
    [
        ("violet", "#8B6CFF"), ("blue", "#4C8DFF"), ("cyan", "#3CC8E6"),
        ("green", "#3FCB7E"), ("orange", "#FF9640"), ("pink", "#FF6FB1"), ("red", "#FF5A5F"),
    ];

    /// <summary>
    /// FirstOrDefault on a tuple array returns (null, null) when nothing matches, so Hex is null
    /// and ?? picks the first colour; "teal" gives "#8B6CFF".
    /// </summary>
    public static string Hex(string color) =>
        Colors.FirstOrDefault(c => c.Name == color).Hex ?? Colors[0].Hex;

    public static string Root
    {
        get
        {
            // Demo and the screenshot pipeline stay inside the app folder —
            // never spill demo files onto a real Documents folder
            if (Program.Demo || Program.Screenshot)
                return Directory.CreateDirectory(Path.Combine(Paths.DataDir, "modscript-projects")).FullName;
            string docs = GetFolderPath(SpecialFolder.MyDocuments);
            // GetFolderPath returns "" when the platform has no such folder, so the user profile
            // is used instead.
            if (docs == "") docs = GetFolderPath(SpecialFolder.UserProfile);
            return Directory.CreateDirectory(Path.Combine(docs, "ModScript X", "Projects")).FullName;
        }
    }

    /// <summary>
    /// Subfolders for which XProject.Load returns null are skipped. An IO or access error stops the
    /// scan, and the projects found so far are still returned, newest Updated first.
    /// </summary>
    public static List<XProject> List()
    {
        var all = new List<XProject>();
        try
        {
            foreach (string dir in Directory.EnumerateDirectories(Root))
                if (XProject.Load(dir) is { } p) all.Add(p);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return all.OrderByDescending(p => p.Updated).ToList();
    }

    public static XProject? Get(string id) => XProject.Load(Path.Combine(Root, id));

    public static XProject Create(XForm f) => Create(f, Root);

    /// <summary>
    /// Taking root as a parameter lets the self-test build projects in a temporary folder.
    /// </summary>
    internal static XProject Create(XForm f, string root)
    {
        string slug = Games.CustomGames.Slug(f.Name);
        // A name with nothing sluggable, such as only punctuation, still gets a folder.
        if (slug == "") slug = "mod";
        string id = slug;
        // If the id is taken, numbered suffixes are tried from 2 upward: the third "Arena" mod
        // ends up in "arena-3", assuming Slug gives "arena".
        for (int n = 2; Directory.Exists(Path.Combine(root, id)); n++) id = $"{slug}-{n}";
        string dir = Directory.CreateDirectory(Path.Combine(root, id)).FullName;
        // A blank name becomes "My mod" and a blank version "1.0.0". The events are copied into a
        // new list, so later edits to the form do not reach the project.
        var p = new XProject
        {
            Dir = dir,
            Name = f.Name.Trim() == "" ? "My mod" : f.Name.Trim(),
            About = f.About.Trim(),
            Game = f.Game,
            GamePath = f.GamePath,
            Kind = f.Kind,
            Engine = f.Engine,
            Target = f.Target,
            Version = f.Version.Trim() == "" ? "1.0.0" : f.Version.Trim(),
            Author = f.Author.Trim(),
            Color = f.Color,
            Events = [.. f.Events],
            Created = DateTime.UtcNow,
        };
        p.Save();
        File.WriteAllText(p.Main, Template(p));
        File.WriteAllText(Path.Combine(dir, "README.md"),
            $"# {p.Name}\n\n{(p.About == "" ? "" : p.About + "\n\n")}Made with ModLaunch Creator Hub · ModScript X.\n");
        return p;
    }

    public static void Delete(XProject p)
    {
        try { Directory.Delete(p.Dir, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Doubles backslashes, turns double quotes into apostrophes and newlines into spaces, so the
    /// value stays a single one-line string: Test "x" becomes "Test 'x'".
    /// </summary>
    static string Q(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "'").Replace("\n", " ") + "\"";

    public static string Template(XProject p)
    {
        // With no target, events are not filtered and no engine line is written.
        var target = p.Target is { } t ? ModScriptX.Target.Find(t) : null;
        // With no chosen events, "start" is used. Unsupported and duplicate events are then
        // dropped.
        var events = (p.Events.Count > 0 ? p.Events : ["start"])
            .Where(e => target == null || target.Events.Contains(e)).Distinct().ToList();
        // If every event was dropped, the engine's first event is used, or "ready" when there is
        // no target. For example, only "tick" chosen for an engine without tick gives that
        // engine's first event.
        if (events.Count == 0) events.Add(target?.Events.FirstOrDefault() ?? "ready");

        var b = new StringBuilder();
        b.Append($"# {p.Name} — ModScript X\n");
        // The name is quoted through Q, while the version is written bare.
        b.Append($"mod {Q(p.Name)}\nversion {p.Version}\n");
        if (p.Author != "") b.Append($"author {Q(p.Author)}\n");
        if (p.About != "") b.Append($"about {Q(p.About)}\n");
        if (target != null) b.Append($"engine {target.Id}\n");
        b.Append('\n');

        var k = Kind(p.Kind, p.Name);
        foreach (string l in k.Vars) b.Append(l).Append('\n');
        if (k.Vars.Length > 0) b.Append('\n');
        if (k.Func != "") b.Append(k.Func).Append("\n\n");

        foreach (string ev in events)
        {
            // The body is the kind's entry for this event, else its "*" entry, else a line that
            // logs the event name. Only messages and the default kind lack "*", so an event they
            // don't list falls to that log line.
            string[] body = k.Hooks.TryGetValue(ev, out var h) ? h : k.Hooks.GetValueOrDefault("*") ?? [$"log \"{ev}\""];
            b.Append($"hook {ev} {{\n");
            foreach (string l in body) b.Append("    ").Append(l).Append('\n');
            b.Append("}\n\n");
        }
        // Trailing blank lines after the last hook are trimmed, leaving exactly one final newline.
        return b.ToString().TrimEnd() + "\n";
    }

    // (variables, helper function, hooks) — every branch parses with ModScript X
    static (string[] Vars, string Func, Dictionary<string, string[]> Hooks) Kind(string kind, string name)
    {
        // Quotes and braces are replaced because the name is placed inside script string literals,
        // where braces mark placeholders such as {bonus}.
        string m = name.Replace("\"", "'").Replace("{", "(").Replace("}", ")");
        switch (kind)
        {
            case "economy":
                // In the C# interpolated strings below, {{bonus}} produces a literal {bonus} for
                // the script, while {m} inserts the cleaned name.
                return (
                [
                    "# Награды: меняйте числа — остальное подстроится.",
                    "let bonus = 250", "let per_wave = 50", "let wave_timer = 0",
                ],
                """
                fn reward(wave) {
                    return clamp(per_wave * wave, 0, 1000)
                }
                """.Trim(),
                new() {
                    ["start"] = ["set gold = gold + bonus", $"say \"{m}: +{{bonus}} gold\""],
                    ["load"] = ["if gold < bonus {", "    add gold bonus", "    log \"bonus on load: +{bonus}\"", "}"],
                    ["tick"] = ["add wave_timer 1", "if wave_timer >= 600 {", "    set gold = gold + reward(2)", "    set wave_timer = 0", "}"],
                    ["*"] = ["log \"economy ready\""],
                });

            case "messages":
                return (
                [
                    $"let greeting = \"{m} is on\"", "let shown = 0", "let ticks = 0",
                ],
                "",
                new() {
                    ["ready"] = ["log greeting"],
                    ["start"] = ["say greeting", "set shown = shown + 1"],
                    ["load"] = ["say \"Welcome back! Loaded {shown} times\""],
                    ["tick"] = ["add ticks 1", "if ticks == 3000 {", "    say \"Take a break? You've been playing a while\"", "}"],
                });

            case "difficulty":
                return (
                [
                    "# Сложность: 1 — как в игре, 2 — вдвое тяжелее.",
                    "let scale = 1.5", "let min_health = 10",
                ],
                """
                fn harder(value) {
                    return round(value * scale)
                }
                """.Trim(),
                new() {
                    ["start"] = ["set enemy_damage = harder(enemy_damage)", $"say \"{m}: difficulty x{{scale}}\""],
                    ["tick"] = ["if health < min_health {", "    log \"low health: {health}\"", "}"],
                    ["*"] = ["log \"difficulty x{scale}\""],
                });

            case "cheats":
                return (
                [
                    "# Только для одиночной игры.",
                    "let god_mode = true", "let max_health = 100",
                ],
                "",
                new() {
                    ["start"] = [$"say \"{m}: cheats on\""],
                    ["tick"] = ["if god_mode {", "    set health = max_health", "}"],
                    ["*"] = ["log \"cheats ready\""],
                });

            case "empty":
                // Every event falls through to "*", so each hook only logs the mod name.
                return ([], "", new() { ["*"] = [$"log \"{m} loaded\""] });

            default:
                return (
                [
                    "# Правила игры: меняйте числа — остальное подстроится.",
                    "let multiplier = 2", "let started = 0", "let ticks = 0",
                ],
                """
                fn boost(value) {
                    return value * multiplier
                }
                """.Trim(),
                new() {
                    ["ready"] = [$"log \"{m} ready\""],
                    ["start"] = ["set started = started + 1", "set speed = boost(speed)", $"say \"{m}: x{{multiplier}}\""],
                    ["load"] = ["log \"loaded, started {started} times\""],
                    ["tick"] = ["add ticks 1"],
                });
        }
    }

    /// <summary>
    /// For every kind and engine, this checks that the generated script parses and emits without
    /// errors. It also checks that it uses only hooks the engine has and carries the right engine
    /// and version in its header.
    /// </summary>
    [SelfTest]
    static string QuestionnaireTemplatesBuildEverywhere()
    {
        string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(),
            "modlaunch-xp-" + Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            int n = 0;
            foreach (string kind in Kinds)
                foreach (var target in ModScriptX.Target.All)
                {
                    // The quoted name exercises Q. Requesting all four events exercises the
                    // per-engine filtering.
                    var form = new XForm("Test \"" + kind + "\" mod", "About it", "", null, kind, "x",
                        target.Id, ["ready", "start", "load", "tick"], "Me", "1.2.0", "blue");
                    var p = Create(form, root);
                    // If the temporary project's script cannot be parsed, the exception message
                    // lists each diagnostic with its line number so the failing kind and engine
                    // can be found.
                    var doc = ModScriptX.ModxDoc.Parse(File.ReadAllText(p.Main));
                    if (!doc.Ok) throw new Exception($"{kind}/{target.Id}: " +
                        string.Join("; ", doc.Diags.Select(d => d.Line + " " + d.Message)));
                    // Emit can add diagnostics to doc, and only the ones that are not warnings
                    // count as failures.
                    target.Emit(doc, null);  // the promise says "translates to any engine"
                    if (!doc.Ok) throw new Exception($"{kind}/{target.Id} emit: " +
                        string.Join("; ", doc.Diags.Where(d => !d.Warning).Select(d => d.Message)));
                    if (doc.Hooks.Any(h => !target.Events.Contains(h.Event)))
                        throw new Exception($"{kind}/{target.Id}: hook the engine lacks");
                    if (doc.Engine != target.Id || doc.Version != "1.2.0") throw new Exception("header " + doc.Engine + " " + doc.Version);
                    n++;
                }
            // two mods with the same name still get their own folders
            if (Directory.EnumerateDirectories(root).Count() != n) throw new Exception("same names must get their own folders");
            // Any folder serves here, because every project was created with the same version,
            // colour and four events.
            var loaded = XProject.Load(Directory.EnumerateDirectories(root).First())!;
            if (loaded.Version != "1.2.0" || loaded.Color != "blue" || loaded.Events.Count != 4)
                throw new Exception("modscript.json round trip");
            // The returned line reports how many kinds and engines were checked.
            return $"{Kinds.Length} kinds × {ModScriptX.Target.All.Length} engines parse and translate";
        }
        finally { try { Directory.Delete(root, true); } catch { } }
    }
}
