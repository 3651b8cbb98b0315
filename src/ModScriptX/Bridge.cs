/*
 * Scans a game folder once into an in-memory list of relative paths, then weighs fingerprint clues
 * against that list to pick an engine. Clues records weighted hits per engine id. Scan sums them,
 * takes the highest total as the verdict, turns it into a confidence, checks whether that engine's
 * loader is installed and packs it all into a BridgeReport. A detected anti-cheat forces the files
 * path and replaces the hint, so such a report never has Code set.
 */
namespace ModScriptX;

/// Bridge: point it at a game folder and it maps the engine — title,
/// executables, archives, script dialects. Engine fingerprints vote; code
/// mods ride an engine's loader; no known engine means the file-level
/// universe: config, ini and asset overrides. The scan only reads the folder.
public static class Bridge
{
    /// <summary>
    /// One engine row: Id is the key shared by Clues, LoaderReady and Hint; a null Target marks an
    /// engine without a code-mod target, which makes TargetOf return null; Path is either "code" or
    /// "files".
    /// </summary>
    private sealed record Engine(string Id, string Title, string? Target, string? Loader, string Path);

    /// <summary>
    /// Order matters: when two engines tie on score Scan picks the one listed earlier, and Known
    /// reports engines in this order; the generic row is the fallback when no clue fires.
    /// </summary>
    private static readonly Engine[] Engines =
    {
        new("unity-mono", "Unity (Mono)", "unity", "BepInEx 5", "code"),
        new("unity-il2cpp", "Unity (IL2CPP)", "unity", "BepInEx 6 IL2CPP", "code"),
        new("unreal", "Unreal Engine", "unreal", "UE4SS", "code"),
        new("godot", "Godot", "godot", "Godot Mod Loader", "code"),
        new("renpy", "Ren'Py", "renpy", "game/*.rpy", "code"),
        new("rpgmaker", "RPG Maker MV/MZ", "rpgmaker", "js/plugins.js", "code"),
        new("html5", "HTML5 (NW.js / Electron)", "html5", "index.html", "code"),
        new("reengine", "RE Engine", "reengine", "REFramework", "code"),
        new("love", "LÖVE (Lua)", "lua", "mods/*.lua", "code"),
        new("lua", "Lua-moddable game", "lua", "mods/*.lua", "code"),
        new("rpgmaker-ruby", "RPG Maker XP/VX/VX Ace", null, "Scripts.rvdata", "files"),
        new("gamemaker", "GameMaker", null, "data.win", "files"),
        new("source", "Source", null, "gameinfo.txt / custom", "files"),
        new("source2", "Source 2", null, "gameinfo.gi / addons", "files"),
        new("creation", "Creation Engine (Bethesda)", null, "Data/*.esp", "files"),
        new("java", "Java (LWJGL)", null, "mods/*.jar", "files"),
        new("xna", "XNA / FNA / MonoGame", null, "Content/", "files"),
        new("cryengine", "CryEngine", null, "*.pak", "files"),
        new("frostbite", "Frostbite", null, "Frosty Mod Manager", "files"),
        new("idtech", "id Tech", null, "*.pk3 / *.pk4", "files"),
        new("generic", "Unknown engine", null, "files", "files"),
    };

    /// <summary>
    /// Snapshot taken once per scan so every clue query runs in memory; paths are relative to the
    /// root and use forward slashes, which lets clue patterns written with '/' match on Windows
    /// too.
    /// </summary>
    private sealed class Tree
    {
        public readonly List<string> Files = new(), Dirs = new();

        public Tree(string root)
        {
            // Breadth-first walk: the root is depth 0 and only directories up to depth 4 are
            // opened, so directory names one level deeper are still recorded but their contents
            // are not.
            var q = new Queue<(string dir, int depth)>();
            q.Enqueue((root, 0));
            // The budget counts files only; once 6000 are recorded the file loop breaks, the
            // current directory's subdirectories are still listed, and the walk stops at the next
            // loop check.
            int max = 6000;
            while (q.Count > 0 && max > 0)
            {
                var (dir, depth) = q.Dequeue();
                // An unreadable or vanished directory is skipped; entries already added from it
                // stay in the lists.
                try
                {
                    foreach (var f in Directory.EnumerateFiles(dir))
                    {
                        Files.Add(Rel(root, f));
                        if (--max <= 0) break;
                    }
                    foreach (var d in Directory.EnumerateDirectories(dir))
                    {
                        Dirs.Add(Rel(root, d));
                        if (depth < 4) q.Enqueue((d, depth + 1));   // deep enough for <Project>/Binaries/Win64/ue4ss
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }

        static string Rel(string root, string p) => Path.GetRelativePath(root, p).Replace('\\', '/');
        public bool File(string name) => Files.Any(f => f.Equals(name, StringComparison.OrdinalIgnoreCase));
        public bool Dir(string name) => Dirs.Any(d => d.Equals(name, StringComparison.OrdinalIgnoreCase));
        public bool EndsWith(string tail) => Files.Any(f => f.EndsWith(tail, StringComparison.OrdinalIgnoreCase));
        public bool DirEndsWith(string tail) => Dirs.Any(d => d.EndsWith(tail, StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// Depth is the number of '/' in the relative path: maxDepth 1 accepts x.pck and sub/x.pck
        /// but not a/b/x.pck.
        /// </summary>
        public bool Ext(string ext, int maxDepth = 3) => Files.Any(f =>
            f.EndsWith(ext, StringComparison.OrdinalIgnoreCase) && f.Count(c => c == '/') <= maxDepth);
        public int Count(string ext) => Files.Count(f => f.EndsWith(ext, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Each clue is an engine id, a weight and a readable description that becomes report evidence;
    /// several clues may hit one engine, and Scan adds their weights.
    /// </summary>
    private static List<(string engine, int weight, string what)> Clues(Tree t)
    {
        var c = new List<(string, int, string)>();
        void Add(bool hit, string engine, int weight, string what)
        { if (hit) c.Add((engine, weight, what)); }

        // Whether managed game code is present decides the Unity flavour, so the shared
        // UnityPlayer.dll and globalgamemanagers clues go to Mono or IL2CPP depending on it.
        bool monoMarker = t.EndsWith("_Data/Managed/Assembly-CSharp.dll");
        Add(monoMarker, "unity-mono", 70, "*_Data/Managed/Assembly-CSharp.dll");
        Add(t.File("UnityPlayer.dll"), monoMarker ? "unity-mono" : "unity-il2cpp", 25, "UnityPlayer.dll");
        Add(t.File("GameAssembly.dll"), "unity-il2cpp", 70, "GameAssembly.dll");
        Add(t.DirEndsWith("_Data/il2cpp_data"), "unity-il2cpp", 25, "*_Data/il2cpp_data");
        Add(!monoMarker && t.EndsWith("_Data/globalgamemanagers"), "unity-il2cpp", 5, "*_Data/globalgamemanagers");
        Add(monoMarker && t.EndsWith("_Data/globalgamemanagers"), "unity-mono", 5, "*_Data/globalgamemanagers");

        Add(t.Ext(".pak", 3) && t.DirEndsWith("Content/Paks"), "unreal", 60, "*/Content/Paks/*.pak");
        Add(t.Ext(".utoc", 3) || t.Ext(".ucas", 3), "unreal", 20, "*.utoc / *.ucas (UE5 IoStore)");
        Add(t.Files.Any(f => f.EndsWith("-Shipping.exe", StringComparison.OrdinalIgnoreCase)), "unreal", 30, "*-Win64-Shipping.exe");
        Add(t.Dir("Engine") && t.DirEndsWith("Engine/Binaries"), "unreal", 20, "Engine/Binaries");

        Add(t.File("project.godot"), "godot", 80, "project.godot");
        Add(t.Ext(".pck", 1), "godot", 60, "*.pck");

        Add(t.Dir("renpy"), "renpy", 70, "renpy/");
        Add(t.Files.Any(f => f.StartsWith("game/", StringComparison.OrdinalIgnoreCase)
            && (f.EndsWith(".rpy") || f.EndsWith(".rpyc") || f.EndsWith(".rpa"))), "renpy", 40, "game/*.rpy / *.rpa");

        // HTML5-family: RPG Maker MV runs on NW.js — a real rpgmaker
        // fingerprint trumps the NW.js/Electron shell underneath it
        bool rpgmHit = t.File("www/js/rpg_core.js") || t.File("js/rmmz_core.js")
            || t.File("www/js/rpg_managers.js");
        Add(rpgmHit, "rpgmaker", 80, "js/rpg_core.js / rmmz_core.js");
        Add(t.File("www/js/plugins.js") || t.File("js/plugins.js"), "rpgmaker", 25, "js/plugins.js");
        bool html = t.File("www/index.html") || t.File("index.html")
            || t.File("resources/app/index.html") || t.File("package.nw/index.html");
        Add(!rpgmHit && (t.File("nw.dll") || t.File("nw.exe") || t.File("package.nw") || t.Dir("package.nw")),
            "html5", 40, "NW.js (nw.dll / package.nw)");
        Add(!rpgmHit && (t.File("resources/app.asar") || t.Dir("resources/app")),
            "html5", 40, "Electron (resources/app)");
        Add(!rpgmHit && html, "html5", 25, "index.html");

        // A root-level name starting with re_chunk_000.pak weighs 85, more than any other single
        // clue.
        Add(t.Files.Any(f => f.StartsWith("re_chunk_000.pak", StringComparison.OrdinalIgnoreCase)), "reengine", 85, "re_chunk_000.pak");
        Add(t.Dir("reframework") || (t.File("dinput8.dll") && t.Files.Any(f => f.StartsWith("re_chunk", StringComparison.OrdinalIgnoreCase))), "reengine", 10, "reframework/");

        Add(t.File("love.dll") || t.File("love.exe"), "love", 60, "love.dll");
        Add(t.Ext(".love", 1), "love", 50, "*.love");
        // Three or more .lua files anywhere in the tree score 25 for the lua id; LÖVE files score
        // under the separate love id, and both rows map to the lua target.
        Add(t.Count(".lua") >= 3, "lua", 25, $"{t.Count(".lua")} Lua scripts");
        Add(t.File("main.lua"), "lua", 20, "main.lua");

        Add(t.Files.Any(f => f.StartsWith("Game.rgss", StringComparison.OrdinalIgnoreCase)), "rpgmaker-ruby", 70, "Game.rgss*a");
        Add(t.Files.Any(f => f.StartsWith("RGSS", StringComparison.OrdinalIgnoreCase) && f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)), "rpgmaker-ruby", 30, "RGSS*.dll");

        Add(t.File("data.win"), "gamemaker", 80, "data.win");
        // options.ini only counts when data.win is present, so it can add 5 to an existing
        // GameMaker hit but never create one.
        Add(t.File("options.ini") && t.File("data.win"), "gamemaker", 5, "options.ini");

        Add(t.Files.Any(f => f.EndsWith("/gameinfo.txt", StringComparison.OrdinalIgnoreCase)), "source", 60, "*/gameinfo.txt");
        Add(t.File("bin/engine.dll"), "source", 25, "bin/engine.dll");
        Add(t.Files.Any(f => f.EndsWith("/gameinfo.gi", StringComparison.OrdinalIgnoreCase)), "source2", 70, "*/gameinfo.gi");
        Add(t.DirEndsWith("game/bin/win64"), "source2", 20, "game/bin/win64");

        Add(t.Files.Any(f => f.StartsWith("Data/", StringComparison.OrdinalIgnoreCase) && f.EndsWith(".esm", StringComparison.OrdinalIgnoreCase)), "creation", 70, "Data/*.esm");
        Add(t.Files.Any(f => f.StartsWith("Data/", StringComparison.OrdinalIgnoreCase) && (f.EndsWith(".ba2", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".bsa", StringComparison.OrdinalIgnoreCase))), "creation", 25, "Data/*.ba2 / *.bsa");

        Add(t.Files.Any(f => f.StartsWith("lwjgl", StringComparison.OrdinalIgnoreCase) || f.Contains("/lwjgl", StringComparison.OrdinalIgnoreCase)), "java", 40, "lwjgl");
        Add(t.Ext(".jar", 1) && (t.Dir("jre") || t.Dir("runtime") || t.Dir("jdk")), "java", 40, "*.jar + bundled Java");

        Add(t.File("FNA.dll"), "xna", 70, "FNA.dll");
        Add(t.File("MonoGame.Framework.dll"), "xna", 70, "MonoGame.Framework.dll");
        Add(t.Files.Any(f => f.StartsWith("Microsoft.Xna.Framework", StringComparison.OrdinalIgnoreCase)), "xna", 60, "Microsoft.Xna.Framework*.dll");

        Add(t.File("Bin64/CrySystem.dll") || t.EndsWith("/CrySystem.dll"), "cryengine", 80, "CrySystem.dll");

        Add(t.File("Data/cas.cat") || t.Files.Any(f => f.EndsWith("/cas.cat", StringComparison.OrdinalIgnoreCase)), "frostbite", 70, "Data/cas.cat");

        Add(t.Files.Any(f => f.EndsWith(".pk3", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".pk4", StringComparison.OrdinalIgnoreCase)), "idtech", 60, "*.pk3 / *.pk4");
        return c;
    }

    /// <summary>
    /// Reads the snapshot: Unity needs BepInEx/core, or winhttp.dll beside a BepInEx folder;
    /// rpgmaker, renpy, html5, love and lua count as ready outright; every engine not listed
    /// reports false.
    /// </summary>
    private static bool LoaderReady(string engine, Tree t, string dir) => engine switch
    {
        "unity-mono" or "unity-il2cpp" => t.Dir("BepInEx/core") || (t.File("winhttp.dll") && t.Dir("BepInEx")),
        "unreal" => t.Files.Any(f => f.EndsWith("/UE4SS.dll", StringComparison.OrdinalIgnoreCase)
            || f.EndsWith("/ue4ss/UE4SS.dll", StringComparison.OrdinalIgnoreCase)),
        "reengine" => t.Dir("reframework") && t.File("dinput8.dll"),
        "godot" => t.Dir("mods") || t.File("override.cfg"),
        "rpgmaker" or "renpy" or "html5" or "love" or "lua" => true,
        _ => false,
    };

    /// <summary>
    /// Arms are tried top to bottom, so IL2CPP without a loader gets the install instruction and
    /// with one gets the general IL2CPP note; Unity Mono, Unreal, RE Engine and Godot return null
    /// once ready.
    /// </summary>
    private static string? Hint(string engine, bool ready) => engine switch
    {
        "unity-mono" when !ready => "install BepInEx 5 (x64) into the game folder and run the game once",
        "unity-il2cpp" when !ready => "install BepInEx 6 IL2CPP (bleeding edge) and run the game once so it builds interop assemblies",
        "unity-il2cpp" => "IL2CPP: plugins build against BepInEx/interop; run the game once after updates",
        "unreal" when !ready => "install UE4SS into <Project>/Binaries/Win64 (next to the game exe)",
        "reengine" when !ready => "install REFramework (dinput8.dll) for this game",
        "godot" when !ready => "set up Godot Mod Loader (mods/*.zip) for this game",
        "html5" => "packed Electron games (resources/app.asar) need unpacking first",
        "creation" => "Bethesda games: plugins (.esp) and Papyrus need the Creation Kit; ModScript manages Data files and ini",
        "source" or "source2" => "Source games: ModScript manages addons/custom files, cfg and launch options",
        "gamemaker" => "GameMaker: data.win patches need UndertaleModTool; ModScript manages files and options.ini",
        "generic" => "no known engine: ModScript works through files — configs, ini and replaced assets",
        _ => null,
    };

    public static BridgeReport Scan(string gameDir)
    {
        var tree = new Tree(gameDir);
        var clues = Clues(tree);
        string? ac = null;
        // Anti-cheat lookup walks the disk separately from the tree; an IO or access failure
        // leaves ac null.
        try { ac = ModScriptX.Engines.FindAntiCheat(gameDir); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        // the engine weight → confidence: a clean fingerprint maps to 79-99%
        var best = clues.GroupBy(x => x.engine)
            .Select(g => (id: g.Key, score: g.Sum(x => x.weight), what: g.Select(x => x.what).ToList()))
            .OrderByDescending(x => x.score).ThenBy(x => Array.FindIndex(Engines, e => e.Id == x.id)).FirstOrDefault();
        // With no clues, best is the default tuple (id null, score 0, what null), which selects
        // the generic row, confidence 0 and the placeholder evidence.
        var e = Engines.First(e => e.Id == (best.id ?? "generic"));
        // Example: project.godot alone scores 80, giving 30 + 56 = 86; Assembly-CSharp.dll,
        // UnityPlayer.dll and globalgamemanagers score 100 for Unity Mono, giving 100, capped at
        // 99.
        int confidence = best.id == null ? 0 : Math.Min(99, 30 + best.score * 7 / 10);
        bool ready = LoaderReady(e.Id, tree, gameDir);
        // Anti-cheat overrides the engine's path with files, which makes BridgeReport.Code false
        // even for a code engine.
        var path = ac != null ? "files" : e.Path;
        var evidence = best.what ?? new List<string> { "no engine fingerprints found" };

        string? hint;
        if (ac != null)
            hint = ac + " found: code mods are off for anti-cheat protected games; ModScript works through files only";
        else
            hint = Hint(e.Id, ready);

        return new BridgeReport(e.Id, e.Title, confidence, evidence, e.Target, e.Loader, ready, path, ac, hint);
    }

    /// <summary>
    /// Only a report whose Code is true yields a target, looked up by its TargetId; files-path
    /// engines, anti-cheat folders and the generic fallback give null.
    /// </summary>
    public static Target? TargetOf(BridgeReport r) => r.Code ? Target.Find(r.TargetId!) : null;

    /// Every engine the map knows except the generic one: code-mod engines
    /// (BepInEx, UE4SS, Godot mods, REFramework, HTML5…) first, then the file universe.
    public static IEnumerable<(string Id, string Title, bool Code)> Known =>
        Engines.Where(e => e.Id != "generic").Select(e => (e.Id, e.Title, e.Target != null));
}
