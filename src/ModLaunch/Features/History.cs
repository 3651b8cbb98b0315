using System.Globalization;
using System.Text.Json.Nodes;
using ModLaunch.Core;

namespace ModLaunch.Features;

/// <summary>Finished jobs, newest first, the last 200, in DataDir/history.json: {"items": [{"title", "game", "at", "ok"}]}.</summary>
public static class History
{
    const int Keep = 200;

    static readonly JsonFile File = new(Path.Combine(Paths.DataDir, "history.json"), () => []);

    public static List<HistoryEntry> All()
    {
        lock (File)
            return [.. File.Data.Arr("items").OfType<JsonObject>().Select(o => new HistoryEntry
            {
                Title = o.Str("title") ?? "",
                Game = o.Str("game") ?? "",
                At = DateTime.TryParse(o.Str("at"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at) ? at : DateTime.MinValue,
                Ok = o.Bool("ok"),
            })];
    }

    /// <summary>Writes a job down as it ends: done is ok, anything else is not.</summary>
    public static void Add(Job job)
    {
        lock (File)
        {
            var items = File.Data.Arr("items");
            items.Insert(0, new JsonObject
            {
                ["title"] = job.Title,
                ["game"] = job.GameName,
                ["at"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                ["ok"] = job.Status == JobStatus.Done,
            });
            while (items.Count > Keep) items.RemoveAt(items.Count - 1);
            File.Save();
        }
    }
}
