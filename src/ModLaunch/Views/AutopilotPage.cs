/*
 * Shows a page for one detected game at a time that scores its mod setup, lists the Autopilot
 * plan, runs the automatic steps and summarises how its mods load. Build throws away and recreates
 * the whole content each time it is called. Only three fields survive between rebuilds: the
 * selected game id, the running flag and the per-step phase map. Run changes the phase map and
 * calls Build before and after each step, so the step rows show live progress. Picking another
 * game tile clears the phases and rebuilds.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using ModLaunch.Core;
using ModLaunch.Features;
using ModLaunch.Mods;

namespace ModLaunch.Views;

/// <summary>
/// Autopilot — one pilot that takes a game to production-ready in one place:
/// plan, optimization and the before-play setting.
/// </summary>
public sealed class AutopilotPage : Page
{
    /// <summary>
    /// Requested game id; null or an id not in the list makes Build fall back to the first game,
    /// and Build then stores the id it actually used.
    /// </summary>
    private string _id;
    /// <summary>
    /// True while Run is working through steps; it blocks a second Run and game switching, and
    /// disables the run button on each rebuild.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Phase per step Kind: "work", "done" or "fail"; a missing key means not started. Being keyed
    /// by Kind, steps sharing a Kind share one phase.
    /// </summary>
    private readonly Dictionary<string, string> _state = [];

    /// <summary>
    /// Defaulting to null lets the page open on the first (most recent) game.
    /// </summary>
    public AutopilotPage(string gameId = null!) => _id = gameId;
    public override string Title => I18n.T("v10.ap.title");
    public override string GameId => null!;

    /// <summary>
    /// Only found, non-Minecraft, non-hidden games with a registry are offered, newest first;
    /// Optimize and Run rely on Registry being set.
    /// </summary>
    private static List<GameState> Games() => [.. MainWindow.OrderedGames()
        .Where(g => g.Status == Detect.Found && !g.Def.IsMinecraft && g.Registry != null
                    && !GameCollections.IsHidden(g.Def.Id))
        .OrderByDescending(NewGames.Recent)];

    public override void Build()
    {
        var games = Games();
        var col = StoreKit.Column(18, 22);

        col.Children.Add(UiHelpers.Col(6,
            new TextBlock
            {
                Text = I18n.T("v10.ap.title"), FontFamily = Look.Display, FontSize = 30,
                FontWeight = FontWeight.Bold, LetterSpacing = -0.8
            },
            UiHelpers.Text(I18n.T("v10.ap.lead"), "muted", wrap: true)));
        // With no eligible game the page shows only the heading and a notice, without picker or
        // cards.
        if (games.Count == 0)
        {
            col.Children.Add(UiHelpers.Card(UiHelpers.Text(I18n.T("v10.w.ap.none"), "muted", wrap: true), 24));
            Content = new ScrollViewer { Content = col };
            return;
        }

        // If the selected game has vanished from the list, the first game is used, and writing its
        // id back keeps later rebuilds on it.
        var game = games.FirstOrDefault(x => x.Def.Id == _id) ?? games[0];
        _id = game.Def.Id;

        col.Children.Add(Picker(games, game));

        // The plan is computed fresh on each Build, so the score and steps always reflect the
        // registry's current state.
        var (score, steps) = Autopilot.Plan(game, false);
        col.Children.Add(Main(game, score, steps));
        col.Children.Add(Optimize(game));

        ScrollViewer scroll = new() { Content = col };
        // Horizontal scrolling is off so the tile WrapPanel wraps to the viewport width instead of
        // growing sideways.
        scroll.HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
        Content = scroll;
    }

    private Control Picker(List<GameState> games, GameState current)
    {
        WrapPanel row = new();
        foreach (var g in games)
        {
            // Plan runs once per game on every Build, and only its score is used for the tile
            // badge.
            var (s, _) = Autopilot.Plan(g, true);
            var on = g.Def.Id == current.Def.Id;
            Border tile = new()
            {
                Classes = { "store-tile" }, CornerRadius = new CornerRadius(999), Padding = new Thickness(6, 5, 14, 5),
                Margin = new Thickness(0, 0, 8, 8), Background = on ? UiHelpers.Res("BrandSoft") : UiHelpers.Res("Surface"),
                BorderBrush = on ? UiHelpers.Res("Brand") : UiHelpers.Res("Line"),
                Child = UiHelpers.Row(9,
                    new Border
                    {
                        Width = 26, Height = 26, CornerRadius = new CornerRadius(7), ClipToBounds = true,
                        Child = UiHelpers.GameImage(g.Def, 96, Stretch.UniformToFill, Images.Art.Cover)
                    },
                    new TextBlock { Text = g.Def.ShortName, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center },
                    new TextBlock { Text = s.ToString(), FontWeight = FontWeight.Bold, Foreground = HomePage.ScoreBrush(s), VerticalAlignment = VerticalAlignment.Center })
            };
            // Copied to a local so each click handler keeps the id of its own tile.
            var id = g.Def.Id;
            StoreKit.OnClick(tile, () =>
            {
                // Clicks are ignored mid-run so _id and _state are not swapped while Run keeps
                // writing phases and rebuilding.
                if (_running) return;
                _id = id;
                _state.Clear();
                Build();
            });
            row.Children.Add(tile);
        }
        return row;
    }

    /// <summary>Big score ring.</summary>
    private static Panel ScoreRing(int score, double size)
    {
        var brush = HomePage.ScoreBrush(score);
        Panel ring = new() { Width = size, Height = size };
        ring.Children.Add(new Ellipse
        {
            Width = size, Height = size,
            Stroke = UiHelpers.Res("Surface3"), StrokeThickness = 10
        });
        // Starts at the top (-90°) and sweeps the score's share of a full turn, e.g. 75 gives
        // 270°; the 0.01 floor keeps a 3.6° sliver visible at score 0.
        ring.Children.Add(new Arc
        {
            Width = size, Height = size, StartAngle = -90,
            SweepAngle = 360.0 * Math.Max(0.01, score / 100.0),
            Stroke = brush, StrokeThickness = 10, StrokeLineCap = PenLineCap.Round
        });
        ring.Children.Add(UiHelpers.Col(0,
            new TextBlock
            {
                Text = score.ToString(), FontFamily = Look.Display, FontSize = size * 0.3,
                FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = UiHelpers.Res("Text")
            },
            new TextBlock { Text = I18n.T("v10.ap.of100"), FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, Foreground = UiHelpers.Res("Faint") }));
        // Child 2 is the text column (after ellipse and arc), centred vertically inside the square
        // ring.
        ring.Children[2].VerticalAlignment = VerticalAlignment.Center;
        return ring;
    }

    private Control Main(GameState g, int score, List<PilotStep> steps)
    {
        var ring = ScoreRing(score, 168);
        ring.HorizontalAlignment = HorizontalAlignment.Center;
        var grade = new TextBlock
        {
            Text = I18n.T("v10.ap.grade." + Autopilot.Grade(score)), FontSize = 18,
            FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center
        };
        var caption = new TextBlock { Text = g.Def.Name, FontSize = 13, Foreground = UiHelpers.Res("Muted"), HorizontalAlignment = HorizontalAlignment.Center };

        // Only automatic steps go to Run; with none, the button becomes "recheck" and Run's
        // empty-list path just clears phases and rebuilds.
        var auto = steps.Where(s => s.Auto).ToList();
        var run = UiHelpers.Button(auto.Count > 0 ? I18n.T("v10.ap.run", ("n", auto.Count)) : I18n.T("v10.ap.recheck"),
            () => Run(g, auto), variant: "primary",
            icon: auto.Count > 0
                ? "M15 4V2 M15 16v-2 M8 9h2 M20 9h2 M17.8 11.8L19 13 M15 9h.01 M17.8 6.2L19 5 M3 21l9-9 M12.2 6.2L11 5"
                : "M23 4v6h-6 M20.49 15a9 9 0 1 1-2.12-9.36L23 10");
        run.HorizontalAlignment = HorizontalAlignment.Stretch;
        run.HorizontalContentAlignment = HorizontalAlignment.Center;
        // Build is called between steps, so the rebuilt button stays disabled for the whole run.
        run.IsEnabled = !_running;

        // The latest snapshot taken by Autopilot, offered as an undo.
        var undo = Snapshots.List(g.Def.Id).FirstOrDefault(s => s.Reason == "autopilot");

        var left = UiHelpers.Col(10, ring, grade, caption,
            new Border { Height = 6 },
            run);
        // The undo button appears only when a snapshot tagged "autopilot" exists, which Run takes
        // before changing anything.
        if (undo != null)
        {
            var revert = UiHelpers.Button(I18n.T("v10.ap.undo"), () => Actions.RestoreSnapshot(g, undo),
                variant: "ghost", icon: "M3 7v6h6 M21 17a9 9 0 0 0-15-6.7L3 13",
                tooltip: I18n.T("v10.ap.undo.tip", ("when", UiHelpers.Ago(undo.At))));
            revert.HorizontalAlignment = HorizontalAlignment.Center;
            left.Children.Add(revert);
        }
        // Fixed width gives the grid's Auto column a stable size regardless of the grade text
        // length.
        left.Width = 240;

        StackPanel right = UiHelpers.Col(8);
        // An empty plan shows a single "clean" card instead of step lists.
        if (steps.Count == 0)
            right.Children.Add(new Border
            {
                Padding = new Thickness(18), CornerRadius = new CornerRadius(14),
                Background = UiHelpers.Res("Surface2"),
                Child = UiHelpers.Col(6,
                    UiHelpers.Row(8, UiHelpers.Icon("M20 6L9 17l-5-5", 18, UiHelpers.Res("Good")), UiHelpers.Text(I18n.T("v10.ap.clean"), "h3")),
                    UiHelpers.Text(I18n.T("v10.ap.clean.text"), "small muted", wrap: true))
            });
        else
        {
            if (auto.Count > 0)
                right.Children.Add(Tags2.Eyebrow(I18n.T("v10.ap.auto"), UiHelpers.Res("Muted")));
            foreach (var s in auto)
                right.Children.Add(StepRow(g, s));

            // Manual steps follow the automatic ones; the spacer and header are added only when at
            // least one exists.
            var manual = steps.Where(s => !s.Auto).ToList();
            if (manual.Count > 0)
                right.Children.Add(new Border { Height = 6 });
            if (manual.Count > 0)
                right.Children.Add(Tags2.Eyebrow(I18n.T("v10.ap.manual"), UiHelpers.Res("Muted")));
            foreach (var s in manual)
                right.Children.Add(StepRow(g, s));
        }

        // Setting: run Autopilot before playing.
        var toggle = new ToggleSwitch { IsChecked = Autopilot.BeforePlay, OnContent = "", OffContent = "", MinWidth = 0 };
        // The setting is written and saved as soon as it flips, without a rebuild.
        toggle.IsCheckedChanged += (_, _) =>
        {
            Settings.Data["autopilotBeforePlay"] = toggle.IsChecked ?? false;
            Settings.Save();
        };
        DockPanel pilot = new() { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(toggle, Dock.Right);
        pilot.Children.Add(toggle);
        pilot.Children.Add(UiHelpers.Col(2,
            UiHelpers.Text(I18n.T("v10.ap.before"), "h3"),
            UiHelpers.Text(I18n.T("v10.ap.before.hint"), "small muted", wrap: true)));
        right.Children.Add(pilot);

        // Left column sizes to its 240 width, the step list takes the rest.
        Grid grid = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 34 };
        grid.Children.Add(left);
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        return UiHelpers.Card(grid, 26);
    }

    /// <summary>One self-contained row: live state, title, penalty, optional manual exit.</summary>
    private Control StepRow(GameState g, PilotStep s)
    {
        // No recorded phase falls through to the default outlined dot coloured by severity.
        var phase = _state.GetValueOrDefault(s.Kind);
        var accent = s.Level switch
        {
            HealthLevel.Critical => UiHelpers.Res("Bad"),
            HealthLevel.Warning => UiHelpers.Res("Warn"),
            _ => UiHelpers.Res("Brand2")
        };

        Control icon = phase switch
        {
            "done" => new Border
            {
                Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
                Background = UiHelpers.Res("Good"), Child = UiHelpers.Icon("M20 6L9 17l-5-5", 14, UiHelpers.Hex("#0F1116"))
            },
            "work" => new Border
            {
                Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
                Background = UiHelpers.Res("BrandSoft"),
                Child = UiHelpers.Icon("M23 4v6h-6 M20.49 15a9 9 0 1 1-2.12-9.36L23 10", 14, UiHelpers.Res("Brand2"))
            },
            "fail" => new Border
            {
                Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
                Background = UiHelpers.Res("Bad"),
                Child = UiHelpers.Icon("M18 6L6 18 M6 6l12 12", 14, Brushes.White)
            },
            _ => new Border
            {
                Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
                BorderBrush = accent, BorderThickness = new Thickness(2),
                Child = UiHelpers.Dot(accent, 7)
            }
        };
        icon.VerticalAlignment = VerticalAlignment.Top;

        var body = UiHelpers.Col(3,
            UiHelpers.Row(8,
                UiHelpers.Text(s.Title, "h3"),
                Tags2.Tag("−" + s.Penalty, UiHelpers.Res("Surface3"), UiHelpers.Res("Muted"), 11)));
        // Child 0 of body is the title row, so the optimisation tag sits beside the title and
        // penalty.
        if (s.Optimize)
            ((StackPanel)body.Children[0]).Children
                .Add(Tags2.Tag(I18n.T("v10.ap.opt"), UiHelpers.Res("BrandSoft"), UiHelpers.Res("Brand2"), 11));
        // Steps without text get no description line; long text is clamped to three lines.
        if (s.Text != "")
            body.Children.Add(new TextBlock
            {
                Text = s.Text, FontSize = 12.5, Foreground = UiHelpers.Res("Muted"),
                TextWrapping = TextWrapping.Wrap, MaxLines = 3, TextTrimming = TextTrimming.CharacterEllipsis
            });

        Grid row = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 12 };
        row.Children.Add(icon);
        Grid.SetColumn(body, 1);
        row.Children.Add(body);

        // Automatic steps get no button; Manual may also return null for kinds with no manual
        // action.
        if (!s.Auto)
        {
            var btn = Manual(g, s);
            if (btn != null)
            {
                btn.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(btn, 2);
                row.Children.Add(btn);
            }
        }

        return new Border
        {
            Padding = new Thickness(12, 10), CornerRadius = new CornerRadius(12),
            Background = UiHelpers.Res("Surface2"), Child = row
        };
    }

    /// <summary>
    /// Maps a step Kind to one action button; the guarded "log" case must stay above the plain
    /// "log" or "crash" case, or the disable button would never be chosen.
    /// </summary>
    private Control? Manual(GameState g, PilotStep s)
    {
        var w = MainWindow.Current;
        var reg = g.Registry;
        return s.Kind switch
        {
            // Disabling the mods named in the log is one click, not a tab visit.
            "log" when s.Mods.Count > 0 => UiHelpers.Button(I18n.T("health.fix.disable"), () =>
            {
                // Each mod is disabled on its own and failures are swallowed, so one bad entry
                // does not stop the rest; Notify and Build then refresh the app and this page.
                foreach (var rel in s.Mods)
                    try { reg?.SetEnabled(rel, false); } catch { }
                AppState.Notify();
                Build();
            }, variant: "", icon: "M12 2v10 M18.4 6.6a9 9 0 1 1-12.77.04"),
            "log" or "crash" => UiHelpers.Button(I18n.T("crash.log"), () => w.Navigate(() => new GamePage(g.Def.Id, "log", "")),
                variant: "ghost", icon: "M10.29 3.86L1.82 18a2 2 0 0 0 1.71 3h16.94a2 2 0 0 0 1.71-3L13.71 3.86a2 2 0 0 0-3.42 0z M12 9v4 M12 17h.01"),
            "updates" => UiHelpers.Button(I18n.T("health.fix.show"), () => w.Navigate(() => new GamePage(g.Def.Id, "installed", "")),
                variant: "ghost", icon: "M12 19V5 M5 12l7-7 7 7"),
            "write" => UiHelpers.Button(I18n.T("games.openFolder"), () => Actions.OpenFolder(g.Path),
                variant: "ghost", icon: "M22 19a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h5l2 3h9a2 2 0 0 1 2 2z"),
            "conflicts" => UiHelpers.Button(I18n.T("health.fix.show"), () => w.Navigate(() => new GamePage(g.Def.Id, "health", "")),
                variant: "ghost", icon: "M8 6h13 M8 12h13 M8 18h13 M3 6h.01 M3 12h.01 M3 18h.01"),
            _ => null
        };
    }

    /// <summary>
    /// Runs the automatic steps one at a time, each visibly going working → done
    /// (or failed), then re-scores the game.
    /// </summary>
    private async Task Run(GameState g, List<PilotStep> steps)
    {
        // Re-entry guard; the button and tiles are also blocked while this is true.
        if (_running) return;
        var main = MainWindow.Current;
        // Empty list is the "recheck" path: it only clears phases, rebuilds and confirms with a
        // toast.
        if (steps.Count == 0)
        {
            _state.Clear();
            Build();
            main.Toast(I18n.T("health.checked"));
            return;
        }
        // Changing mods under a running instance is refused.
        if (Launcher.IsRunning(g.Def.Id))
        {
            main.Toast(I18n.T("vanilla.running"), true);
            return;
        }

        // The starting score is taken from a fresh plan before any change, for the before/after
        // toast.
        var before = Autopilot.Score(Autopilot.Plan(g, false).Item2);
        _running = true;
        // Taken before the first step so the undo button can roll back the whole run.
        Snapshots.Take(g, "autopilot");
        var reg = g.Registry;
        foreach (var s in steps)
        {
            // Marking and rebuilding before the pause lets the row show its working state for
            // about 260 ms; screenshot mode skips the wait.
            _state[s.Kind] = "work";
            Build();
            await Task.Delay(Program.Screenshot ? 0 : 260);
            // Any exception marks only this step failed and the loop moves on; in "depsOff" one
            // failing enable ends that step after earlier mods were already enabled.
            try
            {
                switch (s.Kind)
                {
                    case "depsOff":
                        foreach (var rel in s.Mods)
                            reg.SetEnabled(rel, true);
                        break;
                    case "unused":
                    case "conflicts":
                        foreach (var rel in s.Mods)
                            try { reg.SetEnabled(rel, false); } catch { }
                        break;
                    case "files":
                        // Reconcile runs first, then only listed mods whose registry entries carry
                        // the "missing" flag are removed.
                        reg.Reconcile();
                        foreach (var rel in s.Mods)
                        {
                            var m = reg.Get(rel);
                            if (m != null && JsonExt.Bool(m, "missing")) reg.Remove(rel);
                        }
                        break;
                    case "unmanaged":
                        Actions.AdoptAll(g, reg.Unmanaged());
                        break;
                    case "loader":
                        Actions.InstallLoader(g);
                        break;
                    case "deps":
                        await Actions.InstallMissing(g);
                        break;
                }
                // Kinds not matched by the switch also end as "done", since nothing throws for
                // them.
                _state[s.Kind] = "done";
            }
            catch
            {
                _state[s.Kind] = "fail";
            }
        }
        // Cleared before the final rebuild so the run button and tiles become active again.
        _running = false;
        AppState.Notify();
        // Scored after Notify, so the result reflects every change, e.g. a toast reading from 62
        // to 88.
        var after = Autopilot.Plan(g, false).Item1;
        Build();
        main.Toast(I18n.T("v10.ap.result", ("from", before), ("to", after)));
    }

    /// <summary>
    /// How this game's mods load: enabled and disabled counts, folder size,
    /// unused mods, and tips drawn from them.
    /// </summary>
    private static Control Optimize(GameState g)
    {
        var reg = g.Registry;
        // Preset entries are left out of all counts; a mod without an "enabled" key counts as
        // enabled.
        var rows = reg.List().Where(m => JsonExt.Str(m, "kind") != "preset").ToList();
        var on = rows.Count(m => JsonExt.Bool(m, "enabled", true));
        var off = rows.Count - on;
        long total = 0;
        // Folder size and unused count fall back to 0 if their scans throw, so the card still
        // renders.
        try { total = Conflicts.FolderSize(reg.ModsDir); } catch { }
        var unused = 0;
        try { unused = DepGraph.Build(reg).Unused().Count; } catch { }

        var stats = UiHelpers.Row(34,
            StatTile(on.ToString(), I18n.T("v10.ap.on")),
            StatTile(off.ToString(), I18n.T("v10.ap.off")),
            StatTile(GamePage.Size(total), I18n.T("v10.ap.size")),
            StatTile(unused.ToString(), I18n.T("v10.ap.unused")));

        StackPanel tips = UiHelpers.Col(6);
        // The disabled-mods tip needs more than 15, so 15 shows nothing and 16 shows it.
        if (off > 15)
            tips.Children.Add(UiHelpers.Text(I18n.T("v10.ap.tip.off", ("n", off)), "small muted", wrap: true));
        if (unused > 0)
            tips.Children.Add(UiHelpers.Text(I18n.T("v10.ap.tip.unused", ("n", unused)), "small muted", wrap: true));
        if (!CleanBoot.On)
            tips.Children.Add(UiHelpers.Text(I18n.T("v10.ap.tip.clean"), "small muted", wrap: true));
        // The "all fine" tip appears only when no other tip was added.
        if (tips.Children.Count == 0)
            tips.Children.Add(UiHelpers.Text(I18n.T("v10.ap.tip.ok"), "small muted", wrap: true));

        return UiHelpers.Card(UiHelpers.Col(14,
            UiHelpers.Row(8,
                UiHelpers.Icon("M13 2L3 14h9l-1 8 10-12h-9l1-8z", 17, UiHelpers.Res("Brand2")),
                UiHelpers.Text(I18n.T("v10.ap.optTitle"), "h2")),
            stats, tips), 24);
    }

    /// <summary>
    /// Internal so other pages can build the same stat tile through one entry point.
    /// </summary>
    internal static Control StatTile(string value, string label) => Tags2.Stat(value, label);
}
