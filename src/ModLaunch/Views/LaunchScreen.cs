/*
 * Shows the progress of a game start over the whole window. StepsFor turns the current options
 * into an ordered list of localisation keys, and the constructor turns each key into a row of
 * icon, label and note, kept in _rows in that same order. Callers then move each row through
 * waiting, working, done or failed with SetStep, addressing it by its position in the list they
 * passed in. Running marks every row done and switches the status line. The game's hero art sits
 * behind the rows, dimmed and shaded.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ModLaunch.Core;
using ModLaunch.Features;

namespace ModLaunch.Views;

/// <summary>Over the window while a game starts: its art, and the steps Play takes for it, each waiting, working, done or
/// failed with a note.</summary>
public sealed class LaunchScreen : UserControl
{
    /// <summary>
    /// Each state has its own icon: a grey dot for Waiting, an indeterminate bar for Working, a
    /// tick in the Good brush for Done and a cross in the Bad brush for Failed.
    /// </summary>
    public enum State { Waiting, Working, Done, Failed }

    /// <summary>
    /// Row i belongs to the i-th key given to the constructor. SetStep, Running and DemoProgress
    /// all address rows by that position.
    /// </summary>
    readonly List<(Control Icon, TextBlock Label, TextBlock Note)> _rows = [];
    readonly TextBlock _status = new() { FontSize = 13, Foreground = Brushes.White, Opacity = 0.8 };
    /// <summary>
    /// Kept because Running needs the game's name again for its status text, and the GameState
    /// itself is not stored.
    /// </summary>
    readonly string _game;

    /// <summary>The steps Play takes for this game: the checks, clean boot, Autopilot, vanilla or the injects, then the start.</summary>
    public static List<string> StepsFor(bool vanilla, bool cleanBoot, bool pilot)
    {
        // The check always comes first and the start always comes last. Example: with vanilla
        // false, cleanBoot true, pilot false and Inject.InjectMode on, the list is check, clean,
        // inject, start.
        var steps = new List<string> { "launch.step.check" };
        if (cleanBoot) steps.Add("launch.step.clean");
        if (pilot) steps.Add("launch.step.pilot");
        // Vanilla wins over injecting. The inject step is added only when vanilla is false and
        // Inject.InjectMode is set at the moment this runs.
        if (vanilla) steps.Add("launch.step.vanilla");
        else if (Inject.InjectMode) steps.Add("launch.step.inject");
        steps.Add("launch.step.start");
        return steps;
    }

    public LaunchScreen(GameState g, IEnumerable<string> steps)
    {
        _game = g.Def.Name;
        var list = UiHelpers.Col(10);
        foreach (var key in steps)
        {
            // The icon slot is a ContentControl so that SetStep can swap its content (dot, bar,
            // tick or cross) without rebuilding the row.
            var icon = new ContentControl { Width = 22, Height = 22 };
            var label = new TextBlock { Text = I18n.T(key), FontSize = 15, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
            var note = new TextBlock { FontSize = 12, Foreground = UiHelpers.Hex("#C9CFDB"), TextWrapping = TextWrapping.Wrap };
            _rows.Add((icon, label, note));
            list.Children.Add(UiHelpers.Col(2, UiHelpers.Row(12, icon, label), note));
        }
        // Starting every row as Waiting dims each label, shows the grey dot and hides each note
        // before the screen first appears.
        for (int i = 0; i < _rows.Count; i++) SetStep(i, State.Waiting, null);
        _status.Text = I18n.T("launch.starting", ("game", g.Def.Name));
        var art = UiHelpers.GameImage(g.Def, 1600, Stretch.UniformToFill, Images.Art.Hero);
        var body = UiHelpers.Col(18, Tags2.Title(g.Def.Name, 40, Brushes.White), _status, list);
        body.Margin = new Thickness(64, 0);
        body.MaxWidth = 560;
        body.HorizontalAlignment = HorizontalAlignment.Left;
        body.VerticalAlignment = VerticalAlignment.Center;
        // Panel children draw in order, each over the one before. The order is the plain
        // background, the art at 45% opacity, the gradient from Tags2.ShadeUp, and then the text
        // on top.
        Content = new Panel
        {
            Children =
            {
                new Border { Background = UiHelpers.Res("Bg") },
                new Border { Opacity = 0.45, Child = art },
                new Border { Background = Tags2.ShadeUp(0, 235) },
                body,
            },
        };
    }

    public void SetStep(int index, State state, string? note)
    {
        // An index outside the rows is ignored without an error, for example a caller reporting
        // step 5 on a screen built with four steps.
        if (index < 0 || index >= _rows.Count) return;
        var (icon, label, text) = _rows[index];
        ((ContentControl)icon).Content = state switch
        {
            State.Done => UiHelpers.Icon("M20 6L9 17l-5-5", 20, UiHelpers.Res("Good")),
            State.Failed => UiHelpers.Icon("M18 6L6 18 M6 6l12 12", 20, UiHelpers.Res("Bad")),
            State.Working => new ProgressBar { IsIndeterminate = true, Width = 20, MinWidth = 20, Height = 4, VerticalAlignment = VerticalAlignment.Center },
            _ => UiHelpers.Dot(UiHelpers.Hex("#6B7280"), 8),
        };
        // Only rows still waiting are dimmed. Working, done and failed rows show at full opacity.
        label.Opacity = state == State.Waiting ? 0.55 : 1;
        text.Text = note ?? "";
        // A null note hides the line. An empty string leaves it visible but blank, so pass null to
        // remove a note.
        text.IsVisible = note is not null;
    }

    /// <summary>All steps done: the game is running.</summary>
    public void Running()
    {
        // Every row is marked done with its note cleared, whatever state it was in before,
        // including failed.
        for (int i = 0; i < _rows.Count; i++) SetStep(i, State.Done, null);
        _status.Text = I18n.T("launch.running", ("game", _game));
    }

    /// <summary>For the shots: the first steps done and the last one working.</summary>
    public void DemoProgress()
    {
        // Example: with four rows, rows 0–2 become Done and row 3 becomes Working. With a single
        // row, that row is Working. With no rows, nothing happens.
        for (int i = 0; i < _rows.Count; i++) SetStep(i, i < _rows.Count - 1 ? State.Done : State.Working, null);
    }

    /// <summary>For the shots: every step done.</summary>
    public void DemoDone() => Running();
}
