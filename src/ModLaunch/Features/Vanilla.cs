using System.Diagnostics;
using System.Text.Json.Nodes;
using ModLaunch.Core;

namespace ModLaunch.Features;

/// <summary>
/// A game without its mods: the loader's start files move aside into &lt;game&gt;/.modlaunch-vanilla, so the game
/// starts as it shipped, and come back with Unpark. What is parked, and why ("play" for one vanilla session,
/// "inject" for a game kept clean), is kept in DataDir/vanilla.json.
/// </summary>
public static class Vanilla
{
    const string Aside = ".modlaunch-vanilla";
    /// <summary>
    /// Every read and write of vanilla.json locks on this object, so park, unpark and queries never
    /// interleave within the process.
    /// </summary>
    static readonly JsonFile File = new(Path.Combine(Paths.DataDir, "vanilla.json"), () => []);

    /// <summary>Why the game's loader is parked, or "" when it is not.</summary>
    public static string Mode(string gameId) { lock (File) return File.Data[gameId].Str("mode") ?? ""; }

    public static bool IsParked(string gameId) { lock (File) return File.Data[gameId] is JsonObject; }

    /// <summary>The files that start the game's loader, as they are in its folder (relative paths).</summary>
    public static List<string> LoaderFiles(GameDef def, string path)
    {
        // Other loaders park the whole mods path. Minecraft parks nothing.
        string[] names = def.LoaderName switch
        {
            "BepInEx" => ["winhttp.dll", "doorstop_config.ini", ".doorstop_version", "run_bepinex.sh", "start_game_bepinex.sh", "libdoorstop.so", "libdoorstop.dylib"],
            "SMAPI" => ["StardewModdingAPI.exe", "StardewModdingAPI"],
            _ => def.IsMinecraft ? [] : [def.ModsPath],
        };
        // Only names that exist in the folder now are returned.
        return [.. names.Where(n => System.IO.File.Exists(Path.Combine(path, n)) || Directory.Exists(Path.Combine(path, n)))];
    }

    public static void Park(GameDef def, string path, string mode)
    {
        lock (File)
        {
            // An already parked game is left as it is. Its first record and mode stay.
            if (File.Data[def.Id] is JsonObject) return;
            var moved = new JsonArray();
            try
            {
                foreach (var rel in LoaderFiles(def, path))
                {
                    // The relative path is kept under Aside, so Unpark can reverse it.
                    var to = Path.Combine(path, Aside, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                    // A failed move throws and stops the loop. The finally below still records
                    // what moved.
                    Move(Path.Combine(path, rel), to);
                    moved.Add(rel);
                }
            }
            finally
            {
                // what did move is kept even when a later file cannot, so that Unpark puts it back
                if (moved.Count > 0)
                {
                    // The game folder is stored so that Unpark needs only the definition.
                    File.Data[def.Id] = new JsonObject { ["mode"] = mode, ["path"] = path, ["files"] = moved };
                    File.Save();
                }
            }
        }
    }

    /// <summary>Puts the parked files back; one that came back meanwhile (a new install) stays, the parked copy goes.</summary>
    public static void Unpark(GameDef def)
    {
        lock (File)
        {
            // With no record, or one without a path, nothing is done.
            if (File.Data[def.Id] is not JsonObject parked || parked.Str("path") is not { } path) return;
            foreach (var rel in parked.Arr("files").Select(f => f?.ToString() ?? ""))
            {
                var from = Path.Combine(path, Aside, rel);
                var to = Path.Combine(path, rel);
                // A parked file that has since gone is skipped.
                if (!System.IO.File.Exists(from) && !Directory.Exists(from)) continue;
                if (System.IO.File.Exists(to) || Directory.Exists(to)) Delete(from);
                else Move(from, to);
            }
            // The Aside folder goes along with anything left in it.
            if (Directory.Exists(Path.Combine(path, Aside))) Directory.Delete(Path.Combine(path, Aside), true);
            File.Data.Remove(def.Id);
            File.Save();
        }
    }

    /// <summary>The game runs, started by ModLaunch or not (a process named as one of its executables).</summary>
    public static bool GameProcessRunning(GameDef def) => Launcher.IsRunning(def.Id)
        || def.Exes.Any(e => Process.GetProcessesByName(Path.GetFileNameWithoutExtension(e)) is { Length: > 0 } found && found.All(p => { p.Dispose(); return true; }));

    static void Move(string from, string to)
    {
        // The directory is checked first, because File.Move cannot move a folder.
        if (Directory.Exists(from)) Directory.Move(from, to);
        else System.IO.File.Move(from, to);
    }

    static void Delete(string path)
    {
        if (Directory.Exists(path)) Directory.Delete(path, true);
        else System.IO.File.Delete(path);
    }
}
