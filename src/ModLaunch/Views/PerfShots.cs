#if PERF
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ModLaunch.Core;
using ModLaunch.Games;
using ModLaunch.Backend;
using ModLaunch.Launch;
using ModLaunch.Mods;
using ModLaunch.Store;

namespace ModLaunch.Views;

/// <summary>First-paint cost per page.</summary>
public static class PerfShots
{
    [DemoShots]
    private static void PerfAll(Shots s)
    {
        var Window = s.Window;
        MarketData.Demo(Demo.Listings(), Demo.Hub());
        var XId = XStudio.DemoProject();
        var pages = new List<(string, Func<Page>)>
        {
            ("home", () => new HomePage()),
            ("library", () => new LibraryPage()),
            ("game-installed", () => new GamePage("subnautica", "installed")),
            ("game-catalog", () => new GamePage("subnautica", "catalog")),
            ("game-config", () => new GamePage("subnautica", "config")),
            ("game-health", () => new GamePage("subnautica", "health")),
            ("game-log", () => new GamePage("subnautica", "log")),
            ("game-tools", () => new GamePage("subnautica", "tools")),
            ("game-lc", () => new GamePage("lethal-company")),
            ("mods-center", () => new ModsCenterPage("updates")),
            ("mc-mods", () => new MinecraftPage("mods")),
            ("mc-catalog", () => new MinecraftPage("catalog")),
            ("mc-builds", () => new MinecraftPage("builds")),
            ("mc-settings", () => new MinecraftPage("settings")),
            ("mc-worlds", () => new MinecraftPage("worlds")),
            ("mc-servers", () => new MinecraftPage("servers")),
            ("market", () => new MarketPage("store")),
            ("market-browse", () => new MarketPage("browse")),
            ("market-workshop", () => new MarketPage("workshop")),
            ("market-studio", () => new MarketPage("studio")),
            ("creator", () => new CreatorPage("home")),
            ("creator-mine", () => new CreatorPage("mine")),
            ("panel", () => new ControlPanelPage(false)),
            ("account", () => new AccountPage("profile")),
            ("account-wallet", () => new AccountPage("wallet")),
            ("friends", () => new CommunityPage("friends")),
            ("settings-look", () => new SettingsPage("look")),
            ("settings-games", () => new SettingsPage("games")),
            ("settings-downloads", () => new SettingsPage("downloads")),
            ("settings-services", () => new SettingsPage("services")),
            ("settings-general", () => new SettingsPage("general")),
            ("settings-panel", () => new SettingsPage("panel")),
            ("settings-launch", () => new SettingsPage("launch")),
            ("settings-graphics", () => new SettingsPage("graphics")),
            ("settings-backups", () => new SettingsPage("backups")),
            ("settings-accounts", () => new SettingsPage("accounts")),
            ("settings-about", () => new SettingsPage("about")),
            ("game-overview", () => new GamePage("subnautica", "overview")),
            ("game-profiles", () => new GamePage("subnautica", "profiles")),
            ("game-saves", () => new GamePage("subnautica", "saves")),
            ("mod", () => new ModPage("subnautica", Demo.Many(GameCatalog.ById("subnautica"), "2800")[0], "about")),
            ("profile", () => new ProfilePage("achievements")),
            ("profile-rewards", () => new ProfilePage("rewards")),
            ("profile-builds", () => new ProfilePage("builds")),
            ("ai-builds", () => new AiBuildsPage("create")),
            ("autopilot", () => new AutopilotPage()),
            ("steam-library", () => new SteamLibraryPage(0)),
            ("steam-store", () => new SteamGamesPage()),
            ("add-game", () => new AddGamePage()),
            ("community-servers", () => new CommunityPage("servers")),
            ("community-host", () => new CommunityPage("host")),
            ("creator-modscript", () => new CreatorPage("modscript")),
            ("creator-team", () => new CreatorPage("team")),
            ("creator-form", () => CreatorPage.NewForm()),
            ("xstudio", () => new XStudio(XId)),
            ("stats", () => new StatsPage()),
        };
        // MODLAUNCH_PERF_ONLY=xstudio,home restricts the loop.
        string[]? only = Environment.GetEnvironmentVariable("MODLAUNCH_PERF_ONLY")?.Split(',');
        if (only is { Length: > 0 } && only[0] != "") pages = [.. pages.Where(x => only.Contains(x.Item1))];
        // Warm-up pass: the first navigation of a session pays JIT, Avalonia measure-cache and font
        // setup that no later page does, so it would always be reported as that page being slow.
        foreach (var (_, f) in pages.Take(4)) { Window.Navigate(f); s.Pump(150); }
        var rows = new List<(string Id, double Nav, double Build, double Notify, double First)>();
        int passes = int.TryParse(Environment.GetEnvironmentVariable("MODLAUNCH_PERF_PASSES"), out var pp) ? pp : 2;
        for (int pass = 1; pass <= passes; pass++) foreach (var (id, f) in pages)
        {
            var label = pass == 1 ? id : id + "*";
            double firstMs, navMs, buildMs, rebuildMs, notifyMs;
            int visuals;
            try
            {
            var swFirst = System.Diagnostics.Stopwatch.StartNew();
            Window.Navigate(f);                        // OnInitialized → Refresh → Build → swap
            Window.UpdateLayout();
                firstMs = swFirst.Elapsed.TotalMilliseconds;
                // What a live window feels: Navigate + the Build that Loaded queues next.
                Dispatcher.UIThread.RunJobs();
                Window.UpdateLayout();
                navMs = swFirst.Elapsed.TotalMilliseconds;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"perf {label} FAILED {ex.GetType().Name}: {ex.Message}");
                continue;
            }
            s.Pump(250);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            Window.CurrentPage?.Build();
            buildMs = sw.Elapsed.TotalMilliseconds;
            Dispatcher.UIThread.RunJobs();
            Window.UpdateLayout();
            rebuildMs = sw.Elapsed.TotalMilliseconds;
            visuals = Window.CurrentPage?.GetVisualDescendants().Count() ?? 0;
            s.Pump(100);
            // The Notify path — what a login or a completed install actually costs.
            notifyMs = MeasureNotify(AppState.Notify);
            s.Pump(100);
            rows.Add((label, navMs, rebuildMs, notifyMs, firstMs));
            var flag = firstMs > 120 || rebuildMs > 60 || notifyMs > 60 ? "  SLOW" : "";
            Console.WriteLine($"perf {label,-20} first={firstMs,7:0.0}ms nav={navMs,7:0.0}ms rebuild={rebuildMs,7:0.0}ms (build {buildMs,6:0.0}) visuals={visuals,5} notify={notifyMs,6:0.0}ms{flag}");
        }
        // Scroll: step the first long scroller down and render every frame.
        foreach (var (id, f) in new (string, Func<Page>)[] { ("home", () => new HomePage()), ("game-catalog", () => new GamePage("subnautica", "catalog")), ("market", () => new MarketPage("store")) })
        {
            Window.Navigate(f); s.Pump(800);
            var list = Window.CurrentPage?.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault(x => x.Extent.Height > x.Viewport.Height + 100);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            for (int i = 0; i < 12; i++)
            {
                if (list != null) list.Offset = new Vector(0, i * 60);
                Dispatcher.UIThread.RunJobs();
                Window.UpdateLayout();
                Window.CaptureRenderedFrame();
            }
            Console.WriteLine($"perf scroll {id,-14} {sw.Elapsed.TotalMilliseconds / 12,7:0.0}ms/frame");
        }
        Console.WriteLine($"perf TOTAL first={rows.Sum(t => t.First):0}ms nav={rows.Sum(t => t.Nav):0}ms rebuild={rows.Sum(t => t.Build):0}ms notify={rows.Sum(t => t.Notify):0}ms");

        double MeasureNotify(Action a) { var sw = System.Diagnostics.Stopwatch.StartNew(); a(); Dispatcher.UIThread.RunJobs(); Window.UpdateLayout(); return sw.Elapsed.TotalMilliseconds; }
    }
}
#endif
