using System.Globalization;
using ModLaunch.Core;

namespace ModLaunch.Features;

/// <summary>Games marked new (just found or added), with the time, in DataDir/new-games.json.</summary>
public static class NewGames
{
    static readonly JsonFile File = new(Path.Combine(Paths.DataDir, "new-games.json"), () => []);

    public static void Mark(string gameId)
    {
        lock (File)
        {
            File.Data[gameId] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            File.Save();
        }
    }

    /// <summary>The latest of when the game was marked new and when it was last played; MinValue for neither.
    /// Sorting by it puts the games touched last on top.</summary>
    public static DateTime Recent(GameState g)
    {
        DateTime marked;
        lock (File)
            marked = DateTime.TryParse(File.Data.Str(g.Def.Id), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at) ? at : DateTime.MinValue;
        return PlayTime.Get(g.Def.Id).LastPlayed is { } played && played > marked ? played : marked;
    }
}
