using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
using ModLaunch.Core;
using ModLaunch.Creator;
using ModLaunch.Games;

namespace ModLaunch.Views;

/// <summary>The «Добавить игру» page with preset detection results, in RU and EN, scrolled
/// to the game directory table and after a search filtered it, plus the library scrolled and searched.</summary>
public static class GamesIntegrationShots
{
    /// <summary>Sample detection results: Steam hits linked to their game directory entry (left out
    /// when the directory has none or only a built-in one), an unlinked Steam game and a GOG game.</summary>
    static List<FoundGame> DemoFound() => new List<FoundGame?>
    {
        CreateSteamFoundGame(548430, "Deep Rock Galactic", @"D:\SteamLibrary\steamapps\common\Deep Rock Galactic", "FSD.exe", "unreal"),
        CreateSteamFoundGame(1091500, "Cyberpunk 2077", @"D:\SteamLibrary\steamapps\common\Cyberpunk 2077", @"bin\x64\Cyberpunk2077.exe", "other"),
        CreateSteamFoundGame(1092790, "Inscryption", @"C:\Program Files (x86)\Steam\steamapps\common\Inscryption", "Inscryption.exe", "unity"),
        new("Muck", @"D:\SteamLibrary\steamapps\common\Muck", "Muck.exe", 1625450, "steam", "unity", null),
        new("Terraria", @"C:\GOG Games\Terraria", "Terraria.exe", 0, "gog", "xna", null)
    }.OfType<FoundGame>().ToList();

    /// <summary>
    /// Null when the page's content is not itself a ScrollViewer. The scroll steps are then
    /// skipped.
    /// </summary>
    static ScrollViewer? Scroller(Page? page) => page?.Content as ScrollViewer;

    [DemoShots]
    static void GamesIntegrationAddPage(Shots s)
    {
        // Set before navigating, so the new page is built with these results.
        AddGamePage.Demo(DemoFound());   // preset detection results
        s.Window.Navigate(() => new AddGamePage());
        // Each Pump waits before a Save, so the page has built and laid out.
        s.Pump(1200);
        s.Save("v12g-1-add-game");

        var p = s.Window.CurrentPage;
        if (Scroller(p) is { } sv)
        {
            // The extent height is past the last offset, so the viewer stops at the bottom.
            sv.Offset = new Vector(0, sv.Extent.Height);   // the game directory table
            s.Pump(500);
            s.Save("v12g-2-directory");
        }

        // Searches the page captured above.
        p?.Search("sky");                                  // filters the table, which changes its height
        s.Pump(600);
        if (Scroller(p) is { } sv2)
            sv2.Offset = new Vector(0, sv2.Extent.Height); // the page changed length, so scroll to the new end
        s.Pump(500);
        s.Save("v12g-3-directory-search");

        // Back to Russian at the end, so later shots start in it.
        I18n.Set("en");
        s.Window.Navigate(() => new AddGamePage());
        s.Pump(900);
        s.Save("v12g-4-add-game-en");
        I18n.Set("ru");
    }

    [DemoShots]
    static void GamesIntegrationLibrary(Shots s)
    {
        // Library scrolled down, then searched for a game
        s.Window.Navigate(() => new LibraryPage());
        s.Pump(1200);
        if (Scroller(s.Window.CurrentPage) is { } sv)
            sv.Offset = new Vector(0, 420);
        s.Pump(500);
        s.Save("v12g-5-library-link");
        s.Window.CurrentPage?.Search("Skyrim");
        s.Pump(700);
        s.Save("v12g-6-library-search-link");
    }

    /// <summary>A Steam hit linked to its game directory entry, or null when the directory has none
    /// or only a built-in one.</summary>
    internal static FoundGame? CreateSteamFoundGame(int appId, string name, string path, string exe, string engine)
    {
        // DemoFound drops these nulls, so the sample holds only linked Steam hits.
        var entry = GameDirectory.BySteam(appId);
        if (entry is null || GameDirectory.IsBuiltin(entry)) return null;
        return new FoundGame(name, path, exe, appId, "steam", engine, entry);
    }
}

/// <summary>Creator screenshots: start page, project list, editor and the market studio, in the
/// dark theme, the light palette and in English.</summary>
public static class HubDesignShots
{
    /// <summary>Seeds sample projects from templates when fewer than three exist.</summary>
    static void Seed()
    {
        if (Projects.List().Count >= 3) return;
        foreach (var id in new[] { "sdv-seeds", "sdv-fish", "valheim-builder" })
            Projects.Create(I18n.T("cr.ex." + id), Templates.ById(id).Code);
    }

    static void Shot(Shots s, Func<Page> page, string name, int wait = 700)
    {
        s.Window.Navigate(page);
        s.Pump(wait);
        s.Save(name);
    }

    static void Set(Shots s, string prefix)
    {
        Seed();
        // Seed runs first so there are projects to pick from; First would throw on an empty list.
        var p = Projects.List().OrderByDescending(x => x.Updated).First();
        Shot(s, () => new CreatorPage("home", null), prefix + "-overview");
        Shot(s, () => new CreatorPage("mine", null), prefix + "-projects");
        Shot(s, () => new CreatorPage("mine", p.Id), prefix + "-editor");           // the most recently updated project
        Shot(s, () => new MarketPage("studio", ""), prefix + "-studio");
    }

    [DemoShots]
    static void HubDesign1Dark(Shots s) => Set(s, "v12d-1-dark");

    [DemoShots]
    static void HubDesign2Light(Shots s)
    {
        // finally restores the dark style even when a shot throws, so later shots keep their look.
        Look.SetStyle("redwhite");
        try { Set(s, "v12d-2-light"); }
        finally { Look.SetStyle("dark"); }
    }

    [DemoShots]
    static void HubDesign3English(Shots s)
    {
        // finally restores Russian in the same way.
        I18n.Set("en");
        try { Set(s, "v12d-3-en"); }
        finally { I18n.Set("ru"); }
    }
}

/// <summary>New-project wizard screenshots (blank, template, import, English), the project
/// search and the command palette.</summary>
public static class HubNavWizardShots
{
    static void SeedProjects()
    {
        // The same seeding as HubDesignShots.Seed.
        if (Projects.List().Count >= 3) return;
        foreach (var id in new[] { "sdv-seeds", "sdv-fish", "valheim-builder" })
            Projects.Create(I18n.T("cr.ex." + id), Templates.ById(id).Code);
    }

    /// <summary>Opens the new-project wizard over the Creator page with a preset state and saves a shot.</summary>
    static void Wizard(Shots s, CreatorPage.NewProjectState state, string name, int wait = 700)
    {
        s.Window.Navigate(() => new CreatorPage("home", null));
        s.Pump(500);
        // The dialog opens over the page navigated to above.
        CreatorPage.ShowNewProject(state);
        s.Pump(wait);
        s.Save(name);
        // Closed so the next shot starts without it.
        s.Window.CloseDialog();
    }

    [DemoShots]
    static void HubNavWizard1Blank(Shots s)
        => Wizard(s, new CreatorPage.NewProjectState(), "v12-hnw-1-new-blank");

    [DemoShots]
    static void HubNavWizard2Template(Shots s)
        => Wizard(s, new CreatorPage.NewProjectState { Source = "template", Game = "stardew-valley", TemplateId = "sdv-fish" },
            "v12-hnw-2-new-template");

    [DemoShots]
    static void HubNavWizard3Import(Shots s)
    {
        // A folder per process under the temp path, laid out as a mod for the importer: manifest,
        // readme, icon, a plugin and a config.
        var f = Path.Combine(Path.GetTempPath(), "modlaunch-shots-" + Environment.ProcessId, "More_Slots");
        Directory.CreateDirectory(Path.Combine(f, "plugins"));
        Directory.CreateDirectory(Path.Combine(f, "config"));
        File.WriteAllText(Path.Combine(f, "manifest.json"),
            """{"name":"More_Slots","version_number":"1.4.0","website_url":"https://example.com","description":"Eight more quick slots","dependencies":["denikson-BepInExPack_Valheim-5.4.2202","RandyKnapp-EquipmentAndQuickSlots-2.1.0","ValheimModding-Jotunn-2.20.0"]}""");
        File.WriteAllText(Path.Combine(f, "README.md"), "# More Slots");
        File.WriteAllBytes(Path.Combine(f, "icon.png"), [0x89, 0x50, 0x4E, 0x47]);
        // Filler of 48000 characters, only to give the file a size.
        File.WriteAllText(Path.Combine(f, "plugins", "MoreSlots.dll"), new string('x', 48000));
        File.WriteAllText(Path.Combine(f, "config", "more.slots.cfg"), "[General]\nSlots = 8\n");
        Wizard(s, new CreatorPage.NewProjectState { Source = "import", Game = "valheim", ImportPath = f },
            "v12-hnw-3-new-import", 1200);
    }

    [DemoShots]
    static void HubNavWizard4English(Shots s)
    {
        I18n.Set("en");
        try { Wizard(s, new CreatorPage.NewProjectState { Source = "template", Game = "valheim" }, "v12-hnw-4-new-en"); }
        finally { I18n.Set("ru"); }
    }

    [DemoShots]
    static void HubNavWizard5Search(Shots s)
    {
        SeedProjects();

        s.Window.Navigate(() => new CreatorPage("home", null));
        s.Pump(500);
        (s.Window.CurrentPage as CreatorPage)?.Search(I18n.T("cr.ex.sdv-seeds").Split(' ')[0]);
        s.Pump(500);
        s.Save("v12-hnw-5-search-projects");
    }

    [DemoShots]
    static void HubNavWizard6Palette(Shots s)
    {
        SeedProjects();
        // command palette with "проект" / "project" typed in
        s.Window.Navigate(() => new CreatorPage("home", null));
        s.Pump(400);
        s.Window.CommandPalette();
        s.Pump(300);
        // The palette's box is found by its watermark. If none matches, the shot is taken without
        // the typed text.
        var box = s.Window.GetVisualDescendants().OfType<TextBox>()
            .FirstOrDefault(b => b.Watermark == I18n.T("cmd.hint"));
        if (box is not null) box.Text = I18n.Lang == "ru" ? "проект" : "project";
        s.Pump(400);
        s.Save("v12-hnw-6-palette");
        s.Window.CloseDialog();
    }
}
