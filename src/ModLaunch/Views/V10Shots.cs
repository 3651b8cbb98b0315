/*
 * Takes screenshots of the home page, autopilot, creator, configs, launch screen, cloud upload
 * offer, a game page and the Minecraft pages. Each method drives the shared Shots window: it
 * navigates, pumps for a fixed time so the page can render, then saves a named image. Some steps
 * change global state before shooting (the saved widget layout, the active config) and put the
 * config back afterwards. Scroll shots run only when the page content is a ScrollViewer, and game
 * shots are skipped when no detected non-Minecraft game exists.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
using ModLaunch.Core;
using ModLaunch.Creator;
using ModLaunch.Features;
using ModLaunch.Games;

namespace ModLaunch.Views;

/// <summary>Screenshots of the main pages</summary>
public static class V10Shots
{
    [DemoShots]
    static void Ten0Home(Shots s)
    {
        var w = s.Window;
        // Dropping the saved widget layout means the home page renders without one, so the shot
        // does not depend on a layout stored by earlier runs.
        Settings.Data.Remove("widgets");
        w.Navigate(() => new HomePage());
        s.Pump(1400);
        s.Save("v10-0-home");
        // Finds the HomePage through the visual tree; if its content is not a ScrollViewer, the
        // widgets shot is skipped.
        var sv = w.GetVisualDescendants().OfType<HomePage>().FirstOrDefault()?.Content as ScrollViewer;
        if (sv is not null)
        {
            sv.Offset = new Vector(0, 520);
            s.Pump(500);
            s.Save("v10-1-home-widgets");
        }
    }
    [DemoShots]
    static void Ten1Pilot(Shots s)
    {
        s.Window.Navigate(() => new AutopilotPage(null));
        s.Pump(1000);
        s.Save("v10-2-autopilot");
    }
    [DemoShots]
    static void Ten3Creator(Shots s)
    {
        s.Window.Navigate(() => new CreatorPage("home", null));
        s.Pump(1200);
        s.Save("v10-5-creator");
    }
    [DemoShots]
    static void Ten4Configs(Shots s)
    {
        var w = s.Window;
        w.Navigate(() => new SettingsPage("configs"));
        s.Pump(1000);
        s.Save("v10-6-configs");
        // the next shot renders in the "retro" config, then back to the default one
        Configs.Apply(Configs.BuiltIn().First(c => c.Id == "retro"), true);
        w.Navigate(() => new HomePage());
        s.Pump(1200);
        s.Save("v10-7-retro");
        // Restores the built-in "modlaunch" config so that later shots do not render in the retro
        // look.
        Configs.Apply(Configs.BuiltIn().First(c => c.Id == "modlaunch"), true);
        s.Pump(300);
    }
    [DemoShots]
    static void Ten5Launch(Shots s)
    {
        var w = s.Window;
        // Takes the first game detection found that is not Minecraft; when there is none, only the
        // cloud offer is shot.
        var g = AppState.Games.FirstOrDefault(x => x.Status == Detect.Found && !x.Def.IsMinecraft);
        if (g is not null)
        {
            w.Navigate(() => new HomePage());
            s.Pump(600);
            var l = w.ShowLaunch(g);
            s.Pump(600);
            l.DemoProgress();
            s.Save("v10-8-launch");
            w.HideLaunch();
        }
        // cloud upload offer
        CloudFlow.DemoOffer();
        // Saved right after DemoOffer with no pump, then closed with CloseDialog.
        s.Save("v10-9-cloud");
        w.CloseDialog();
    }
    [DemoShots]
    static void Ten6GamePages(Shots s)
    {
        var w = s.Window;
        var g = AppState.Games.FirstOrDefault(x => x.Status == Detect.Found && !x.Def.IsMinecraft);
        if (g is not null)
        {
            w.Navigate(() => new GamePage(g.Def.Id, "", ""));
            s.Pump(1000);
            s.Save("v10-a-game");
        }
        // The Minecraft shots run whether or not a game was found above.
        w.Navigate(() => new MinecraftPage("", ""));
        s.Pump(1000);
        s.Save("v10-b-minecraft");
        // lower part of the page
        if (w.CurrentPage?.Content is ScrollViewer sv)
        {
            // A fixed offset of 560 scrolls to the lower part of the page.
            sv.Offset = new Vector(0, 560);
            s.Pump(500);
            s.Save("v10-b2-minecraft-lower");
        }
        w.Navigate(() => new MinecraftPage("mods", ""));
        s.Pump(800);
        s.Save("v10-c-minecraft-mods");
    }
}
