/*
 * Keeps deep copies of a game's mod registry entries in a per-game JSON file. Take adds the newest
 * copy first and trims the list, and List reads the copies back as Snapshot objects.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using ModLaunch.Core;

namespace ModLaunch.Features;

/// <summary>A game's mod setup before a big change, to go back to: DataDir/snapshots/&lt;game&gt;.json, newest first, 20 kept.</summary>
public static class Snapshots
{
    /// <summary>
    /// With 20 kept, the 21st Take drops the oldest entry, which sits at the end of the list.
    /// </summary>
    const int Keep = 20;

    static JsonFile File(string gameId) => new(Path.Combine(Paths.DataDir, "snapshots", gameId + ".json"), () => new JsonObject { ["items"] = new JsonArray() });

    /// <summary>
    /// An unreadable "at" becomes DateTime.MinValue, and the mods are deep-cloned so callers can
    /// change them freely.
    /// </summary>
    public static List<Snapshot> List(string gameId) =>
    [
        .. File(gameId).Data.Arr("items").OfType<JsonObject>().Select(o => new Snapshot
        {
            Reason = o.Str("reason") ?? "",
            At = DateTime.TryParse(o.Str("at"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at) ? at : DateTime.MinValue,
            Mods = [.. o.Arr("mods").OfType<JsonObject>().Select(m => (JsonObject)m.DeepClone())],
        }),
    ];

    public static void Take(GameState g, string reason)
    {
        var file = File(g.Def.Id);
        var items = file.Data.Arr("items");
        // Inserting at index 0 keeps the list newest first; a game with no registry gets an empty
        // mods array.
        items.Insert(0, new JsonObject
        {
            ["reason"] = reason, ["at"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            ["mods"] = new JsonArray([.. (g.Registry?.List() ?? []).Select(m => m.DeepClone())]),
        });
        while (items.Count > Keep) items.RemoveAt(items.Count - 1);
        file.Save();
    }
}
