using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ModLaunch.Core;
using ModLaunch.Features;

namespace ModLaunch.Views;

/// <summary>One game: its art and name, whether and where it was found, Play and its folder, what it has been played.</summary>
public sealed class GamePage : Page
{
    readonly string gameId;

    public GamePage(string gameId, string section = "", string sub = "")
    {
        this.gameId = gameId;
        AttachedToVisualTree += (_, _) => Launcher.Exited += OnExit;
        DetachedFromVisualTree += (_, _) => Launcher.Exited -= OnExit;
    }

    void OnExit(string id, bool counted, long ms) { if (id == gameId) Avalonia.Threading.Dispatcher.UIThread.Post(Build); }

    GameState Game => AppState.Game(gameId);

    public override string Title => Game.Def.Name;
    public override string? GameId => gameId;

    public override void Build()
    {
        var g = Game;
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
        var buttons = UiHelpers.Row(8);
        if (found)
        {
            buttons.Children.Add(running
                ? UiHelpers.Button(I18n.T("games.stop"), () => { Launcher.Stop(gameId); Build(); }, "", "M6 6h12v12H6z")
                : UiHelpers.Button(I18n.T("games.play"), () => { Actions.Play(g); Build(); }, "primary big", Icons.Play));
            buttons.Children.Add(UiHelpers.Button(I18n.T("games.openFolder"), () => Actions.OpenFolder(g.Path!), "ghost",
                "M22 19a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h5l2 3h9a2 2 0 0 1 2 2z"));
        }
        else buttons.Children.Add(UiHelpers.Button(I18n.T("addgame.title"), () => MainWindow.Current?.Navigate(() => new AddGamePage(g.Def.Name)), "primary", Icons.Plus));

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
        if (Launcher.LastExit(gameId) is { Code: { } code and not 0, ByUser: false })
            root.Children.Add(UiHelpers.Card(UiHelpers.Text(I18n.T("games.exitCode", ("code", code)), "", null, UiHelpers.Res("Warn"), true)));
        Content = new ScrollViewer { Content = root };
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
