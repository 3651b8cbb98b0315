using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using ModLaunch.Core;

namespace ModLaunch.Games;

/// <summary>What is installed through Steam, on this machine, right now.</summary>
/// <remarks>
/// Found by reading Steam's own files on disk. No account, no web API, no network. Steam can be absent
/// entirely and this returns nothing, which is the correct answer on a machine that has no Steam.
///
/// The launch itself is <c>steam://rungameid/{appid}</c>, handed to whatever opens that scheme. Not to some
/// particular Steam binary's path, so it still works when Steam lives somewhere ModLaunch has never heard
/// of, and it lets Steam decide whether the client is running, needs updating or needs logging in, which is
/// Steam's job rather than ours.
/// </remarks>
public static class SteamLibrary
{
    private static readonly object Gate = new();
    private static List<SteamApp> _installed;
    private static DateTime _at;

    /// <summary>Every installed app with a real app id, scanned once and kept for a minute.</summary>
    /// <remarks>Tools and redistributables are dropped at this level rather than in the view. Demo and
    /// screenshot modes get a fixed list instead. Scanning Steam reads a lot of small files, so it is not
    /// redone on every repaint.</remarks>
    public static IReadOnlyList<SteamApp> Installed
    {
        get
        {
            lock (Gate)
            {
                // Rebuilt when never built or older than a minute. The timestamp is set only after
                // the list is built, so a scan that throws leaves the previous list in place, and
                // the next read tries again.
                if (_installed == null || DateTime.UtcNow - _at > TimeSpan.FromMinutes(1))
                {
                    // Demo and screenshot modes never read Steam's files, and the fixed list is
                    // copied into a fresh list on each refresh.
                    _installed = Program.Demo || Program.Screenshot
                        ? DemoApps.ToList()
                        : Locator.SteamApps(null).Where(a => a.AppId > 0 && !CustomGames.IsTool(a.Name)).ToList();
                    _at = DateTime.UtcNow;
                }
                // Every caller gets the same list instance until the next refresh replaces it.
                return _installed;
            }
        }
    }

    /// <summary>Everything installed, in the requested order. By default the most recently played comes
    /// first, with the title deciding ties.</summary>
    public static IEnumerable<SteamApp> Sorted(string sort) => sort switch
    {
        "name" => Installed.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase),
        "size" => Installed.OrderByDescending(a => a.SizeOnDisk),
        _ => Installed.OrderByDescending(a => a.LastPlayed).ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase),
    };

    /// <summary>
    /// Null when nothing installed has this id, which in demo mode means any id outside the fixed
    /// list.
    /// </summary>
    public static SteamApp ById(int appId) => Installed.FirstOrDefault(a => a.AppId == appId);

    /// <summary>The managed game for this app, when ModLaunch installed it through Steam.</summary>
    public static GameState Managed(int appId) => appId > 0
        ? AppState.Games.FirstOrDefault(g => g.Def.SteamAppId == appId && g.Path != null)
        : null;

    /// <summary>Poster art, from the URL Steam publishes. Not fetched by this class.</summary>
    public static string Cover(int appId) =>
        $"https://cdn.akamai.steamstatic.com/steam/apps/{appId}/library_600x900.jpg";

    /// <summary>A wide panel for the banner of the box.</summary>
    public static string Hero(int appId) =>
        $"https://cdn.akamai.steamstatic.com/steam/apps/{appId}/library_hero.jpg";

    /// <summary>One match from Steam's store, enough to show and to say what it costs.</summary>
    public sealed record StoreHit(int AppId, string Name, string Price);

    /// <summary>
    /// Games on Steam that match <paramref name="query"/>, by title.
    /// </summary>
    /// <remarks>
    /// This is the storefront's own search, asked for JSON. It carries no account and no key. Empty rather
    /// than an exception when that service will not answer, since a search that comes up blank is the one
    /// recovery a person already knows how to make.
    /// </remarks>
    public static async Task<List<StoreHit>> Search(string query, CancellationToken ct = default)
    {
        // Blank input and screenshot mode return empty before any request is made.
        if (string.IsNullOrWhiteSpace(query) || Program.Screenshot) return [];
        // Language and store country move together: Russian with RU prices, otherwise English with
        // US prices.
        var ru = I18n.Lang == "ru";
        var url = $"https://store.steampowered.com/api/storesearch/?term={Uri.EscapeDataString(query.Trim())}" +
                  $"&l={(ru ? "russian" : "english")}&cc={(ru ? "RU" : "US")}";
        // Every failure, cancellation included, comes back as an empty list rather than an
        // exception.
        try { return ParseSearch(await Http.GetJson(url, ct, 15, null)); }
        catch { return []; }
    }

    // The storefront answers {"items":[{"type":"app","name":"…","id":730,"price":{…}}]}. Only type app is a
    // game one can play on this machine: a bundle that matched is not one.
    internal static List<StoreHit> ParseSearch(JsonNode root)
    {
        var hits = new List<StoreHit>();
        if (root?["items"] is not JsonArray items) return hits;
        foreach (var item in items.OfType<JsonObject>())
        {
            var type = item.Str("type");
            // A row with no type is kept; only a type other than app is skipped.
            if (type != null && type != "app") continue;
            var id = (int)item.Long("id");
            if (id <= 0) continue;
            var name = item.Str("name");
            if (string.IsNullOrEmpty(name)) continue;
            string price = null;
            // Final is in minor units with its currency, so 5999 USD gives "59.99 USD" and 1000
            // gives "10 USD". A zero or missing final, or no currency, leaves the price null. The
            // invariant culture keeps the dot whatever the user's locale.
            if (item["price"] is JsonObject pr && pr.Long("final") is var f && f > 0
                && pr.Str("currency") is { } cur)
                price = (f / 100.0).ToString("0.##", CultureInfo.InvariantCulture) + " " + cur;
            hits.Add(new StoreHit(id, name, price));
        }
        return hits;
    }

    [SelfTest]
    private static string SteamStoreSearchParses()
    {
        var hits = ParseSearch(
            JsonNode.Parse("""
{ "total": 3, "items": [
  { "type": "app", "name": "ELDEN RING", "id": 1245620, "price": { "currency": "USD", "initial": 5999, "final": 5999 } },
  { "type": "sub", "name": "Bundle", "id": 77 },
  { "type": "app", "name": "Dota 2", "id": 570 },
  { "type": "app", "name": "", "id": 5 } ] }
"""));
        // The bundle is not a game; the nameless row says nothing true. Price is the store's final price
        // in minor units, shown as the number and the currency.
        if (hits.Count != 2 || hits[0] is not { AppId: 1245620, Price: "59.99 USD" }
            || hits[1] is not { AppId: 570, Price: null })
            throw new Exception(string.Join("; ", hits));
        // A null root and an object without items both give an empty list.
        if (ParseSearch(null).Count != 0 || ParseSearch(JsonNode.Parse("{}")).Count != 0) throw new Exception("empty input");
        return "apps kept with price, bundles and nameless dropped";
    }

    /// <summary>Open it in Steam. Steam shows the installed library, a store page or a request to log in,
    /// which is the honest state of the world and not this program's to decide.</summary>
    public static void Play(int appId) => Run($"steam://rungameid/{appId}");

    /// <summary>Open Steam's store page so it can be bought and installed there.</summary>
    public static void Install(int appId) => Run($"steam://install/{appId}");

    /// <summary>Open one game's page on the Steam web store.</summary>
    public static void StorePage(int appId) => Run($"https://store.steampowered.com/app/{appId}/");

    /// <summary>Hand a <c>steam://</c> address, or a web page, to whatever opens those schemes.</summary>
    /// <remarks>
    /// Screenshot mode gets nothing: taking the picture must not launch a game. A failure to start is
    /// ignored.
    /// </remarks>
    private static void Run(string uri)
    {
        if (Program.Screenshot) return;
        // UseShellExecute hands the string to the system's handler for its scheme; without it
        // Process.Start would look for an executable by that name.
        try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); } catch { }
    }

    // A fixed library shown in demo and screenshot modes instead of the real one.
    private static readonly SteamApp[] DemoApps =
    [
        new(1245620, "ELDEN RING", "ELDEN RING", "", 1760000000, 60000000000),
        new(1086940, "Baldur's Gate 3", "Baldurs Gate 3", "", 1759000000, 150000000000),
        new(105600, "Terraria", "Terraria", "", 1758000000, 500000000),
        new(1145350, "Hades II", "Hades II", "", 1757000000, 12000000000),
        new(504230, "Celeste", "Celeste", "", 1740000000, 1200000000),
        new(570, "Dota 2", "dota 2 beta", "", 1700000000, 40000000000),
        new(1091500, "Cyberpunk 2077", "Cyberpunk 2077", "", 1690000000, 70000000000),
        new(413150, "Stardew Valley", "Stardew Valley", "", 1761000000, 700000000),
    ];
}
