using System.Globalization;
using System.Text.Json.Nodes;
using ModLaunch.Core;

namespace ModLaunch.Features;

/// <summary>Play sessions, recorded from the Launcher's exits, per game in DataDir/playtime.json:
/// {"game": {"ms", "sessions", "last"}}.</summary>
public static class PlayTime
{
    static readonly JsonFile File = new(Path.Combine(Paths.DataDir, "playtime.json"), () => []);

    public static PlayStats Get(string gameId)
    {
        lock (File)
        {
            var o = File.Data[gameId];
            return new PlayStats
            {
                TotalMs = o.Long("ms"),
                Sessions = (int)o.Long("sessions"),
                LastPlayed = DateTime.TryParse(o.Str("last"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at) ? at : null,
            };
        }
    }

    internal static void Add(string gameId, DateTime started, long ms)
    {
        lock (File)
        {
            var o = File.Data.Obj(gameId);
            o["ms"] = o.Long("ms") + ms;
            o["sessions"] = o.Long("sessions") + 1;
            o["last"] = started.AddMilliseconds(ms).ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            File.Save();
        }
    }

    /// <summary>"2 h 05 min", "40 min", "&lt; 1 min" (in Russian: ч, мин).</summary>
    public static string Format(long ms)
    {
        var (h, min) = (I18n.T("time.h"), I18n.T("time.min"));
        var total = ms / 60000;
        if (total < 1) return $"< 1 {min}";
        return total < 60 ? $"{total} {min}" : $"{total / 60} {h} {total % 60:00} {min}";
    }
}
