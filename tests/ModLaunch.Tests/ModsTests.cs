/*
 * Tests the mod catalogue, installs and the registry, the loader, Autopilot, vanilla play, clean
 * boot, setup rules and AI builds. ValheimStandIn is an xUnit class fixture shared by every
 * ModsTests test: FillValheim writes its Thunderstore-style list and the zips each version points
 * to. Tests that need a game folder build one with FreshValheim or NewCommunity and end by calling
 * SetPath(null), so per-game state in AppState does not carry over. Settings keys a test sets are
 * removed in finally. Avalonia tests show real windows headless and pump the dispatcher until the
 * awaited UI text appears.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using ModLaunch.Core;
using ModLaunch.Features;
using ModLaunch.Mods;
using ModLaunch.Sources;
using ModLaunch.Views;
using Xunit;

namespace ModLaunch.Tests;

/// <summary>The stand-in with a "valheim" Thunderstore list: the BepInExPack, Cheap Seeds in two versions, the
/// library it needs, and an adult mod; each with its zip.</summary>
public sealed class ValheimStandIn : IDisposable
{
    /// <summary>
    /// FillValheim is handed to StandIn to fill the server's data folder, whose path
    /// HeldList.Answer later reads as Server.Data.
    /// </summary>
    public readonly StandIn Server = new(FillValheim, "thunderstore.io", "api.anthropic.com");

    /// <summary>
    /// Builds one package in the list's JSON shape: full_name is owner-name, and each version
    /// carries its downloads and dependency strings.
    /// </summary>
    static JsonObject Package(string owner, string name, string[] categories, long rating, string updated, bool adult, params (string Version, long Downloads, string[] Deps)[] versions) => new()
    {
        ["name"] = name, ["full_name"] = owner + "-" + name, ["owner"] = owner, ["package_url"] = $"https://thunderstore.io/c/valheim/p/{owner}/{name}/",
        ["date_updated"] = updated, ["rating_score"] = rating, ["is_deprecated"] = false, ["has_nsfw_content"] = adult,
        ["categories"] = new JsonArray([.. categories.Select(c => (JsonNode?)c)]),
        ["versions"] = new JsonArray([.. versions.Select(v => (JsonNode?)new JsonObject
        {
            // Example: Cheap_Seeds gets "Cheap Seeds: farming, qol".
            ["version_number"] = v.Version, ["downloads"] = v.Downloads, ["description"] = name.Replace('_', ' ') + ": " + string.Join(", ", categories),
            ["icon"] = null, ["dependencies"] = new JsonArray([.. v.Deps.Select(d => (JsonNode?)d)]),
        })]),
    };

    /// <summary>
    /// Creates parent folders, then writes one text entry per pair. ZipArchiveMode.Create opens the
    /// file as new.
    /// </summary>
    public static void Zip(string path, params (string Name, string Text)[] files)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, text) in files)
        {
            using var w = new StreamWriter(zip.CreateEntry(name).Open());
            w.Write(text);
        }
    }

    /// <summary>
    /// Writes thunderstore/valheim.json with four packages, then
    /// files/&lt;full_name&gt;-&lt;version&gt;.zip for each version the install tests download.
    /// </summary>
    internal static void FillValheim(string data)
    {
        var dir = Path.Combine(data, "thunderstore");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "valheim.json"), new JsonArray(
            Package("denikson", "BepInExPack_Valheim", ["libraries"], 900, "2026-10-01T00:00:00Z", false, ("5.4.2202", 900_000, [])),
            Package("Mira", "Cheap_Seeds", ["farming", "qol"], 120, "2026-11-20T00:00:00Z", false,
                ("1.1.0", 3_000, ["Abi-Core_Lib-1.0.0"]), ("1.0.0", 7_000, ["Abi-Core_Lib-1.0.0"])),
            Package("Abi", "Core_Lib", ["libraries"], 300, "2026-09-01T00:00:00Z", false, ("1.0.0", 50_000, [])),
            Package("Lewd", "Adult_Skins", ["skins"], 5, "2026-11-01T00:00:00Z", true, ("1.0.0", 100, []))).ToJsonString());
        var files = Path.Combine(dir, "files");
        // The loader pack nests its files under BepInExPack_Valheim/; the loader test checks they
        // land at the game root.
        Zip(Path.Combine(files, "denikson-BepInExPack_Valheim-5.4.2202.zip"), ("manifest.json", "{}"), ("README.md", "# pack"),
            ("BepInExPack_Valheim/BepInEx/core/BepInEx.dll", "core"), ("BepInExPack_Valheim/winhttp.dll", "proxy"),
            ("BepInExPack_Valheim/start_game_bepinex.sh", "#!/bin/sh\n"));
        // Each Cheap_Seeds dll holds its own version text, which the install tests read back to
        // tell which version was installed.
        foreach (var v in new[] { "1.0.0", "1.1.0" })
            Zip(Path.Combine(files, $"Mira-Cheap_Seeds-{v}.zip"), ("manifest.json", "{\"name\":\"Cheap_Seeds\"}"), ("plugins/CheapSeeds.dll", v),
                ("README.md", "# Cheap Seeds\n\nSeeds cost\nless now.\n\n- spring\n- summer\n![shot](https://example.com/a.png)\n"));
        Zip(Path.Combine(files, "Abi-Core_Lib-1.0.0.zip"), ("manifest.json", "{\"name\":\"Core_Lib\"}"), ("CoreLib.dll", "lib"));
    }

    public void Dispose() => Server.Dispose();
}

/// <summary>The catalogue, installing and managing mods, the loader, Autopilot, vanilla play and AI builds, against
/// the stand-in and a fake Valheim folder.</summary>
public class ModsTests(ValheimStandIn standIn) : IClassFixture<ValheimStandIn>
{
    static GameDef Valheim => GameCatalog.ById("valheim")!;

    /// <summary>A game of a Thunderstore community of its own, whose list nothing has asked for yet (the stand-in has none).</summary>
    static GameDef NewCommunity()
    {
        // Ten hex characters of a new Guid, so each call makes a community with no list yet.
        var id = "c" + Guid.NewGuid().ToString("N")[..10];
        return new() { Id = id, Name = id, ShortName = id, LoaderName = "BepInEx", Accent = "#C7943E", Folder = id,
            ModsPath = "BepInEx/plugins", LoaderFile = "BepInEx/core/BepInEx*.dll", Community = id };
    }

    /// <summary>thunderstore.io sent to a listener of the test's own, whose first request waits until the test answers
    /// it with Valheim's list; disposing it sends the host back to the stand-in.</summary>
    sealed class HeldList : IDisposable
    {
        readonly HttpListener server;
        /// <summary>
        /// The variable's value before this listener, put back by Dispose.
        /// </summary>
        readonly string? hosts = Environment.GetEnvironmentVariable("MODLAUNCH_HOSTS");
        public readonly Task<HttpListenerContext> Asked;

        public HeldList()
        {
            // Binding port 0 lets the OS pick a free port; the probe is stopped so HttpListener
            // can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
            server.Start();
            // The first request is awaited from the start, so it is caught whenever the catalogue
            // makes it.
            Asked = server.GetContextAsync();
            // Points thunderstore.io at this listener.
            Environment.SetEnvironmentVariable("MODLAUNCH_HOSTS", $"thunderstore.io=http://127.0.0.1:{port}");
        }

        /// <summary>
        /// Replies to that first request only, with the valheim.json from the given data folder.
        /// </summary>
        public async Task Answer(string data)
        {
            var ctx = await Asked;
            ctx.Response.OutputStream.Write(File.ReadAllBytes(Path.Combine(data, "thunderstore", "valheim.json")));
            ctx.Response.Close();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("MODLAUNCH_HOSTS", hosts);
            server.Close();
        }
    }

    /// <summary>Valheim in a fresh folder with a start script, and no mods known for it yet.</summary>
    static GameState FreshValheim(bool loader = false)
    {
        // Clears the path and deletes any saved mods/valheim.json, so no registry from an earlier
        // test carries over.
        var g = AppState.Game("valheim");
        g.SetPath(null);
        if (File.Exists(Path.Combine(Paths.DataDir, "mods", "valheim.json"))) File.Delete(Path.Combine(Paths.DataDir, "mods", "valheim.json"));
        var dir = DataDir.Temp();
        var exe = Path.Combine(dir, "valheim.x86_64");
        // The "game" is a shell script that sleeps a second and exits, made executable on Unix so
        // a launch can start it.
        File.WriteAllText(exe, "#!/bin/sh\nsleep 1\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "plugins"));
        // With loader, the core dll and winhttp.dll are present, so the loader counts as
        // installed.
        if (loader)
        {
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "core"));
            File.WriteAllText(Path.Combine(dir, "BepInEx", "core", "BepInEx.dll"), "core");
            File.WriteAllText(Path.Combine(dir, "winhttp.dll"), "proxy");
        }
        g.SetPath(dir);
        return g;
    }

    [Fact]
    public async Task CatalogListsSearchesSortsAndDescribes()
    {
        // Downloads are summed per package: 900,000, 50,000, then 3,000 + 7,000 = 10,000.
        var all = await Catalog.Browse(Valheim, new Query());
        Assert.Equal(["denikson-BepInExPack_Valheim", "Abi-Core_Lib", "Mira-Cheap_Seeds"], all.Mods.Select(m => m.Id));   // by downloads, adult out
        var seeds = all.Mods[2];
        Assert.Equal(("Cheap Seeds", "Mira", "1.1.0", 10_000L), (seeds.Name, seeds.Author, seeds.Version, seeds.Downloads));
        Assert.Equal(["Abi-Core_Lib-1.0.0"], seeds.Dependencies);
        // Query text matches the "farming" category.
        Assert.Equal(["Mira-Cheap_Seeds"], (await Catalog.Browse(Valheim, new Query("farming"))).Mods.Select(m => m.Id));
        // Updated puts the newest date_updated first; Rating puts the highest score (900) first.
        Assert.Equal("Mira-Cheap_Seeds", (await Catalog.Browse(Valheim, new Query(SortBy: SortBy.Updated))).Mods[0].Id);
        Assert.Equal("denikson-BepInExPack_Valheim", (await Catalog.Browse(Valheim, new Query(SortBy: SortBy.Rating))).Mods[0].Id);
        // Adult: true shows all four packages.
        Assert.Equal(4, (await Catalog.Browse(Valheim, new Query(Adult: true))).Total);
        // All mods fit on the first page, so page 2 is empty.
        Assert.Empty((await Catalog.Browse(Valheim, new Query(Page: 2))).Mods);
        Assert.Empty((await Catalog.Browse(GameCatalog.ById("stardew-valley")!, new Query())).Mods);          // no community
        // Get finds a mod by a versioned full name and by a lower-case bare name.
        Assert.Equal("Mira-Cheap_Seeds", (await Catalog.Get(Valheim, "Mira-Cheap_Seeds-1.0.0", default))?.Id);
        Assert.Equal("Mira-Cheap_Seeds", (await Catalog.Get(Valheim, "cheap_seeds", default))?.Id);
        Assert.Null(await Catalog.Get(Valheim, "Nobody-Nothing", default));

        var d = await Details.Load(Valheim, "Mira-Cheap_Seeds", "thunderstore");
        // The README's wrapped lines join into one paragraph, "- " lines become items, and the
        // image link goes to Images, not Blocks.
        Assert.Equal([("h", "Cheap Seeds"), ("p", "Seeds cost less now."), ("li", "spring"), ("li", "summer")], d.Blocks.Select(b => (b.Kind, b.Text)));
        Assert.Equal(["https://example.com/a.png"], d.Images);
        // Requirements come from the dependency strings with the version cut off.
        Assert.Equal(["Abi-Core_Lib"], d.Requirements.Select(m => m.Id));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => Details.Load(Valheim, "Nobody-Nothing", "thunderstore"));
    }

    [Fact]
    public async Task ABrowseThatIsCancelledLeavesTheSharedListToTheOthers()
    {
        var game = NewCommunity();
        using var held = new HeldList();
        using var cts = new CancellationTokenSource();
        // Both browses are for the same new community, so they wait on the single request that
        // HeldList holds.
        var first = Catalog.Browse(game, new Query(), cts.Token);
        var second = Catalog.Browse(game, new Query("farming"));
        // Cancelling only once the request has arrived shows that the first caller's cancellation
        // does not end the shared fetch.
        await held.Asked;
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => first);
        await held.Answer(standIn.Server.Data);
        Assert.Equal(["Mira-Cheap_Seeds"], (await second).Mods.Select(m => m.Id));
    }

    /// <summary>A load for the words before that ends after the one for the new words leaves the new one's mods.</summary>
    [AvaloniaFact]
    public async Task TheCatalogueShowsTheLastSearchWhenAnOlderLoadEndsLater()
    {
        var g = new GameState(NewCommunity());
        AppState.Games.Add(g);
        g.SetPath(DataDir.Temp());
        var page = new GamePage(g.Def.Id, "catalog", "all");
        var w = new Window { Content = page };
        using var held = new HeldList();
        try
        {
            w.Show();
            Task<CatalogPage> list = null!;
            // The list is started off the UI thread so page.Build's load waits on it as an older
            // load.
            await Task.Run(() => { list = Catalog.Browse(g.Def, new Query()); });      // the list is asked for off the window's thread
            page.Build();                                                               // its load waits for the list
            await Task.Run(() => held.Answer(standIn.Server.Data));
            list.Wait();
            // With the list already fetched, this search ends before the older unfiltered load is
            // applied.
            page.Search("farming");                                                     // the list is in: this load ends at once
            // Pumps the dispatcher for about 200 ms so queued UI updates, including the older
            // load's, get applied.
            for (var i = 0; i < 10; i++) { await Task.Delay(20); Avalonia.Threading.Dispatcher.UIThread.RunJobs(); }
            var names = page.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
            Assert.Contains("Cheap Seeds", names);
            // Core Lib is only in the unfiltered list, so the page shows the newer search.
            Assert.DoesNotContain("Core Lib", names);
        }
        finally { g.SetPath(null); AppState.Games.Remove(g); w.Close(); }
    }

    [Fact]
    public async Task InstallingManagesModsAsJobsAndTakesUpdates()
    {
        var g = FreshValheim();
        var steps = new List<string>();
        // Job changes may come from other threads, so adding steps is locked.
        void Seen(Job j) { lock (steps) steps.Add(j.Step); }
        Jobs.Changed += Seen;
        try
        {
            var seeds = (await Catalog.Get(Valheim, "Mira-Cheap_Seeds", default))!;
            // The Pin asks for version 1.0.0 rather than the newest.
            await Actions.InstallQueue(g, "test", [(seeds, new Pin(0, "1.0.0", ""))]);
            Assert.All(Jobs.All.Take(2), j => Assert.Equal(JobStatus.Done, j.Status));
            Assert.Contains(I18n.T("dl.download", ("name", "Cheap Seeds")), steps);
            Assert.Contains(I18n.T("install.extract", ("name", "Core Lib")), steps);
        }
        finally { Jobs.Changed -= Seen; }
        var plugins = g.Registry!.ModsDir;
        // The dll text shows 1.0.0 was installed.
        Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(plugins, "Mira-Cheap_Seeds", "plugins", "CheapSeeds.dll")));
        Assert.True(File.Exists(Path.Combine(plugins, "Abi-Core_Lib", "CoreLib.dll")));
        var entry = g.Registry.Get("Mira-Cheap_Seeds")!;
        // The mod is not marked dep because it was asked for; its deps list the library without a
        // version.
        Assert.Equal(("1.0.0", false, "Abi-Core_Lib"), (entry.Str("version"), entry.Bool("dep"), entry.Arr("deps")[0]!.ToString()));
        // The library came in as a dependency, so it is marked dep.
        Assert.True(g.Registry.Get("Abi-Core_Lib")!.Bool("dep"));

        g.Registry.SetEnabled("Mira-Cheap_Seeds", false);
        // Disabling moves the mod's folder into a sibling folder named ModsDir plus ".disabled".
        Assert.True(Directory.Exists(Path.Combine(plugins + ".disabled", "Mira-Cheap_Seeds")));
        Assert.Equal(["Abi-Core_Lib"], DepGraph.Build(g.Registry).Unused());                  // nothing on needs the library now
        g.Registry.SetEnabled("Mira-Cheap_Seeds", true);

        var updates = await ModUpdates.Check(g);
        // 1.0.0 to 1.1.0 keeps the major number, so Major is false.
        Assert.Equal([("Mira-Cheap_Seeds", "1.0.0", "1.1.0", false)], updates.Select(u => (u.Id, u.From, u.To, u.Major)));
        // A null pin installs the newest version.
        await Actions.InstallQueue(g, "update", [((await Catalog.Get(Valheim, "Mira-Cheap_Seeds", default))!, null)]);
        Assert.Equal("1.1.0", File.ReadAllText(Path.Combine(plugins, "Mira-Cheap_Seeds", "plugins", "CheapSeeds.dll")));
        Assert.Empty(await ModUpdates.Check(g));

        g.Registry.Remove("Mira-Cheap_Seeds");
        Assert.False(Directory.Exists(Path.Combine(plugins, "Mira-Cheap_Seeds")));
        Assert.Null(g.Registry.Get("Mira-Cheap_Seeds"));
        g.SetPath(null);
    }

    [Fact]
    public async Task TheLoaderUnpacksIntoTheGameAndNeedsACommunity()
    {
        var g = FreshValheim();
        var progress = new Progress<InstallStep>();
        // InstallQueue installs the loader like any other mod.
        await Actions.InstallQueue(g, "loader", [((await Catalog.Get(Valheim, "denikson-BepInExPack_Valheim", default))!, null)]);   // as a list or its mod page queues it
        // The pack's top folder is stripped, so its files land at the game root and not in the
        // mods folder.
        Assert.True(File.Exists(Path.Combine(g.Path!, "BepInEx", "core", "BepInEx.dll")));
        Assert.False(Directory.Exists(Path.Combine(g.Registry!.ModsDir, "denikson-BepInExPack_Valheim")));
        Assert.True(File.Exists(Path.Combine(g.Path!, "winhttp.dll")));
        // The pack's own manifest.json is not copied into the game.
        Assert.False(File.Exists(Path.Combine(g.Path!, "manifest.json")));
        // LoaderInstalled is only recomputed by Refresh.
        g.Refresh();
        Assert.True(g.LoaderInstalled);
        // stardew-valley has no community, so the loader cannot be installed for it.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Loaders.Loader.Install(GameCatalog.ById("stardew-valley")!, g.Path!, progress, default));
        g.SetPath(null);
    }

    /// <summary>No loader, a needed dependency switched off and a stray file: Autopilot's run fixes all three and the
    /// score goes up; Undo puts the setup back.</summary>
    [AvaloniaFact]
    public async Task AutopilotFixesWhatItCanAndUndoRestores()
    {
        var g = FreshValheim();
        var seeds = (await Catalog.Get(Valheim, "Mira-Cheap_Seeds", default))!;
        await Actions.InstallQueue(g, "setup", [(seeds, null)]);
        // Two more faults added to the missing loader: the needed library switched off and an
        // unmanaged dll in the mods folder.
        g.Registry!.SetEnabled("Abi-Core_Lib", false);
        File.WriteAllText(Path.Combine(g.Registry.ModsDir, "Stray.dll"), "x");
        var (before, plan) = Autopilot.Plan(g, false);
        Assert.Equal(["loader", "depsOff", "unmanaged"], plan.Where(s => s.Auto).Select(s => s.Kind));
        // The score before the run, compared with 100 after it.
        Assert.Equal(50, before);

        var w = new MainWindow();
        w.Show();
        w.Navigate(() => new AutopilotPage("valheim"));
        w.UpdateLayout();
        Button Find(string text) => w.CurrentPage!.GetVisualDescendants().OfType<Button>()
            .First(b => b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text));
        // The Run button's label carries the count of automatic steps, 3.
        Find(I18n.T("v10.ap.run", ("n", 3))).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The result toast is found as the first text containing "→".
        string? Toast() => w.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).FirstOrDefault(t => t?.Contains("→") == true);
        // Waits up to 200 × 50 ms for all jobs to end and the toast to appear.
        for (var i = 0; i < 200 && (Jobs.All.Any(j => j.Active) || Toast() is null); i++) { await Task.Delay(50); Avalonia.Threading.Dispatcher.UIThread.RunJobs(); }
        var (after, left) = Autopilot.Plan(g, false);
        Assert.True(g.LoaderInstalled);
        Assert.True(g.Registry!.Get("Abi-Core_Lib")!.Bool("enabled"));
        // The stray dll is adopted into the registry with source "local".
        Assert.Equal("local", g.Registry.Get("Stray.dll")?.Str("source"));
        Assert.DoesNotContain(left, s => s.Auto);
        Assert.Equal(100, after);
        Assert.Equal(I18n.T("v10.ap.result", ("from", 50), ("to", 100)), Toast());

        w.Navigate(() => new AutopilotPage("valheim"));
        w.UpdateLayout();
        // Undo is pressed on a new page, so it does not rely on state from the first page.
        Find(I18n.T("v10.ap.undo")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.False(g.Registry.Get("Abi-Core_Lib")!.Bool("enabled"));
        Assert.Null(g.Registry.Get("Stray.dll"));
        Assert.True(File.Exists(Path.Combine(g.Registry.ModsDir, "Stray.dll")));                // an adopted file is only forgotten
        w.Close();
        g.SetPath(null);
    }

    [AvaloniaFact]
    public async Task APlayWhoseAutopilotCannotReachTheCatalogueFailsItsStep()
    {
        var g = new GameState(NewCommunity());
        var dir = DataDir.Temp();
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "core"));
        File.WriteAllText(Path.Combine(dir, "BepInEx", "core", "BepInEx.dll"), "core");
        g.SetPath(dir);
        // A-One needs B-Lib, which is neither installed nor in any list the ValheimStandIn server
        // holds for this new community.
        Directory.CreateDirectory(Path.Combine(g.Registry!.ModsDir, "A-One"));
        g.Registry.Put(new JsonObject { ["id"] = "A-One", ["rel"] = "A-One", ["enabled"] = true, ["deps"] = new JsonArray("B-Lib") });
        // This setting makes Play run Autopilot before starting the game.
        Settings.Data["autopilotBeforePlay"] = true;
        var w = new MainWindow();
        try
        {
            w.Show();
            Actions.Play(g, quiet: true);
            string? Failed() => w.GetVisualDescendants().OfType<LaunchScreen>().SelectMany(s => s.GetVisualDescendants().OfType<TextBlock>())
                .FirstOrDefault(t => t.IsVisible && t.Text?.Contains("404") == true)?.Text;
            // Waits up to 100 × 50 ms for a visible launch-screen text containing 404.
            for (var i = 0; i < 100 && Failed() is null; i++) { await Task.Delay(50); Avalonia.Threading.Dispatcher.UIThread.RunJobs(); }
            Assert.NotNull(Failed());                                                                // the step says why
        }
        finally { Settings.Data.Remove("autopilotBeforePlay"); g.SetPath(null); w.Close(); }
    }

    [AvaloniaFact]
    public async Task VanillaPlayParksTheLoaderForOneSession()
    {
        // The game here is a shell script, so this test does not run on Windows.
        if (OperatingSystem.IsWindows()) return;
        var g = FreshValheim(loader: true);
        var exited = new TaskCompletionSource();
        void OnExit(string id, bool counted, long ms) { if (id == "valheim") exited.TrySetResult(); }
        Launcher.Exited += OnExit;
        try
        {
            // A vanilla play moves winhttp.dll aside while the game runs.
            Actions.Play(g, vanilla: true, quiet: true);
            Assert.True(Launcher.IsRunning("valheim"));
            Assert.Equal("play", Vanilla.Mode("valheim"));
            Assert.False(File.Exists(Path.Combine(g.Path!, "winhttp.dll")));
            // The script exits after about a second; the wait stops at 20 s.
            await exited.Task.WaitAsync(TimeSpan.FromSeconds(20));
            // Files are put back after the exit event, so this polls up to 40 × 50 ms.
            for (var i = 0; i < 40 && Vanilla.IsParked("valheim"); i++) await Task.Delay(50);
            Assert.False(Vanilla.IsParked("valheim"));
            Assert.True(File.Exists(Path.Combine(g.Path!, "winhttp.dll")));
            // The .modlaunch-vanilla folder used for parking is removed once everything is back.
            Assert.False(Directory.Exists(Path.Combine(g.Path!, ".modlaunch-vanilla")));
        }
        finally { Launcher.Exited -= OnExit; g.SetPath(null); }
    }

    [Fact]
    public void CleanBootPutsBackWhatWasParkedAndDropsWhatIsGone()
    {
        var g = FreshValheim(loader: true);
        // Parks the loader in "inject" mode and adds a registry entry with no folder on disk.
        Vanilla.Park(Valheim, g.Path!, "inject");
        g.Registry!.Put(new JsonObject { ["id"] = "Gone-Mod", ["rel"] = "Gone-Mod", ["enabled"] = true });
        // CleanBoot restores parked files, clears the mode, and drops entries whose folder is
        // gone.
        CleanBoot.Run(g, true);
        Assert.Equal("", Vanilla.Mode("valheim"));
        Assert.True(File.Exists(Path.Combine(g.Path!, "winhttp.dll")));
        Assert.Empty(g.Registry!.List());
        g.SetPath(null);
    }

    [AvaloniaFact]
    public void AVanillaStartThatCannotParkEveryFilePutsTheOthersBack()
    {
        var g = FreshValheim(loader: true);
        File.WriteAllText(Path.Combine(g.Path!, "doorstop_config.ini"), "[General]");
        // A folder already at doorstop_config.ini's parking spot keeps that file from being moved
        // aside.
        Directory.CreateDirectory(Path.Combine(g.Path!, ".modlaunch-vanilla", "doorstop_config.ini"));     // in the way aside
        Actions.Play(g, vanilla: true, quiet: true);
        // The game does not start, and winhttp.dll, already parked, is put back.
        Assert.False(Launcher.IsRunning("valheim"));
        Assert.True(File.Exists(Path.Combine(g.Path!, "winhttp.dll")));
        Assert.True(File.Exists(Path.Combine(g.Path!, "doorstop_config.ini")));
        Assert.False(Vanilla.IsParked("valheim"));
        g.SetPath(null);
    }

    [Fact]
    public void SetupRulesReadVersionsDependenciesAndSharedFiles()
    {
        // A leading v and trailing .0 parts do not count, but 1.2.1 and 1.2 differ, and null
        // matches nothing.
        Assert.True(Versions.Same("v1.2", "1.2.0"));
        Assert.True(Versions.Same("1.0.0.0", "1"));
        Assert.False(Versions.Same("1.2.1", "1.2"));
        Assert.False(Versions.Same(null, "1.0"));
        Assert.Equal("Owner-Name", Recommend.Bare("Owner-Name-1.2.3"));
        Assert.True(Installer.IsLoader(Valheim, "denikson-BepInExPack_Valheim-5.4.2202"));

        var g = FreshValheim();
        var reg = g.Registry!;
        // Four entries, each with its own manifest.json and a Shared.dll holding its id.
        foreach (var (id, deps, dep) in new[] { ("A-One", new[] { "B-Lib" }, false), ("B-Lib", new string[0], true), ("C-Old", new string[0], true), ("D-Two", new[] { "E-Gone" }, false) })
        {
            Directory.CreateDirectory(Path.Combine(reg.ModsDir, id));
            File.WriteAllText(Path.Combine(reg.ModsDir, id, "Shared.dll"), id);
            File.WriteAllText(Path.Combine(reg.ModsDir, id, "manifest.json"), "{}");
            reg.Put(new JsonObject { ["id"] = id, ["rel"] = id, ["enabled"] = true, ["dep"] = dep, ["deps"] = new JsonArray([.. deps.Select(d => (JsonNode?)d)]) });
        }
        var graph = DepGraph.Build(reg);
        // C-Old is a dependency nobody needs; B-Lib is needed by A-One.
        Assert.Equal(["C-Old"], graph.Unused());
        // E-Gone is needed by D-Two but is not installed.
        Assert.Equal(["E-Gone"], graph.Missing(Valheim));
        Assert.Equal(["Shared.dll"], Conflicts.Find(reg).Keys);                                   // a package's own files don't count
        // Traced: four Shared.dll files of 5 bytes each (every id is 5 characters) plus four
        // 2-byte "{}" manifests make 20 + 8 = 28.
        Assert.Equal(4 * "A-One".Length + 2 * 4, Conflicts.FolderSize(reg.ModsDir));
        for (var i = 0; i < 25; i++) Snapshots.Take(g, "manual");
        // After 25 snapshots only 20 are listed.
        Assert.Equal(20, Snapshots.List("valheim").Count);
        g.SetPath(null);
    }

    [Fact]
    public async Task AiBuildsPickLocallyOrAskClaude()
    {
        var g = FreshValheim();
        try
        {
            // With no aiKey set, the build is picked locally: Cheap_Seeds first, and its library
            // added as well.
            var local = await AiBuilds.Generate(g, "farming seeds", "vanilla", 2, true);
            Assert.Equal("local", local.Engine);
            Assert.Equal("Mira-Cheap_Seeds", local.Picks[0].Mod.Id);
            Assert.Contains(local.Picks, p => p.Mod.Id == "Abi-Core_Lib");                       // its dependency comes along

            // Setting aiKey makes Generate take the other engine; the key is removed in finally.
            Settings.Data["aiKey"] = "sk-stand-in-key-123";
            var claude = await AiBuilds.Generate(g, "farming", "vanilla", 3, true);
            Assert.Equal("claude", claude.Engine);
            Assert.Equal(["Mira-Cheap_Seeds", "Abi-Core_Lib"], claude.Picks.Select(p => p.Mod.Id));     // its dependency comes along too

            var liked = AiBuilds.Like(claude);
            var refined = await AiBuilds.Refine(g, liked, "more mods", 3, true, default);
            // Refine keeps the liked build's id and name, and its one like.
            Assert.Equal((liked.Id, liked.Name, 1), (refined.Id, refined.Name, refined.Likes));

            // Export writes JSON with format "modhub-pack" and one mods entry per pick.
            var pack = JsonNode.Parse(AiBuilds.Export(refined))!;
            Assert.Equal("modhub-pack", pack["format"]!.ToString());
            Assert.Equal(refined.Picks.Count, pack["mods"]!.AsArray().Count);
        }
        finally { Settings.Data.Remove("aiKey"); g.SetPath(null); }
    }
}
