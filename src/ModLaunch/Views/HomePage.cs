/*
 * Builds the home page in one pass: an offline notice, then an empty-state card or the stage, then
 * the widget grid, then tiles for the found games. Build recomputes the found list and replaces
 * slide, dots and widgets, which Show and FillWidgets later refill in place without a full
 * rebuild. Widget and offline events are heard only while the page is attached. They are posted to
 * the UI thread, where a widget change refills only the widget panel and an offline change
 * rebuilds everything. The static editing flag is shared by every HomePage and is read on each
 * FillWidgets.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ModLaunch.Core;
using ModLaunch.Features;

namespace ModLaunch.Views;

/// <summary>Home: the stage with one found game at a time (setting "homeHero": stage, compact or off), the widgets
/// (setting "widgets", edited in place and in the studio) and the games found on this computer, each with its art and Play.</summary>
public sealed partial class HomePage : Page
{
    /// <summary>Edit mode of the widgets: move, resize, remove, add. One for every home page.</summary>
    static bool editing;

    /// <summary>
    /// Found games in stage order, and the index of the one on the stage.
    /// </summary>
    List<GameState> found = [];
    int stage;
    /// <summary>
    /// Live containers that Show and FillWidgets clear and refill. They start as detached empty
    /// panels, so refilling them before Build changes nothing on screen.
    /// </summary>
    Panel slide = new();
    StackPanel dots = new();
    StackPanel widgets = new();

    public HomePage()
    {
        AttachedToVisualTree += (_, _) => { Widgets.Changed += OnWidgets; Offline.Changed += OnOffline; };
        DetachedFromVisualTree += (_, _) => { Widgets.Changed -= OnWidgets; Offline.Changed -= OnOffline; };
    }

    /// <summary>
    /// Posting queues the work on the UI thread instead of running it inside the event call.
    /// </summary>
    void OnWidgets() => Dispatcher.UIThread.Post(FillWidgets);
    void OnOffline() => Dispatcher.UIThread.Post(Build);

    public override string Title => I18n.T("home.title");

    /// <summary>
    /// Any value other than "compact" or "off", including a missing setting, means "stage".
    /// </summary>
    static string Hero => Settings.Data.Str("homeHero") is "compact" or "off" ? Settings.Data.Str("homeHero")! : "stage";

    public override void Build()
    {
        Widgets.EnsureRoad();
        var root = new StackPanel { Spacing = 18, Margin = new Thickness(28, 8, 28, 34) }.Fit(1400);
        // Only found games that are not hidden are listed, newest first by NewGames.Recent.
        found = AppState.Games.Where(g => g.Status == Detect.Found && !GameCollections.IsHidden(g.Def.Id))
            .OrderByDescending(NewGames.Recent).ToList();
        // The stage index survives rebuilds but is clamped into the new list. For example, index 4
        // with three games becomes 2, and an empty list gives 0.
        stage = found.Count == 0 ? 0 : Math.Min(stage, found.Count - 1);
        if (Offline.Now)
            root.Children.Add(UiHelpers.Card(UiHelpers.Row(10, UiHelpers.Icon("M1 1l22 22 M5 12.55a11 11 0 0 1 14.08 0 M8.53 16.11a6 6 0 0 1 6.95 0 M12 20h.01", 18),
                UiHelpers.Text(I18n.T("home.offline"), wrap: true)), 14));
        if (found.Count == 0)
            root.Children.Add(UiHelpers.Card(UiHelpers.Col(12,
                UiHelpers.Text(I18n.T("home.none"), "h2"),
                UiHelpers.Text(I18n.T("home.none.text"), "muted", wrap: true),
                UiHelpers.Row(8,
                    UiHelpers.Button(I18n.T("addgame.title"), () => MainWindow.Current?.Navigate(() => new AddGamePage()), "primary", Icons.Plus),
                    UiHelpers.Button(I18n.T("library.title"), () => MainWindow.Current?.Navigate(() => new LibraryPage()), "ghost", Icons.Grid))), 24));
        else if (Hero != "off") root.Children.Add(Stage(Hero == "compact"));
        // A new widget panel is made on each Build; later widget changes refill this one through
        // FillWidgets.
        widgets = new StackPanel { Spacing = 12 };
        FillWidgets();
        root.Children.Add(widgets);
        // The tile grid appears only when at least one game was found.
        if (found.Count > 0)
        {
            var tiles = new WrapPanel();
            foreach (var g in found) tiles.Children.Add(Tile(g));
            root.Children.Add(UiHelpers.Col(12, StoreKit.Header(I18n.T("home.games"), found.Count.ToString()), tiles));
        }
        Content = new ScrollViewer { Content = root };
    }

    // ---- the stage: one found game at a time

    Control Stage(bool compact)
    {
        slide = new Panel();
        dots = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        var nav = UiHelpers.Row(8,
            UiHelpers.Button("", () => StepStage(-1), "icon", "M15 18l-6-6 6-6", I18n.T("home.stage.prev")),
            dots,
            UiHelpers.Button("", () => StepStage(1), "icon", "M9 18l6-6-6-6", I18n.T("home.stage.next")));
        // The compact stage uses a smaller margin to match its smaller size.
        nav.Margin = new Thickness(0, 0, compact ? 18 : 26, compact ? 16 : 24);
        nav.HorizontalAlignment = HorizontalAlignment.Right;
        nav.VerticalAlignment = VerticalAlignment.Bottom;
        // The arrows and dots are hidden when there is only one game.
        nav.IsVisible = found.Count > 1;
        // A step of 0 draws the current game and its dots without moving or animating. This needs
        // slide and dots to be created just above.
        Show(0, false);
        var box = new Border
        {
            Height = compact ? 200 : 420, CornerRadius = Look.CornerRadius, ClipToBounds = true, BoxShadow = Tags2.Glow(40, -8, 14),
            Child = new Panel { Children = { slide, nav } }
        };
        box.Classes.Add("stage");
        return box;
    }

    /// <summary>Moves the stage <paramref name="step"/> games on (back when negative), round the found games, sliding in.</summary>
    public void StepStage(int step) => Show(step, true);

    /// <summary>The next game on the stage at once, for the screenshots.</summary>
    public void ShotSwitch() => Show(1, false);

    void Show(int step, bool animate)
    {
        if (found.Count == 0) return;
        // This wraps in both directions. C# % keeps the sign of the dividend, so Count is added
        // and % is taken again to land in 0..Count-1. For example, stage 0 and step -1 with three
        // games gives (-1 % 3 + 3) % 3 = 2.
        stage = ((stage + step) % found.Count + found.Count) % found.Count;
        var s = Slide(found[stage], Hero == "compact");
        slide.Children.Clear();
        slide.Children.Add(s);
        dots.Children.Clear();
        for (var i = 0; i < found.Count; i++)
        {
            // Each dot keeps its own offset from the current game, so clicking it steps straight
            // to that game.
            var to = i - stage;
            var dot = new Border
            {
                Width = i == stage ? 22 : 8, Height = 8, CornerRadius = new CornerRadius(4),
                Background = i == stage ? UiHelpers.Res("Brand") : new SolidColorBrush(Color.FromArgb(110, 255, 255, 255))
            };
            StoreKit.OnClick(dot, () => StepStage(to));
            dots.Children.Add(dot);
        }
        // The new slide comes in from the right when stepping forward and from the left when
        // stepping back. A step of 0 never animates.
        if (animate && step != 0) Animate.From(s, step > 0 ? "translateX(60px)" : "translateX(-60px)", 320);
    }

    static Control Slide(GameState g, bool compact)
    {
        var art = UiHelpers.GameImage(g.Def, 1600, Stretch.UniformToFill, Images.Art.Hero);
        var play = PlayTime.Get(g.Def.Id);
        // The eyebrow shows when the game was last played; otherwise it says "new" when
        // NewGames.Recent has a date for it; otherwise it says "found".
        var eyebrow = play.LastPlayed is { } last ? I18n.T("home.stage.last", ("when", UiHelpers.Ago(last)))
            : NewGames.Recent(g) > DateTime.MinValue ? I18n.T("home.stage.new") : I18n.T("games.found");
        var running = Launcher.IsRunning(g.Def.Id);
        // The played-time part is null without any play time, and OfType drops it before joining.
        var facts = string.Join(" · ", new[]
        {
            play.TotalMs > 0 ? I18n.T("home.stage.played", ("time", PlayTime.Format(play.TotalMs))) : null,
            I18n.T("games.mods", ("n", g.ModCount)),
            g.LoaderInstalled ? g.Def.LoaderName : I18n.T("games.noLoader", ("loader", g.Def.LoaderName)),
        }.OfType<string>());
        var info = new StackPanel
        {
            Spacing = compact ? 6 : 10, Margin = new Thickness(compact ? 22 : 32, 0, 200, compact ? 18 : 28),
            VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Left,
            Children =
            {
                Tags2.Eyebrow(eyebrow, UiHelpers.Hex("#C9CFDB")),
                Tags2.Title(g.Def.Name, compact ? 28 : 46, Brushes.White),
                UiHelpers.Text(facts, "", 13.5, UiHelpers.Hex("#E6E7EE")),
                UiHelpers.Row(8, UiHelpers.Button(I18n.T(running ? "games.running" : "games.play"), () => Actions.Play(g), "primary big", Icons.Play)),
            }
        };
        // The transparent background lets the host take pointer input over empty areas. The
        // children are stacked art, shade, hover actions and info, with the info on top.
        var host = new Panel { Background = Brushes.Transparent };
        host.Children.Add(art);
        host.Children.Add(new Border { Background = Tags2.ShadeUp(0.25, 235) });
        host.Children.Add(HoverActions.OnArt(host, () => Actions.Play(g), () => MainWindow.Current?.Navigate(() => new GamePage(g.Def.Id))));
        host.Children.Add(info);
        return host;
    }

    static Control Tile(GameState g)
    {
        var art = UiHelpers.GameImage(g.Def, 400);
        art.Height = 260;
        // A tile shows the art, the name, the mod count with the loader or its missing notice, and
        // Play. Its Play label follows whether the game is running when the tile is built.
        var card = UiHelpers.Card(UiHelpers.Col(10,
            new Border { CornerRadius = Look.CornerRadius, ClipToBounds = true, Child = art },
            UiHelpers.Text(g.Def.Name, "h3"),
            UiHelpers.Text(I18n.T("games.mods", ("n", g.ModCount)) + " · " + (g.LoaderInstalled ? g.Def.LoaderName : I18n.T("games.noLoader", ("loader", g.Def.LoaderName))), "small muted"),
            UiHelpers.Button(I18n.T(Launcher.IsRunning(g.Def.Id) ? "games.running" : "games.play"), () => Actions.Play(g), "primary", Icons.Play)), 10);
        card.Width = 220;
        card.Margin = new Thickness(0, 0, 14, 14);
        // A click anywhere on the card opens the game's page.
        StoreKit.OnClick(card, () => MainWindow.Current?.Navigate(() => new GamePage(g.Def.Id)));
        return card;
    }

    // ---- the widgets

    /// <summary>Turns the widgets' edit mode on or off on every home page.</summary>
    public static void EditWidgets(bool on)
    {
        // The flag is static, so every home page picks up the new mode the next time it fills its
        // widgets.
        editing = on;
        Widgets.Notify();
    }

    void FillWidgets()
    {
        widgets.Children.Clear();
        var entries = Widgets.Entries();
        var grid = new WidgetGrid { MinCell = Widgets.CellSize, Gap = Widgets.GapSize };
        // Children and Sizes are added in step, so the grid pairs each card with its size by
        // index. The loop index also stays the entry's index in Widgets.
        for (var i = 0; i < entries.Count; i++)
        {
            grid.Children.Add(editing ? Editable(grid, i, entries[i]) : Card(entries[i]));
            grid.Sizes.Add(entries[i].Size);
        }
        var head = new DockPanel();
        // Edit mode shows Add, Reset and Done; otherwise only Edit is shown.
        var tools = editing
            ? UiHelpers.Row(8,
                UiHelpers.Button(I18n.T("v12w.add"), () => OpenStudio(-1), "", Icons.Plus),
                UiHelpers.Button(I18n.T("v12w.reset"), Widgets.Reset, "ghost"),
                UiHelpers.Button(I18n.T("v12w.done"), () => EditWidgets(false), "primary", Icons.Check))
            : UiHelpers.Row(8, UiHelpers.Button(I18n.T("v12w.edit"), () => EditWidgets(true), "ghost", Icons.Edit));
        // The tools are docked right before the header is added, so the header fills the space
        // that is left.
        DockPanel.SetDock(tools, Dock.Right);
        head.Children.Add(tools);
        head.Children.Add(StoreKit.Header(I18n.T("v12w.title")));
        widgets.Children.Add(head);
        // Edit mode adds an Add tile of size "s" after the last widget, plus the density and gap
        // chips.
        if (editing)
        {
            var plus = UiHelpers.Col(8, UiHelpers.Icon(Icons.Plus, 26, UiHelpers.Res("Muted")), UiHelpers.Text(I18n.T("v12w.add"), "muted"));
            plus.HorizontalAlignment = HorizontalAlignment.Center;
            plus.VerticalAlignment = VerticalAlignment.Center;
            var add = UiHelpers.Card(plus, 12);
            add.Background = Brushes.Transparent;
            add.BorderBrush = UiHelpers.Res("Faint");
            StoreKit.OnClick(add, () => OpenStudio(-1));
            grid.Children.Add(add);
            grid.Sizes.Add("s");
            // Each chip changes one grid setting and passes the current value of the other, so
            // picking a density keeps the gap and picking a gap keeps the density.
            widgets.Children.Add(UiHelpers.Row(8,
                [UiHelpers.Text(I18n.T("v12w.cells"), "small muted"), .. Widgets.Densities.Select(d => Chip(I18n.T("v12w.cells." + d), d == Widgets.Density, () => Widgets.SetGrid(d, Widgets.Gap))),
                 UiHelpers.Text(I18n.T("v12w.gaps"), "small muted"), .. Widgets.Gaps.Select(d => Chip(I18n.T("v12w.gaps." + d), d == Widgets.Gap, () => Widgets.SetGrid(Widgets.Density, d)))]));
        }
        widgets.Children.Add(grid);
    }

    static Button Chip(string text, bool on, Action click) => UiHelpers.Button(text, click, on ? "chip active" : "chip");

    /// <summary>A card in edit mode: dragged onto another to move there, and a bar to move, resize, set up or remove it.</summary>
    Control Editable(WidgetGrid grid, int index, Widgets.Entry e)
    {
        var card = Card(e);
        // The card ignores pointer input, so presses reach the box for dragging and the widget's
        // own controls do not react while editing.
        card.IsHitTestVisible = false;
        var bar = UiHelpers.Row(2,
            UiHelpers.Button("", () => Widgets.Move(index, -1), "icon ghost", "M15 18l-6-6 6-6", I18n.T("v12w.left")),
            UiHelpers.Button("", () => Widgets.Move(index, 1), "icon ghost", "M9 18l6-6-6-6", I18n.T("v12w.right")),
            UiHelpers.Button(I18n.T("v12w.size." + e.Size), () => Widgets.Resize(index), "ghost", null, I18n.T("v12w.resize")),
            UiHelpers.Button("", () => OpenStudio(index), "icon ghost", Icons.Edit, I18n.T("v12w.configure")),
            UiHelpers.Button("", () => Widgets.Remove(index), "icon ghost", "M6 6l12 12 M18 6L6 18", I18n.T("v12w.remove")));
        var strip = new Border
        {
            Child = bar, Background = UiHelpers.Res("Surface3"), CornerRadius = new CornerRadius(8), Margin = new Thickness(6),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top
        };
        var box = new Panel
        {
            Background = Brushes.Transparent, Cursor = new Cursor(StandardCursorType.SizeAll),
            Children = { card, new Border { BorderBrush = UiHelpers.Res("Brand"), BorderThickness = new Thickness(2), CornerRadius = Look.CornerRadius, IsHitTestVisible = false }, strip }
        };
        // A left press dims the card to show that it is being dragged.
        box.PointerPressed += (_, ev) => { if (ev.GetCurrentPoint(box).Properties.IsLeftButtonPressed) box.Opacity = 0.6; };
        box.PointerReleased += (_, ev) =>
        {
            box.Opacity = 1;
            // On release, the pointer position over the grid picks the target card. A negative
            // result or the card's own index leaves the order unchanged.
            var to = grid.IndexAt(ev.GetPosition(grid));
            if (to >= 0 && to != index) Widgets.MoveTo(index, to);
        };
        return box;
    }

    /// <summary>A picture from the web: <paramref name="url"/>, else <paramref name="fallback"/>, over a block with the name
    /// that stays when neither loads (offline).</summary>
    public static Control WebArt(string url, string? fallback, string name, int decodeWidth)
    {
        // The name text stays underneath as the fallback that shows when neither picture loads.
        var box = new Panel
        {
            ClipToBounds = true, Background = UiHelpers.Res("Surface3"),
            Children =
            {
                new TextBlock
                {
                    Text = name, FontWeight = FontWeight.SemiBold, Foreground = UiHelpers.Res("Muted"), TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center, Margin = new Thickness(8), VerticalAlignment = VerticalAlignment.Center
                }
            }
        };
        UiHelpers.LoadArt(box, Stretch.UniformToFill, decodeWidth, url, fallback);
        return box;
    }

    /// <summary>The colour of a setup score: good from 80, a warning from 50, bad below.</summary>
    public static IBrush ScoreBrush(int score) => UiHelpers.Res(score >= 80 ? "Good" : score >= 50 ? "Warn" : "Bad");
}
