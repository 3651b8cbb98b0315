using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ModLaunch.Core;
using ModLaunch.Features;
using ModLaunch.Views;
using Xunit;

namespace ModLaunch.Tests;

public class HomeTests
{
    /// <summary>
    /// Each widget is stored as "kind size", as in "clock s".
    /// </summary>
    static string[] Widgets() => [.. ((JsonArray)Settings.Data["widgets"]!).Select(n => n!.ToString())];

    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    static IEnumerable<Button> Buttons(Visual root) => root.GetVisualDescendants().OfType<Button>();

    static Button Tip(Visual root, string tip) => Buttons(root).First(b => ToolTip.GetTip(b) as string == tip);

    static Button Labelled(Visual root, string text) => Buttons(root).Last(b => b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text));

    [AvaloniaFact]
    public void EditModeAddsAClockFromTheGalleryResizesAndRemovesIt()
    {
        // Starts from a known set of widgets.
        Settings.Data["widgets"] = new JsonArray("note s", "steam m");
        Settings.Data["v16road"] = true;
        var w = new MainWindow();
        w.Show();
        try
        {
            w.Navigate(() => new HomePage());
            HomePage.EditWidgets(true);
            Dispatcher.UIThread.RunJobs();
            Click(Labelled(w.CurrentPage!, I18n.T("v12w.add")));
            w.UpdateLayout();
            // A render tick before the gallery card is hit with the pointer.
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            var clock = w.GetVisualDescendants().OfType<Border>()
                .Last(b => b.Classes.Contains("card") && b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == I18n.T("v12w.kind.clock")));
            // The card takes pointer clicks, so it is clicked with the mouse at a point inside it.
            var at = clock.TranslatePoint(new Point(20, 20), w)!.Value;
            w.MouseDown(at, MouseButton.Left);
            w.MouseUp(at, MouseButton.Left);
            // Labelled takes the last matching button in the visual tree.
            Click(Labelled(w, I18n.T("v12w.add")));
            Assert.Equal(["note s", "steam m", "clock s"], Widgets());

            // Each change rebuilds the grid, so it is looked up again after the jobs run.
            Dispatcher.UIThread.RunJobs();
            var grid = w.CurrentPage!.GetVisualDescendants().OfType<WidgetGrid>().Single();
            Click(Tip(grid.Children[2], I18n.T("v12w.resize")));
            // Resize steps the size from s to m.
            Assert.Equal("clock m", Widgets()[2]);

            Dispatcher.UIThread.RunJobs();
            grid = w.CurrentPage!.GetVisualDescendants().OfType<WidgetGrid>().Single();
            Click(Tip(grid.Children[2], I18n.T("v12w.remove")));
            Assert.Equal(["note s", "steam m"], Widgets());
        }
        finally
        {
            // Leaves edit mode and drops the widgets, so later tests start from the default.
            HomePage.EditWidgets(false);
            Settings.Data.Remove("widgets");
            w.Close();
        }
    }

    [AvaloniaFact]
    public void TheStageStartsWithTheGameTouchedLastAndStepsRoundTheFoundGames()
    {
        var games = new[] { "subnautica", "valheim", "hollow-knight" }.Select(AppState.Game).ToList();
        // A folder for each game makes all three Found.
        foreach (var g in games) g.SetPath(DataDir.Temp());
        // Marked as the game touched last, so the stage opens on it.
        NewGames.Mark("valheim");
        var w = new MainWindow();
        w.Show();
        try
        {
            w.Navigate(() => new HomePage());
            var home = (HomePage)w.CurrentPage!;
            string Shown()
            {
                w.UpdateLayout();
                return home.GetVisualDescendants().OfType<Border>().Single(b => b.Classes.Contains("stage"))
                .GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).First(t => AppState.Games.Any(g => g.Def.Name == t))!;
            }
            var valheim = AppState.Game("valheim").Def.Name;
            Assert.Equal(valheim, Shown());
            home.StepStage(1);
            Assert.NotEqual(valheim, Shown());
            // One step forward and two back lands just before valheim, which is not valheim while
            // three or more games are found.
            home.StepStage(-2);
            var last = Shown();
            Assert.NotEqual(valheim, last);
            // One step per found game goes round the full circle back to the same game.
            for (var i = 0; i < AppState.Games.Count(g => g.Status == Detect.Found); i++) home.StepStage(1);
            Assert.Equal(last, Shown());
            // ShotSwitch brings the stage back to the game touched last.
            home.ShotSwitch();
            Assert.Equal(valheim, Shown());
        }
        finally
        {
            // Clears the paths so later tests do not find these games.
            foreach (var g in games) g.SetPath(null);
            w.Close();
        }
    }
}
