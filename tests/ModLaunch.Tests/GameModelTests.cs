/*
 * Tests how games are found and how mods are managed on disk: the Steam locator, per-game state,
 * the mod registry, and the rules for custom game names. Manifest writes an app manifest into a
 * library's steamapps folder and can leave out the install folder, so that the app counts as
 * uninstalled. Tests that set a game path clear it in finally, because a game's chosen path is
 * stored in Settings.
 */
using Xunit;
using ModLaunch.Core;
using ModLaunch.Games;

namespace ModLaunch.Tests;

/// <summary>The game model and Steam on disk, through the program's own classes.</summary>
public class GameModelTests
{
    /// <summary>
    /// Writes appmanifest_{id}.acf with the given fields and StateFlags 4; when folder is false, it
    /// skips creating the install folder under steamapps/common.
    /// </summary>
    static void Manifest(string lib, int id, string name, string dir, long played = 0, long size = 0, bool folder = true)
    {
        Directory.CreateDirectory(Path.Combine(lib, "steamapps"));
        File.WriteAllText(Path.Combine(lib, "steamapps", $"appmanifest_{id}.acf"), $$"""
            "AppState"
            {
                "appid"       "{{id}}"
                "name"        "{{name}}"
                "installdir"  "{{dir}}"
                "LastPlayed"  "{{played}}"
                "SizeOnDisk"  "{{size}}"
                "StateFlags"  "4"
            }
            """);
        if (folder) Directory.CreateDirectory(Path.Combine(lib, "steamapps", "common", dir));
    }

    [Fact]
    public void LocatorReadsAFakeSteamRootAndItsSecondLibrary()
    {
        var root = DataDir.Temp();
        var lib2 = DataDir.Temp();
        Manifest(root, 413150, "Stardew Valley", "Stardew Valley", 1760000000, 700000000);
        Manifest(lib2, 892970, "Valheim", "Valheim", 1750000000, 1500000000);
        Manifest(lib2, 1966720, "Lethal Company", "Lethal Company", folder: false);    // uninstalled: folder gone
        // Library paths are written with doubled backslashes because the format reads a backslash
        // as an escape; library 2 points at a folder that does not exist.
        File.WriteAllText(Path.Combine(root, "steamapps", "libraryfolders.vdf"), $$"""
            "libraryfolders"
            {
                "0" { "path" "{{root.Replace("\\", "\\\\")}}" "apps" { "413150" "700000000" } }
                "1" { "path" "{{lib2.Replace("\\", "\\\\")}}" "apps" { "892970" "1500000000" } }
                "2" { "path" "{{Path.Combine(root, "gone").Replace("\\", "\\\\")}}" }
            }
            """);

        var apps = Locator.SteamApps(root).OrderBy(a => a.AppId).ToList();

        // Only the two installed apps are found, one from each library; the uninstalled app and
        // the missing library add nothing.
        Assert.Equal([413150, 892970], apps.Select(a => a.AppId));
        // The path is joined from the library, steamapps/common and installdir; LastPlayed and
        // SizeOnDisk come from the manifest.
        Assert.Equal(new SteamApp(413150, "Stardew Valley", "Stardew Valley",
            Path.Combine(root, "steamapps", "common", "Stardew Valley"), 1760000000, 700000000), apps[0]);
        Assert.Equal(Path.Combine(lib2, "steamapps", "common", "Valheim"), apps[1].Path);
        // A Steam root that does not exist gives an empty list rather than an error.
        Assert.Empty(Locator.SteamApps(Path.Combine(root, "no-such-steam")));
    }

    [Fact]
    public void GameStateFindsAChosenFolderItsLoaderAndItsModsFolder()
    {
        var g = AppState.Game("valheim");
        var dir = DataDir.Temp();
        try
        {
            // An empty folder counts as found, but with no loader installed.
            g.SetPath(dir);
            Assert.Equal(Detect.Found, g.Status);
            Assert.False(g.LoaderInstalled);
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "core"));
            File.WriteAllText(Path.Combine(dir, "BepInEx", "core", "BepInEx.Core.dll"), "");     // BepInEx 6 names it so
            // Refresh re-reads the folder once the loader's core dll is in place.
            g.Refresh();
            Assert.True(g.LoaderInstalled);
            // With the loader present, mods go into its plugins folder.
            Assert.Equal(Path.Combine(dir, "BepInEx", "plugins"), g.Registry!.ModsDir);
            Assert.Equal(dir, Settings.Data["gamePaths"].Str("valheim"));
        }
        finally { g.SetPath(null); }
        // After SetPath(null), the chosen folder is no longer the game's path.
        Assert.NotEqual(dir, g.Path);
        // An unknown game id throws KeyNotFoundException.
        Assert.Throws<KeyNotFoundException>(() => AppState.Game("no-such-game"));
    }

    [Fact]
    public void ModRegistryMovesDisabledModsAsideAndReconcilesWithTheDisk()
    {
        var mods = Path.Combine(DataDir.Temp(), "Mods");
        Directory.CreateDirectory(Path.Combine(mods, "ContentPatcher"));
        File.WriteAllText(Path.Combine(mods, "ContentPatcher", "manifest.json"), "{}");
        Directory.CreateDirectory(Path.Combine(mods, "LookupAnything"));
        Directory.CreateDirectory(Path.Combine(mods, "Stray"));
        // .cache starts with a dot and is not listed as unmanaged, while Stray is.
        Directory.CreateDirectory(Path.Combine(mods, ".cache"));
        // A unique registry id gives this test its own mods/<id>.json file in the data folder.
        var id = "reg-" + Guid.NewGuid().ToString("N");
        var file = Path.Combine(Paths.DataDir, "mods", id + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // A registry file with two entries and a third whose rel leads outside the mods folder.
        File.WriteAllText(file, """
            {"mods": [
              {"id": "1915", "rel": "ContentPatcher", "name": "Content Patcher", "enabled": true},
              {"id": "541", "rel": "LookupAnything", "name": "Lookup Anything", "enabled": true},
              {"id": "evil", "rel": "../outside", "name": "Outside"}
            ]}
            """);
        var reg = new ModRegistry(id, mods);

        Assert.Equal(["Stray"], reg.Unmanaged());
        // Has matches a mod by its id or by its folder name.
        Assert.True(reg.Has("1915") && reg.Has("ContentPatcher"));

        // Disabling moves the folder into a sibling folder named after Mods plus ".disabled" and
        // records enabled false in the file.
        reg.SetEnabled("1915", false);
        Assert.False(Directory.Exists(Path.Combine(mods, "ContentPatcher")));
        Assert.True(File.Exists(Path.Combine(mods + ".disabled", "ContentPatcher", "manifest.json")));
        Assert.False(new ModRegistry(id, mods).Get("ContentPatcher")!.Bool("enabled", true));   // kept in the file
        reg.SetEnabled("ContentPatcher", true);
        Assert.True(File.Exists(Path.Combine(mods, "ContentPatcher", "manifest.json")));
        // A trailing separator must not change where the folder goes: the disabled folder still
        // sits next to Mods, not inside it.
        var slashed = new ModRegistry(id, mods + Path.DirectorySeparatorChar);                  // the folder named with its separator
        slashed.SetEnabled("1915", false);
        Assert.True(File.Exists(Path.Combine(mods + ".disabled", "ContentPatcher", "manifest.json")));
        slashed.SetEnabled("1915", true);
        // After re-enabling, Reconcile finds the folder back in Mods and does not flag it as
        // missing.
        slashed.Reconcile();
        Assert.False(slashed.Get("1915")!.Bool("missing"));

        Directory.Delete(Path.Combine(mods, "LookupAnything"));
        reg.Reconcile();
        // Reconcile flags entries whose folder is gone as missing, and the outside entry counts as
        // missing too.
        Assert.True(reg.Get("541")!.Bool("missing"));
        Assert.False(reg.Get("1915")!.Bool("missing"));
        Assert.True(reg.Get("evil")!.Bool("missing"));
        Assert.Throws<InvalidOperationException>(() => reg.SetEnabled("evil", true));           // "../outside" is never touched
        reg.Remove("evil");

        reg.Remove("1915");
        // Removing a mod deletes its folder from Mods and drops its entry from the list.
        Assert.False(Directory.Exists(Path.Combine(mods, "ContentPatcher")));
        Assert.Equal(["541"], reg.List().Select(m => m.Str("id")));
        // A removed id is no longer known.
        Assert.Throws<KeyNotFoundException>(() => reg.SetEnabled("1915", true));
    }

    [Fact]
    public void ToolsAreNotGamesAndNamesMakeSlugs()
    {
        // Runtime, redistributable and dedicated-server entries count as tools.
        Assert.True(CustomGames.IsTool("Proton 9.0"));
        Assert.True(CustomGames.IsTool("Steamworks Common Redistributables"));
        Assert.True(CustomGames.IsTool("Valheim Dedicated Server"));
        Assert.False(CustomGames.IsTool("Stardew Valley"));
        // Slug lowercases the name, strips the accents, turns each run of other characters into
        // one hyphen, and trims the ends: ": " and " #" each become a single hyphen.
        Assert.Equal("pokemon-cafe-mix-2", CustomGames.Slug("  Pokémon Café: Mix #2! "));
        // Non-Latin letters are dropped, so a Cyrillic name gives an empty slug.
        Assert.Equal("", CustomGames.Slug("Моя игра"));
        // Long names are cut to at most 48 characters.
        Assert.True(CustomGames.Slug(new string('a', 100)).Length <= 48);
    }
}
