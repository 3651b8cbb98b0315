using Avalonia.Threading;
using ModLaunch.Core;

namespace ModLaunch.Views;

/// <summary>Getting a catalogue game that is not installed: Steam's install for its app, then the Steam libraries
/// looked at every two seconds until the game is there.</summary>
public static class GetGame
{
    static readonly Dictionary<string, DispatcherTimer> Watching = [];

    public static bool IsWatching(string gameId) => Watching.ContainsKey(gameId);

    public static void Watch(GameState g)
    {
        if (g.Def.SteamAppId > 0 && !Program.Screenshot) UiHelpers.OpenUrl($"steam://install/{g.Def.SteamAppId}");
        if (Watching.ContainsKey(g.Def.Id)) return;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        timer.Tick += (_, _) =>
        {
            g.Refresh();
            if (g.Status != Detect.Found) return;
            StopWatching(g.Def.Id);
            MainWindow.Current?.Toast(I18n.T("getgame.found", ("game", g.Def.Name)));
        };
        Watching[g.Def.Id] = timer;
        timer.Start();
        AppState.Notify();
    }

    public static void StopWatching(string gameId)
    {
        if (!Watching.Remove(gameId, out var timer)) return;
        timer.Stop();
        AppState.Notify();
    }
}
