/*
 * Checks ModScript X from source to game folder. ModxDoc.Parse turns text into hooks, functions,
 * natives, shared values and Diags, and other calls take that doc: Sandbox.Run executes it, each
 * Target's Emit writes engine files from it, and ScriptGuard.Same compares two of them. Lang
 * translates single expressions and literals per language. Injector.Inject picks a target from a
 * folder's files, writes the mod and a record, and Eject takes them out again. Game builds
 * throwaway folder trees and Tree lists them, so a test can show that a folder ends exactly as it
 * began.
 */
using System.Text;
using System.Text.Json.Nodes;
using Xunit;
using ModLaunch.Creator;
using ModLaunch.Views;
using ModScriptX;

namespace ModLaunch.Tests;

/// <summary>ModScript X: parsing, the sandbox, the targets' code, and putting a mod into a game folder and out.</summary>
public class ModScriptXTests
{
    /// <summary>
    /// Shared sample mod: two lets become shared values, pay uses bonus, and the hooks run start
    /// once and then tick. Traced, pay(2) is 2 * 5 = 10.
    /// </summary>
    const string Mod = """
        mod "Demo"
        version 1.0.0
        let bonus = 5
        let names = ["a", "b"]

        fn pay(w) {
            return w * bonus
        }

        native python {
            print("hi")
        }

        hook start {
            say "Start {bonus}"
            gold += pay(2)
        }

        hook tick {
            add ticks 1
            log "tick {ticks}"
        }
        """;

    /// <summary>
    /// Each argument is a path relative to a new temp folder. A trailing '/' makes a directory;
    /// anything else is a file holding "x", with its parents created. With no arguments the folder
    /// stays empty.
    /// </summary>
    static string Game(params string[] files)
    {
        var root = DataDir.Temp();
        foreach (var f in files)
        {
            var path = Path.Combine(root, f);
            if (f.EndsWith('/')) Directory.CreateDirectory(path);
            else { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, "x"); }
        }
        return root;
    }

    /// <summary>
    /// Lists every file and folder below root with '/' separators, sorted, so two listings compare
    /// equal whatever the platform's separator.
    /// </summary>
    static List<string> Tree(string root) =>
        [.. Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(root, f).Replace('\\', '/')).Order()];

    [Fact]
    public void ParseGivesTheModsPartsAndErrorsAtTheirLines()
    {
        var doc = ModxDoc.Parse(Mod);
        Assert.True(doc.Ok, string.Join("; ", doc.Diags));
        Assert.Equal(["start", "tick"], doc.Hooks.Select(h => h.Event));
        Assert.Equal("pay", doc.Functions.Single().Name);
        Assert.Equal("python", doc.Natives.Single().Lang);
        // Shared keeps the order of the lets, and each value is JSON: a long 5 and an array.
        Assert.Equal(["bonus", "names"], doc.Shared.Select(s => s.key));
        Assert.Equal(5, doc.Shared[0].value.GetValue<long>());
        Assert.Equal("[\"a\",\"b\"]", doc.Shared[1].value.ToJsonString());

        // Three faults: break outside a loop at 3, an unknown hook at 5, and a hook opened at 7
        // that never closes.
        var bad = ModxDoc.Parse("mod \"Bad\"\nhook start {\n    break\n}\nhook dance {\n}\nhook tick {\n    say \"x\"\n");
        var errors = bad.Diags.Where(d => !d.Warning).Select(d => (d.Line, d.Message)).ToList();
        Assert.Contains((3, "'break' outside of a loop"), errors);
        Assert.Contains(errors, e => e.Line == 5 && e.Message.StartsWith("unknown hook 'dance'"));
        Assert.Contains((7, "err.openBrace"), errors);

        // a piece's setting: a \ that starts no escape is an error at its line, a number too big for a long a double
        Assert.Contains(ModxDoc.Parse("mod \"W\"\nuse \"Welcome\" (text = \"C:\\q\")\n").Diags, d => d.Line == 2 && !d.Warning);
        // 1e20 is beyond long's range, so the setting is read as a double.
        Assert.Equal(1e20, ModxDoc.Parse("mod \"N\"\nuse \"Double gold\" (gold_bonus = 100000000000000000000)\n").Shared.Single().value.GetValue<double>());
    }

    [Fact]
    public void SandboxRunsHooksTicksAndStopsAnEndlessLoop()
    {
        // Output lines are tagged with the hook and, for ticks, the tick number.
        var r = Sandbox.Run(ModxDoc.Parse(Mod));
        Assert.True(r.Ok, string.Join("; ", r.Errors));
        Assert.Contains("[start] 💬 Start 5", r.Output);
        // Exactly three tick lines appear, and ticks counts up 1, 2, 3 through the add.
        Assert.Equal(["[tick 1] tick 1", "[tick 2] tick 2", "[tick 3] tick 3"], r.Output.Where(l => l.StartsWith("[tick")));
        // gold ends at pay(2) = 10, held as a double.
        Assert.Equal(10.0, r.Vars["gold"]);

        // An endless loop is cut by a step limit: the run is not Ok and its one error says "too
        // many steps".
        var endless = Sandbox.Run(ModxDoc.Parse("mod \"Loop\"\nhook start {\n    while true {\n        add n 1\n    }\n}\n"));
        Assert.False(endless.Ok);
        Assert.StartsWith("too many steps", endless.Errors.Single(e => !e.Warning).Message);

        var record = Sandbox.Run(ModxDoc.Parse("mod \"R\"\nlet p = {\"a\": 1}\nhook start {\n    log p.hp\n    set p.hp = 5\n    log p.hp\n}\n"));
        Assert.Equal(["[start] 0", "[start] 5"], record.Output);                               // a field read before it is set goes into the record
        // Reading and setting p.hp adds no separate variable; only p is in Vars.
        Assert.Equal(["p"], record.Vars.Keys);
    }

    [Fact]
    public void EachTargetWritesItsOwnPathsAndRefusesItsReservedWords()
    {
        // Emit is called with null as its second argument, and each target's file paths embed the
        // mod name Demo.
        var paths = Target.All.ToDictionary(t => t.Id, t => t.Emit(ModxDoc.Parse(Mod), null).Select(f => f.Path).ToList());
        Assert.Equal(["game/modscript_Demo.rpy"], paths["renpy"]);
        Assert.Equal(["js/plugins/ModScript_Demo.js"], paths["rpgmaker"]);
        Assert.Equal(["BepInEx/modscript/Demo/ModScript_Demo.cs", "BepInEx/modscript/Demo/ModScript_Demo.csproj"], paths["unity"]);
        Assert.Equal(["mods/ModScript-Demo.zip"], paths["godot"]);
        Assert.Equal(["mods/Demo.lua"], paths["lua"]);
        Assert.Equal(["Binaries/Win64/Mods/ModScript_Demo/Scripts/main.lua", "Binaries/Win64/Mods/ModScript_Demo/enabled.txt"], paths["unreal"]);
        Assert.Equal(["www/js/modscript_Demo.js"], paths["html5"]);
        Assert.Equal(["reframework/autorun/modscript_Demo.lua"], paths["reengine"]);

        // function is a reserved word in Lua but not in Python.
        var reserved = "mod \"R\"\nlet function = 1\nhook start {\n    log function\n}\n";
        var lua = ModxDoc.Parse(reserved);
        Target.Find("lua")!.Emit(lua, null);
        Assert.Contains(lua.Diags, d => !d.Warning && d.Line == 0 && d.Message.StartsWith("'function' is a reserved word in lua"));
        var python = ModxDoc.Parse(reserved);
        Target.Find("renpy")!.Emit(python, null);
        Assert.True(python.Ok);
    }

    [Fact]
    public void LangWritesExpressionsForEachLanguage()
    {
        // not binds to the whole comparison, so the translation puts it in parentheses before and.
        Assert.Equal("!(a == b) && c", Lang.For("javascript").Expr("not a == b and c"));
        Assert.Equal("not (a == b) and c", Lang.For("python").Expr("not a == b and c"));
        Assert.Equal("a ~= nil", Lang.For("lua").Expr("a != null"));
        // An interpolated string becomes concatenation, and every non-string part is wrapped in
        // tostring.
        Assert.Equal("(\"hp \" .. tostring(hp)) .. tostring(1)", Lang.For("lua").Expr("\"hp {hp}\" + 1"));
        Assert.Equal("str(a) + \"!\"", Lang.For("gdscript").Expr("a + \"!\""));
        Assert.Equal("(\"\" + (gold) + \" gold\")", Lang.CSharp.Expr("\"{gold} gold\""));
        // C# division casts its left side to double, so len(items) / 2 is not integer division.
        Assert.Equal("(double)(mx_len(items)) / 2", Lang.CSharp.Expr("len(items) / 2"));
        Assert.Equal("give(x[0], [1, True, None])", Lang.For("python").Expr("give(x[0], [1, true, null])"));
        Assert.Equal("{1, 2}", Lang.For("lua").Expr("[1, 2]"));
        // Each doubled brace stands for one literal brace: the eight braces in the source become
        // four in the output.
        Assert.Equal("\"{{x}}\"", Lang.For("javascript").Expr("\"{{{{x}}}}\""));
        // Unbalanced input throws FormatException instead of returning a partial translation.
        Assert.Throws<FormatException>(() => Lang.For("lua").Expr("(a + "));

        Assert.Equal("new System.Collections.Generic.Dictionary<string, dynamic> { [\"k\"] = new System.Collections.Generic.List<dynamic> { 1, 2.5 } }",
            Lang.CSharp.Literal(JsonNode.Parse("{\"k\": [1, 2.5]}")));
        Assert.Equal("{[\"k\"] = true}", Lang.For("lua").Literal(JsonNode.Parse("{\"k\": true}")));
        // TypeOf maps an integer to long, a fraction to double, string and bool to themselves, and
        // anything else, here an array, to dynamic.
        Assert.Equal(["long", "double", "string", "bool", "dynamic"],
            new[] { "5", "1.5", "\"s\"", "true", "[1]" }.Select(j => Lang.CSharp.TypeOf(JsonNode.Parse(j))));
    }

    [Fact]
    public void InjectIntoRenPyWritesTheScriptAndEjectLeavesTheGamesFiles()
    {
        // game/script.rpy and a renpy folder make Inject choose the renpy target.
        var root = Game("game/script.rpy", "renpy/common.rpy");
        var before = Tree(root);
        var r = Injector.Inject(Mod, root);
        Assert.Equal("renpy", r.Target?.Id);
        Assert.Equal(["game/modscript_Demo.rpy"], r.Files);
        Assert.Contains("config.start_callbacks.append(_modx_Demo_start)", File.ReadAllText(Path.Combine(root, "game", "modscript_Demo.rpy")));
        // Inject also records the mod and its target in .modscript/<name>.json.
        var record = JsonNode.Parse(File.ReadAllText(Path.Combine(root, ".modscript", "Demo.json")))!;
        Assert.Equal("renpy", record["target"]!.ToString());
        File.WriteAllText(Path.Combine(root, "game", "modscript_Demo.rpyc"), "compiled");       // what Ren'Py leaves beside it

        Injector.Eject(r.Doc.Id, root);
        // The compiled .rpyc written beside the script and the .modscript record are both gone
        // after Eject, so the tree matches the one from before Inject.
        Assert.Equal(before, Tree(root));
    }

    [Fact]
    public void AnRpgMakerPluginJoinsPluginsJsAndLeavesOnEject()
    {
        // www/js/rpg_core.js marks the folder for the rpgmaker target; plugins.js holds one other
        // plugin.
        var root = Game("www/js/rpg_core.js");
        var plugins = Path.Combine(root, "www", "js", "plugins.js");
        var list = "var $plugins =\n[\n{\"name\":\"Other\",\"status\":true,\"description\":\"\",\"parameters\":{}}\n];\n";
        File.WriteAllText(plugins, list);
        var r = Injector.Inject(Mod, root);
        Assert.Equal("rpgmaker", r.Target?.Id);
        Assert.Equal("registered ModScript_Demo in plugins.js", r.Note);
        Assert.Contains("\"name\":\"ModScript_Demo\"", File.ReadAllText(plugins));
        Assert.True(File.Exists(Path.Combine(root, "www", "js", "plugins", "ModScript_Demo.js")));

        Injector.Eject(r.Doc.Id, root);
        // Eject restores plugins.js byte for byte and removes the plugins folder that Inject
        // created.
        Assert.Equal(list, File.ReadAllText(plugins));
        Assert.False(Directory.Exists(Path.Combine(root, "www", "js", "plugins")));
    }

    [Fact]
    public void AFolderThatCannotTakeTheModGetsNothingOrTheLoadersNote()
    {
        var unity = Game("Game_Data/Managed/Assembly-CSharp.dll", "UnityPlayer.dll");
        var r = Injector.Inject(Mod, unity);
        Assert.Equal("unity", r.Target?.Id);
        // A Unity folder without the loader still chooses the unity target, and Note says what to
        // install first.
        Assert.Equal("BepInEx is not installed in this game: install BepInEx 5 first", r.Note);

        var guarded = Game("Game_Data/Managed/Assembly-CSharp.dll", "UnityPlayer.dll", "EasyAntiCheat/EasyAntiCheat_Setup.exe");
        var before = Tree(guarded);
        // An EasyAntiCheat folder gets no target, and its tree is left exactly as it was.
        Assert.Null(Injector.Inject(Mod, guarded).Target);
        Assert.Equal(before, Tree(guarded));

        var renpy = Game("game/script.rpy", "renpy/");
        before = Tree(renpy);
        Assert.False(Injector.Inject("mod \"Broken\"\nhook start {\n    say \"x\"\n", renpy).Doc.Ok);           // not closed
        var unreadable = Injector.Inject("mod \"Broken\"\nhook start {\n    gold += (5\n}\n", renpy);                // Emit cannot write it
        Assert.False(unreadable.Doc.Ok);
        // Neither broken mod, whether it fails to parse or cannot be emitted, writes anything into
        // the game.
        Assert.Equal(before, Tree(renpy));
    }

    [Fact]
    public void UnityPluginsDeclareTheGameValuesTheyRead()
    {
        var arena = ModxDoc.Parse(CreatorPage.ArenaExample());
        Assert.True(arena.Ok, string.Join("; ", arena.Diags));
        Assert.Equal("unity", arena.Engine);
        var code = Target.Find("unity")!.Emit(arena, null)[0].Text;
        // Game values the script reads are declared as public static dynamic fields starting at 0.
        Assert.Contains("public static dynamic wave = 0;", code);
        Assert.Contains("public static dynamic streak = 0;", code);
        Assert.DoesNotContain("dynamic gained = 0", code);                                      // a let stays local

        // A difficulty template for unity with start and tick hooks is parsed and emitted the same
        // way.
        var hard = ModxDoc.Parse(XProjects.Template(new XProject { Name = "Hard", Kind = "difficulty", Target = "unity", Events = ["start", "tick"] }));
        var unity = Target.Find("unity")!.Emit(hard, null)[0].Text;
        Assert.Contains("public static dynamic health = 0;", unity);
        Assert.Contains("public static dynamic enemy_damage = 0;", unity);
        Assert.DoesNotContain("dynamic scale = 0", unity);                                      // a shared value is declared with its type
    }

    [Fact]
    public void GuardKeepsTheOriginalAndSameIgnoresLayout()
    {
        var raw = Encoding.UTF8.GetBytes(Mod);
        // Protect returns the packed bytes and a report, and Unpack gives back the original bytes.
        var (packed, report) = ScriptGuard.Protect("demo.modx", raw);
        Assert.NotEqual(raw, packed);
        Assert.Equal(raw, ScriptGuard.Unpack(packed));
        // Bytes with no guard header pass through Unpack unchanged.
        Assert.Equal(raw, ScriptGuard.Unpack(raw));                                               // a copy with no header
        // The report holds the kind from the file extension, the byte length and the lowercase hex
        // SHA-256 of the raw bytes.
        Assert.Equal(new ScriptGuard.Report("modx", raw.Length, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(raw)).ToLowerInvariant()), report);
        Assert.Equal(report, ScriptGuard.Report.From(report!.Json()));
        // Bytes starting with the zip signature "PK" 3 4 get the guard kind "zip" whatever the
        // file name.
        Assert.Equal("zip", ScriptGuard.Protect("a.bin", [(byte)'P', (byte)'K', 3, 4, 0]).Guard!.Kind);

        // Same layout changes: a leading comment, two-space indents and extra blank lines.
        var reformatted = "# the same mod\n" + Mod.Replace("    ", "  ").Replace("\n\n", "\n\n\n");
        // Same compares parsed docs, so layout does not matter, but changing bonus from 5 to 6
        // does.
        Assert.True(ScriptGuard.Same(ModxDoc.Parse(Mod), ModxDoc.Parse(reformatted)));
        Assert.False(ScriptGuard.Same(ModxDoc.Parse(Mod), ModxDoc.Parse(Mod.Replace("let bonus = 5", "let bonus = 6"))));
    }

    [Fact]
    public void ScanNamesTheEngineOfAFolder()
    {
        Assert.Equal("unity-mono", Bridge.Scan(Game("Game_Data/Managed/Assembly-CSharp.dll", "UnityPlayer.dll")).Engine);
        Assert.Equal("renpy", Bridge.Scan(Game("game/script.rpy", "renpy/")).Engine);
        var unreal = Bridge.Scan(Game("Proj/Content/Paks/Proj.pak", "Proj/Binaries/Win64/Proj-Win64-Shipping.exe", "Proj/Binaries/Win64/ue4ss/UE4SS.dll"));
        // A UE4SS.dll under Binaries/Win64 makes the Unreal folder report its loader as ready.
        Assert.Equal(("unreal", true), (unreal.Engine, unreal.LoaderReady));
        var empty = Bridge.Scan(Game());
        // An empty folder scans as "generic", while Engines.Detect gives null for one.
        Assert.Equal("generic", empty.Engine);
        Assert.Null(Engines.Detect(Game()));
    }
}
