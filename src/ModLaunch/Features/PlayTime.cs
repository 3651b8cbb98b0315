using System.Globalization;
using System.Text.Json.Nodes;
using ModLaunch.Core;

namespace ModLaunch.Features;

/// <summary>Play sessions, recorded from the Launcher's exits, per game in DataDir/playtime.json:
/// {"game": {"ms", "sessions", "last", "days"}}.</summary>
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
            var days = o.Arr("days");
            if (days.All(d => d?.ToString() != Day(started))) days.Add(Day(started));
            while (days.Count > 60) days.RemoveAt(0);
            File.Save();
        }
    }

    static string Day(DateTime at) => at.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Days in a row with a game played, up to today (or yesterday while today has none yet).</summary>
    public static int Streak()
    {
        HashSet<string> days;
        lock (File) days = [.. File.Data.Select(kv => (kv.Value as JsonObject)?["days"]).OfType<JsonArray>().SelectMany(a => a).Select(d => d?.ToString() ?? "")];
        var at = DateTime.Now;
        if (!days.Contains(Day(at))) at = at.AddDays(-1);
        var n = 0;
        while (days.Contains(Day(at.AddDays(-n)))) n++;
        return n;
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
