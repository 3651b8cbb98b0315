/*
 * Takes screenshots of the home page, injects, build hours with an achievements card, three
 * settings tabs, offline mode and the launch screen. Demo helpers seed sample data before each
 * navigation. Each shot navigates, pumps for a fixed time and then saves.
 */
using System.IO;
using System.Linq;
using ModLaunch.Core;
using ModLaunch.Creator;
using ModLaunch.Features;
using ModLaunch.Games;

namespace ModLaunch.Views;

/// <summary>Screenshots: home, injects, build hours, settings tabs and offline mode</summary>
public static class V11Shots
{
    [DemoShots]
    static void Eleven0Home(Shots s)
    {
        // Clears any stored widget layout so the home shot does not depend on earlier runs.
        Settings.Data.Remove("widgets");
        s.Window.Navigate(() => new HomePage());
        s.Pump(1400);
        s.Save("v11-0-home");
    }
    [DemoShots]
    static void Eleven2Injects(Shots s)
    {
        Inject.Demo();
        s.Window.Navigate(() => new CreatorPage("injects", null));
        s.Pump(1000);
        s.Save("v11-3-injects");
    }
    [DemoShots]
    static void Eleven3Builds(Shots s)
    {
        BuildTime.Demo();
        s.Window.Navigate(() => new ProfilePage("builds", null));
        s.Pump(1000);
        s.Save("v11-4-build-hours");
        // The card is written straight into the output folder by SaveCard, not through Save, which
        // is why the name carries its own .png extension.
        var card = Path.Combine(s.OutDir, "v11-5-achievements-card.png");
        ProfilePage.SaveCard(Achievements.All(), card);
    }
    [DemoShots]
    static void Eleven4Settings(Shots s)
    {
        foreach (var tab in new[] { "general", "look", "launch" })
        {
            // A new SettingsPage per tab, saved as for example "v11-6-settings-look".
            s.Window.Navigate(() => new SettingsPage(tab));
            s.Pump(900);
            s.Save($"v11-6-settings-{tab}");
        }
    }
    [DemoShots]
    static void Eleven5Offline(Shots s)
    {
        Offline.Demo(true);
        s.Window.Navigate(() => new HomePage());
        s.Pump(900);
        s.Save("v11-7-auto-offline");
        // Switches offline demo mode off again so later shots render online.
        Offline.Demo(false);
    }
}

/// <summary>Screenshots: home and the launch screen</summary>
public static class V12Shots
{
    [DemoShots]
    static void Twelve0Home(Shots s)
    {
        Settings.Data.Remove("widgets");
        s.Window.Navigate(() => new HomePage());
        s.Pump(1400);
        s.Save("v12-0-home");
    }
    [DemoShots]
    static void Twelve1Launch(Shots s)
    {
        var w = s.Window;
        var g = AppState.Games.FirstOrDefault(x => x.Status == Detect.Found && x.Def.Id == "hollow-knight");
        // With no detected "hollow-knight", no launch shot is taken at all.
        if (g is null) return;
        var l = w.ShowLaunch(g);
        s.Pump(500);
        l.DemoProgress();
        s.Save("v12-1-launch");
        w.HideLaunch();
    }
}
