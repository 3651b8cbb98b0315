/*
 * Drives app pages in a headless Avalonia window. Each UI test shows a page or the main window,
 * runs layout so the visual tree exists, then finds text blocks and buttons by text or class and
 * raises clicks on them directly. Static state the pages read is set inside the test and put back
 * in finally, so later tests see the usual values.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using ModLaunch.Core;
using ModLaunch.Games;
using ModLaunch.Views;
using Xunit;

namespace ModLaunch.Tests;

public class PagesTests
{
    [AvaloniaFact]
    public void TheLibrarySearchesAfterItsPageIsBuiltAgain()
    {
        var page = new LibraryPage();
        var w = new Window { Content = page };
        w.Show();
        page.Build();
        // The second Build is the case under test: the search must act on the rebuilt content,
        // keeping the entry that matches "hollow" and hiding one that doesn't.
        page.Build();
        page.Search("hollow");
        // Layout runs first so the filtered rows exist as visual descendants when the tree is
        // read.
        w.UpdateLayout();
        var names = page.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("Hollow Knight", names);
        Assert.DoesNotContain("Valheim", names);
        w.Close();
    }

    /// <summary>A click on a row of the Steam library moves the mark to it and keeps the row, so that the second click
    /// of a double-click lands on it too.</summary>
    [AvaloniaFact]
    public void TheSteamLibraryKeepsTheRowThatIsClicked()
    {
        // Nulls the private static _games and _installed fields by reflection, before the test and
        // again in finally, so what they hold under the demo setting isn't kept once Screenshot is
        // switched back.
        static void Rescan() { foreach (var (t, f) in new[] { (typeof(SteamAccount), "_games"), (typeof(SteamLibrary), "_installed") })
            t.GetField(f, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, null); }
        Program.Screenshot = true;                                                                   // the demo library
        Rescan();
        // The old value is written back in finally; if it was unset, setting null removes the
        // variable again.
        var hosts = Environment.GetEnvironmentVariable("MODLAUNCH_HOSTS");
        Environment.SetEnvironmentVariable("MODLAUNCH_HOSTS", "cdn.akamai.steamstatic.com=http://127.0.0.1:9");
        var page = new SteamLibraryPage();
        var w = new Window { Content = page };
        try
        {
            w.Show();
            page.Build();
            w.UpdateLayout();
            var rows = page.GetVisualDescendants().OfType<Button>().Where(b => b.Classes.Contains("steam-row")).ToList();
            // The test needs the built list to have one row already marked active and at least one
            // other row.
            var was = rows.First(b => b.Classes.Contains("active"));
            var row = rows.First(b => !b.Classes.Contains("active"));
            row.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.Same(w, TopLevel.GetTopLevel(row));
            Assert.Contains("active", row.Classes);
            Assert.DoesNotContain("active", was.Classes);
        }
        finally { Program.Screenshot = false; Rescan(); Environment.SetEnvironmentVariable("MODLAUNCH_HOSTS", hosts); w.Close(); }
    }

    [AvaloniaFact]
    public void AddingAFoundGameUsesItsFolderAndOpensItsPage()
    {
        var folder = DataDir.Temp();
        // Seeds the add page with one Steam find whose folder is a fresh temp folder, so the path
        // check can only pass if that folder is used.
        AddGamePage.Demo([new FoundGame("Stardew Valley", folder, "", 413150, "steam", "", GameDirectory.BySteam(413150))]);
        var w = new MainWindow();
        try
        {
            w.Show();
            w.Navigate(() => new AddGamePage());
            w.UpdateLayout();
            var add = w.CurrentPage!.GetVisualDescendants().OfType<Button>()
                .First(b => b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == I18n.T("addgame.add")));
            add.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.Equal(folder, AppState.Game("stardew-valley").Path);
            Assert.Equal(Detect.Found, AppState.Game("stardew-valley").Status);
            Assert.Equal("stardew-valley", Assert.IsType<GamePage>(w.CurrentPage).GameId);
        }
        finally
        {
            // Clears the demo list and the stored path so the game isn't left set up for other
            // tests.
            AddGamePage.Demo(null!);
            AppState.Game("stardew-valley").SetPath(null);
            w.Close();
        }
    }

    [Fact]
    public void SizesAndTimesReadAsPeopleReadThem()
    {
        try
        {
            I18n.Set("en");
            Assert.Equal("512 B", GamePage.Size(512));
            // Sizes step by 1024: 1536 / 1024 = 1.5 KB, 734003200 / 1024² = 700 MB, 1610612736 /
            // 1024³ = 1.5 GB.
            Assert.Equal("1.5 KB", GamePage.Size(1536));
            Assert.Equal("700 MB", GamePage.Size(734003200));
            Assert.Equal("1.5 GB", GamePage.Size(1610612736));
            Assert.Equal("just now", UiHelpers.Ago(DateTime.UtcNow));
            // Ages are cut down, not rounded: 5.5 minutes reads 5, 3.2 hours reads 3, 2.5 days
            // reads 2.
            Assert.Equal("5 min ago", UiHelpers.Ago(DateTime.UtcNow.AddMinutes(-5.5)));
            Assert.Equal("3 h ago", UiHelpers.Ago(DateTime.UtcNow.AddHours(-3.2)));
            Assert.Equal("2 d ago", UiHelpers.Ago(DateTime.UtcNow.AddDays(-2.5)));
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // A path under the home folder starts with ~; a long one keeps its first folder and
            // its last two, with … between.
            Assert.Equal("~/games/x", UiHelpers.ShortPath(home + "/games/x"));
            Assert.Equal("/mnt/…/common/Some Really Long Game", UiHelpers.ShortPath("/mnt/library/steam/steamapps/common/Some Really Long Game"));
        }
        finally { I18n.Set("ru"); }
    }
}
