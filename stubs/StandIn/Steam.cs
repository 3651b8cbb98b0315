// Stands in for the Steam store (store.steampowered.com: api/storesearch, api/appdetails, search/results) and the
// Steam Web API (api.steampowered.com: ISteamApps/GetAppList/v2, IStoreService/GetAppList/v1), as ModLaunch's
// SteamLibrary, SteamAccount and SteamCatalog ask them. It answers from the apps in the data file it is given,
// DATA/steam.json: {"apps": [{"appid": 620, "name": "Portal 2", "type": "game", "price": {"currency": "USD",
// "initial": 999, "final": 999}}]}, type being game, dlc, music, tool, video or hardware; price optional.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

static class Steam
{
    sealed record App(int Id, string Name, string Type, JsonObject? Price)
    {
        public string Folded { get; } = Fold(Name);
    }

    public static void Map(WebApplication web, string file)
    {
        var apps = Load(file);
        Console.WriteLine($"steam: {apps.Count} apps from {file}");

        // The storefront's search box: up to ten apps whose name holds every word of the term.
        web.MapGet("/api/storesearch", (string? term) =>
        {
            var items = new JsonArray();
            foreach (var a in Find(apps, term ?? "").Take(10))
            {
                var item = new JsonObject { ["type"] = "app", ["name"] = a.Name, ["id"] = a.Id };
                if (a.Price is { } p) item["price"] = p.DeepClone();
                items.Add(item);
            }
            return Results.Text(new JsonObject { ["total"] = items.Count, ["items"] = items }.ToJsonString(), "application/json");
        });

        // One app's store details, for each id asked.
        web.MapGet("/api/appdetails", (string? appids) =>
        {
            var answer = new JsonObject();
            foreach (var id in (appids ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var a = int.TryParse(id, out var n) ? apps.FirstOrDefault(x => x.Id == n) : null;
                answer[id] = a is null ? new JsonObject { ["success"] = false } : new JsonObject
                {
                    ["success"] = true,
                    ["data"] = new JsonObject
                    {
                        ["type"] = a.Type, ["name"] = a.Name, ["steam_appid"] = a.Id, ["is_free"] = a.Price is null,
                        ["price_overview"] = a.Price?.DeepClone(),
                    },
                };
            }
            return Results.Text(answer.ToJsonString(), "application/json");
        });

        // The public master list: every app, of every type.
        web.MapGet("/ISteamApps/GetAppList/v2", () => Results.Text(new JsonObject
        {
            ["applist"] = new JsonObject
            {
                ["apps"] = new JsonArray([.. apps.Select(a => (JsonNode)new JsonObject { ["appid"] = a.Id, ["name"] = a.Name })]),
            },
        }.ToJsonString(), "application/json"));

        // The keyed store list: the types asked for, by app id, a page of max_results after last_appid.
        web.MapGet("/IStoreService/GetAppList/v1", (HttpRequest r) =>
        {
            if (string.IsNullOrWhiteSpace(r.Query["key"])) return Results.StatusCode(403);
            bool On(string name, bool fallback) => bool.TryParse(r.Query[name], out var b) ? b : fallback;
            var types = new HashSet<string>();
            if (On("include_games", true)) types.Add("game");
            if (On("include_dlc", false)) { types.Add("dlc"); types.Add("music"); }
            if (On("include_software", false)) types.Add("tool");
            if (On("include_videos", false)) types.Add("video");
            if (On("include_hardware", false)) types.Add("hardware");
            var max = Math.Clamp(int.TryParse(r.Query["max_results"], out var m) ? m : 10000, 1, 50000);
            var after = int.TryParse(r.Query["last_appid"], out var l) ? l : 0;
            var rest = apps.Where(a => a.Id > after && types.Contains(a.Type)).OrderBy(a => a.Id).ToList();
            var page = rest.Take(max).ToList();
            var response = new JsonObject
            {
                ["apps"] = new JsonArray([.. page.Select(a => (JsonNode)new JsonObject
                    { ["appid"] = a.Id, ["name"] = a.Name, ["last_modified"] = 0, ["price_change_number"] = 0 })]),
            };
            if (rest.Count > page.Count) { response["have_more_results"] = true; response["last_appid"] = page[^1].Id; }
            return Results.Text(new JsonObject { ["response"] = response }.ToJsonString(), "application/json");
        });

        // The store's search page, as its infinite scroll asks it: rows of HTML, count at a time from start;
        // category1=998 is Games.
        web.MapGet("/search/results", (string? query, int? start, int? count, string? category1) =>
        {
            var hits = Find(apps, query ?? "").Where(a => category1 != "998" || a.Type == "game").ToList();
            var from = Math.Max(0, start ?? 0);
            var html = new StringBuilder();
            foreach (var a in hits.Skip(from).Take(Math.Clamp(count ?? 50, 1, 100)))
                html.Append($"<a href=\"https://store.steampowered.com/app/{a.Id}/\" data-ds-appid=\"{a.Id}\" data-ds-itemkey=\"App_{a.Id}\" class=\"search_result_row\">")
                    .Append($"<div class=\"col search_name ellipsis\"><span class=\"title\">{WebUtility.HtmlEncode(a.Name)}</span></div></a>\n");
            return Results.Text(new JsonObject
            {
                ["success"] = 1, ["results_html"] = html.ToString(), ["total_count"] = hits.Count, ["start"] = from,
            }.ToJsonString(), "application/json");
        });
    }

    static List<App> Load(string file)
    {
        if (!File.Exists(file)) return [];
        var root = JsonNode.Parse(File.ReadAllText(file));
        return [.. (root?["apps"] as JsonArray ?? []).OfType<JsonObject>()
            .Where(o => o["appid"] is JsonValue && o["name"] is JsonValue)
            .Select(o => new App((int)o["appid"]!, (string)o["name"]!, (string?)o["type"] ?? "game", o["price"] as JsonObject))];
    }

    /// <summary>Apps holding every word of the query, the exact name first, then names that start with it, then by id.</summary>
    static IEnumerable<App> Find(List<App> apps, string query)
    {
        var q = Fold(query);
        var words = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return apps.Where(a => words.All(w => a.Folded.Contains(w)))
            .OrderBy(a => a.Folded == q ? 0 : a.Folded.StartsWith(q) ? 1 : 2).ThenBy(a => a.Id);
    }

    /// <summary>Lowercase letters and digits, everything else one space.</summary>
    static string Fold(string s)
    {
        var sb = new StringBuilder();
        foreach (var c in s.ToLowerInvariant())
            if (char.IsLetterOrDigit(c)) sb.Append(c);
            else if (sb.Length > 0 && sb[^1] != ' ') sb.Append(' ');
        return sb.ToString().Trim();
    }
}
