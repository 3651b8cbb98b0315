/*
 * Seeds demo data into shared app state and shoots the home page and the Hub. Home95Shots shoots
 * home with only market data, then adds friends, mod updates, two jobs and history entries. It
 * calls AppState.Notify and shoots home again, scrolled, under other colour styles and at two
 * window sizes. Hub95Shots gives WalletPanel a ledger and a wallet whose figures agree, then walks
 * the wallet, store, creator pages and each wizard step. At the end the jobs, friends view, wizard
 * step and wallet panel are undone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using ModLaunch.Core;
using ModLaunch.Creator;
using ModLaunch.Features;
using ModLaunch.Minecraft;
using ModLaunch.Social;

// Home, calm → busy with real-looking data, and the Hub wallet.
namespace ModLaunch.Views
{
    public static class V95Shots
    {
        /// <summary>
        /// Returns the ScrollViewer only when the page is a UserControl whose Content is one;
        /// otherwise it returns null, and callers then skip scrolling.
        /// </summary>
        static ScrollViewer? Scroller(Avalonia.Controls.Control page) =>
            page is UserControl { Content: ScrollViewer sv } ? sv : null;

        /// <summary>Seeds the friends list in place, so the UI can be shot without a server.</summary>
        static void SeedFriends()
        {
            // Sets five friends in playing, online and offline states, one incoming request and no
            // outgoing ones. Home95Shots sets Friends.DemoView back to null at its end.
            Friends.DemoView = new FriendsView(
                Configured: true, SignedIn: true, Code: "ML-4K2Q-9", Mode: "online",
                Friends: new List<Friend>
                {
                    new("u1", "Lena", "playing", "lethal-company", "Lethal Company", DateTime.UtcNow.AddMinutes(-40), DateTime.UtcNow),
                    new("u2", "Max_K", "online", "", "", null, DateTime.UtcNow),
                    new("u3", "Dima", "playing", "minecraft", "Minecraft", DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow),
                    new("u4", "Sasha", "offline", "", "", null, DateTime.UtcNow.AddHours(-6)),
                    new("u5", "Kirill", "offline", "", "", null, DateTime.UtcNow.AddDays(-2)),
                },
                Incoming: new List<Request> { new("u9", "NightOwl", DateTime.UtcNow.AddMinutes(-12)) },
                Outgoing: new List<Request>(), Error: null);
        }

        [DemoShots]
        static void Home95Shots(Shots s)
        {
            var w = s.Window;
            MarketData.Demo(Core.Demo.Listings(), Core.Demo.Hub(), null);

            // The home page is built twice and only the second one is saved, after Pump(1500) and
            // Pump(1200).
            w.Navigate(() => new HomePage());
            s.Pump(1500);
            w.Navigate(() => new HomePage());
            s.Pump(1200);
            s.Save("v95-0-home-calm");

            SeedFriends();
            ModUpdates.Found["subnautica"] = new List<ModUpdate>
            {
                new("nexus:subnautica:12", "12", "Map Mod", "2.1.23", "2.3.1", null, true, "nexus"),
                new("nexus:subnautica:1262", "1262", "Nautilus", "2.1.24", "2.2.0", null, false, "nexus"),
            };
            if (Mc.Active is { } active) McContent.Demo.Seed(active);

            var failed = new Job { Title = "Vehicle Framework", GameName = "Subnautica", Status = JobStatus.Failed, Step = I18n.T("dl.failed"), Error = "timeout" };
            var live = new Job { Title = "Sodium", GameName = "Minecraft", Status = JobStatus.Running, Step = I18n.T("dl.download"), Ratio = 0.46 }
                .WithDemoBytes(4_100_000, 8_900_000, 1_700_000);
            foreach (var (name, game) in new[] { ("Nautilus", "Subnautica"), ("Fabric API", "Minecraft"), ("More Suits", "Lethal Company") })
                History.Add(new Job { Title = name, GameName = game, Status = JobStatus.Done });
            // Inserting at index 0 in this order leaves the running job first and the failed one
            // second in Jobs.All.
            Jobs.All.Insert(0, failed);
            Jobs.All.Insert(0, live);
            AppState.Notify();

            w.Navigate(() => new HomePage());
            s.Pump(1200);
            s.Save("v95-1-home");

            if (Scroller(w.CurrentPage) is { } sv) sv.Offset = new Vector(0, 520);
            s.Pump(600);
            s.Save("v95-1-home-down");

            // !All(Id != style) is true only when some style has that id, so a style that does not
            // exist produces no shot. Afterwards the style is set back to "dark".
            foreach (var style in new[] { "redwhite", "blackgreen" })
                if (!Core.Look.Styles.All(x => x.Id != style)) { Core.Look.SetStyle(style); w.Navigate(() => new HomePage()); s.Pump(1000); s.Save($"v95-2-{style}-home"); }
            Core.Look.SetStyle("dark");

            // The current size is kept, the window is set to 2560×1440 and then 1100×760 with a
            // fresh page built after each resize, and finally the size is restored.
            var (fw, fh) = (w.Width, w.Height);
            w.Width = 2560; w.Height = 1440;
            s.Pump(600);
            w.Navigate(() => new HomePage());
            s.Pump(1200);
            s.Save("v95-3-home-wide");
            w.Width = 1100; w.Height = 760;
            s.Pump(600);
            w.Navigate(() => new HomePage());
            s.Pump(1200);
            s.Save("v95-3-home-narrow");
            w.Width = fw; w.Height = fh;
            s.Pump(600);

            // Only the two inserted jobs and the friends view are undone here; the history entries
            // and ModUpdates.Found["subnautica"] stay in place.
            Jobs.All.Remove(failed);
            Jobs.All.Remove(live);
            Friends.DemoView = null;
        }

        [DemoShots]
        static void Hub95Shots(Shots s)
        {
            var w = s.Window;
            var listings = Core.Demo.Listings();
            MarketData.Demo(listings, Core.Demo.Hub(), null);
            // The ledger has to sum to the balance, or the dashboard contradicts itself.
            var now = DateTime.UtcNow;
            // Entries run newest first, with the amount third and the balance after it fourth:
            // 90880, +300000 = 390880, −9900 = 380980, −50000 = 330980, +50000 = 380980, +22410 =
            // 403390, +8910 = 412300.
            var ledger = new List<LedgerEntry>
            {
                new(7, "sale", 8910, 412300, listings[0].Id, "b1", "", "demoMira", now.AddHours(-2)),
                new(6, "sale", 22410, 403390, listings[1].Id, "b2", "", "demoMira", now.AddHours(-5)),
                new(5, "payout-return", 50000, 380980, "p1", "", "Неверные реквизиты", "admin", now.AddDays(-1)),
                new(4, "payout", -50000, 330980, "p1", "", "", "demoMira", now.AddDays(-2)),
                new(3, "purchase", -9900, 380980, listings[2].Id, "demoKira", "Сортировка инвентаря", "demoMira", now.AddDays(-3)),
                new(2, "topup", 300000, 390880, "t1", "", "", "admin", now.AddDays(-6)),
                new(1, "sale", 90880, 90880, listings[0].Id, "b0", "", "demoMira", now.AddDays(-9)),
            };
            // 412300 matches the newest ledger balance, and 122200 matches the three sales
            // (90880+22410+8910). 9900 matches the purchase, 0 the payout netted with its return,
            // 300000 the top-up, and 7 the entry count.
            var wallet = new Wallet(412300, 122200, 9900, 0, 300000, 7);
            WalletPanel.Demo(new WalletPanel.Data(wallet, ledger, new List<Payout>
            {
                new("p2", "demoMira", "Mira", 100000, "Карта •• 4412", "pending", "", now.AddHours(-1)),
            }, new List<TopUp>(), 2, 31320));

            w.Navigate(() => new MarketPage("wallet"));
            s.Pump(1200);
            s.Save("v95-5-wallet");
            if (Scroller(w.CurrentPage) is { } sv) sv.Offset = new Vector(0, 520);
            s.Pump(600);
            s.Save("v95-5-wallet-down");

            w.Navigate(() => new MarketPage("store"));
            s.Pump(1200);
            s.Save("v95-6-hub-store");

            w.Navigate(() => new CreatorPage("home"));
            s.Pump(1200);
            s.Save("v95-6-hub-projects");
            w.Navigate(() => new CreatorPage("examples"));
            s.Pump(1000);
            s.Save("v95-6-hub-templates");

            // Every step of the wizard, not just the first.
            for (int i = 0; i < 3; i++)
            {
                // Step 1 opens with no listing, and steps 2 and 3 open with listings[0]. ShotStep
                // is set back to -1 after the loop.
                ListingWizard.ShotStep = i;
                ListingWizard.Show(i == 0 ? null : listings[0]);
                s.Pump(900);
                s.Save($"v95-7-wizard-{i + 1}");
                w.CloseDialog();
            }
            ListingWizard.ShotStep = -1;
            WalletPanel.Reset();
        }
    }
}
