/*
 * Builds the account's game list by merging installed apps from SteamLibrary with per-app
 * last-played time and playtime read from the most recently written localconfig.vdf, and caches it
 * for a minute. Apps that are not installed get their names from GameDirectory, a local JSON file,
 * or a background Store request. When a request lands, the name is saved, the cached list is
 * cleared and Changed fires so listeners read All again. Demo and screenshot modes substitute a
 * fixed table. Gate guards the list, its timestamp and the names object, which the list getter,
 * NameOf and the background task all share.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ModLaunch.Core;

namespace ModLaunch.Games;

/// <summary>A game in the Steam account — installed now or already played once.</summary>
public sealed record SteamGame(int AppId, string Name, SteamApp? Installed, long LastPlayed, long Minutes)
{
    public bool IsInstalled => Installed is not null;
    public long Size => Installed?.SizeOnDisk ?? 0;
}

/// <summary>
/// The account's own library: everything in the account — installed or not — together with the last
/// time each game was played and how long they have played it.
/// The account side comes from localconfig.vdf, which Steam keeps the answer in.
/// </summary>
public static class SteamAccount
{
    /// <summary>
    /// Shared by All, NameOf and the lookup task, so a rebuild never races a name being stored.
    /// </summary>
    private static readonly object Gate = new();
    private static List<SteamGame>? _games;
    private static DateTime _at;
    private static JsonObject? _names;

    /// <summary>
    /// Raised from a thread-pool task after a name arrives, not from the caller's thread.
    /// </summary>
    public static event Action? Changed;
    public static IReadOnlyList<SteamGame> All
    {
        get { lock (Gate)
        {
            // The list is rebuilt when Lookup has cleared it or when it is older than one minute.
            // Rebuilding inside the lock makes concurrent callers wait and then share one list.
            if (_games is null || DateTime.UtcNow - _at > TimeSpan.FromMinutes(1))
            {
                _games = Program.Demo || Program.Screenshot ? Demo() : Read();
                _at = DateTime.UtcNow;
            }
            return _games;
        } }
    }
    /// <summary>
    /// Goes through All, so it can trigger a rebuild.
    /// </summary>
    public static SteamGame? ById(int appId) => All.FirstOrDefault(g => g.AppId == appId);

    // For demos and screenshots: a believable library; installed entries take their names from disk.
    private static readonly (int Id, string Name, long Minutes, int DaysAgo)[] DemoOwned =
    [
        (1245620, "", 9420, 0),
        (1086940, "", 7310, 2),
        (105600, "", 21150, 5),
        (1145350, "", 2480, 1),
        (504230, "", 1260, 40),
        (570, "", 64800, 9),
        (1091500, "", 5530, 21),
        (413150, "", 12780, 3),
        (292030, "The Witcher 3: Wild Hunt", 8840, 120),
        (620, "Portal 2", 960, 300),
        (367520, "Hollow Knight", 3300, 60),
        (1174180, "Red Dead Redemption 2", 6120, 90),
        (814380, "Sekiro: Shadows Die Twice", 2210, 200),
        (1794680, "Vampire Survivors", 1840, 30),
        (646570, "Slay the Spire", 4420, 75),
        (892970, "Valheim", 3960, 14)
    ];

    private static List<SteamGame> Demo()
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var installed = SteamLibrary.Installed.ToDictionary(a => a.AppId);
        return Sort(DemoOwned.Select(d =>
        {
            installed.TryGetValue(d.Id, out SteamApp? app);
            // Last played is now minus whole days minus an hour; for DaysAgo 2 that is now −
            // 172800 − 3600. A table entry with an empty name stays unnamed unless it is
            // installed.
            return new SteamGame(d.Id, app?.Name ?? d.Name, app, now - d.DaysAgo * 86400L - 3600, d.Minutes);
        }));
    }

    private static List<SteamGame> Sort(IEnumerable<SteamGame> list) =>
        list.OrderByDescending(g => g.LastPlayed).ThenBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

    private static List<SteamGame> Read()
    {
        var installed = SteamLibrary.Installed.ToDictionary(a => a.AppId);
        var local = LocalApps();
        var all = new List<SteamGame>();
        foreach (SteamApp app in installed.Values)
        {
            // Without an account entry, l stays (0, 0), so the manifest's time and zero minutes
            // are used.
            local.TryGetValue(app.AppId, out var l);
            // The later of the manifest's time and the account's one wins.
            all.Add(new SteamGame(app.AppId, app.Name, app,
                Math.Max(app.LastPlayed, l.LastPlayed), l.Minutes));
        }
        foreach ((int id, var l) in local)
        {
            // Installed apps were already added, and entries never launched and never played are
            // left out.
            if (installed.ContainsKey(id) || (l.LastPlayed <= 0 && l.Minutes <= 0)) continue;
            string? name = NameOf(id);
            // Until the background lookup lands, the game shows with an empty name. The lookup
            // then clears the cache so the next read of All picks up the name.
            if (name is null) { Lookup(id); name = ""; }
            // Entries are left out when CustomGames.IsTool returns true for the name.
            if (!CustomGames.IsTool(name))
                all.Add(new SteamGame(id, name, null, l.LastPlayed, l.Minutes));
        }
        return Sort(all);
    }

    /// <summary>appid → (last played, minutes) from the account Steam is signed in to. Empty when
    /// Steam has never been; never fatal, since nothing here is worth a crash.</summary>
    internal static Dictionary<int, (long LastPlayed, long Minutes)> LocalApps()
    {
        // Searches every userdata subfolder under every Steam root and keeps the localconfig.vdf
        // written last. A root that cannot be listed contributes nothing, and an unreadable
        // timestamp ranks as oldest.
        string? file = Locator.SteamRoots()
            .SelectMany(r => { try { return Directory.EnumerateDirectories(Path.Combine(r, "userdata")); } catch { return Array.Empty<string>(); } })
            .Select(d => Path.Combine(d, "config", "localconfig.vdf"))
            .Where(File.Exists)
            .OrderByDescending(f => { try { return File.GetLastWriteTimeUtc(f); } catch { return DateTime.MinValue; } })
            .FirstOrDefault();
        if (file is null) return new();
        try { return ParseLocal(File.ReadAllText(file)); }
        catch { return new(); }
    }

    internal static Dictionary<int, (long LastPlayed, long Minutes)> ParseLocal(string text)
    {
        var byId = new Dictionary<int, (long, long)>();
        // Text lacking this key path yields an empty map.
        if (Vdf.Get(Vdf.Parse(text), "UserLocalConfigStore", "Software", "Valve", "Steam", "apps") is not Dictionary<string, object?> apps) return byId;
        foreach ((string key, object? value) in apps)
        {
            // Keys that are not positive integers, and values that are not blocks, are skipped.
            if (!int.TryParse(key, out int id) || id <= 0 || value is not Dictionary<string, object?> a) continue;
            // Missing or unparsable values leave 0.
            long.TryParse(Vdf.Get(a, "LastPlayed") as string, out long played);
            long.TryParse(Vdf.Get(a, "Playtime") as string, out long minutes);
            byId[id] = (played, minutes);
        }
        return byId;
    }

    [SelfTest]
    private static string SteamLocalConfigParses()
    {
        // 570 has both values, 620 has only playtime so its last played is 0, and "x" must be
        // dropped, leaving two entries.
        var local = ParseLocal("""
            "UserLocalConfigStore"
            {
              "Software" { "Valve" { "Steam" {
                "apps"
                {
                  "570" { "LastPlayed" "1760000000" "Playtime" "64800" }
                  "620" { "Playtime" "15" }
                  "x" { "Playtime" "9" }
                }
              } } }
            }
            """);
        if (local.Count != 2 || local[570] != (1760000000, 64800) || local[620] != (0, 15))
            throw new Exception(string.Join("; ", local));
        if (ParseLocal("\"other\" { }").Count != 0) throw new Exception("empty");
        return "apps with playtime and last launch read, junk keys dropped";
    }

    /// <summary>
    /// Asked holds ids already requested, and One lets one Store request run at a time.
    /// </summary>
    private static readonly HashSet<int> Asked = [];
    private static readonly SemaphoreSlim One = new(1, 1);

    private static string NamesFile => Path.Combine(Paths.DataDir, "steam-names.json");

    private static string? NameOf(int appId)
    {
        // The game directory wins. Otherwise the names file is loaded once, and an unreadable file
        // or one that is not a JSON object becomes an empty object.
        if (GameDirectory.BySteam(appId) is { } g) return g.Name;
        lock (Gate)
        {
            if (_names is null)
            {
                try { _names = File.Exists(NamesFile) ? JsonNode.Parse(File.ReadAllText(NamesFile)) as JsonObject : null; }
                catch { }
                _names ??= new();
            }
            return _names.Str(appId.ToString());
        }
    }

    /// <summary>
    /// The Web API does not give an appid its title back; the Store's appdetails does.
    /// Asked once per id, writes only into our own file, and attaches when it lands.
    /// </summary>
    private static void Lookup(int appId)
    {
        // Each id is requested at most once per run. Once the set grows past 400 entries, no
        // further requests start.
        lock (Asked) { if (!Asked.Add(appId) || Asked.Count > 400) return; }
        _ = Task.Run(async () =>
        {
            await One.WaitAsync();
            try
            {
                try
                {
                    JsonNode? json = await Http.GetJson($"https://store.steampowered.com/api/appdetails?appids={appId}&filters=basic");
                    // The response is keyed by the id as text, with the title under data.name.
                    string? name = json?[appId.ToString()]?["data"]?["name"]?.ToString();
                    if (name is not { Length: > 0 }) return;
                    // The name is stored, the file rewritten and the cache cleared under Gate.
                    // Changed fires after the lock is released.
                    lock (Gate)
                    {
                        _names ??= new();
                        _names[appId.ToString()] = name;
                        try { File.WriteAllText(NamesFile, _names.ToJsonString()); } catch { }
                        _games = null;
                    }
                    Changed?.Invoke();
                }
                catch { }
            }
            finally
            {
                // The slot is held for this delay, so requests start at least 350 ms apart even
                // when one fails.
                await Task.Delay(350);   // the storefront's own limits
                One.Release();
            }
        });
    }
}
