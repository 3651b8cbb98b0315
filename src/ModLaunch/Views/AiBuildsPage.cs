/*
 * Renders a page where the user picks a detected game, describes what they want, picks a style and
 * a size, and gets an AI-generated mod build back, plus a second tab listing saved builds. Almost
 * all choices live in static fields, so a new page instance shows the same state, and every
 * interaction changes a field and then calls Build to recreate the whole control tree from that
 * state. Generate and Refine await the AiBuilds feature, save the result and rebuild. A details
 * panel for one pick loads its data in the background and caches it. Install, export and the
 * weekly mod card each run their own async work.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using ModLaunch.Core;
using ModLaunch.Features;
using ModLaunch.Sources;

namespace ModLaunch.Views;

public sealed class AiBuildsPage : Page
{
    // Static, so a build survives switching to Mods or History and back.
    static string _tab = "create";
    /// <summary>
    /// The prompt text is written on every keystroke by the composer's TextChanged handler, so it
    /// is already current when Generate reads it.
    /// </summary>
    static string _prompt = "";
    /// <summary>
    /// Holds one of the style ids from AiBuilds.Styles and starts as "vanilla".
    /// </summary>
    static string _style = "vanilla";
    /// <summary>
    /// The number of picks asked for; the composer offers only 5, 10, 15 and 25 as chips.
    /// </summary>
    static int _size = 10;
    static bool _noCheats = true;
    /// <summary>
    /// The build on screen. Generate, Refine, a swap in the details panel and both actions on a
    /// saved card replace it, and removing that saved build sets it back to null.
    /// </summary>
    static ModLaunch.Features.AiBuild? _result;
    /// <summary>
    /// The id of the pick whose details panel is open, or null when the side column shows ideas and
    /// the weekly card instead.
    /// </summary>
    static string? _peek;
    /// <summary>
    /// Index of the large image in the details panel; Peek clamps it to the images it actually has.
    /// </summary>
    static int _peekImage;
    /// <summary>
    /// Ids of picks the user unchecked in the current build. They are left out of Install and drawn
    /// dimmed, and the set is cleared whenever a different build is loaded.
    /// </summary>
    static readonly HashSet<string> _off = [];
    static string? _game;
    /// <summary>
    /// The Week value the weekly pick was loaded for; -1 means not yet loaded, so LoadWeekly always
    /// runs once.
    /// </summary>
    static int _weeklyFor = -1;
    static (string Game, ModInfo Mod)? _weekly;
    /// <summary>
    /// Per-instance state, unlike the static fields: a newly constructed page always starts not
    /// busy, with no error and no cancellation source.
    /// </summary>
    bool _busy;
    string? _error;
    CancellationTokenSource? _cts;

    public AiBuildsPage(string tab = "create")
    {
        // The tab argument overwrites the static tab, so navigating here with "mine" lands on
        // saved builds even if the last visit was on create.
        _tab = tab;
        // Fire-and-forget: the weekly card loads in the background and LoadWeekly rebuilds the
        // page itself when the data arrives.
        _ = LoadWeekly();
    }

    public override string Title => I18n.T("v98.nav.ai");

    // Lands the page on a given build, optionally with one pick's panel open.
    public static void DemoResult(ModLaunch.Features.AiBuild b, int peek = -1)
    {
        // Sets every field the create tab reads, so the next Build shows this build as if it had
        // just been generated.
        _result = b; _game = b.Game; _prompt = b.Prompt; _style = b.Style;
        // An out-of-range peek index opens no panel. For example, with 4 picks, peek 2 opens the
        // third pick and peek 7 opens nothing. The image index always resets to the first image.
        _tab = "create"; _peek = peek >= 0 && peek < b.Picks.Count ? b.Picks[peek].Mod.Id : null; _peekImage = 0;
    }

    /// <summary>
    /// Looks up a public static string field on Icons by name through reflection and falls back to
    /// the star path when no such field exists or it is not a string.
    /// </summary>
    static string IconOf(string name) =>
        typeof(Icons).GetField(name)?.GetValue(null) as string
        ?? "M12 2l3.09 6.26L22 9.27l-5 4.87 1.18 6.88L12 17.77l-6.18 3.25L7 14.14 2 9.27l6.91-1.01z";

    public override void Build()
    {
        // The content is capped at a width of 1400 through the Fit helper.
        var root = new StackPanel { Spacing = 18, Margin = new Thickness(30, 22, 30, 34) }.Fit(1400);
        root.Children.Add(Hero());
        root.Children.Add(UiHelpers.TabBar(
            Tab("create", I18n.T("v98.tab.create"), "M12 3l1.9 5.8L20 11l-6.1 2.2L12 19l-1.9-5.8L4 11l6.1-2.2z"),
            Tab("mine", I18n.T("v98.tab.mine", ("n", ModLaunch.Features.AiBuilds.All().Count)), "M12 2L2 7l10 5 10-5-10-5z M2 17l10 5 10-5 M2 12l10 5 10-5"),
            UiHelpers.Button(I18n.T("v98.tab.player"), () => MainWindow.Current?.Navigate(() => new ProfilePage("achievements")),
                "tab", "M8 21h8 M12 17v4 M7 4h10v5a5 5 0 0 1-10 0z M17 5h3v2a3 3 0 0 1-3 3 M7 5H4v2a3 3 0 0 0 3 3")));
        root.Children.Add(_tab == "mine" ? Mine() : Create());
        // Replacing Content drops the previous control tree, so no handler from an earlier Build
        // stays attached to anything visible.
        Content = new ScrollViewer { Content = root, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
    }

    Button Tab(string id, string text, string icon)
    {
        // Tab ids must match the strings Build compares against: only "mine" selects the
        // saved-builds view, and any other value shows the create view.
        var b = UiHelpers.Button(text, () => { _tab = id; Build(); }, "tab", icon);
        if (_tab == id) b.Classes.Add("active");
        return b;
    }

    // ── Hero ─────────────────────────────────────────────────────

    static Control Hero()
    {
        // The gradient runs from a slightly darkened accent colour through two fixed colours,
        // diagonally from the top-left to the bottom-right corner.
        var a = Tags2.Accent;
        var wrap = new Border
        {
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops =
                [
                    new GradientStop(Look.Mix(a, Colors.Black, 0.1), 0),
                    new GradientStop(Color.Parse("#B23ACF"), 0.55),
                    new GradientStop(Color.Parse("#E83E8C"), 1),
                ],
            },
        };

        var typed = UiHelpers.Col(8,
            Tags2.Eyebrow(I18n.T("v98.hero.eyebrow"), UiHelpers.Hex("#FFE3F3"), 11),
            Tags2.Title(I18n.T("v98.hero.title"), 34, Brushes.White),
            new TextBlock
            {
                Text = I18n.T("v98.hero.text"), FontSize = 14, Foreground = UiHelpers.Hex("#F5ECFF"),
                TextWrapping = TextWrapping.Wrap, MaxWidth = 620, HorizontalAlignment = HorizontalAlignment.Left,
            },
            UiHelpers.Row(8,
                Tags2.Tag(ModLaunch.Features.AiBuilds.HasClaude ? I18n.T("v98.engine.claude") : I18n.T("v98.engine.local"),
                    new SolidColorBrush(Color.FromArgb(60, 255, 255, 255)), Brushes.White, 11.5),
                Tags2.Tag(I18n.T("v98.hero.real"), new SolidColorBrush(Color.FromArgb(60, 255, 255, 255)), Brushes.White, 11.5)));
        typed.VerticalAlignment = VerticalAlignment.Center;

        var halo = new Border
        {
            Width = 112, Height = 112, CornerRadius = new CornerRadius(56),
            VerticalAlignment = VerticalAlignment.Center,
            Background = new RadialGradientBrush
            {
                GradientStops =
                [
                    new GradientStop(Color.FromArgb(150, 255, 255, 255), 0),
                    new GradientStop(Color.FromArgb(20, 255, 255, 255), 1),
                ],
            },
            BoxShadow = Tags2.Glow(140, 40, 0),
            Child = UiHelpers.Icon("M12 3l1.9 5.8L20 11l-6.1 2.2L12 19l-1.9-5.8L4 11l6.1-2.2z", 52, Brushes.White),
        };

        var g = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("*,Auto"), ColumnSpacing = 24, Margin = new Thickness(30, 26) };
        g.Children.Add(typed);
        Grid.SetColumn(halo, 1);
        g.Children.Add(halo);

        // ClipToBounds cuts the gradient and the scanlines to the rounded corners; the frame's
        // children are layered in a Panel with the background first and the text grid on top.
        var frame = new Border { CornerRadius = new CornerRadius(22), ClipToBounds = true, MinHeight = 170 };
        frame.Child = new Panel { Children = { wrap, Tags2.Scanlines(), g } };
        return frame;
    }

    // ── Create ──────────────────────────────────────────────────

    Control Create()
    {
        // With no eligible game, the composer cannot work, so the whole create view is replaced by
        // a prompt to add a game.
        var games = Games();
        if (games.Count == 0)
            return UiHelpers.Card(UiHelpers.Col(10, UiHelpers.Text(I18n.T("v98.noGames"), "h3"),
                UiHelpers.Text(I18n.T("v98.noGames.text"), "muted", wrap: true),
                UiHelpers.Button(I18n.T("add.title"), () => MainWindow.Current?.Navigate(() => new AddGamePage()), "primary", "M12 5v14 M5 12h14")), 24);

        // Keeps the selection valid: if the remembered game is unset or no longer eligible, the
        // first game, which is the most recently added one, is chosen.
        if (_game is null || games.All(g => g.Def.Id != _game)) _game = games[0].Def.Id;

        var main = new StackPanel { Spacing = 18 };
        main.Children.Add(Composer(games));

        if (_busy)
        {
            // Shown between Generate or Refine starting and finishing; those methods rebuild
            // before and after the await so this card appears and disappears.
            main.Children.Add(UiHelpers.Card(UiHelpers.Col(10,
                UiHelpers.Row(10, UiHelpers.Icon("M12 3l1.9 5.8L20 11l-6.1 2.2L12 19l-1.9-5.8L4 11l6.1-2.2z", 18, UiHelpers.Res("Brand2")),
                    UiHelpers.Text(I18n.T("v98.busy"), "h3")),
                new ProgressBar { IsIndeterminate = _busy, Height = 4 },
                UiHelpers.Text(I18n.T("v98.busy.text"), "small muted", wrap: true)), 22));
        }
        if (_error is not null)
            main.Children.Add(UiHelpers.Card(UiHelpers.Row(10, UiHelpers.Icon("M10.29 3.86L1.82 18a2 2 0 0 0 1.71 3h16.94a2 2 0 0 0 1.71-3L13.71 3.86a2 2 0 0 0-3.42 0z M12 9v4 M12 17h.01", 18, UiHelpers.Res("Bad")),
                UiHelpers.Text(_error, "muted", wrap: true)), 18));
        // The result is hidden while a run is going, so the old picks cannot be toggled or
        // installed while a new set is being produced.
        if (_result is not null && !_busy) main.Children.Add(Result(_result));

        // The panel opens only when the remembered peek id is one of the current picks; after a
        // swap or a new build with different picks, a stale id simply shows the default side
        // column.
        var picked = _result is not null && !_busy
            ? _result.Picks.FirstOrDefault(p => p.Mod.Id == _peek) : null;
        var side = picked is not null ? Peek(_result!, picked) : UiHelpers.Col(18, Ideas(), Weekly());
        // The side column widens from 320 to 460 when a details panel is open.
        var split = new Grid { ColumnDefinitions = ColumnDefinitions.Parse(picked is not null ? "*,460" : "*,320"), ColumnSpacing = 18 };
        split.Children.Add(main);
        Grid.SetColumn(side, 1);
        split.Children.Add(side);
        return split;
    }

    /// <summary>
    /// Draws a round numbered badge next to a heading, used for the three composer steps.
    /// </summary>
    static Control Step(int n, string text)
    {
        var badge = new Border
        {
            Width = 26, Height = 26, CornerRadius = new CornerRadius(13), Background = UiHelpers.Res("BrandSoft"),
            Child = new TextBlock
            {
                Text = n.ToString(), FontWeight = FontWeight.Bold, Foreground = UiHelpers.Res("Brand2"),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
        return UiHelpers.Row(10, badge, UiHelpers.Text(text, "h3"));
    }

    // One screen, three steps.
    Control Composer(List<GameState> games)
    {
        var chips = new WrapPanel();
        // At most 14 game chips are offered; games past that are never shown here.
        foreach (var g in games.Take(14))
        {
            // Copied into a local so each chip's click handler captures its own game id rather
            // than the loop variable.
            var id = g.Def.Id;
            var b = new Button { Classes = { "chip" }, Margin = new Thickness(0, 0, 8, 8) };
            var thumb = new Border
            {
                Width = 46, Height = 26, CornerRadius = new CornerRadius(6), ClipToBounds = true,
                Child = UiHelpers.GameImage(g.Def, 120),
            };
            b.Content = UiHelpers.Row(8, thumb, UiHelpers.Text(g.Def.Name, ""));
            if (id == _game) b.Classes.Add("active");
            b.Click += (_, _) => { _game = id; Build(); };
            chips.Children.Add(b);
        }

        // MaxLength caps the prompt at 600 characters before it ever reaches Generate.
        var prompt = new TextBox
        {
            Text = _prompt, Watermark = I18n.T("v98.prompt.hint"), AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap, MinHeight = 92, MaxLength = 600, FontSize = 14,
            VerticalContentAlignment = VerticalAlignment.Top,
        };
        // Only the field is updated and no Build is called, so the text box is not recreated while
        // the user types.
        prompt.TextChanged += (_, _) => _prompt = prompt.Text ?? "";

        var styles = new WrapPanel();
        foreach (var (sid, _) in ModLaunch.Features.AiBuilds.Styles)
        {
            // Each known style id gets its own icon path; any other id from Styles falls back to
            // the star.
            var icon = sid switch
            {
                "beauty" => "M3 3h18v18H3z M8.5 10a1.5 1.5 0 1 0 0-3 1.5 1.5 0 0 0 0 3z M21 15l-5-5L5 21",
                "hardcore" => "M12 2c1 3.5 5 6 5 11a5 5 0 0 1-10 0c0-2.5 1.2-4 2.5-5.5.3 1.5 1 2.5 2.5 3 0-3-1-5.5 0-8.5z",
                "coop" => "M17 21v-2a4 4 0 0 0-4-4H5a4 4 0 0 0-4 4v2 M9 11a4 4 0 1 0 0-8 4 4 0 0 0 0 8z M23 21v-2a4 4 0 0 0-3-3.87 M16 3.13a4 4 0 0 1 0 7.75",
                "content" => "M16.5 9.4l-9-5.19 M21 16V8a2 2 0 0 0-1-1.73l-7-4a2 2 0 0 0-2 0l-7 4A2 2 0 0 0 3 8v8a2 2 0 0 0 1 1.73l7 4a2 2 0 0 0 2 0l7-4A2 2 0 0 0 21 16z M3.27 6.96L12 12.01l8.73-5.05 M12 22.08V12",
                "speed" => "M13 2L3 14h9l-1 8 10-12h-9l1-8z",
                _ => "M12 3l1.9 5.8L20 11l-6.1 2.2L12 19l-1.9-5.8L4 11l6.1-2.2z",
            };
            var b = UiHelpers.Button(I18n.T("v98.ai.style." + sid), () => { _style = sid; Build(); }, "chip", icon);
            b.Margin = new Thickness(0, 0, 8, 8);
            if (sid == _style) b.Classes.Add("active");
            styles.Children.Add(b);
        }

        var sizes = UiHelpers.Row(8);
        foreach (var n in new[] { 5, 10, 15, 25 })
        {
            var b = UiHelpers.Button(I18n.T("v98.size", ("n", n)), () => { _size = n; Build(); }, "chip");
            if (n == _size) b.Classes.Add("active");
            sizes.Children.Add(b);
        }
        var cheats = new CheckBox { Content = I18n.T("v98.noCheats"), IsChecked = _noCheats, VerticalAlignment = VerticalAlignment.Center };
        // Like the prompt, this writes the field without rebuilding; Generate and Refine read it
        // when they run.
        cheats.IsCheckedChanged += (_, _) => _noCheats = cheats.IsChecked == true;

        var body = UiHelpers.Col(14,
            Step(1, I18n.T("v98.step.game")),
            chips,
            Step(2, I18n.T("v98.step.prompt")),
            prompt,
            Step(3, I18n.T("v98.step.style")),
            styles);

        // Stop instead of Generate while a run is going — whether that run was this button's own, or
        // one kicked off by a suggestion further down the page.
        var go = UiHelpers.Button(
            _busy ? I18n.T("v98.stop") : I18n.T("v98.go"),
            () => { if (_busy) _cts?.Cancel(); else _ = Generate(); },
            _busy ? "" : "primary",
            _busy ? "M6 6h12v12H6z" : "M12 3l1.9 5.8L20 11l-6.1 2.2L12 19l-1.9-5.8L4 11l6.1-2.2z");
        go.MinHeight = 44;
        go.Padding = new Thickness(22, 0);

        var footer = new DockPanel();
        DockPanel.SetDock(go, Dock.Right);
        footer.Children.Add(go);
        footer.Children.Add(UiHelpers.Row(18, sizes, cheats));
        body.Children.Add(footer);

        return UiHelpers.Card(body, 24);
    }

    // The games worth offering: real games with a mod catalog, newest first.
    static List<GameState> Games() =>
        [.. AppState.Games.Where(g => g.Status == Detect.Found && !g.Def.IsMinecraft && g.Def.HasExternalCatalog)
            .OrderByDescending(g => NewGames.Recent(g))];

    async Task Generate()
    {
        // Re-reads the game from AppState instead of trusting _game, and returns without doing
        // anything if it no longer exists.
        var g = AppState.Games.FirstOrDefault(x => x.Def.Id == _game);
        if (g is null) return;
        _busy = true; _error = null;
        // The old exclusions referred to the previous picks, so they are dropped before any new
        // picks arrive.
        _off.Clear();
        _peek = null;  // a fresh build answers its own question — don't carry one over
        _cts = new CancellationTokenSource();
        // Rebuilds before the await so the busy card and the Stop button appear at once.
        Build();
        try
        {
            // On success the build is saved straight away, so it shows up under the mine tab
            // without any extra step.
            _result = await ModLaunch.Features.AiBuilds.Generate(g, _prompt, _style, _size, _noCheats, _cts.Token);
            ModLaunch.Features.AiBuilds.Save(_result);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _error = Jobs.Explain(ex); }
        // Runs after both success and failure, clearing busy and rebuilding to show the result or
        // the error.
        _busy = false;
        Build();
    }

    Control Result(ModLaunch.Features.AiBuild b)
    {
        var g = AppState.Games.FirstOrDefault(x => x.Def.Id == b.Game);
        // The picks still checked, which is what the main install button installs; its label shows
        // how many.
        var on = b.Picks.Where(p => !_off.Contains(p.Mod.Id)).ToList();

        var install = UiHelpers.Button(I18n.T("v98.install", ("n", on.Count)), () => Install(b, on),
            "primary", "M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4 M7 10l5 5 5-5 M12 15V3");
        // Install needs at least one checked pick and a game with a mod registry. A build for a
        // removed game, or a game with no loader registry, disables it and adds the no-loader note
        // further down.
        install.IsEnabled = on.Count > 0 && g?.Registry is not null;

        var bar = UiHelpers.Row(8,
            UiHelpers.Button(I18n.T("v98.again"), () => _ = Generate(), "ghost",
                "M16 3h5v5 M4 20 21 3 M21 16v5h-5 M15 15l6 6 M4 4l5 5"),
            UiHelpers.Button(I18n.T("v98.export"), () => _ = ExportFile(b), "",
                "M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4 M17 8l-5-5-5 5 M12 3v12"),
            install);
        var head = new DockPanel();
        DockPanel.SetDock(bar, Dock.Right);
        head.Children.Add(bar);
        head.Children.Add(UiHelpers.Col(6,
            UiHelpers.Row(8, Tags2.Tag(b.Engine == "claude" ? "Claude" : I18n.T("v98.engine.short"), UiHelpers.Res("BrandSoft"), UiHelpers.Res("Brand2"), 11.5),
                UiHelpers.Text(g?.Def.Name ?? b.Game, "small muted")),
            Tags2.Title(b.Name, 22, maxLines: 2)));

        var list = new StackPanel { Spacing = 6 };
        foreach (var p in b.Picks) list.Children.Add(PickRow(b, p));

        var body = UiHelpers.Col(14, head);
        // The note is skipped only when it is exactly empty.
        if (b.Note != "") body.Children.Add(UiHelpers.Text(b.Note, "muted", wrap: true));
        body.Children.Add(UiHelpers.Text(I18n.T("v16.ai.peek.hint"), "small muted", wrap: true));
        body.Children.Add(list);
        body.Children.Add(RefineBox(b));
        if (g?.Registry is null) body.Children.Add(UiHelpers.Text(I18n.T("v98.noLoader"), "small muted", wrap: true));

        var card = UiHelpers.Card(body, 24);
        // The card slides up 12 pixels into place over 260 milliseconds on every Build that shows
        // it.
        Animate.From(card, "translateY(12px)", 260, 0, new Avalonia.Animation.Easings.QuinticEaseOut());
        return card;
    }

    Control PickRow(ModLaunch.Features.AiBuild b, AiPick p)
    {
        var id = p.Mod.Id;
        var check = new CheckBox { IsChecked = !_off.Contains(id), VerticalAlignment = VerticalAlignment.Center };
        // Unchecking adds the id to the exclusion set and checking removes it; the rebuild then
        // refreshes the install count and the row's opacity.
        check.IsCheckedChanged += (_, _) => { if (check.IsChecked == true) _off.Remove(id); else _off.Add(id); Build(); };

        // Compares against the game's registry, so a mod already installed gets a tag; with no
        // registry nothing is marked.
        var have = AppState.Games.FirstOrDefault(x => x.Def.Id == b.Game)?.Registry?.Has(id) == true;

        var text = UiHelpers.Col(3,
            UiHelpers.Row(8, UiHelpers.Text(p.Mod.Name, "h3"), have ? Tags2.Tag(I18n.T("pack.have"), UiHelpers.Res("Surface3"), UiHelpers.Res("Good"), 11.5) : new Panel()),
            UiHelpers.Row(6, UiHelpers.Icon("M12 3l1.9 5.8L20 11l-6.1 2.2L12 19l-1.9-5.8L4 11l6.1-2.2z", 13, UiHelpers.Res("Brand2")),
                UiHelpers.Text(p.Why, "small muted")));
        text.VerticalAlignment = VerticalAlignment.Center;

        // Five columns: checkbox, thumbnail, the stretching text column, author and match, and a
        // chevron.
        var grid = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("Auto,Auto,*,Auto,Auto"), ColumnSpacing = 12 };
        grid.Children.Add(check);
        var thumb = UiHelpers.Thumb(p.Mod.Icon, p.Mod.Name, 44, 12, 160);
        Grid.SetColumn(thumb, 1);
        grid.Children.Add(thumb);
        Grid.SetColumn(text, 2);
        grid.Children.Add(text);

        var tail = UiHelpers.Row(10);
        tail.VerticalAlignment = VerticalAlignment.Center;
        // The author is shown only while no panel is open, since the main column is narrower when
        // the side panel is 460 wide.
        if (p.Mod.Author != "" && _peek is null) tail.Children.Add(UiHelpers.Text(p.Mod.Author, "small muted"));
        // A match of 0 or less means no score, so no pill is drawn.
        if (p.Match > 0) tail.Children.Add(MatchPill(p.Match));
        Grid.SetColumn(tail, 3);
        grid.Children.Add(tail);

        var chev = UiHelpers.Icon("M9 18l6-6-6-6", 14, UiHelpers.Res("Faint"));
        chev.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(chev, 4);
        grid.Children.Add(chev);

        // The open row is drawn with the brand colours so it lines up visibly with the side panel.
        var open = _peek == id;
        var row = new Border
        {
            Padding = new Thickness(10, 8), CornerRadius = new CornerRadius(12),
            Background = open ? UiHelpers.Res("BrandSoft") : UiHelpers.Res("Surface2"),
            BorderBrush = open ? UiHelpers.Res("Brand") : Brushes.Transparent,
            BorderThickness = new Thickness(1),
            Opacity = _off.Contains(id) ? 0.5 : 1,
            Child = grid,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        ToolTip.SetTip(row, I18n.T("v16.ai.peek.tip"));

        // Open the panel — but let the checkbox keep its own click.
        row.PointerReleased += (_, e) =>
        {
            // The release is ignored when it came from the checkbox or anything inside it, so
            // ticking a pick does not also open its panel.
            if (e.Source is Avalonia.Visual v && (v is CheckBox || v.FindAncestorOfType<CheckBox>() is not null)) return;
            // Clicking the row of the already open pick closes the panel; clicking any other row
            // switches to that pick.
            OpenPeek(_peek == id ? null : id);
        };
        return row;
    }

    static async Task Install(ModLaunch.Features.AiBuild b, List<AiPick> picks)
    {
        // Does nothing without a main window or a game registry, matching the disabled state of
        // the install buttons.
        var w = MainWindow.Current;
        var g = AppState.Games.FirstOrDefault(x => x.Def.Id == b.Game);
        if (w is null || g?.Registry is null) return;
        try
        {
            // A snapshot labelled "import" is taken before anything is installed.
            ModLaunch.Features.Snapshots.Take(g, "import");
            // Skips mods the registry already has, and skips the mod loader itself when the game
            // already has a loader installed. If every pick is skipped, the user gets a toast
            // instead of an empty queue.
            var ids = picks.Where(p => !g.Registry.Has(p.Mod.Id) && !(g.LoaderInstalled && ModLaunch.Mods.Installer.IsLoader(g.Def, p.Mod.Id))).Select(p => p.Mod.Id).ToList();
            if (ids.Count == 0) { w.Toast(I18n.T("v98.allHave"), false); return; }

            // Demo mode builds the mod records locally; otherwise they are fetched from the
            // catalog by id.
            var mods = Program.Demo
                ? ModLaunch.Core.Demo.Many(g.Def, ids)
                : await Catalog.Many(g.Def, ids);

            // Every mod is queued with a null pin, under the build's name.
            await Actions.InstallQueue(g, b.Name, [.. mods.Select(m => (m, (Pin?)null))]);
            // The count reported is the number of mods fetched, which can differ from the ids
            // requested.
            w.Toast(I18n.T("v98.queued", ("n", mods.Count)), false);
        }
        catch (Exception ex) { w.Toast(Jobs.Explain(ex), true); }
    }

    static async Task ExportFile(ModLaunch.Features.AiBuild b)
    {
        var w = MainWindow.Current;
        // The suggested file name is the game id followed by "-ai.modhub.json"; a cancelled dialog
        // returns null and nothing is written.
        var path = await w.PickSaveFile(I18n.T("dialog.packExport"), b.Game + "-ai.modhub.json");
        if (path is null) return;
        try { await File.WriteAllTextAsync(path, ModLaunch.Features.AiBuilds.Export(b)); }
        catch (Exception ex) { w.Toast(Jobs.Explain(ex), true); return; }
        w.Toast(I18n.T("pack.exported", ("n", b.Picks.Count)), false);
    }

    // How well the pick fits what was asked.
    static Control MatchPill(int match)
    {
        // Three bands: 80 and up is good, 58 to 79 is brand-coloured, and below 58 is muted. For
        // example, 72 is shown in the brand colour as "72%".
        var strong = match >= 80;
        var fg = strong ? UiHelpers.Res("Good") : match >= 58 ? UiHelpers.Res("Brand2") : UiHelpers.Res("Muted");
        var pill = new Border
        {
            CornerRadius = new CornerRadius(999), Padding = new Thickness(8, 2), BorderBrush = fg, BorderThickness = new Thickness(1),
            Child = new TextBlock { Text = match + "%", FontSize = 11.5, FontWeight = FontWeight.SemiBold, Foreground = fg },
        };
        ToolTip.SetTip(pill, I18n.T("v16.ai.match.tip"));
        return pill;
    }

    // Iterate on the current build in plain language.
    Control RefineBox(ModLaunch.Features.AiBuild b)
    {
        // The box starts from the static _refine, so half-typed text survives every Build.
        var box = new TextBox { Text = _refine, Watermark = I18n.T("v16.ai.refine.hint"), MaxLength = 300, MinHeight = 38, VerticalContentAlignment = VerticalAlignment.Center };
        box.TextChanged += (_, _) => _refine = box.Text ?? "";
        // Enter with non-blank text is marked handled and starts a refine; blank or
        // whitespace-only text does nothing.
        box.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter && _refine.Trim() != "") { e.Handled = true; _ = Refine(b, _refine); } };

        var go = UiHelpers.Button(I18n.T("v16.ai.refine"), () => { if (_refine.Trim() != "") _ = Refine(b, _refine); }, "",
            "M15 4V2 M15 16v-2 M8 9h2 M20 9h2 M17.8 11.8L19 13 M15 9h.01 M17.8 6.2L19 5 M3 21l9-9 M12.2 6.2L11 5");
        go.MinHeight = 38;
        var field = new DockPanel();
        DockPanel.SetDock(go, Dock.Right);
        go.Margin = new Thickness(8, 0, 0, 0);
        field.Children.Add(go);
        field.Children.Add(box);

        var presets = new WrapPanel();
        // Five preset instructions come from numbered translation keys and are sent as they are,
        // ignoring whatever is typed in the box.
        for (var k = 1; k <= 5; k++)
        {
            var text = I18n.T($"v16.ai.refine.{k}");
            var b2 = UiHelpers.Button(text, () => _ = Refine(b, text), "chip");
            b2.Margin = new Thickness(0, 0, 8, 6);
            presets.Children.Add(b2);
        }

        return new Border
        {
            Padding = new Thickness(14, 12), CornerRadius = new CornerRadius(12),
            BorderBrush = UiHelpers.Res("Line"), BorderThickness = new Thickness(1),
            Child = UiHelpers.Col(10,
                UiHelpers.Row(8, UiHelpers.Icon("M15 4V2 M15 16v-2 M8 9h2 M20 9h2 M17.8 11.8L19 13 M15 9h.01 M17.8 6.2L19 5 M3 21l9-9 M12.2 6.2L11 5", 15, UiHelpers.Res("Brand2")),
                    UiHelpers.Text(I18n.T("v16.ai.refine.title"), "strong")),
                field, presets),
        };
    }

    /// Apply an instruction to the current build and swap it in.
    async Task Refine(ModLaunch.Features.AiBuild b, string instruction)
    {
        var g = AppState.Games.FirstOrDefault(x => x.Def.Id == b.Game);
        // A second refine while one is running is dropped, which also covers presets clicked while
        // busy.
        if (g is null || _busy) return;
        _busy = true; _error = null; _peek = null;  // a new build drops the old one's panel rather than reusing it
        _cts = new CancellationTokenSource();
        Build();
        try
        {
            // The size and no-cheats setting come from the composer, so changing them before
            // refining affects the result.
            _result = await ModLaunch.Features.AiBuilds.Refine(g, b, instruction, _size, _noCheats, _cts.Token);
            ModLaunch.Features.AiBuilds.Save(_result);
            // The prompt field is synced to the refined build's prompt, and the refine box and
            // exclusions are reset on success only; a failure keeps the typed instruction so it
            // can be retried.
            _prompt = _result.Prompt;
            _refine = "";
            _off.Clear();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _error = Jobs.Explain(ex); }
        _busy = false;
        Build();
    }

    /// <summary>
    /// Static like the other composer fields, so a half-typed instruction survives rebuilds and
    /// revisits.
    /// </summary>
    static string _refine = "";

    // ── Details panel ────────────────────────────────────────────

    static readonly Dictionary<string, ModDetails?> _details = [];
    static readonly Dictionary<string, List<ModInfo>> _alts = [];

    void OpenPeek(string? id)
    {
        // Passing null closes the panel; any new pick always starts from its first image.
        _peek = id;
        _peekImage = 0;
        Build();
    }

    /// <summary>
    /// Joins the game id and the mod id with "|", so the same mod id under two games gets two
    /// entries.
    /// </summary>
    static string Key(ModLaunch.Features.AiBuild b, ModInfo m) => b.Game + "|" + m.Id;

    async Task LoadPeek(ModLaunch.Features.AiBuild b, ModInfo mod)
    {
        var key = Key(b, mod);
        var g = AppState.Games.FirstOrDefault(x => x.Def.Id == b.Game);
        if (g is null) return;
        try
        {
            // Demo mode builds details locally; otherwise they are loaded from the mod's own
            // source.
            _details[key] = Program.Demo
                ? ModLaunch.Core.Demo.Details(g.Def, mod)
                : await Details.Load(g.Def, mod.Id, source: mod.Source);
        }
        catch { _details[key] = new ModDetails(mod, [], mod.Icon is { } i ? [i] : [], []); }
        // Alternatives are loaded after the details; a failure caches an empty list, which hides
        // the alternatives area.
        try { _alts[key] = await ModLaunch.Features.AiBuilds.Alternatives(g, b, mod); }
        catch { _alts[key] = []; }
        // Rebuilds only if the same pick is still open and this page is still the one shown, so a
        // slow response does not redraw a page the user has left.
        if (_peek == mod.Id && MainWindow.Current?.CurrentPage == this) Build();
    }

    Control Peek(ModLaunch.Features.AiBuild b, AiPick p)
    {
        var mod = p.Mod;
        var key = Key(b, mod);
        _details.TryGetValue(key, out var d);
        // A cache miss starts a background load and this call renders with what it has; LoadPeek
        // rebuilds once the data is in.
        if (d is null) _ = LoadPeek(b, mod);

        // The pick came from this build's list, so the index is never -1.
        var at = b.Picks.IndexOf(p);
        // Previous and next wrap around. For example, with 5 picks, previous from index 0 goes to
        // (0 + 5 - 1) % 5 = 4, and next from index 4 goes to (4 + 1) % 5 = 0.
        var prev = UiHelpers.Button("", () => OpenPeek(b.Picks[(at + b.Picks.Count - 1) % b.Picks.Count].Mod.Id),
            "icon ghost", "M15 18l-6-6 6-6", I18n.T("v16.ai.peek.prev"));
        var next = UiHelpers.Button("", () => OpenPeek(b.Picks[(at + 1) % b.Picks.Count].Mod.Id),
            "icon ghost", "M9 18l6-6-6-6", I18n.T("v16.ai.peek.next"));
        var close = UiHelpers.Button("", () => OpenPeek(null), "icon ghost", "M18 6L6 18 M6 6l12 12", I18n.T("v16.ai.peek.close"));
        var bar = UiHelpers.Row(2, prev, UiHelpers.Text($"{at + 1}/{b.Picks.Count}", "small muted"), next, close);
        foreach (var c in bar.Children) c.VerticalAlignment = VerticalAlignment.Center;
        var head = new DockPanel();
        DockPanel.SetDock(bar, Dock.Right);
        head.Children.Add(bar);
        head.Children.Add(Tags2.Eyebrow(I18n.T("v16.ai.peek"), UiHelpers.Res("Brand2"), 11));

        // Images up top.
        var images = (d?.Images ?? []).Where(u => !string.IsNullOrEmpty(u)).Distinct().Take(8).ToList();
        // With no usable detail images, the mod icon becomes the only image.
        if (images.Count == 0 && mod.Icon is { } icon) images.Add(icon);
        // Keeps the index inside the list after a change of pick or images. For example, with 3
        // images a stored 5 becomes 2, and with no images the upper bound is Max(0, -1) = 0.
        _peekImage = Math.Clamp(_peekImage, 0, Math.Max(0, images.Count - 1));
        // With no image at all, shows a picture placeholder once details have loaded and a spinner
        // while they are still coming.
        Control hero = images.Count > 0 ? Picture(images[_peekImage], 900)
            : new Border { Background = UiHelpers.Res("Surface2"), Child = d is not null
                ? UiHelpers.Icon("M3 3h18v18H3z M8.5 10a1.5 1.5 0 1 0 0-3 1.5 1.5 0 0 0 0 3z M21 15l-5-5L5 21", 34, UiHelpers.Res("Faint"))
                : new ProgressBar { IsIndeterminate = true, Width = 120, VerticalAlignment = VerticalAlignment.Center } };

        var media = UiHelpers.Col(8,
            new Border { Height = 230, CornerRadius = new CornerRadius(12), ClipToBounds = true, Child = hero });
        // The strip appears only with two or more images and holds at most six thumbnails, so
        // images past the sixth can never be selected.
        if (images.Count > 1)
        {
            var strip = new WrapPanel();
            for (var n = 0; n < Math.Min(6, images.Count); n++)
            {
                // Copied so each thumbnail's handler selects its own index rather than the loop's
                // final value.
                var i = n;
                var thumb = new Border
                {
                    Width = 64, Height = 40, CornerRadius = new CornerRadius(7), ClipToBounds = true,
                    Margin = new Thickness(0, 0, 6, 0), Child = Picture(images[i], 160),
                    BorderBrush = i == _peekImage ? UiHelpers.Res("Brand") : Brushes.Transparent, BorderThickness = new Thickness(2),
                    Cursor = new Cursor(StandardCursorType.Hand),
                };
                StoreKit.OnClick(thumb, () => { _peekImage = i; Build(); });
                strip.Children.Add(thumb);
            }
            media.Children.Add(strip);
        }

        // Prefers the fuller record from the details, and falls back to the pick's own mod.
        var full = d?.Mod ?? mod;
        // Joins the non-empty parts with " · ", giving for example "author · v1.2", or just "v1.2"
        // when there is no author.
        var byline = string.Join(" · ", new[] { full.Author, full.Version == "" ? null : "v" + full.Version }.Where(x => !string.IsNullOrEmpty(x)));
        var stats = UiHelpers.Row(18);
        // Each stat is added only when it has a value, and the stats row itself is skipped below
        // when it ends up empty.
        if (full.Downloads > 0) stats.Children.Add(Tags2.Stat(Short(full.Downloads), I18n.T("v16.ai.peek.downloads")));
        if (full.Rating > 0) stats.Children.Add(Tags2.Stat(Short(full.Rating), I18n.T("v16.ai.peek.likes")));
        if (full.UpdatedAt is { } upd) stats.Children.Add(Tags2.Stat(UiHelpers.Ago(upd), I18n.T("v16.ai.peek.updated")));
        var tags = new WrapPanel();
        foreach (var c in full.Categories.Take(6))
        {
            var tag = Tags2.Tag(c, UiHelpers.Res("Surface3"), UiHelpers.Res("Muted"), 11.5);
            tag.Margin = new Thickness(0, 0, 6, 6);
            tags.Children.Add(tag);
        }

        // The case in plain language, so the user learns why it beat the alternatives.
        var why = new Border
        {
            Padding = new Thickness(12, 10), CornerRadius = new CornerRadius(10), Background = UiHelpers.Res("BrandSoft"),
            Child = UiHelpers.Col(8,
                UiHelpers.Row(8, UiHelpers.Icon("M12 3l1.9 5.8L20 11l-6.1 2.2L12 19l-1.9-5.8L4 11l6.1-2.2z", 14, UiHelpers.Res("Brand2")),
                    UiHelpers.Text(I18n.T("v16.ai.peek.why"), "small strong"), p.Match > 0 ? MatchPill(p.Match) : new Panel()),
                UiHelpers.Text(p.Why == "" ? I18n.T("v98.ai.why.rated") : p.Why, "small", wrap: true)),
        };

        var body = new StackPanel { Spacing = 6 };
        var chars = 0;
        // Stops adding blocks once more than 900 characters are shown. The check runs before each
        // block, so the last one may go past the limit. For example, blocks of 500, 450 and 300
        // characters show the first two (950 in total) and skip the third.
        foreach (var block in d?.Blocks ?? [])
        {
            if (chars > 900) break;
            Control t = block.Kind switch
            {
                "h" => UiHelpers.Text(block.Text, "strong", wrap: true),
                "li" => UiHelpers.Text("•  " + block.Text, "small", wrap: true),
                _ => UiHelpers.Text(block.Text, "small muted", wrap: true),
            };
            body.Children.Add(t);
            chars += block.Text.Length;
        }
        // The plain description is used only when the details had no blocks; the loading text
        // appears only while details are missing and nothing else is shown.
        if (body.Children.Count == 0 && full.Description != "") body.Children.Add(UiHelpers.Text(full.Description, "small muted", wrap: true));
        if (d is null && body.Children.Count == 0) body.Children.Add(UiHelpers.Text(I18n.T("v16.ai.peek.loading"), "small muted"));

        var stack = UiHelpers.Col(14, head, media,
            UiHelpers.Col(4, Tags2.Title(full.Name, 22, maxLines: 2),
                byline == "" ? new Panel() : UiHelpers.Text(byline, "small muted")));
        if (stats.Children.Count > 0) stack.Children.Add(stats);
        if (tags.Children.Count > 0) stack.Children.Add(tags);
        stack.Children.Add(why);
        stack.Children.Add(body);

        var need = d?.Requirements;
        if (need is not null && need.Count > 0)
        {
            var list = UiHelpers.Col(4, UiHelpers.Text(I18n.T("v16.ai.peek.needs"), "small strong"));
            foreach (var r in need.Take(6))
            {
                // A requirement counts as already in the build when its bare id matches the bare
                // id of any pick, so ids that Recommend.Bare reduces to the same value are treated
                // as the same mod. At most six are listed.
                var has = b.Picks.Any(x => ModLaunch.Features.Recommend.Bare(x.Mod.Id) == ModLaunch.Features.Recommend.Bare(r.Id));
                list.Children.Add(UiHelpers.Row(8,
                    UiHelpers.Icon(has ? "M20 6L9 17l-5-5" : "M16.5 9.4l-9-5.19 M21 16V8a2 2 0 0 0-1-1.73l-7-4a2 2 0 0 0-2 0l-7 4A2 2 0 0 0 3 8v8a2 2 0 0 0 1 1.73l7 4a2 2 0 0 0 2 0l7-4A2 2 0 0 0 21 16z M3.27 6.96L12 12.01l8.73-5.05 M12 22.08V12",
                        13, has ? UiHelpers.Res("Good") : UiHelpers.Res("Muted")),
                    UiHelpers.Text(r.Name + (has ? "  · " + I18n.T("v16.ai.peek.inBuild") : ""), "small")));
            }
            stack.Children.Add(list);
        }

        var off = _off.Contains(mod.Id);
        var g = AppState.Games.FirstOrDefault(x => x.Def.Id == b.Game);
        var modPage = UiHelpers.Button(I18n.T("v16.ai.peek.page"), () =>
        {
            if (g is not null) MainWindow.Current?.Navigate(() => new ModPage(g.Def.Id, full, "about"));
        }, "primary", "M18 13v6a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V8a2 2 0 0 1 2-2h6 M15 3h6v6 M10 14L21 3");
        var toggle = UiHelpers.Button(off ? I18n.T("v16.ai.peek.add") : I18n.T("v16.ai.peek.remove"),
            () => { if (!_off.Remove(mod.Id)) _off.Add(mod.Id); Build(); }, "",
            off ? "M12 5v14 M5 12h14" : "M18 6L6 18 M6 6l12 12");
        // Installs just this one pick, going through the same skip rules as the full install.
        var installOne = UiHelpers.Button("", () => _ = Install(b, [p]), "icon", "M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4 M7 10l5 5 5-5 M12 15V3",
            I18n.T("v16.ai.peek.installOne"));
        installOne.IsEnabled = g?.Registry is not null;
        var actions = new WrapPanel();
        foreach (var c in new Control[] { modPage, toggle, installOne })
        {
            c.Margin = new Thickness(0, 0, 8, 6);
            actions.Children.Add(c);
        }
        stack.Children.Add(actions);

        // Other picks that could do the same job, so swapping is one click rather than a reroll.
        if (_alts.TryGetValue(key, out var alts) && alts.Count > 0)
        {
            var area = UiHelpers.Col(6, UiHelpers.Row(8, UiHelpers.Icon("M16 3h5v5 M4 20 21 3 M21 16v5h-5 M15 15l6 6 M4 4l5 5", 14, UiHelpers.Res("Brand2")),
                UiHelpers.Text(I18n.T("v16.ai.peek.alts"), "small strong")));
            foreach (var a in alts)
            {
                // Swapping replaces the pick in a new build value and moves the open panel to the
                // replacement, so the panel follows the swapped-in mod.
                var pick = UiHelpers.Button(I18n.T("v16.ai.peek.swap"), () =>
                {
                    _result = ModLaunch.Features.AiBuilds.Replace(b, mod.Id, a);
                    _peek = a.Id;
                    _peekImage = 0;
                    Build();
                }, "chip");
                pick.VerticalAlignment = VerticalAlignment.Center;
                var row = new DockPanel();
                DockPanel.SetDock(pick, Dock.Right);
                row.Children.Add(pick);
                var info = UiHelpers.Col(1, UiHelpers.Text(a.Name, "small strong"),
                    UiHelpers.Text(a.Downloads > 0 ? I18n.T("v98.ai.why.popular", ("n", Short(a.Downloads))) : a.Author, "tiny muted"));
                info.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(UiHelpers.Row(10, UiHelpers.Thumb(a.Icon, a.Name, 34, 8, 80), info));
                area.Children.Add(row);
            }
            stack.Children.Add(area);
        }

        var card = UiHelpers.Card(stack, 18);
        Animate.From(card, "translateX(14px)", 220, 0, new Avalonia.Animation.Easings.QuinticEaseOut());
        return card;
    }

    // ── Shared bits ──────────────────────────────────────────────

    /// An image that fills in when it arrives — the page never holds up on a missing wallpaper.
    static Control Picture(string url, int decode)
    {
        var img = new Avalonia.Controls.Image { Stretch = Stretch.UniformToFill };
        var box = new Panel { Children = { new Border { Background = UiHelpers.Res("Surface2") }, img } };
        // The image is loaded without blocking; the grey background shows until the bitmap
        // arrives, and its assignment is posted to the UI thread because the continuation can run
        // on another thread.
        _ = Core.Images.FromUrl(url, decode).ContinueWith(t =>
        {
            if (t.Result is { } bmp) Avalonia.Threading.Dispatcher.UIThread.Post(() => img.Source = bmp);
        });
        return box;
    }

    /// <summary>
    /// Shortens counts to one decimal place. For example, 1,240,000 becomes "1.2M", 15,400 becomes
    /// "15.4K", and 999 stays "999".
    /// </summary>
    static string Short(long n) => n >= 1_000_000 ? $"{n / 1_000_000d:0.#}M" : n >= 1_000 ? $"{n / 1_000d:0.#}K" : n.ToString();

    // ── Ideas & weekly ───────────────────────────────────────────

    Control Ideas()
    {
        var panel = UiHelpers.Col(8,
            UiHelpers.Row(8, UiHelpers.Icon("M15 4V2 M15 16v-2 M8 9h2 M20 9h2 M17.8 11.8L19 13 M15 9h.01 M17.8 6.2L19 5 M3 21l9-9 M12.2 6.2L11 5", 18, UiHelpers.Res("Brand2")),
                UiHelpers.Text(I18n.T("v98.ideas"), "h3")));
        for (var i = 1; i <= 5; i++)
        {
            var text = I18n.T($"v98.idea.{i}");
            var b = new Button { Classes = { "ghost" }, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left,
                Content = UiHelpers.Text(text, "small", wrap: true) };
            // Sets the prompt and rebuilds, so the composer's text box is recreated showing the
            // chosen idea.
            b.Click += (_, _) => { _prompt = text; Build(); };
            panel.Children.Add(b);
        }
        // Without a Claude key, a hint and a link to the accounts settings are added below the
        // ideas.
        if (!ModLaunch.Features.AiBuilds.HasClaude)
        {
            panel.Children.Add(UiHelpers.Text(I18n.T("v98.keyHint"), "small muted", wrap: true));
            // One click to add a key.
            panel.Children.Add(UiHelpers.Button(I18n.T("v98.key.connect"), () => MainWindow.Current?.Navigate(() => new SettingsPage("accounts")),
                "", "M21 2l-2 2m-7.61 7.61a5.5 5.5 0 1 1-7.78 7.78 5.5 5.5 0 0 1 7.78-7.78zm0 0L15.5 7.5m0 0l3 3L22 7l-3-3m-3.5 3.5L19 4"));
        }
        return UiHelpers.Card(panel, 18);
    }

    static int Week
    {
        // Adds 53 per year to the ISO week, so weeks within a year give consecutive values and a
        // new year always gives a larger one; the modulo operations in LoadWeekly use this value
        // to rotate.
        get { var d = DateTime.UtcNow; return System.Globalization.ISOWeek.GetWeekOfYear(d) + d.Year * 53; }
    }

    // A top-rated mod from one of the games, rotated weekly so the panel isn't always the
    // same tile. Nothing persisted.
    async Task LoadWeekly()
    {
        // Runs at most once per week value; a failed or empty load leaves the marker unchanged, so
        // the next page construction tries again.
        if (_weeklyFor == Week) return;
        var games = Games();
        if (games.Count == 0) return;
        // Both the game and the mod are chosen by week modulo count. For example, with 3 games and
        // a Week value of 100, the game at index 1 is chosen.
        var g = games[Week % games.Count];
        try
        {
            // Demo mode sorts by popularity and live mode by rating.
            var page = Program.Demo
                ? ModLaunch.Core.Demo.Catalog(g.Def, new Query(SortBy: SortBy.Popular)).Mods
                : (await Catalog.Browse(g.Def, new Query(SortBy: SortBy.Rating))).Mods;
            // Adult and deprecated mods are dropped before up to 30 candidates are taken.
            var top = page.Where(m => !m.Adult && !m.Deprecated).Take(30).ToList();
            if (top.Count == 0) return;
            _weekly = (g.Def.Id, top[Week % top.Count]);
            _weeklyFor = Week;
            // Rebuilds only when the create tab is showing, since that is the only view with the
            // weekly card.
            if (_tab == "create") Build();
        }
        catch { }
    }

    static Control Weekly()
    {
        // Renders an empty panel when nothing has loaded yet or the weekly game is no longer in
        // AppState.
        if (_weekly is not { } wk) return new Panel();
        var g = AppState.Games.FirstOrDefault(x => x.Def.Id == wk.Game);
        if (g is null) return new Panel();
        // Days until next Monday, taken from the UTC day of the week and counting a full 7 on
        // Monday itself. For example, Sunday gives 1 - 0 = 1, Wednesday gives 1 - 3 = -2, which
        // becomes 5, and Monday gives 0, which becomes 7.
        var left = (int)DayOfWeek.Monday - (int)DateTime.UtcNow.DayOfWeek;
        if (left <= 0) left += 7;

        var art = new Panel { Height = 130 };
        art.Children.Add(UiHelpers.GameImage(g.Def, 480));
        art.Children.Add(new Border { Background = Tags2.ShadeUp(0.2, 235) });
        var tag = Tags2.Tag(I18n.T("v98.weekly"), UiHelpers.Hex("#FFD84D"), UiHelpers.Hex("#1A1400"), 11.5);
        tag.Margin = new Thickness(12);
        tag.HorizontalAlignment = HorizontalAlignment.Left;
        tag.VerticalAlignment = VerticalAlignment.Top;
        art.Children.Add(tag);

        var body = UiHelpers.Col(6,
            UiHelpers.Row(10, UiHelpers.Thumb(wk.Mod.Icon, wk.Mod.Name, 40, 12, 160),
                UiHelpers.Col(2, UiHelpers.Text(wk.Mod.Name, "h3"), UiHelpers.Text(g.Def.Name, "small muted"))),
            UiHelpers.Text(wk.Mod.Description, "small muted", wrap: true),
            UiHelpers.Text(I18n.T("v98.weekly.left", ("n", left)), "small brand"));
        body.Margin = new Thickness(16, 12, 16, 16);
        (body.Children[1] as TextBlock)!.MaxLines = 3;

        var card = new Border
        {
            Classes = { "card" }, Padding = new Thickness(0), ClipToBounds = true,
            Child = UiHelpers.Col(0, art, body), Cursor = new Cursor(StandardCursorType.Hand),
        };
        // The whole card acts as a link to the mod's about page.
        card.PointerReleased += (_, _) => MainWindow.Current?.Navigate(() => new ModPage(g.Def.Id, wk.Mod, "about"));
        return card;
    }

    // ── Mine ────────────────────────────────────────────────────

    Control Mine()
    {
        // Most liked first, with ties broken by newest first.
        var all = ModLaunch.Features.AiBuilds.All().OrderByDescending(b => b.Likes).ThenByDescending(b => b.CreatedAt).ToList();
        if (all.Count == 0)
            return UiHelpers.Card(UiHelpers.Col(10, UiHelpers.Text(I18n.T("v98.mine.empty"), "h3"),
                UiHelpers.Text(I18n.T("v98.mine.empty.text"), "muted", wrap: true),
                UiHelpers.Button(I18n.T("v98.go"), () => { _tab = "create"; Build(); }, "primary", "M12 3l1.9 5.8L20 11l-6.1 2.2L12 19l-1.9-5.8L4 11l6.1-2.2z")), 24);

        var grid = new WrapPanel();
        foreach (var b in all) grid.Children.Add(BuildCard(b));
        return grid;
    }

    Control BuildCard(ModLaunch.Features.AiBuild b)
    {
        var g = AppState.Games.FirstOrDefault(x => x.Def.Id == b.Game);
        var art = new Panel { Height = 120 };
        if (g is not null) art.Children.Add(UiHelpers.GameImage(g.Def, 480));
        art.Children.Add(new Border { Background = Tags2.ShadeUp(0.1, 235) });
        var name = Tags2.Title(b.Name, 17, Brushes.White, 2);
        name.Margin = new Thickness(14, 0, 14, 12);
        name.VerticalAlignment = VerticalAlignment.Bottom;
        art.Children.Add(name);

        // Negative spacing makes the pick icons overlap; the border drawn in the surface colour
        // separates them.
        var icons = UiHelpers.Row(-8);
        foreach (var pick in b.Picks.Take(6))
        {
            var ic = new Border
            {
                CornerRadius = new CornerRadius(9), BorderBrush = UiHelpers.Res("Surface"), BorderThickness = new Thickness(2), ClipToBounds = true,
                Child = UiHelpers.Thumb(pick.Mod.Icon, pick.Mod.Name, 30, 8, 80), Cursor = new Cursor(StandardCursorType.Hand),
            };
            ToolTip.SetTip(ic, pick.Mod.Name);
            StoreKit.OnClick(ic, () =>
            {
                // Clicking an icon loads this build into the create tab with that pick's panel
                // already open, in the same way as DemoResult.
                _result = b; _game = b.Game; _prompt = b.Prompt; _style = b.Style;
                _off.Clear(); _tab = "create"; _peek = pick.Mod.Id; _peekImage = 0; Build();
            });
            icons.Children.Add(ic);
        }
        // The glyph reflects whether the build has any likes; Like is called and the card is
        // rebuilt either way.
        var like = UiHelpers.Button(b.Likes > 0 ? "♥" : "♡", () => { ModLaunch.Features.AiBuilds.Like(b); Build(); }, "icon ghost", null, I18n.T("v98.like"));
        var open = UiHelpers.Button(I18n.T("v98.open"), () =>
        {
            // Opening a saved build clears any exclusions and any open panel, so it starts fully
            // checked.
            _result = b; _game = b.Game; _prompt = b.Prompt; _style = b.Style; _off.Clear(); _tab = "create"; _peek = null; Build();
        }, "primary");
        var remove = UiHelpers.Button("", () =>
        {
            ModLaunch.Features.AiBuilds.Remove(b.Id);
            // Also clears the create tab's current build when it is the one being removed.
            if (_result?.Id == b.Id) _result = null;  // don't leave a "saved" label over a build that's gone
            Build();
        }, "icon ghost", "M3 6h18 M19 6l-1 14a2 2 0 0 1-2 2H8a2 2 0 0 1-2-2L5 6 M10 11v6 M14 11v6 M9 6V4a1 1 0 0 1 1-1h4a1 1 0 0 1 1 1v2",
            I18n.T("v98.remove"));

        // This install button passes every pick, without the exclusions the create view applies.
        var meta = UiHelpers.Row(6, open, UiHelpers.Button("", () => _ = Install(b, b.Picks), "icon",
            "M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4 M7 10l5 5 5-5 M12 15V3", I18n.T("v98.install", ("n", b.Picks.Count))), like, remove);
        var info = UiHelpers.Col(10,
            UiHelpers.Row(8,
                Tags2.Tag(b.Engine == "claude" ? "Claude" : I18n.T("v98.engine.short"), UiHelpers.Res("BrandSoft"), UiHelpers.Res("Brand2"), 11.5),
                UiHelpers.Text(I18n.T("v98.mods", ("n", b.Picks.Count)) + " · " + UiHelpers.Ago(b.CreatedAt), "small muted")),
            icons,
            meta);
        info.Margin = new Thickness(14, 12, 14, 14);
        return new Border
        {
            Classes = { "card" }, Padding = new Thickness(0), Width = 300, ClipToBounds = true,
            Margin = new Thickness(0, 0, 16, 16), Child = UiHelpers.Col(0, art, info),
        };
    }
}
