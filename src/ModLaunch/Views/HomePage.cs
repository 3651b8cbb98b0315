using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ModLaunch.Core;
using ModLaunch.Features;

namespace ModLaunch.Views;

/// <summary>Home: the games found on this computer, each with its art and Play.</summary>
public sealed class HomePage : Page
{
    public override string Title => I18n.T("home.title");

    public override void Build()
    {
        var root = new StackPanel { Spacing = 18, Margin = new Thickness(28, 8, 28, 34) }.Fit(1400);
        var found = AppState.Games.Where(g => g.Status == Detect.Found && !GameCollections.IsHidden(g.Def.Id))
            .OrderByDescending(NewGames.Recent).ToList();
        if (found.Count == 0)
            root.Children.Add(UiHelpers.Card(UiHelpers.Col(12,
                UiHelpers.Text(I18n.T("home.none"), "h2"),
                UiHelpers.Text(I18n.T("home.none.text"), "muted", wrap: true),
                UiHelpers.Row(8,
                    UiHelpers.Button(I18n.T("addgame.title"), () => MainWindow.Current?.Navigate(() => new AddGamePage()), "primary", Icons.Plus),
                    UiHelpers.Button(I18n.T("library.title"), () => MainWindow.Current?.Navigate(() => new LibraryPage()), "ghost", Icons.Grid))), 24));
        else
        {
            var tiles = new WrapPanel();
            foreach (var g in found) tiles.Children.Add(Tile(g));
            root.Children.Add(UiHelpers.Col(12, StoreKit.Header(I18n.T("home.games"), found.Count.ToString()), tiles));
            root.Children.Add(new DownloadsTile { MaxWidth = 460, HorizontalAlignment = HorizontalAlignment.Left });
        }
        Content = new ScrollViewer { Content = root };
    }

    static Control Tile(GameState g)
    {
        var art = UiHelpers.GameImage(g.Def, 400);
        art.Height = 260;
        var card = UiHelpers.Card(UiHelpers.Col(10,
            new Border { CornerRadius = Look.CornerRadius, ClipToBounds = true, Child = art },
            UiHelpers.Text(g.Def.Name, "h3"),
            UiHelpers.Text(I18n.T("games.mods", ("n", g.ModCount)) + " · " + (g.LoaderInstalled ? g.Def.LoaderName : I18n.T("games.noLoader", ("loader", g.Def.LoaderName))), "small muted"),
            UiHelpers.Button(I18n.T(Launcher.IsRunning(g.Def.Id) ? "games.running" : "games.play"), () => Actions.Play(g), "primary", Icons.Play)), 10);
        card.Width = 220;
        card.Margin = new Thickness(0, 0, 14, 14);
        StoreKit.OnClick(card, () => MainWindow.Current?.Navigate(() => new GamePage(g.Def.Id)));
        return card;
    }

    /// <summary>A picture from the web: <paramref name="url"/>, else <paramref name="fallback"/>, over a block with the name
    /// that stays when neither loads (offline).</summary>
    public static Control WebArt(string url, string? fallback, string name, int decodeWidth)
    {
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
