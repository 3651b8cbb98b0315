/*
 * Keeps wished ids in a JSON file; each read rebuilds the list from the stored array, and
 * ToggleWish flips one id and saves.
 */
using System.Text.Json.Nodes;
using ModLaunch.Core;

namespace ModLaunch.Creator;

/// <summary>The market's wishlist, kept on this computer (DataDir/market/wishlist.json).</summary>
public static class MarketLocal
{
    static readonly JsonFile Wishes = new(Path.Combine(Paths.DataDir, "market", "wishlist.json"), () => new JsonObject { ["ids"] = new JsonArray() });

    static List<string> Ids => [.. Wishes.Data.Arr("ids").Select(x => x?.ToString()).OfType<string>()];

    public static int WishCount => Ids.Count;

    public static bool Wished(string id) => Ids.Contains(id);

    public static void ToggleWish(string id)
    {
        var ids = Ids;
        // Remove fails only when the id is absent, so the same call adds or drops it.
        if (!ids.Remove(id)) ids.Add(id);
        Wishes.Data["ids"] = new JsonArray([.. ids.Select(x => (JsonNode?)x)]);
        Wishes.Save();
    }
}
