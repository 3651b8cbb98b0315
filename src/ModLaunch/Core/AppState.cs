namespace ModLaunch.Core;

/// <summary>Every catalogue game with what was found of it on this computer.</summary>
public static class AppState
{
    static readonly object Gate = new();
    static List<GameState>? games;

    /// <summary>Raised by Notify: something about the games (or the look) changed, the window recomposes.</summary>
    public static event Action? Changed;

    public static List<GameState> Games
    {
        get
        {
            lock (Gate)
                return games ??= [.. GameCatalog.All.Select(d => { var g = new GameState(d); g.Refresh(); return g; })];
        }
    }

    public static GameState Game(string id) =>
        Games.FirstOrDefault(g => g.Def.Id == id) ?? throw new KeyNotFoundException($"no game '{id}' in the catalogue");

    public static void Notify() => Changed?.Invoke();
}
