using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ModLaunch.Games;

/// <summary>the generator that builds Assets/steamgames.tsv.gz, run by --gen-steam (steam-gamedir.yml,
/// weekly) and by hand.</summary>
public static partial class SteamCatalog
{
    /// <summary>the full game list from the store service, fifty thousand per request; needs a
    /// web api key in STEAM_API_KEY.</summary>
    private static async Task<List<(int Id, string Name)>> FromStoreService(HttpClient http)
    {
        var key = Environment.GetEnvironmentVariable("STEAM_API_KEY");
        if (string.IsNullOrWhiteSpace(key))
            throw new InvalidOperationException("no STEAM_API_KEY");
        var list = new List<(int Id, string Name)>();
        var last = 0;
        // Up to 20 pages of 50,000, which bounds the walk at a million apps if have_more_results
        // never turns false.
        for (var safety = 0; safety < 20; safety++)
        {
            var raw = await Get(http, $"https://api.steampowered.com/IStoreService/GetAppList/v1/" +
                $"?key={key}&include_games=true&include_dlc=false&include_software=false" +
                $"&include_videos=false&include_hardware=false&max_results=50000&last_appid={last}");
            using var doc = JsonDocument.Parse(raw);
            var response = doc.RootElement.GetProperty("response");
            if (response.TryGetProperty("apps", out var apps))
                foreach (var app in apps.EnumerateArray())
                    if (app.TryGetProperty("appid", out var id) && app.TryGetProperty("name", out var nm))
                    {
                        var n = nm.GetString();
                        if (n is { Length: > 0 })
                            list.Add((id.GetInt32(), n));
                    }
            // Paging stops when the service says there is no more, or gives no last_appid to
            // continue from.
            if (!response.TryGetProperty("have_more_results", out var more) || !more.GetBoolean()
                || !response.TryGetProperty("last_appid", out var next))
                break;
            last = next.GetInt32();
        }
        return list;
    }

    // one search row per app: <span class="title">Portal 2</span> sits under data-ds-appid.
    // its link (href="https://store.steampowered.com/app/620/Portal_2/") carries the same id
    // without quotes around it, so the id has to be taken from the attribute, quoted.
    // there is no match timeout: the input is one page we fetched ourselves, not user text,
    // and a timeout can only abort a legitimate search over a large page.
    [GeneratedRegex("data-ds-appid=\"(\\d+)\"[^>]*>.*?<span class=\"title\">([^<]*)</span>", RegexOptions.Singleline)]
    private static partial Regex SearchRow();

    /// <summary>the public store search (the page behind "store search" in steam): walked over
    /// the whole Games category, a hundred rows a request, with total_count in the response to
    /// stop. word matching can leave holes, so three empty pages in a row end it too.</summary>
    private static async Task<List<(int Id, string Name)>> FromStoreSearch(HttpClient http)
    {
        var list = new List<(int Id, string Name)>();
        var seen = new HashSet<int>();
        var total = int.MaxValue;
        var empty = 0;
        // total starts at int.MaxValue and is only bounded once a response carries total_count.
        for (var start = 0; start < total; start += 100)
        {
            var raw = await Get(http, "https://store.steampowered.com/search/results/" +
                $"?query=&start={start}&count=100&dynamic_data=&sort_by=_ASC&category1=998&infinite=1&cc=us&l=english&ndl=1");
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.TryGetProperty("total_count", out var tc) && tc.ValueKind == JsonValueKind.Number)
                total = tc.GetInt32();
            var html = doc.RootElement.TryGetProperty("results_html", out var h) ? h.GetString() ?? "" : "";
            var before = list.Count;
            foreach (Match m in SearchRow().Matches(html))
            {
                if (!int.TryParse(m.Groups[1].Value, out var id) || !seen.Add(id))
                    continue;
                var name = WebUtility.HtmlDecode(m.Groups[2].Value).Trim();
                if (name.Length > 0)
                    list.Add((id, name));
            }
            // Progress is printed every fifty pages.
            if (start % 5000 == 0)
                Console.WriteLine($"  search {start}/{total}: {list.Count}");
            // A page adding no new id counts as empty, whether its rows were already seen or there
            // were none. Three such pages in a row end the walk before total_count is reached.
            empty = list.Count == before ? empty + 1 : 0;
            if (empty >= 3)
            {
                Console.WriteLine($"  search: no results from {start}, stopping");
                break;
            }
            await Task.Delay(350);
        }
        // the non-games leave here, not row by row above, where a page of them would count as an empty one
        return list.FindAll(g => LooksLikeGame(g.Name));
    }

    /// <summary>games, not their pieces: the search category is broader than the name says.</summary>
    [GeneratedRegex("(\\bDLC\\b|Soundtrack|\\bOST\\b|Season Pass|Artbook|Art Book|Wallpaper|Dedicated Server|\\bServer\\b|\\bSDK\\b|Redistributable|Steamworks|Proton|Playtest|\\bDemo\\b|\\bBeta\\b|\\bTrailer\\b|\\bTest\\b|Upgrade|Expansion Pass|Costume|Skin Pack|Character Pack|Bonus Content|Digital Deluxe Upgrade|Supporter Pack| - .+ Pack$|Tool(s|kit)?$|Editor$|Benchmark|ValveTestApp)", RegexOptions.IgnoreCase)]
    private static partial Regex NotGameName();

    public static bool LooksLikeGame(string name)
        => name.Length > 1 && !NotGameName().IsMatch(name);

    /// <summary>every app in the public master list, with the non-games filtered out (soundtracks,
    /// servers, sdks, DLC, playtests).</summary>
    private static async Task<List<(int Id, string Name)>> FromAppListV2(HttpClient http)
    {
        var raw = await Get(http, "https://api.steampowered.com/ISteamApps/GetAppList/v2/");
        using var doc = JsonDocument.Parse(raw);
        var list = new List<(int Id, string Name)>();
        foreach (var app in doc.RootElement.GetProperty("applist").GetProperty("apps").EnumerateArray())
        {
            var name = app.GetProperty("name").GetString();
            // Names are trimmed before the filter and stored trimmed.
            if (name is not null && LooksLikeGame(name.Trim()))
                list.Add((app.GetProperty("appid").GetInt32(), name.Trim()));
        }
        return list;
    }

    private static HttpClient Client()
    {
        var http = new HttpClient(new Core.Http.Hosts(new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
            ConnectTimeout = TimeSpan.FromSeconds(20),
        }))
        {
            Timeout = TimeSpan.FromSeconds(60)
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"ModLaunch/{Core.Http.Version} (+https://launcher.example/)");
        http.DefaultRequestHeaders.AcceptLanguage.ParseAdd("en-US,en;q=0.8");
        return http;
    }

    /// <summary>steam answers 429 and 5xx under load: honour Retry-After and back off,
    /// up to eight attempts.</summary>
    private static async Task<string> Get(HttpClient http, string url)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                using var res = await http.GetAsync(url);
                if (((int)res.StatusCode >= 500 || res.StatusCode == HttpStatusCode.TooManyRequests) && attempt < 8)
                {
                    // A Retry-After given as a date, or not given at all, falls back to 15 s per
                    // attempt: 45 s on the third and 105 s on the seventh. On the eighth, a 429 or
                    // 5xx reaches EnsureSuccessStatusCode and throws.
                    var wait = res.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(Math.Min(120, 15 * attempt));
                    Console.WriteLine($"  {(int)res.StatusCode}, waiting {wait.TotalSeconds:0}s");
                    await Task.Delay(wait);
                    continue;
                }
                res.EnsureSuccessStatusCode();
                return await res.Content.ReadAsStringAsync();
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && attempt < 8)
            {
                Console.WriteLine($"  {ex.GetType().Name}: {ex.Message}, retry {attempt}");
                await Task.Delay(TimeSpan.FromSeconds(5 * attempt));
            }
        }
    }

    /// <summary>--gen-steam [output]: regenerates Assets/steamgames.tsv.gz. runs on linux under
    /// steam-gamedir.yml, weekly. tries the sources in turn until one is big enough, and keeps
    /// the largest list found.</summary>
    public static async Task<int> Generate(string[] args)
    {
        var flag = Array.IndexOf(args, "--gen-steam");
        var output = flag >= 0 && flag + 1 < args.Length ? args[flag + 1] : Path.Combine("Assets", ResourceName);
        var http = Client();
        List<(int Id, string Name)> games;
        try
        {
            // a store service list (full, but needs a web api key) when one is set; otherwise the
            // public store search, then the public master app list.
            var sources = new (string Name, Func<HttpClient, Task<List<(int Id, string Name)>>> Fetch)[]
            {
                ("IStoreService", FromStoreService),
                ("store search", FromStoreSearch),
                ("GetAppList v2", FromAppListV2),
            };
            games = new();
            foreach (var (title, fetch) in sources)
            {
                var sw = Stopwatch.StartNew();
                try
                {
                    Console.WriteLine($"steam: {title}…");
                    var got = await fetch(http);
                    Console.WriteLine($"steam: {title} → {got.Count} games in {sw.Elapsed.TotalMinutes:0.0} min");
                    // The largest list is kept, even from a source that fell short, so it can
                    // still be compared with the next source.
                    if (got.Count > games.Count)
                        games = got;            // keep the best one measured, not the one tried last
                    if (got.Count >= MinGames)
                        break;
                    // otherwise try the next source rather than trusting the first one
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"steam: {title} failed: {ex.GetType().Name}: {ex.Message}");
                }
            }
            // Below MinGames nothing is written, and the nonzero exit leaves the existing file in
            // place.
            if (games.Count < MinGames)
            {
                Console.WriteLine($"::error title=steam games::only {games.Count} games, need {MinGames}; {output} not changed");
                return 1;
            }
            Save(output, games);
            Console.WriteLine($"wrote {games.Count} games to {output}; top: " + string.Join(", ", games.Take(10).Select(g => g.Name)));
            return 0;
        }
        finally
        {
            http.Dispose();
        }
    }

    private static void Save(string path, List<(int Id, string Name)> games)
    {
        // The file is written to a .tmp beside it and then moved over the target, so a failure
        // mid-write never leaves a half-written catalogue at the path.
        var tmp = path + ".tmp";
        using (var fs = File.Create(tmp))
        using (var gz = new GZipStream(fs, System.IO.Compression.CompressionLevel.SmallestSize))
        using (var w = new StreamWriter(gz, new UTF8Encoding(false)) { NewLine = "\n" })
        {
            // The first line starts with "#"; the self-test's sample also opens with such a line
            // and expects it not to count as a game.
            w.WriteLine($"# ModLaunch: Steam games, {games.Count}");
            foreach (var (id, name) in games)
                w.WriteLine($"{id}\t{name.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ')}");
        }
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>parsing, folding, search order, skip and the filters, on a small sample.</summary>
    [SelfTest]
    private static string SteamCatalogSearches()
    {
        // Eight lines, of which the test expects six games. The header, the second 730 and the
        // non-numeric "bad" line are not counted.
        const string sample = "# test\n570\tDota 2\n730\tCounter-Strike 2\n413150\tStardew Valley\n1086940\tBaldur's Gate 3\n400\tPortal\n620\tPortal 2\n730\tduplicate\nbad\tline\n";
        var d = Parse(new MemoryStream(Encoding.UTF8.GetBytes(sample)));
        if (d.Ids.Length != 6)
            throw new Exception("parsed " + d.Ids.Length);
        var saved = _data;
        // The sample replaces the loaded data only for these searches and is restored in finally,
        // even if a check throws.
        _data = d;
        try
        {
            // whole-word matches first, then prefixes, then the rest: "portal" itself is above
            // the series it came before, in release order.
            var p = Search("portal", 5);
            if (p.Count != 2 || p[0].SteamAppId != 400 || p[1].SteamAppId != 620)
                throw new Exception("portal: " + string.Join(",", p.Select(x => x.Name)));
            if (Search("baldurs gate", 5).FirstOrDefault()?.SteamAppId != 1086940)
                throw new Exception("apostrophe fold");
            if (Search("counter strike", 5).FirstOrDefault()?.SteamAppId != 730)
                throw new Exception("hyphen fold");
            if (Search("portal", 5, new HashSet<int> { 400 }).Single().SteamAppId != 620)
                throw new Exception("skip");
            if (Get(413150)?.Key != "steam-413150" || Get(1) is not null)
                throw new Exception("get");
            // popular: from the second entry, ids in the snapshot's order
            if (!Popular(1, 2).Select(g => g.SteamAppId).SequenceEqual(new[] { 730, 413150 }))
                throw new Exception("popular");
            if (ExtraOver(new[] { 570, 570, 999 }) != 5)
                throw new Exception("extra");
        }
        finally
        {
            _data = saved;
        }
        // the things the store-search category catch-all admits
        if (LooksLikeGame("Terraria Soundtrack") || LooksLikeGame("Elden Ring - Shadow of the Erdtree DLC")
            || !LooksLikeGame("Terraria") || !LooksLikeGame("Portal 2"))
            throw new Exception("game filter");
        // the markup the store search page carries: the id belongs to the same <a> as the name,
        // and a multi-app row is skipped
        const string page = "<a href=\"x\" data-ds-appid=\"1,2\" class=\"row\"><span class=\"title\">Bundle</span></a>" +
            "<a data-ds-appid=\"620\" data-ds-itemkey=\"App_620\"><div><span class=\"title\">Portal 2 &amp; Co</span></div></a>";
        var rows = SearchRow().Matches(page).Select(m => (m.Groups[1].Value, WebUtility.HtmlDecode(m.Groups[2].Value))).ToList();
        if (rows.Count != 1 || rows[0] is not ("620", "Portal 2 & Co"))
            throw new Exception("search row: " + string.Join("|", rows));
        return "steam catalog parse, fold, search, skip, filter";
    }

    /// <summary>the shipped file: big enough, searchable, and with the big names in it.</summary>
    [SelfTest]
    private static string SteamCatalogSnapshot()
    {
        using var stream = typeof(SteamCatalog).Assembly.GetManifestResourceStream(ResourceName);
        // A build without the embedded resource reports it and passes rather than failing.
        if (stream is null)
            return "no snapshot in this build yet (CI: gamedir.yml)";
        using var gz = new GZipStream(stream, CompressionMode.Decompress);
        var d = Parse(gz);
        if (d.Ids.Length < MinGames)
            throw new Exception($"only {d.Ids.Length} games");
        // Only fails when both ids are absent.
        if (!d.At.ContainsKey(620) && !d.At.ContainsKey(730))
            throw new Exception("Portal 2 / CS2 missing");
        return $"{d.Ids.Length} Steam games";
    }
}
