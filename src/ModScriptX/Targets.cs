/*
 * Turns a parsed ModxDoc into mod files for several game engines, one sealed Target subclass per
 * engine. Each Emit writes source text through a Code writer in a near-fixed order: header, shared
 * variables, prelude, native blocks, functions, then hook routines. It wires the hook events
 * (ready, start, load, tick) onto that engine's own callbacks and returns output paths relative to
 * the game folder, often chosen by probing gameDir. Some targets add AfterInstall and AfterEject,
 * which edit or remove files in the game folder. Unity also writes a project file and builds it,
 * and Godot packs its output into an in-memory zip.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ModScriptX;

// ---------------- targets ----------------

sealed class RenPy : Target
{
    public override string Id => "renpy";
    public override string Title => "Ren'Py";
    public override string Language => "python";

    /// <summary>
    /// All output sits inside one init python block, so shared variables become store globals that
    /// the hook functions below reach through a global statement.
    /// </summary>
    public override List<OutFile> Emit(ModxDoc d, string? gameDir)
    {
        Warn(d);
        var w = new Code("    ");
        w.Raw(Header(d, "#"));
        w.Line("init 999 python:");
        w.In();
        foreach (var (name, init) in d.Shared) w.Line($"{name} = {L.Literal(init)}");
        Prelude(w, d);
        foreach (var native in NativeCode(d)) w.Block(native);
        Functions(w, d, s => "renpy.notify(" + s + ")", s => "print(" + s + ")");
        foreach (var h in d.Hooks)
        {
            // The name joins id and event, so id "coins" with event "tick" gives _modx_coins_tick.
            // Each registration line follows its own def, so two hooks on one event still register
            // both bodies even though the second def rebinds the name.
            string fn = "_modx_" + d.Id + "_" + h.Event;
            w.Line("def " + fn + "(*args):");
            w.In();
            var glob = Globals(h.Body, []);
            // Python treats any name assigned inside a function as local, so names the body
            // assigns must be declared global to update the shared values; when there are none the
            // line is left out.
            if (glob.Count > 0) w.Line("global " + string.Join(", ", glob));
            Body(w, h.Body, s => "renpy.notify(" + s + ")", s => "print(" + s + ")");
            w.Out();
            // ready runs immediately while the init block executes, start and load join Ren'Py's
            // callback lists, and every other event, tick included, becomes a periodic callback.
            w.Line(h.Event switch
            {
                "ready" => fn + "()",
                "start" => "config.start_callbacks.append(" + fn + ")",
                "load" => "config.after_load_callbacks.append(" + fn + ")",
                _ => "config.periodic_callbacks.append(" + fn + ")",
            });
        }
        // Python rejects an empty indented block, so pass keeps the init python body valid when
        // the document has no shared values, hooks, functions or native code.
        if (d.Shared.Count == 0 && d.Hooks.Count == 0 && d.Functions.Count == 0 && !NativeCode(d).Any()) w.Line("pass");
        return [new OutFile("game/modscript_" + d.Id + ".rpy", w.ToString())];
    }

    // eject also removes the compiled cache Ren'Py writes beside the script
    public override void AfterEject(string id, string? gameDir)
    {
        // Requires a game directory. The cache name mirrors the game/modscript_<id>.rpy path
        // written by Emit, with the extension swapped to .rpyc.
        string cache = Path.Combine(gameDir!, "game", "modscript_" + id + ".rpyc");
        if (File.Exists(cache)) File.Delete(cache);
    }

}

sealed class RpgMaker : Target
{
    public override string Id => "rpgmaker";
    public override string Title => "RPG Maker MV/MZ";
    public override string Language => "javascript";
    protected override string[] Aliases => ["rpgmv", "rpgmz"];

    static string JsDir(string? gameDir)
    {
        if (gameDir == null) return "js";
        // A game folder with www/js gets that path, otherwise js; with no game directory the
        // result is js.
        return Directory.Exists(Path.Combine(gameDir, "www", "js")) ? "www/js" : "js";
    }

    /// <summary>
    /// The same name is used for the output file, the plugins.js entry and the lookup in
    /// AfterEject, so all three stay in step.
    /// </summary>
    static string PluginName(string id) => "ModScript_" + id;

    public override List<OutFile> Emit(ModxDoc d, string? gameDir)
    {
        Warn(d);
        var w = new Code("  ");
        w.Raw("//=============================================================================\n");
        w.Raw(Header(d, "//"));
        w.Raw("//=============================================================================\n");
        w.Raw($"/*:\n * @target MZ\n * @plugindesc {Meta(d.About != "" ? d.About : d.Name)} (ModScript X)\n * @author {(d.Author != "" ? Meta(d.Author) : "ModScript X")}\n */\n");
        // Wrapping everything in an immediately invoked arrow function keeps the let and const
        // names out of the global scope shared with other plugins.
        w.Line("(() => {");
        w.In();
        w.Line("\"use strict\";");
        foreach (var (name, init) in d.Shared) w.Line($"let {name} = {L.Literal(init)};");
        Prelude(w, d);
        foreach (var native in NativeCode(d)) w.Block(native);
        Functions(w, d, s => "$gameMessage.add(String(" + s + "))", s => "console.log(" + s + ")");
        foreach (var h in d.Hooks)
        {
            w.Line("const " + h.Event + " = () => {");
            w.In();
            Declare(w, [h.Body], []);
            Body(w, h.Body, s => "$gameMessage.add(String(" + s + "))", s => "console.log(" + s + ")");
            w.Out();
            w.Line("};");
            // Each event names an object and method to wrap; ready has none and is simply called
            // once when the plugin script runs.
            var (obj, method, args) = h.Event switch
            {
                "start" => ("DataManager", "setupNewGame", ""),
                "load" => ("DataManager", "extractSaveContents", "contents"),
                "tick" => ("Scene_Map.prototype", "update", ""),
                _ => ("", "", ""), // ready
            };
            if (obj == "") w.Line(h.Event + "();");
            else
            {
                // The original method is saved under a name such as _tick_update. The replacement
                // calls it first with the same this and arguments, then runs the hook and returns
                // the original result. For tick this replaces Scene_Map.prototype.update, so the
                // hook runs on every map update.
                string orig = "_" + h.Event + "_" + method;
                w.Line($"const {orig} = {obj}.{method};");
                // The named parameter only shapes the signature; apply with arguments forwards
                // every argument the engine passes.
                w.Line($"{obj}.{method} = function({args}) {{");
                w.In();
                w.Line("const result = " + orig + ".apply(this, arguments);");
                w.Line(h.Event + "();");
                w.Line("return result;");
                w.Out();
                w.Line("};");
            }
        }
        w.Out();
        w.Line("})();");
        // For example, id "coins" with a www/js folder gives www/js/plugins/ModScript_coins.js.
        return [new OutFile(JsDir(gameDir) + "/plugins/" + PluginName(d.Id) + ".js", w.ToString())];
    }

    // RPG Maker only loads plugins listed in www/js/plugins.js
    public override string? AfterInstall(ModxDoc d, string? gameDir)
    {
        string file = Path.Combine(gameDir!, JsDir(gameDir), "plugins.js");
        if (!File.Exists(file)) return "plugins.js not found: enable the plugin in the RPG Maker editor";
        string txt = File.ReadAllText(file);
        string name = PluginName(d.Id);
        // The search uses the compact form that ToJsonString produces below, so a second install
        // finds the entry written by the first and returns null with no message.
        if (txt.Contains("\"name\":\"" + name + "\"")) return null;
        // editing the array: insert our entry before its closing bracket
        int close = txt.LastIndexOf(']');
        if (close < 0) return "plugins.js has an unexpected format: enable the plugin in the RPG Maker editor";
        var entry = new JsonObject
        {
            ["name"] = name,
            ["status"] = true,
            ["description"] = d.About,
            ["parameters"] = new JsonObject(),
        }.ToJsonString();
        // Trimming lets the separator depend on the array being empty. "[\n]" gives a head ending
        // in "[", so only a newline is added; otherwise a comma and newline follow the previous
        // entry.
        string head = txt[..close].TrimEnd();
        string sep = head.EndsWith('[') ? "\n" : ",\n";
        // txt[close..] keeps the closing bracket and everything after it, so text such as a
        // trailing semicolon survives.
        File.WriteAllText(file, head + sep + entry + "\n" + txt[close..]);
        return "registered " + name + " in plugins.js";
    }

    public override void AfterEject(string id, string? gameDir)
    {
        string file = Path.Combine(gameDir!, JsDir(gameDir), "plugins.js");
        if (!File.Exists(file)) return;
        var lines = File.ReadAllLines(file).ToList();
        // Only the first line containing the compact name entry is removed, matching the
        // single-line entry AfterInstall writes.
        int i = lines.FindIndex(l => l.Contains("\"name\":\"" + PluginName(id) + "\""));
        if (i < 0) return;
        lines.RemoveAt(i);
        // If the removed entry was the last one, the line now before the closing bracket keeps a
        // trailing comma, which is stripped. For example "{a}," "{ours}" "]" becomes "{a}" "]".
        if (i < lines.Count && lines[i].TrimStart().StartsWith(']') && i > 0)
            lines[i - 1] = lines[i - 1].TrimEnd().TrimEnd(',');
        File.WriteAllLines(file, lines);
    }
}

sealed class Unity : Target
{
    public override string Id => "unity";
    public override string Title => "Unity (BepInEx 5)";
    public override string Language => "csharp";
    protected override string[] Aliases => ["bepinex"];

    public override List<OutFile> Emit(ModxDoc d, string? gameDir)
    {
        Warn(d);
        // The class name is also the assembly name and the folder and file name; AfterInstall and
        // AfterEject rebuild the same string from the id.
        string cls = "ModScript_" + d.Id;
        var w = new Code("    ");
        w.Raw(Header(d, "//"));
        w.Line("using BepInEx;");
        w.Line("using UnityEngine;");
        w.Line("using UnityEngine.SceneManagement;");
        w.Line("");
        // The plugin GUID is the lower-cased id behind a modscript. prefix; name and version go
        // through Plain.
        w.Line($"[BepInPlugin(\"modscript.{d.Id.ToLowerInvariant()}\", {Plain(d.Name)}, {Plain(d.Version)})]");
        w.Line($"public class {cls} : BaseUnityPlugin");
        w.Line("{");
        w.In();
        // Each shared variable becomes a static field whose C# type comes from its initial value.
        foreach (var (name, init) in d.Shared) w.Line($"public static {Lang.CSharp.TypeOf(init)} {name} = {L.Literal(init)};");
        // names the hooks and functions assign without declaring them
        foreach (var v in GameVars(d)) w.Line("public static dynamic " + v + " = 0;");
        Prelude(w, d);
        foreach (var native in NativeCode(d)) w.Block(native);
        Functions(w, d, s => "Logger.LogMessage(" + s + ")", s => "Logger.LogInfo(" + s + ")");
        // The event set only decides which Unity wiring lines appear; the On methods below are
        // written for every event in ModxDoc.Events, empty when no hook uses it.
        var events = d.Hooks.Select(h => h.Event).ToHashSet();
        // start fires once, on the first scene load
        w.Line("bool _started;");
        w.Line("void Awake()");
        w.Line("{");
        w.In();
        if (events.Contains("start") || events.Contains("load"))
            w.Line("SceneManager.sceneLoaded += (scene, mode) => { if (!_started) { _started = true; OnStart(); } OnLoad(); };");
        w.Line("OnReady();");
        w.Out();
        w.Line("}");
        // Update is Unity's per-frame message, so tick hooks run once per frame.
        if (events.Contains("tick")) w.Line("void Update() => OnTick();");
        foreach (string ev in ModxDoc.Events)
        {
            // For example, "tick" becomes OnTick. All hooks of one event share this method, their
            // bodies appended in document order after a single Declare over all of them.
            w.Line("void On" + char.ToUpperInvariant(ev[0]) + ev[1..] + "()");
            w.Line("{");
            w.In();
            var hooks = d.Hooks.Where(h => h.Event == ev).ToList();
            Declare(w, hooks.Select(h => h.Body), []);
            foreach (var h in hooks) Body(w, h.Body, s => "Logger.LogMessage(" + s + ")", s => "Logger.LogInfo(" + s + ")");
            w.Out();
            w.Line("}");
        }
        w.Out();
        w.Line("}");

        // Without a detected Managed folder a placeholder path under $(GameDir) is used; the path
        // is XML-escaped because it goes inside HintPath.
        string managed = System.Security.SecurityElement.Escape(FindManaged(gameDir) ?? "$(GameDir)/Game_Data/Managed");

        // The build writes straight into BepInEx/plugins/<class>/. Private false keeps the game
        // and loader DLLs out of the output, and CopyLocalLockFileAssemblies copies the NuGet
        // package DLL beside the plugin.
        string proj = $"""
            <Project Sdk="Microsoft.NET.Sdk">
              <!-- {Meta(d.Name)}: generated by ModScript X. Build: dotnet build -c Release -->
              <PropertyGroup>
                <TargetFramework>netstandard2.0</TargetFramework>
                <AssemblyName>{cls}</AssemblyName>
                <LangVersion>latest</LangVersion>
                <GameDir>{System.Security.SecurityElement.Escape(gameDir ?? "PATH-TO-GAME")}</GameDir>
                <OutputPath>$(GameDir)/BepInEx/plugins/{cls}/</OutputPath>
                <AppendTargetFrameworkToOutputPath>false</AppendTargetFrameworkToOutputPath>
                <CopyLocalLockFileAssemblies>true</CopyLocalLockFileAssemblies>
              </PropertyGroup>
              <ItemGroup>
                <!-- ModScript X 2: let, fn and built-ins use dynamic -->
                <PackageReference Include="Microsoft.CSharp" Version="4.7.0" />
                <Reference Include="BepInEx"><HintPath>$(GameDir)/BepInEx/core/BepInEx.dll</HintPath><Private>false</Private></Reference>
                <Reference Include="UnityEngine"><HintPath>{managed}/UnityEngine.dll</HintPath><Private>false</Private></Reference>
                <Reference Include="UnityEngine.CoreModule"><HintPath>{managed}/UnityEngine.CoreModule.dll</HintPath><Private>false</Private></Reference>
              </ItemGroup>
            </Project>

            """;
        return
        [
            new OutFile($"BepInEx/modscript/{d.Id}/{cls}.cs", w.ToString()),
            new OutFile($"BepInEx/modscript/{d.Id}/{cls}.csproj", proj)
        ];
    }

    static string? FindManaged(string? gameDir)
        => gameDir == null ? null : Directory.EnumerateDirectories(gameDir, "*_Data").Select(p => Path.Combine(p, "Managed")).FirstOrDefault(Directory.Exists)?.Replace('\\', '/');

    public override string? AfterInstall(ModxDoc d, string? gameDir)
    {
        // Requires a game directory; without BepInEx/core the build would miss BepInEx.dll.
        if (!Directory.Exists(Path.Combine(gameDir!, "BepInEx", "core")))
            return "BepInEx is not installed in this game: install BepInEx 5 first";
        string cls = "ModScript_" + d.Id;
        // When a compile delegate is set, the emitted .cs is compiled directly into the plugins
        // folder; a null result means success and any other string is the build log.
        if (CompileCSharp != null)
        {
            string dir = Path.Combine(gameDir!, "BepInEx", "modscript", d.Id);
            string src = File.ReadAllText(Path.Combine(dir, cls + ".cs"));
            string? log = CompileCSharp(src, cls, Path.Combine(gameDir!, "BepInEx", "plugins", cls), gameDir!);
            return log == null ? "built into BepInEx/plugins/" + cls : "build failed:\n" + log;
        }
        string proj = Path.Combine(gameDir!, "BepInEx", "modscript", d.Id, cls + ".csproj");
        try
        {
            // Falls back to the dotnet CLI on the generated csproj, whose OutputPath already
            // points at the plugins folder.
            var psi = new ProcessStartInfo("dotnet") { ArgumentList = { "build", proj, "-c", "Release", "-nologo", "-v", "q" }, RedirectStandardOutput = true, RedirectStandardError = true };
            using var p = Process.Start(psi)!;
            // Both streams are read to the end before WaitForExit, so ExitCode is only read after
            // the process is done; the joined text becomes the failure message.
            string so = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode == 0 ? "built into BepInEx/plugins/" + cls : "build failed:\n" + so.Trim();
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return "install the .NET SDK and run: dotnet build \"" + proj + "\"";
        }
    }

    public override void AfterEject(string id, string? gameDir)
    {
        // Only letters, digits and underscores pass, so ids such as "../x" are refused and the
        // deletions below stay under the plugins and modscript folders.
        if (!Regex.IsMatch(id, @"^[\p{L}\p{Nd}_]+$")) return;
        string plugins = Path.Combine(gameDir!, "BepInEx", "plugins");
        // Loose build files at the plugins root are removed first, then the plugin's output folder
        // and its generated source folder are deleted recursively.
        foreach (string ext in new[] { ".dll", ".pdb", ".deps.json" })
        {
            string f = Path.Combine(plugins, "ModScript_" + id + ext);
            if (File.Exists(f)) File.Delete(f);
        }
        foreach (string dir in new[] { Path.Combine(plugins, "ModScript_" + id), Path.Combine(gameDir!, "BepInEx", "modscript", id) })
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }
}

sealed class Godot : Target
{
    public override string Id => "godot";
    public override string Title => "Godot (Godot Mod Loader)";
    public override string Language => "gdscript";
    /// <summary>
    /// Only these three events are offered for Godot; load has no mapping here.
    /// </summary>
    public override string[] Events => ["ready", "start", "tick"];

    public override List<OutFile> Emit(ModxDoc d, string? gameDir)
    {
        Warn(d);
        // The author loses every non-word character to form the namespace, so "A. B" with id
        // "coins" gives namespace "AB" and folder "AB-coins"; an empty author becomes "ModScript".
        string author = d.Author != "" ? Regex.Replace(d.Author, @"[^\w]", "") : "ModScript";
        string ns = author + "-" + d.Id;
        var w = new Code("\t");
        w.Raw(Header(d, "#"));
        w.Line("extends Node");
        w.Line("");
        foreach (var (name, init) in d.Shared) w.Line($"var {name} = {L.Literal(init)}");
        foreach (var v in GameVars(d)) w.Line("var " + v + " = 0");
        Prelude(w, d);
        foreach (var native in NativeCode(d)) w.Block(native);
        Functions(w, d, s => "print(" + s + ")", s => "print(" + s + ")");
        // Writes one GDScript function per event only when hooks exist, merging their bodies.
        // ready maps to _init when the node is created, start to _ready when it enters the tree,
        // and tick to _process each frame.
        void Fn(string sig, string ev)
        {
            var hooks = d.Hooks.Where(h => h.Event == ev).ToList();
            if (hooks.Count == 0) return;
            w.Line(sig);
            w.In();
            Declare(w, hooks.Select(h => h.Body), []);
            foreach (var h in hooks) Body(w, h.Body, s => "print(" + s + ")", s => "print(" + s + ")");
            w.Out();
        }
        Fn("func _init():", "ready");
        Fn("func _ready():", "start");
        Fn("func _process(_delta):", "tick");
        var manifest = new System.Text.Json.Nodes.JsonObject
        {
            ["name"] = d.Id,
            ["namespace"] = author,
            ["version_number"] = d.Version,
            ["description"] = d.About,
            ["website_url"] = "",
            ["dependencies"] = new System.Text.Json.Nodes.JsonArray(),
            ["extra"] = new System.Text.Json.Nodes.JsonObject
            {
                ["godot"] = new System.Text.Json.Nodes.JsonObject
                {
                    ["authors"] = new System.Text.Json.Nodes.JsonArray(d.Author),
                    ["compatible_mod_loader_version"] = new System.Text.Json.Nodes.JsonArray("6.0.0"),
                    ["compatible_game_version"] = new System.Text.Json.Nodes.JsonArray(),
                    ["incompatibilities"] = new System.Text.Json.Nodes.JsonArray(),
                    ["load_before"] = new System.Text.Json.Nodes.JsonArray(),
                    ["tags"] = new System.Text.Json.Nodes.JsonArray(),
                    ["config_schema"] = new System.Text.Json.Nodes.JsonObject(),
                    ["description_rich"] = "",
                    ["image"] = null,
                },
            },
        }.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        // leaveOpen keeps the memory stream usable after the archive is disposed. Disposal writes
        // the zip directory, so ToArray has to come after the inner using block.
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            void Add(string path, string text)
            {
                // Each entry stream is closed before the next CreateEntry, since an archive in
                // Create mode allows only one open entry at a time.
                using var s = zip.CreateEntry(path).Open();
                s.Write(Encoding.UTF8.GetBytes(text));
            }
            Add("mods-unpacked/" + ns + "/mod_main.gd", w.ToString());
            Add("mods-unpacked/" + ns + "/manifest.json", manifest);
        }
        // The zip is returned as bytes, with the text left empty.
        return [new OutFile("mods/" + ns + ".zip", "", Bytes: ms.ToArray())];
    }
}

sealed class LuaMods : Target
{
    public override string Id => "lua";
    public override string Title => "Lua mods (LÖVE and Lua-moddable games)";
    public override string Language => "lua";
    protected override string[] Aliases => ["love"];

    public override List<OutFile> Emit(ModxDoc d, string? gameDir)
    {
        Warn(d);
        var w = new Code("  ");
        w.Raw(Header(d, "--"));
        // The hooks are fields of M, and M is returned at the end, so a host that requires the
        // file can call M.tick and the others itself.
        w.Line("local M = {}");
        w.Line("-- say: a game can provide modx_host.say to show text in-game; otherwise it prints.");
        w.Line("local say = (modx_host and modx_host.say) or print");
        // Shared variables have no local keyword, so they are Lua globals visible to every hook.
        foreach (var (name, init) in d.Shared) w.Line($"{name} = {L.Literal(init)}");
        Prelude(w, d);
        foreach (var native in NativeCode(d)) w.Block(native);
        Functions(w, d, s => "say(" + s + ")", s => "print(" + s + ")");
        foreach (var h in d.Hooks)
        {
            w.Line("function M." + h.Event + "(" + (h.Event == "tick" ? "dt" : "") + ")");
            w.In();
            // tick receives dt, which is passed to Declare as an already known name alongside the
            // body.
            Declare(w, [h.Body], h.Event == "tick" ? new[] { "dt" } : []);
            Body(w, h.Body, s => "say(" + s + ")", s => "print(" + s + ")");
            w.Out();
            w.Line("end");
        }
        w.Line("-- LÖVE: chain into love.load / love.update when they exist.");
        w.Line("if love then");
        w.In();
        // The existing love.load is saved and called first, and M.start runs after it; with no
        // previous handler only M.start runs. love.update is chained the same way for tick,
        // passing dt through.
        if (d.Hooks.Any(h => h.Event == "start")) w.Line("local _load = love.load; love.load = function(...) if _load then _load(...) end M.start() end");
        if (d.Hooks.Any(h => h.Event == "tick")) w.Line("local _update = love.update; love.update = function(dt) if _update then _update(dt) end M.tick(dt) end");
        w.Out();
        w.Line("end");
        // ready runs once when the module file executes, after the LÖVE chaining is set up.
        if (d.Hooks.Any(h => h.Event == "ready")) w.Line("M.ready()");
        w.Line("return M");
        // An existing capitalised Mods folder is used; otherwise the file goes to lower-case mods.
        string dir = gameDir != null && Directory.Exists(Path.Combine(gameDir, "Mods")) ? "Mods" : "mods";
        return [new OutFile(dir + "/" + d.Id + ".lua", w.ToString())];
    }
}

/// <summary>Unreal Engine games with the UE4SS mod loader: a Lua mod folder
/// under the game's Binaries/Win64/Mods.</summary>
sealed class Unreal : Target
{
    public override string Id => "unreal";
    public override string Title => "Unreal Engine (UE4SS Lua)";
    public override string Language => "lua";
    protected override string[] Aliases => ["ue4ss", "ue4", "ue5"];

    /// <summary>The game's Binaries/Win64 folder relative to the game directory,
    /// skipping the Engine folder.</summary>
    internal static string BinDir(string? gameDir)
    {
        if (gameDir == null) return "Binaries/Win64";
        try
        {
            // Subfolders are sorted case-insensitively so the pick is repeatable. With
            // Engine/Binaries/Win64 and Game/Binaries/Win64, the result is "Game/Binaries/Win64".
            foreach (string dir in Directory.EnumerateDirectories(gameDir).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                string bin = Path.Combine(dir, "Binaries", "Win64");
                if (!Path.GetFileName(dir).Equals("Engine", StringComparison.OrdinalIgnoreCase) && Directory.Exists(bin))
                    return Path.GetRelativePath(gameDir, bin).Replace('\\', '/');
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        // Also reached after an IO or access error while listing folders.
        return "Binaries/Win64";
    }

    public override List<OutFile> Emit(ModxDoc d, string? gameDir)
    {
        Warn(d);
        var w = new Code("  ");
        w.Raw(Header(d, "--"));
        w.Line("-- UE4SS has no in-game text box: say and log go to the UE4SS console and UE4SS.log.");
        // say and log both print through this helper, so the two lambdas passed below are the
        // same.
        w.Line("local function say(text) print(\"[ModScript] \" .. tostring(text) .. \"\\n\") end");
        w.Line("local M = {}");
        foreach (var (name, init) in d.Shared) w.Line($"{name} = {L.Literal(init)}");
        Prelude(w, d);
        foreach (var native in NativeCode(d)) w.Block(native);
        Functions(w, d, s => "say(" + s + ")", s => "say(" + s + ")");
        foreach (var h in d.Hooks)
        {
            w.Line("function M." + h.Event + "(" + (h.Event == "tick" ? "dt" : "") + ")");
            w.In();
            Declare(w, [h.Body], h.Event == "tick" ? new[] { "dt" } : []);
            Body(w, h.Body, s => "say(" + s + ")", s => "say(" + s + ")");
            w.Out();
            w.Line("end");
        }
        // start hooks PlayerController's ClientRestart, load is registered only if
        // RegisterLoadMapPostHook exists, and tick loops every 100 ms with dt 0.1 to match that
        // interval.
        if (d.Hooks.Any(h => h.Event == "start")) w.Line("RegisterHook(\"/Script/Engine.PlayerController:ClientRestart\", function() M.start() end)");
        if (d.Hooks.Any(h => h.Event == "load")) w.Line("if RegisterLoadMapPostHook then RegisterLoadMapPostHook(function() M.load() end) end");
        if (d.Hooks.Any(h => h.Event == "tick")) w.Line("LoopAsync(100, function() M.tick(0.1) return false end)");
        if (d.Hooks.Any(h => h.Event == "ready")) w.Line("M.ready()");
        // For example, id "coins" gives Game/Binaries/Win64/Mods/ModScript_coins, holding
        // Scripts/main.lua and an empty enabled.txt.
        string dir = BinDir(gameDir) + "/Mods/ModScript_" + d.Id;
        return
        [
            new OutFile(dir + "/Scripts/main.lua", w.ToString()),
            new OutFile(dir + "/enabled.txt", "")
        ];
    }
}

/// <summary>An HTML page loaded by NW.js or Electron (Steam games, web games,
/// VNs): a single .js in the web root plus a &lt;script&gt; tag in index.html,
/// done once by the install.</summary>
sealed class Html5 : Target
{
    public override string Id => "html5";
    public override string Title => "HTML5 (NW.js / Electron)";
    public override string Language => "javascript";
    public override string[] Events => ["ready", "start", "tick"];
    protected override string[] Aliases => ["nwjs", "electron", "web"];

    /// <summary>The web root: the first known folder that holds index.html.</summary>
    internal static string Root(string? gameDir)
    {
        if (gameDir == null) return "www";
        // Candidates are checked in this order; "" stands for the game folder itself. If none
        // holds index.html, www is assumed.
        foreach (string dir in new[] { "www", "resources/app", "package.nw", "app", "" })
            if (File.Exists(Path.Combine(gameDir, dir, "index.html"))) return dir;
        return "www";
    }

    static string Script(string id) => "modscript_" + id + ".js";
    /// <summary>
    /// The src is relative to index.html, matching the root/js/ path that Emit writes to.
    /// </summary>
    static string Tag(string id) => "<script src=\"js/" + Script(id) + "\"></script>";

    public override List<OutFile> Emit(ModxDoc d, string? gameDir)
    {
        Warn(d);
        var w = new Code("  ");
        w.Raw(Header(d, "//"));
        w.Line("(() => {");
        w.In();
        w.Line("\"use strict\";");
        // say logs the text and shows a fixed-position box near the bottom of the page, removed
        // after 3000 ms.
        w.Line("const say = text => { console.log(\"[ModScript]\", text); const el = document.createElement(\"div\"); el.textContent = String(text);");
        w.Line("  el.style.cssText = \"position:fixed;left:50%;bottom:8%;transform:translateX(-50%);padding:8px 16px;background:rgba(10,12,18,.85);color:#fff;font:15px sans-serif;border-radius:8px;z-index:99999\";");
        w.Line("  document.body.appendChild(el); setTimeout(() => el.remove(), 3000); };");
        foreach (var (name, init) in d.Shared) w.Line($"let {name} = {L.Literal(init)};");
        Prelude(w, d);
        foreach (var native in NativeCode(d)) w.Block(native);
        Functions(w, d, s => "say(" + s + ")", s => "console.log(" + s + ")");
        foreach (var h in d.Hooks)
        {
            w.Line("const " + h.Event + " = (" + (h.Event == "tick" ? "dt" : "") + ") => {");
            w.In();
            Declare(w, [h.Body], h.Event == "tick" ? new[] { "dt" } : []);
            Body(w, h.Body, s => "say(" + s + ")", s => "console.log(" + s + ")");
            w.Out();
            w.Line("};");
            // start waits for the window load event unless the page has already finished loading,
            // tick runs every 100 ms with dt 0.1, and ready or any other event runs at once.
            w.Line(h.Event switch
            {
                "start" => "if (document.readyState === \"complete\") start(); else window.addEventListener(\"load\", () => start());",
                "tick" => "setInterval(() => tick(0.1), 100);",
                _ => h.Event + "();",
            });
        }
        w.Out();
        w.Line("})();");
        string root = Root(gameDir);
        // A root of "" gives js/modscript_<id>.js; otherwise the root is prefixed, as in
        // www/js/modscript_coins.js.
        var script = (root == "" ? "" : root + "/") + "js/" + Script(d.Id);
        return [new OutFile(script, w.ToString())];
    }

    public override string? AfterInstall(ModxDoc d, string? gameDir)
    {
        string file = Path.Combine(gameDir!, Root(gameDir), "index.html");
        if (!File.Exists(file)) return "index.html not found: add the script tag by hand";
        string html = File.ReadAllText(file);
        string tag = Tag(d.Id);
        // The tag already present means nothing changes, and null means there is no message.
        if (html.Contains(tag)) return null;
        int body = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
        // The tag goes just before the last </body>, found case-insensitively; without one it is
        // appended at the end of the file.
        File.WriteAllText(file, body < 0 ? html + "\n" + tag + "\n" : html[..body] + tag + "\n" + html[body..]);
        return "added " + Script(d.Id) + " to index.html";
    }

    public override void AfterEject(string id, string? gameDir)
    {
        string file = Path.Combine(gameDir!, Root(gameDir), "index.html");
        if (!File.Exists(file)) return;
        string html = File.ReadAllText(file);
        string tag = Tag(id);
        // Removing the tag with its newline first, then any bare occurrence, undoes both forms of
        // insertion that AfterInstall can make.
        if (html.Contains(tag)) File.WriteAllText(file, html.Replace(tag + "\n", "").Replace(tag, ""));
    }
}

/// <summary>RE Engine games (Resident Evil, Monster Hunter, DMC, Street
/// Fighter 6...) with the REFramework mod loader: one .lua in
/// reframework/autorun.</summary>
sealed class ReEngine : Target
{
    public override string Id => "reengine";
    public override string Title => "RE Engine (REFramework Lua)";
    public override string Language => "lua";
    /// <summary>
    /// Only ready and tick are offered for REFramework.
    /// </summary>
    public override string[] Events => ["ready", "tick"];
    protected override string[] Aliases => ["reframework", "re"];

    public override List<OutFile> Emit(ModxDoc d, string? gameDir)
    {
        Warn(d);
        var w = new Code("  ");
        w.Raw(Header(d, "--"));
        // Text for the player and log lines both go to REFramework's log.
        w.Line("local function say(text) log.info(\"[ModScript] \" .. tostring(text)) end");
        w.Line("local M = {}");
        foreach (var (name, init) in d.Shared) w.Line($"{name} = {L.Literal(init)}");
        Prelude(w, d);
        foreach (var native in NativeCode(d)) w.Block(native);
        Functions(w, d, s => "say(" + s + ")", s => "say(" + s + ")");
        foreach (var h in d.Hooks)
        {
            w.Line("function M." + h.Event + "(" + (h.Event == "tick" ? "dt" : "") + ")");
            w.In();
            Declare(w, [h.Body], h.Event == "tick" ? new[] { "dt" } : []);
            Body(w, h.Body, s => "say(" + s + ")", s => "say(" + s + ")");
            w.Out();
            w.Line("end");
        }
        // tick runs on every frame with a fixed dt of 1/60, whatever the actual frame time.
        if (d.Hooks.Any(h => h.Event == "tick")) w.Line("re.on_frame(function() M.tick(1 / 60) end)");
        if (d.Hooks.Any(h => h.Event == "ready")) w.Line("M.ready()");
        // Files in reframework/autorun are loaded automatically, so no install step follows.
        return [new OutFile("reframework/autorun/modscript_" + d.Id + ".lua", w.ToString())];
    }
}
