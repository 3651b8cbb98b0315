/*
 * Captures the Minecraft section and the guided game install in two methods marked [DemoShots].
 * Each step navigates to a freshly built page or opens a dialog, calls Pump to let the UI settle,
 * and then saves a named shot. Dialogs are closed with CloseDialog before the next step.
 * Minecraft94Shots first gives the second Minecraft instance, if there is one, the built-in
 * "amethyst" icon, and only then shoots the builds page.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using ModLaunch.Core;
using ModLaunch.Features;
using ModLaunch.Minecraft;

namespace ModLaunch.Views
{
    public static class V94Shots
    {
        /// <summary>Builds, icon and export dialogs, servers, settings, log and mods.</summary>
        [DemoShots]
        static void Minecraft94Shots(Shots s)
        {
            var w = s.Window;
            McDemo.Pictures();
            var inst = Mc.Instances().Skip(1).FirstOrDefault();
            if (inst != null) McIcons.SetBuiltin(inst, "amethyst");

            w.Navigate(() => new MinecraftPage("builds"));
            s.Pump(1000);
            s.Save("v94-1-builds");

            // The icon and export dialogs both take the active instance; when there is none, both
            // shots are skipped.
            if (Mc.Active is { } active)
            {
                MinecraftPage.IconDialog(active);
                s.Pump(700);
                s.Save("v94-2-icon-dialog");
                w.CloseDialog();

                MinecraftPage.ExportDialog(active);
                s.Pump(700);
                s.Save("v94-3-export");
                w.CloseDialog();
            }

            w.Navigate(() => new MinecraftPage("servers"));
            s.Pump(900);
            s.Save("v94-4-servers");

            w.Navigate(() => new MinecraftPage("settings"));
            s.Pump(900);
            s.Save("v94-5-settings");
            var scroll = MainWindowScroller(w);
            // If the settings page content is not a ScrollViewer, no offset is set and the "down"
            // shot shows the same unscrolled page.
            if (scroll != null) scroll.Offset = new Vector(0, 900);
            s.Pump(500);
            s.Save("v94-5b-settings-down");

            w.Navigate(() => new MinecraftPage("log"));
            s.Pump(700);
            s.Save("v94-6-log");

            w.Navigate(() => new MinecraftPage("mods"));
            s.Pump(900);
            s.Save("v94-7-mods");
        }

        /// <summary>
        /// Guided install — needs a game that is not installed. Skips when there is none.
        /// Also looks at Settings → Downloads and the What's-new popup.
        /// </summary>
        [DemoShots]
        static void Get94Shots(Shots s)
        {
            var w = s.Window;
            // Picks the first game that is not detected but has a positive Steam app id. With
            // none, both install shots are skipped and only the downloads settings and What's-new
            // shots are taken.
            var game = AppState.Games.FirstOrDefault(g => g.Status != Detect.Found && g.Def.SteamAppId > 0);

            if (game != null)
            {
                w.Navigate(() => new GamePage(game.Def.Id));
                s.Pump(900);
                s.Save("v94-8-get-game");

                // The waiting state.
                GetGame.Watch(game);
                // The page is rebuilt after Watch so that it is created while the game is being
                // watched. StopWatching then ends that state before the later steps.
                w.Navigate(() => new GamePage(game.Def.Id));
                s.Pump(700);
                s.Save("v94-8b-get-waiting");
                GetGame.StopWatching(game.Def.Id);
            }

            w.Navigate(() => new SettingsPage("downloads"));
            s.Pump(900);
            s.Save("v94-9-downloads-settings");

            WhatsNew.Show();
            s.Pump(900);
            s.Save("v94-10-whatsnew");
            w.CloseDialog();
        }

        static ScrollViewer? MainWindowScroller(MainWindow w) => w.CurrentPage?.Content as ScrollViewer;
    }
}
