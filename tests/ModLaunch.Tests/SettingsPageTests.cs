/*
 * Drives the settings page's config cards in the main window. Each card is found by its title
 * text, and its apply button is clicked. Every apply must write the config and theme to
 * Settings.Data and recolor the live brushes. A config saved under a typed name becomes a .mlstyle
 * file that can be imported and deleted again.
 */
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using ModLaunch.Core;
using ModLaunch.Views;
using Xunit;

namespace ModLaunch.Tests;

public class SettingsPageTests
{
    /// <summary>
    /// Matches a button either by a TextBlock inside it or by plain string Content, since the
    /// active label is set as string Content.
    /// </summary>
    static Button ButtonIn(Control root, string text) => root.GetVisualDescendants().OfType<Button>()
        .First(b => b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text) || b.Content as string == text);

    static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    static Border Card(MainWindow w, string name)
    {
        w.UpdateLayout();
        // Layout runs first so cards added or changed by the last click are in the tree.
        return w.CurrentPage!.GetVisualDescendants().OfType<Border>().First(c => c.Classes.Contains("card") && c.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == name));
    }

    [AvaloniaFact]
    public void ApplyingAConfigRepaintsTheWindowAndSavingOneWritesAFile()
    {
        var w = new MainWindow();
        w.Show();
        w.Navigate(() => new SettingsPage("configs"));
        // The brush is fetched once, before any click; the later color checks on this same object
        // show that applying a config recolors it in place.
        var bg = Look.Brush("Bg");

        Click(ButtonIn(Card(w, I18n.T("v10.cfg.retro")), I18n.T("settings.cfg.apply")));
        Assert.Equal("retro", Settings.Data.Str("config"));
        Assert.Equal("custom", Settings.Data.Str("theme"));
        Assert.Equal(Color.Parse("#0B0A06"), ((ISolidColorBrush)bg).Color);
        Assert.True(Look.Scanlines);
        Assert.Equal(I18n.T("settings.cfg.active"), ButtonIn(Card(w, I18n.T("v10.cfg.retro")), I18n.T("settings.cfg.active")).Content as string);

        // The first text box on the page is the name the saved config's file takes.
        w.CurrentPage!.GetVisualDescendants().OfType<TextBox>().First().Text = "Мой янтарь";
        Click(ButtonIn(w.CurrentPage!, I18n.T("settings.cfg.save")));
        var file = Path.Combine(Paths.DataDir, "configs", "Мой янтарь.mlstyle");
        Assert.Contains("color_bg \"#0B0A06\"", File.ReadAllText(file));
        Assert.Contains("backdrop ", File.ReadAllText(file));

        Click(ButtonIn(Card(w, I18n.T("v10.cfg.modlaunch")), I18n.T("settings.cfg.apply")));
        Assert.Equal("store", Settings.Data.Str("theme"));
        Assert.Equal(Color.Parse(Look.Palette("store")["Bg"]), ((ISolidColorBrush)bg).Color);

        var imported = Configs.Import(file)!;
        Assert.Contains(Configs.All(), c => c.Id == imported.Id && c.File is not null);
        // The imported file's colors are live again, though the store config was applied just
        // before the import.
        Assert.Equal("#0B0A06", Look.Current["Bg"]);
        Configs.Delete(imported);
        Assert.DoesNotContain(Configs.All(), c => c.Id == imported.Id);
        w.Close();
    }
}
