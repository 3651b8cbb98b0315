/*
 * Captures the profile rewards and achievements pages with cosmetics equipped, along with the home
 * page, account menu, creator home and the launch screen. Five rewards for two games go through
 * Cosmetics.Toggle before any page is built, so every later shot is taken with them in place. They
 * are not toggled back at the end.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.VisualTree;
using ModLaunch.Core;
using ModLaunch.Features;

// Rewards and achievements.
namespace ModLaunch.Views
{
    public static class V99Shots
    {
        [DemoShots]
        static void Profile99Shots(Shots s)
        {
            var w = s.Window;

            // Something equipped, so the rewards page shows its "worn" state.
            Cosmetics.Toggle(new Reward("frame", "game:minecraft"));
            Cosmetics.Toggle(new Reward("banner", "game:minecraft"));
            Cosmetics.Toggle(new Reward("title", "game:minecraft"));
            Cosmetics.Toggle(new Reward("badge", "game:minecraft"));
            Cosmetics.Toggle(new Reward("badge", "game:subnautica"));

            w.Navigate(() => new HomePage());
            s.Pump(1400);
            s.Save("v99-0-home");
            // Scrolls only when the first HomePage in the visual tree has a ScrollViewer as its
            // content.
            if (w.GetVisualDescendants().OfType<HomePage>().FirstOrDefault()?.Content is ScrollViewer sc)
            {
                sc.Offset = new Avalonia.Vector(0, 700);
                s.Pump(500);
                s.Save("v99-0b-home-down");
            }

            w.Navigate(() => new ProfilePage("achievements"));
            s.Pump(900);
            s.Save("v99-1-profile");

            // One game's list, not only the combined page.
            var game = Achievements.Sets(null).Select(x => x.Item1).FirstOrDefault(x => x != "modlaunch");
            if (game != null)
            {
                w.Navigate(() => new ProfilePage("achievements", game));
                s.Pump(900);
                s.Save("v99-2-profile-game");
            }

            w.Navigate(() => new ProfilePage("rewards"));
            s.Pump(900);
            s.Save("v99-3-rewards");

            // The account menu links to the profile — its entry point, so it gets a shot too.
            w.OpenAccountPanel();
            s.Pump(500);
            s.Save("v99-3b-account-menu");
            w.CloseAccountPanel();

            w.Navigate(() => new CreatorPage("home"));
            s.Pump(900);
            s.Save("v99-4-creator");

            // The launch screen, in progress and done.
            var sub = AppState.Games.FirstOrDefault(x => x.Status == Detect.Found && !x.Def.IsMinecraft);
            if (sub != null)
            {
                // Needs a detected game other than Minecraft. ShowLaunch returns the launch
                // screen, which is moved to its progress state and then its done state, and is
                // then hidden with HideLaunch.
                var ls = w.ShowLaunch(sub);
                s.Pump(600);
                ls.DemoProgress();
                s.Pump(500);
                s.Save("v99-5-launch");

                ls.DemoDone();
                s.Pump(700);
                s.Save("v99-6-launched");
                w.HideLaunch();
            }
        }
    }
}
