/*
 * Builds the page for one game from the current app state: a hero header, a card with the path,
 * action buttons and play stats, an optional exit-code warning, and, once the game is found and
 * has a registry, a tab bar with one section. Build throws away and rebuilds the whole content,
 * and it runs again after nearly every action and whenever this game's process exits while the
 * page is attached. The fields `section`, `sub`, `query`, `sort` and `pages` carry the view's
 * state between rebuilds. The catalogue loads asynchronously into the `catalog` panel, and the
 * `loads` counter keeps only the newest load's result.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ModLaunch.Core;
using ModLaunch.Features;
using ModLaunch.Mods;
using ModLaunch.Sources;

namespace ModLaunch.Views;

/// <summary>One game: its art and name, whether and where it was found, Play (also without mods, or after a clean
/// boot) and its folder, what it has been played, and its sections: installed mods, the catalogue, health and the
/// loader's log.</summary>
public sealed class GamePage : Page
{
    /// <summary>
    /// Tab order and the only section ids accepted; the "catalog" tab is dropped from the bar when
    /// the game has no external catalogue.
    /// </summary>
    static readonly string[] Sections = ["installed", "catalog", "health", "log"];

    readonly string gameId;
    /// <summary>
    /// `sub` matters only while `section` is "catalog" and holds "picks" or "all".
    /// </summary>
    string section, sub;
    string query = "";
    SortBy sort = SortBy.Popular;
    /// <summary>
    /// How many pages of the "all" listing to fetch; search-in-place, sort changes and ShowSection
    /// reset it to 1, and "more" raises it.
    /// </summary>
    int pages = 1;
    int loads;                  // the catalogue loads started; only the last one shows what it found
    /// <summary>
    /// Replaced on every Catalog build; LoadCatalog writes into whichever panel this field holds
    /// when it resumes.
    /// </summary>
    StackPanel catalog = new() { Spacing = 10 };

    public GamePage(string gameId, string section = "", string sub = "")
    {
        // An unknown section falls back to "installed", and any sub other than "all" becomes
        // "picks".
        this.gameId = gameId;
        this.section = Sections.Contains(section) ? section : "installed";
        this.sub = sub is "all" ? "all" : "picks";
        // The exit handler is attached only while the page is in the visual tree, so a detached
        // page is not rebuilt.
        AttachedToVisualTree += (_, _) => Launcher.Exited += OnExit;
        DetachedFromVisualTree += (_, _) => Launcher.Exited -= OnExit;
    }

    /// <summary>
    /// Exits of other games are ignored; posting puts Build on the UI thread whatever thread raises
    /// the event.
    /// </summary>
    void OnExit(string id, bool counted, long ms) { if (id == gameId) Avalonia.Threading.Dispatcher.UIThread.Post(Build); }

    /// <summary>
    /// Looked up again on each access, so every Build sees the current state.
    /// </summary>
    GameState Game => AppState.Game(gameId);

    public override string Title => Game.Def.Name;
    public override string? GameId => gameId;
    /// <summary>
    /// Null when the game has no external catalogue.
    /// </summary>
    public override string? SearchHint => Game.Def.HasExternalCatalog ? I18n.T("mods.search") : null;

    /// <summary>Searching opens the whole catalogue with the words.</summary>
    public override void Search(string text)
    {
        query = text.Trim();
        // From any other view, Build switches to the full catalogue and its Catalog call starts
        // the load; already there, only page 1 is reloaded without rebuilding.
        if (section != "catalog" || sub != "all") { section = "catalog"; sub = "all"; Build(); }
        else { pages = 1; _ = LoadCatalog(); }
    }

    /// <summary>A section by id; "picks" and "all" are the catalogue's two halves.</summary>
    public void ShowSection(string id)
    {
        // An unknown id leaves the section as it was but still resets paging and rebuilds.
        if (id is "picks" or "all") { section = "catalog"; sub = id; }
        else if (Sections.Contains(id)) section = id;
        pages = 1;
        Build();
    }

    public override void Build()
    {
        var g = Game;
        // Decides between three button sets: play controls when found, a wait indicator while
        // GetGame watches, else Get and Add game.
        var found = g.Status == Detect.Found;
        var art = UiHelpers.GameImage(g.Def, 1600, Stretch.UniformToFill, Images.Art.Hero);
        art.Height = 240;
        var head = new Panel
        {
            Children =
            {
                new Border { CornerRadius = Look.CornerRadius, ClipToBounds = true, Child = art },
                new Border { CornerRadius = Look.CornerRadius, Background = Tags2.ShadeUp(0.3, 230) },
                new StackPanel
                {
                    Spacing = 6, Margin = new Thickness(24, 20), VerticalAlignment = VerticalAlignment.Bottom,
                    Children =
                    {
                        Tags2.Title(g.Def.Name, 32, Brushes.White),
                        Tags2.Eyebrow(found ? I18n.T("games.found") : I18n.T("games.notFound"), UiHelpers.Hex(found ? "#8BF0B5" : "#FFB4B4")),
                    }
                }
            }
        };
        var running = Launcher.IsRunning(gameId);
        var buttons = new WrapPanel();
        void Add(Control c) { c.Margin = new Thickness(0, 0, 8, 8); buttons.Children.Add(c); }
        if (found)
        {
            // While the game runs, Stop replaces all three Play variants; Open folder shows either
            // way.
            if (running) Add(UiHelpers.Button(I18n.T("games.stop"), () => { Launcher.Stop(gameId); Build(); }, "", "M6 6h12v12H6z"));
            else
            {
                Add(UiHelpers.Button(I18n.T("games.play"), () => { Actions.Play(g); Build(); }, "primary big", Icons.Play));
                Add(UiHelpers.Button(I18n.T("games.playVanilla"), () => { Actions.Play(g, vanilla: true); Build(); }, "", Icons.Shield));
                Add(UiHelpers.Button(I18n.T("games.playClean"), () => { Actions.Play(g, cleanBoot: true); Build(); }, "ghost", Icons.Sparkles));
            }
            Add(UiHelpers.Button(I18n.T("games.openFolder"), () => Actions.OpenFolder(g.Path!), "ghost",
                "M22 19a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h5l2 3h9a2 2 0 0 1 2 2z"));
        }
        else if (GetGame.IsWatching(gameId))
        {
            Add(UiHelpers.Row(10, new ProgressBar { IsIndeterminate = true, Width = 120, VerticalAlignment = VerticalAlignment.Center },
                UiHelpers.Text(I18n.T("getgame.waiting", ("game", g.Def.Name)), "muted")));
            Add(UiHelpers.Button(I18n.T("getgame.stop"), () => { GetGame.StopWatching(gameId); Build(); }, "ghost"));
        }
        else
        {
            // Get is offered only with a positive Steam app id; without it, Add game becomes the
            // primary button instead.
            if (g.Def.SteamAppId > 0)
                Add(UiHelpers.Button(I18n.T("getgame.get"), () => { GetGame.Watch(g); Build(); }, "primary", "M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4 M7 10l5 5 5-5 M12 15V3"));
            Add(UiHelpers.Button(I18n.T("addgame.title"), () => MainWindow.Current?.Navigate(() => new AddGamePage(g.Def.Name)), g.Def.SteamAppId > 0 ? "" : "primary", Icons.Plus));
        }

        var play = PlayTime.Get(gameId);
        var stats = UiHelpers.Row(34,
            Tags2.Stat(PlayTime.Format(play.TotalMs), I18n.T("games.played")),
            Tags2.Stat(play.Sessions.ToString(), I18n.T("games.sessions")),
            Tags2.Stat(g.ModCount.ToString(), I18n.T("games.modsTitle")),
            Tags2.Stat(g.LoaderInstalled ? g.Def.LoaderName : "—", I18n.T("games.loader")));
        var root = new StackPanel { Spacing = 18, Margin = new Thickness(28, 8, 28, 34) }.Fit(1200);
        root.Children.Add(head);
        root.Children.Add(UiHelpers.Card(UiHelpers.Col(16,
            UiHelpers.Text(found ? g.Path! : I18n.T("games.notFound.text", ("game", g.Def.Name)), "muted", wrap: true),
            buttons, stats), 20));
        // Warns only when the last exit has a non-null, non-zero code and was not a user stop;
        // e.g. code 1 with ByUser false shows the card, while code 0 or a null code shows nothing.
        if (Launcher.LastExit(gameId) is { Code: { } code and not 0, ByUser: false })
            root.Children.Add(UiHelpers.Card(UiHelpers.Text(I18n.T("games.exitCode", ("code", code)), "", null, UiHelpers.Res("Warn"), true)));
        // Sections need both a found game and a registry; Installed and Log rely on this check
        // when they dereference Registry.
        if (found && g.Registry is not null)
        {
            root.Children.Add(UiHelpers.TabBar([.. Sections.Where(s => s != "catalog" || g.Def.HasExternalCatalog).Select(Tab)]));
            // Any section id not matched here, including "installed", shows the installed list.
            root.Children.Add(section switch
            {
                "catalog" => Catalog(g),
                "health" => Health(g),
                "log" => Log(g),
                _ => Installed(g),
            });
        }
        Content = new Panel { Children = { new ScrollViewer { Content = root } } };
    }

    Button Tab(string id)
    {
        // The click goes through ShowSection, so it resets paging and rebuilds the page.
        var b = UiHelpers.Button(I18n.T("games.tab." + id), () => ShowSection(id), "tab");
        if (section == id) b.Classes.Add("active");
        return b;
    }

    // --- installed ----------------------------------------------------------------------------

    Control Installed(GameState g)
    {
        // Non-null here because Build shows sections only when Registry is set.
        var reg = g.Registry!;
        var col = UiHelpers.Col(10);
        // Updates found earlier for this game, or an empty list when none are recorded.
        var updates = ModUpdates.Found.GetValueOrDefault(gameId) ?? [];
        // The page rebuilds after the check whether it succeeded or Guarded turned a failure into
        // a toast.
        var tools = UiHelpers.Row(8,
            UiHelpers.Button(I18n.T("mods.checkUpdates"), async () => { await Guarded(() => ModUpdates.Check(g)); Build(); }, "ghost", "M23 4v6h-6 M20.49 15a9 9 0 1 1-2.12-9.36L23 10"),
            UiHelpers.Button(I18n.T("snap.take"), () => { Snapshots.Take(g, "manual"); Build(); }, "ghost", Icons.Save));
        col.Children.Add(tools);
        var mods = reg.List();
        if (mods.Count == 0) col.Children.Add(UiHelpers.Text(I18n.T("mods.none"), "muted"));
        foreach (var m in mods)
        {
            var rel = m.Str("rel") ?? "";
            // A mod without an "enabled" value counts as enabled.
            var on = m.Bool("enabled", true);
            var toggle = new ToggleSwitch { IsChecked = on, OnContent = "", OffContent = "", MinWidth = 0, IsEnabled = !m.Bool("missing") };
            // Subscribed after IsChecked is set in the initializer, so the initial value doesn't
            // call SetEnabled.
            toggle.IsCheckedChanged += (_, _) => Do(() => reg.SetEnabled(rel, toggle.IsChecked == true));
            var line = UiHelpers.Row(10, toggle, UiHelpers.Col(2, UiHelpers.Text(m.Str("name") ?? rel, "h3"),
                UiHelpers.Text(string.Join(" · ", new[] { m.Str("version"), m.Str("source"), m.Bool("dep") ? I18n.T("mods.dep") : null, m.Bool("missing") ? I18n.T("mods.missing") : null }
                    .Where(x => !string.IsNullOrEmpty(x))), "small muted")));
            var right = UiHelpers.Row(6);
            // Pairs this mod with a found update by id.
            if (updates.FirstOrDefault(u => u.Id == m.Str("id")) is { } up)
                right.Children.Add(UiHelpers.Button(I18n.T("mods.update", ("version", up.To)), async () =>
                {
                    // The latest version is fetched again before installing; if the fetch fails or
                    // returns nothing, no install runs.
                    if (await Guarded(() => Sources.Catalog.Get(g.Def, up.Id, default)) is { } latest) await Actions.InstallQueue(g, latest.Name, [(latest, null)]);
                    // The entry is dropped from the found updates whether or not the install ran.
                    ModUpdates.Found[gameId] = [.. updates.Where(u => u != up)];
                    Build();
                }, "primary", Icons.Download));
            right.Children.Add(UiHelpers.Button(I18n.T("mods.remove"), () => Do(() => reg.Remove(rel)), "ghost", "M3 6h18 M8 6V4h8v2 M6 6l1 14h10l1-14"));
            var row = new DockPanel();
            DockPanel.SetDock(right, Dock.Right);
            // Added first and docked right, so `line` takes the remaining width.
            row.Children.Add(right);
            row.Children.Add(line);
            col.Children.Add(UiHelpers.Card(row, 10));
        }
        // Lists at most eight unmanaged names, while the heading counts them all.
        if (reg.Unmanaged() is { Count: > 0 } stray)
            col.Children.Add(UiHelpers.Card(UiHelpers.Col(8,
                UiHelpers.Text(I18n.T("mods.unmanaged", ("n", stray.Count)), "h3"),
                UiHelpers.Text(string.Join(", ", stray.Take(8)), "small muted", wrap: true),
                UiHelpers.Button(I18n.T("mods.adopt"), () => Actions.AdoptAll(g, stray), "", Icons.Plus)), 12));
        // Shows up to five snapshots; the header shows the full count.
        if (Snapshots.List(gameId) is { Count: > 0 } snaps)
        {
            col.Children.Add(StoreKit.Header(I18n.T("snap.title"), snaps.Count.ToString()));
            foreach (var s in snaps.Take(5))
                col.Children.Add(UiHelpers.Card(UiHelpers.Row(10,
                    UiHelpers.Text(I18n.T("snap.reason." + s.Reason) + " · " + UiHelpers.Ago(s.At) + " · " + I18n.T("games.mods", ("n", s.Mods.Count)), "small"),
                    UiHelpers.Button(I18n.T("snap.restore"), () => Actions.RestoreSnapshot(g, s), "ghost", "M3 7v6h6 M21 17a9 9 0 0 0-15-6.7L3 13")), 10));
        }
        return col;
    }

    /// <summary>A change to the mods, then the page again; what goes wrong is a toast.</summary>
    void Do(Action change)
    {
        // Only these exception types become a toast; any other propagates. Notify runs after
        // success and after a handled failure alike.
        try { change(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or KeyNotFoundException)
        {
            MainWindow.Current?.Toast(e.Message, true);
        }
        AppState.Notify();
    }

    /// <summary>
    /// Network, IO and cancellation failures become a toast and a default result (null for
    /// reference types), so callers must check it; other exceptions propagate.
    /// </summary>
    static async Task<T?> Guarded<T>(Func<Task<T>> work)
    {
        try { return await work(); }
        catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException)
        {
            MainWindow.Current?.Toast(Jobs.Explain(e), true);
            return default;
        }
    }

    // --- catalogue ----------------------------------------------------------------------------

    Control Catalog(GameState g)
    {
        var chips = UiHelpers.Row(6);
        foreach (var id in new[] { "picks", "all" })
        {
            var b = UiHelpers.Button(I18n.T("mods.cat." + id), () => ShowSection(id), "chip");
            if (sub == id) b.Classes.Add("active");
            chips.Children.Add(b);
        }
        // Sort chips appear only for the full listing; picking one resets paging to page 1.
        if (sub == "all")
            foreach (var by in Enum.GetValues<SortBy>())
            {
                var b = UiHelpers.Button(I18n.T("mods.sort." + by.ToString().ToLowerInvariant()), () => { sort = by; pages = 1; Build(); }, "chip");
                if (sort == by) b.Classes.Add("active");
                chips.Children.Add(b);
            }
        // A fresh panel per build; because LoadCatalog reads this field after its awaits, the load
        // counter is what keeps an older load out of the new panel.
        catalog = new StackPanel { Spacing = 10 };
        _ = LoadCatalog();
        return UiHelpers.Col(12, chips, catalog);
    }

    async Task LoadCatalog()
    {
        var g = Game;
        // This load's token; any later call raises `loads`, and this one then discards its result.
        var load = ++loads;
        catalog.Children.Clear();
        catalog.Children.Add(StoreKit.Placeholder(double.NaN, 80));
        List<ModInfo> mods;
        var total = 0;
        try
        {
            // Picks are fetched in one call from the game's listed ids; `total` stays 0, so no
            // "more" button follows.
            if (sub == "picks") mods = await Sources.Catalog.Many(g.Def, [.. g.Def.Picks]);
            else
            {
                mods = [];
                // Every load refetches pages 1 through `pages` in order; e.g. with `pages` 3,
                // three Browse calls run and `total` comes from the last one.
                for (int p = 1; p <= pages; p++)
                {
                    var page = await Sources.Catalog.Browse(g.Def, new Query(query, p, sort));
                    mods.AddRange(page.Mods);
                    total = page.Total;
                }
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or System.Text.Json.JsonException)
        {
            // A failure from a superseded load is ignored, so it can't overwrite a newer result.
            if (load != loads) return;
            catalog.Children.Clear();
            catalog.Children.Add(UiHelpers.Text(I18n.T("mods.offline", ("why", Jobs.Explain(e))), "muted", wrap: true));
            return;
        }
        if (load != loads) return;
        catalog.Children.Clear();
        if (mods.Count == 0) catalog.Children.Add(UiHelpers.Text(I18n.T("mods.empty"), "muted"));
        foreach (var m in mods) catalog.Children.Add(ModCard(g, m));
        // The button shows how many remain; e.g. total 120 with 60 loaded shows 60, and clicking
        // reloads all pages with one more.
        if (sub == "all" && mods.Count < total)
            catalog.Children.Add(UiHelpers.Button(I18n.T("mods.more", ("n", total - mods.Count)), () => { pages++; _ = LoadCatalog(); }, "ghost"));
    }

    Control ModCard(GameState g, ModInfo m)
    {
        var installed = g.Registry?.Get(m.Id);
        // Loader entries show Installed or an install-loader button; other mods show Install when
        // unregistered, Installed when the versions match, otherwise Update.
        Control action = Installer.IsLoader(g.Def, m.Id)
            ? g.LoaderInstalled ? StoreKit.Pill(I18n.T("mods.installed"), UiHelpers.Res("Good"))
                : UiHelpers.Button(I18n.T("loader.job", ("loader", g.Def.LoaderName)), () => Actions.InstallLoader(g), "primary", Icons.Download)
            : installed is null
            ? UiHelpers.Button(I18n.T("mods.install"), async () => { await Actions.InstallQueue(g, m.Name, [(m, null)]); Build(); }, "primary", Icons.Download)
            : Versions.Same(installed.Str("version"), m.Version)
                ? StoreKit.Pill(I18n.T("mods.installed"), UiHelpers.Res("Good"))
                : UiHelpers.Button(I18n.T("mods.update", ("version", m.Version)), async () => { await Actions.InstallQueue(g, m.Name, [(m, null)]); Build(); }, "primary", Icons.Download);
        var row = new DockPanel();
        DockPanel.SetDock(action, Dock.Right);
        action.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(action);
        row.Children.Add(UiHelpers.Row(12, UiHelpers.Thumb(m.Icon, m.Name, 48, 10),
            UiHelpers.Col(2,
                UiHelpers.Text(m.Name, "h3"),
                UiHelpers.Text($"{m.Author} · {m.Version} · " + I18n.T("mods.downloads", ("n", m.Downloads)), "small muted"),
                new TextBlock { Text = m.Description, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 760 })));
        var card = UiHelpers.Card(row, 12);
        // Clicking anywhere on the card opens the mod's page on its "about" view.
        StoreKit.OnClick(card, () => MainWindow.Current?.Navigate(() => new ModPage(gameId, m, "about")));
        return card;
    }

    // --- health and log -----------------------------------------------------------------------

    Control Health(GameState g)
    {
        var (score, steps) = Autopilot.Plan(g, false);
        var col = UiHelpers.Col(10, UiHelpers.Row(12,
            Tags2.Stat(score.ToString(), I18n.T("v10.ap.grade." + Autopilot.Grade(score)), HomePage.ScoreBrush(score)),
            UiHelpers.Button(I18n.T("v10.ap.title"), () => MainWindow.Current?.Navigate(() => new AutopilotPage(gameId)), "primary", "M13 2L3 14h9l-1 8 10-12h-9l1-8z")));
        if (steps.Count == 0) col.Children.Add(UiHelpers.Text(I18n.T("v10.ap.clean.text"), "muted", wrap: true));
        foreach (var s in steps)
            col.Children.Add(UiHelpers.Card(UiHelpers.Col(4,
                UiHelpers.Row(8, UiHelpers.Dot(UiHelpers.Res(s.Level == HealthLevel.Critical ? "Bad" : "Warn"), 8), UiHelpers.Text(s.Title, "h3"),
                    Tags2.Tag("−" + s.Penalty, UiHelpers.Res("Surface3"), UiHelpers.Res("Muted"))),
                UiHelpers.Text(s.Text, "small muted", wrap: true)), 12));
        return col;
    }

    Control Log(GameState g)
    {
        var path = Logs.PathFor(g.Def, g.Path);
        // Without a log file, the message shows the expected path, or a dash when none is known.
        if (path is null || !File.Exists(path))
            return UiHelpers.Text(I18n.T("log.none", ("path", path ?? "—")), "muted", wrap: true);
        var lines = Logs.Tail(path);
        var col = UiHelpers.Col(10, UiHelpers.Row(8,
            UiHelpers.Text(UiHelpers.ShortPath(path), "small muted"),
            UiHelpers.Button(I18n.T("log.refresh"), Build, "ghost", "M23 4v6h-6 M20.49 15a9 9 0 1 1-2.12-9.36L23 10"),
            UiHelpers.Button(I18n.T("games.openFolder"), () => Actions.OpenFolder(Path.GetDirectoryName(path)!), "ghost")));
        var reg = g.Registry!;
        // Issues are parsed from all tailed lines, though the text box below shows only the last
        // 300.
        foreach (var issue in Logs.Parse(g.Def, string.Join('\n', lines)))
        {
            // A missing name or rel becomes "\0" rather than an empty string, since Contains("")
            // is true for every string and would match any issue.
            var named = reg.List().FirstOrDefault(m => issue.Mod.Contains(m.Str("name") ?? "\0", StringComparison.OrdinalIgnoreCase)
                                                       || issue.Mod.Contains(m.Str("rel") ?? "\0", StringComparison.OrdinalIgnoreCase));
            var row = UiHelpers.Row(8, UiHelpers.Dot(UiHelpers.Res("Bad"), 8), UiHelpers.Text(I18n.T("log.skipped", ("mod", issue.Mod)), "h3"));
            // A Disable button appears only when a registered mod matched and is still enabled.
            if (named is not null && named.Bool("enabled", true))
                row.Children.Add(UiHelpers.Button(I18n.T("health.fix.disable"), () => Do(() => reg.SetEnabled(named.Str("rel")!, false)), "ghost"));
            col.Children.Add(UiHelpers.Card(row, 10));
        }
        col.Children.Add(UiHelpers.Card(new SelectableTextBlock
        {
            Text = string.Join('\n', lines.TakeLast(300)), FontFamily = new FontFamily("monospace"), FontSize = 12, TextWrapping = TextWrapping.Wrap,
        }, 12));
        return col;
    }

    /// <summary>A size as a person reads it: B, KB, MB or GB.</summary>
    public static string Size(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double n = bytes;
        var u = 0;
        while (n >= 1024 && u < units.Length - 1) { n /= 1024; u++; }
        return n.ToString(u == 0 || n >= 100 ? "0" : "0.#", I18n.Culture) + " " + units[u];
    }
}
