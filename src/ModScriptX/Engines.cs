/*
 * Offers anti-cheat lookup, engine detection and a readable listing of a game's modding surface.
 * Detect asks Bridge.Scan for a code target, returns null when anti-cheat is present, and
 * otherwise falls back to a direct layout check on disk. Inspect takes a detected Target and lists
 * the scripts, plugins, labels, variables or packs that matter for it as text lines, each section
 * capped in length.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
namespace ModScriptX;

public static class Engines
{
    /// <summary>
    /// Matched as prefixes of file or folder names, so a suffixed name such as
    /// EasyAntiCheat_x64.dll still hits.
    /// </summary>
    static readonly string[] AntiCheat = { "EasyAntiCheat", "BattlEye", "PunkBuster", "XIGNCODE", "GameGuard", "nProtect", "EAAntiCheat", "mhyprot", "vgk.sys", "FACEIT" };

    /// <summary>
    /// Searches the folder and up to two levels of subfolders; the first matching entry wins, and
    /// the list name itself is returned rather than the file name; inaccessible folders are
    /// skipped.
    /// </summary>
    public static string? FindAntiCheat(string gameDir)
    {
        foreach (var e in Directory.EnumerateFileSystemEntries(gameDir, "*",
            new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 2, IgnoreInaccessible = true }))
            if (AntiCheat.FirstOrDefault(a => Path.GetFileName(e).StartsWith(a, StringComparison.OrdinalIgnoreCase)) is { } hit) return hit;
        return null;
    }

    /// <summary>
    /// IO or access failures during the scan, and a scan without a code target, both fall back to
    /// DetectByLayout; only anti-cheat ends detection with null before that.
    /// </summary>
    public static Target? Detect(string gameDir)
    {
        try
        {
            var scan = Bridge.Scan(gameDir);
            if (scan.AntiCheat is not null) return null;          // files only: no code target
            if (Bridge.TargetOf(scan) is { } t) return t;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return DetectByLayout(gameDir);
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins; only the game/ check searches
    /// subfolders, and a bare Mods or mods folder is enough for the lua target.
    /// </summary>
    static Target? DetectByLayout(string gameDir)
    {
        bool Has(params string[] p) => Directory.Exists(Combine(p));
        bool HasFile(params string[] p) => File.Exists(Combine(p));
        bool AnyFile(string pattern) => Directory.EnumerateFiles(gameDir, pattern).Any();

        if (Has("renpy") || (Has("game") && Directory.EnumerateFiles(Combine("game"), "*.rpy*", SearchOption.AllDirectories).Any()))
            return Target.Find("renpy");
        if (HasFile("www", "js", "plugins.js") || HasFile("js", "plugins.js"))
            return Target.Find("rpgmaker");
        if (Directory.EnumerateDirectories(gameDir, "*_Data").Any(d => Directory.Exists(Path.Combine(d, "Managed"))) || AnyFile("UnityPlayer.dll"))
            return Target.Find("unity");
        if (AnyFile("*.pck") || HasFile("project.godot"))
            return Target.Find("godot");
        if (AnyFile("*.love") || HasFile("main.lua") || Has("Mods") || Has("mods"))
            return Target.Find("lua");
        return null;

        string Combine(params string[] p) => Path.Combine(new[] { gameDir }.Concat(p).ToArray());
    }

    // --- deep inspection: where the mod hook goes ------------------------------------------------
    public static List<string> Inspect(string gameDir, Target t)
    {
        // After this line each section is a heading with an item count followed by indented items.
        var lines = new List<string> { "engine: " + t.Title + " · language: " + t.Language };
        // Duplicates are removed before counting; beyond max the rest are summarised, so 30 labels
        // show 25 plus '… and 5 more'.
        void AddSection(string title, IEnumerable<string> items, int max = 25)
        {
            var all = items.Distinct().ToList();
            lines.Add($"{title} ({all.Count}):");
            lines.AddRange(all.Take(max).Select(i => "  " + i));
            if (all.Count > max) lines.Add($"  … and {all.Count - max} more");
        }
        string ToRelativePath(string p) => Path.GetRelativePath(gameDir, p).Replace('\\', '/');

        IEnumerable<string> Files(string dir, string pattern) =>
            Directory.Exists(dir) ? Directory.EnumerateFiles(dir, pattern, new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }) : Array.Empty<string>();
        // Yields capture group 1 of every matching line across all files, so each pattern passed
        // here must capture the wanted name in its first group.
        IEnumerable<string> Grep(IEnumerable<string> files, string regex) =>
            from n in files from l in File.ReadLines(n) let m = Regex.Match(l, regex) where m.Success select m.Groups[1].Value;

        switch (t.Id)
        {
            case "renpy":
                var rpy = Path.Combine(gameDir, "game");               // .rpy on disk, or .rpyc+.rpa after packaging
                var files = Files(rpy, "*.rpy").ToList();
                AddSection("scripts", files.Select(ToRelativePath));
                if (files.Count == 0 && Files(rpy, "*.rpyc").Any())
                    lines.Add("  only compiled .rpyc/.rpa found: decompile with unrpyc to read the story code");
                AddSection("labels (jump/call targets)", Grep(files, @"^\s*label\s+([\w.]+)"));
                AddSection("variables (use in set/add)", Grep(files, @"^\s*(?:default|define)\s+([\w.]+)\s*="));
                break;

            case "rpgmaker":
                // Uses www/ as the base when it exists, else the game root; plugins.js and
                // data/System.json are both read relative to it.
                string js = Directory.Exists(Path.Combine(gameDir, "www")) ? Path.Combine(gameDir, "www") : gameDir;
                string plugins = File.ReadAllText(Path.Combine(js, "js", "plugins.js"));
                // The regex expects a name key followed directly by a status key; plugins whose
                // status is false get the suffix (off).
                AddSection("plugins", Regex.Matches(plugins, @"""name""\s*:\s*""([^""]+)""\s*,\s*""status""\s*:\s*(true|false)")
                                     .Select(m => m.Groups[1].Value + (m.Groups[2].Value == "true" ? "" : " (off)")));
                var sys = Path.Combine(js, "data", "System.json");
                if (File.Exists(sys))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(sys));
                    IEnumerable<string> Named(string key, string api)
                    {
                        if (!doc.RootElement.TryGetProperty(key, out var arr)) return [];
                        // The array index is kept as the id and blank names are skipped: ['',
                        // 'Gold'] yields '$gameVariables.value(1) — Gold'.
                        return arr.EnumerateArray().Select((v, i) => (v.GetString() ?? "", i)).Where(x => x.Item1 != "").Select(x => $"{api}({x.i}) — {x.Item1}");
                    }
                    AddSection("variables (set $gameVariables.setValue / call)", Named("variables", "$gameVariables.value"));
                    AddSection("switches", Named("switches", "$gameSwitches.value"));
                }
                break;

            case "unity":
                // Takes the first *_Data folder that has a Managed subfolder; no
                // Assembly-CSharp.dll there is reported as an IL2CPP build.
                string managed = Directory.EnumerateDirectories(gameDir, "*_Data").Select(d => Path.Combine(d, "Managed")).FirstOrDefault(Directory.Exists);
                lines.Add(managed is not null && File.Exists(Path.Combine(managed, "Assembly-CSharp.dll"))
                    ? "game code: " + ToRelativePath(Path.Combine(managed, "Assembly-CSharp.dll")) + " (open in ILSpy or dnSpy to read classes)"
                    : "game code: IL2CPP build (no Assembly-CSharp.dll); use BepInEx 6 IL2CPP + Il2CppDumper");
                lines.Add(Directory.Exists(Path.Combine(gameDir, "BepInEx", "core")) ? "BepInEx: installed" : "BepInEx: not installed (needed to load .modx mods)");
                AddSection("plugins", Files(Path.Combine(gameDir, "BepInEx", "plugins"), "*.dll").Select(ToRelativePath));
                break;

            case "godot":
                AddSection("game packs", Directory.EnumerateFiles(gameDir, "*.pck").Select(ToRelativePath));
                AddSection("scripts", Files(gameDir, "*.gd").Select(ToRelativePath));
                AddSection("mods", Files(Path.Combine(gameDir, "mods"), "*.zip").Select(ToRelativePath));
                lines.Add("Godot Mod Loader must be set up in the game for mods/*.zip to load");
                break;

            // Any target other than the four cases above is inspected as Lua.
            default:                                                    // lua
                var lua = Files(gameDir, "*.lua").ToList();
                AddSection("scripts", lua.Select(ToRelativePath));
                AddSection("global functions (hook by wrapping)", Grep(lua, @"^\s*function\s+([\w.:]+)\s*\("));
                break;
        }
        return lines;
    }
}
