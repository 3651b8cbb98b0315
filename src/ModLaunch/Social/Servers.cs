using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ModLaunch.Core;
using ModLaunch.Creator;
using ModLaunch.Features;
using ModLaunch.Games;
using ModLaunch.Minecraft;

namespace ModLaunch.Social;

/// <summary>
/// Community game servers: a board of public and friends-only games kept in Firestore. While an entry of this app is live
/// its heartbeat keeps it fresh; removing it deletes the board document and stops the keep-alive.
/// </summary>
public static partial class Servers
{
    /// <summary>
    /// MaxMine is how many entries one connection may own at a time.
    /// </summary>
    public const int MaxName = 40, MaxAddress = 100, MaxBuild = 64, MaxVersion = 24, MaxPlayers = 1000, MaxMods = 5000, MaxMine = 5;

    /// <summary>An entry that has been refreshed inside this window is online.</summary>
    public static readonly TimeSpan Fresh = TimeSpan.FromMinutes(15);
    /// <summary>One write roughly 3 times per fresh window keeps the entries alive.</summary>
    static readonly TimeSpan Beat = TimeSpan.FromMinutes(5);
    /// <summary>Entries of others older than this are not shown.</summary>
    static readonly TimeSpan Stale = TimeSpan.FromDays(7);

    /// <summary>Characters an entry id may use.</summary>
    const string IdAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

    /// <summary>
    /// One DNS label: 1 to 63 characters, letters and digits at both ends and hyphens inside, so
    /// "-bad-" fails.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?$")]
    private static partial Regex Label();
    /// <summary>
    /// Only hex digits, colons and dots, so IPAddress.TryParse is never handed a zone suffix such
    /// as "%eth0", which it would otherwise accept.
    /// </summary>
    [GeneratedRegex("^[0-9A-Fa-f:.]+$")]
    private static partial Regex Hex6();
    /// <summary>
    /// Letters, digits, space, dot, plus, underscore and hyphen only; an empty version passes.
    /// </summary>
    [GeneratedRegex(@"^[\p{L}\p{N} .+_-]*$")]
    private static partial Regex VersionRe();
    /// <summary>
    /// C0 control characters and DEL are stripped before spaces are collapsed.
    /// </summary>
    [GeneratedRegex(@"[\u0000-\u001f\u007f]")]
    private static partial Regex Control();
    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    /// <summary>
    /// Lets only one board query run at a time.
    /// </summary>
    static readonly SemaphoreSlim ListGate = new(1);
    static List<GameServer>? _cache;
    static DateTime _cachedAt;

    /// <summary>Entries this app hosts and keeps alive, by entry id, with how to count the current players.</summary>
    static readonly Dictionary<string, Func<int>?> Live = new();
    static Timer? _beat;

    /// <summary>The board changed. Delivered on whatever thread wrote it; marshal to the UI yourself.</summary>
    public static event Action? Changed;

    internal const string DemoUid = "demo-me";

    /// <summary>Demo servers; while this is set in Demo mode the board never talks to Firestore.</summary>
    internal static List<GameServer>? DemoList { get; set; }

    /// <summary>The current player's connection id.</summary>
    public static string Me => Program.Demo && DemoList is not null ? DemoUid : Account.Uid;

    /// <summary>Whatever the board last showed: empty until someone has listed them, the sorted demo set in Demo.</summary>
    public static List<GameServer> Cached => Program.Demo && DemoList is { } d
        ? Visible(d, DemoUid, FriendUids(), DateTime.UtcNow) : _cache ?? [];

    // --- the connection address ---------------------------------------------------------------------------------------

    static string Tidy(string? value) => Spaces().Replace(Control().Replace(value ?? "", ""), " ").Trim();

    /// <summary>Trims stray spaces and checks a game-server connection string before it can be published.
    /// Every listed player joins straight from it, so it has to look like an IP, an IPv6 or a hostname with a port—never a
    /// link, a credential or a loopback address.</summary>
    public static (string Address, string? Error) CheckAddress(string? input)
    {
        // Only trimmed here, so inner whitespace is rejected below rather than collapsed.
        var value = (input ?? "").Trim();
        // An empty address is valid here; Check decides whether another field makes up for it.
        if (value == "") return (value, null);
        if (value.Length > MaxAddress) return (value, "v11.cm.err.addressLong");
        if (value.Any(char.IsWhiteSpace) || value.Contains("://") || value.IndexOfAny(['@', '/', '\\', '?', '#']) >= 0)
            return (value, "v11.cm.err.address");
        string host; var rest = "";
        if (value.StartsWith('['))
        {
            var close = value.IndexOf(']');
            if (close < 0) return (value, "v11.cm.err.address");
            // Whatever follows ']' must be empty or ":port", which is checked below.
            host = value[1..close]; rest = value[(close + 1)..];
            if (!Hex6().IsMatch(host) || !IPAddress.TryParse(host, out var ip) || ip.AddressFamily != AddressFamily.InterNetworkV6)
                return (value, "v11.cm.err.address");
            if (IPAddress.IsLoopback(ip)) return (value, "v11.cm.err.loopback");
        }
        else
        {
            var colon = value.IndexOf(':');
            // A second colon outside brackets means a bare IPv6 or garbage, so "2001:db8::1" is
            // rejected.
            if (colon >= 0 && value.LastIndexOf(':') != colon) return (value, "v11.cm.err.address");
            // rest keeps its leading colon so the port check can require it.
            host = colon < 0 ? value : value[..colon]; rest = colon < 0 ? "" : value[colon..];
            // An empty host (":25565") or a trailing dot yields an empty label, which the pattern
            // rejects.
            var labels = host.Split('.');
            if (labels.Any(l => !Label().IsMatch(l))) return (value, "v11.cm.err.address");
            // An IPv4 address has four numbers up to 255 and is neither loopback, the wildcard nor broadcast.
            if (labels.Length > 1 && labels.All(l => l.All(char.IsAsciiDigit)))
            {
                if (labels.Length != 4 || labels.Any(l => l.Length > 3 || int.Parse(l, CultureInfo.InvariantCulture) > 255))
                    return (value, "v11.cm.err.address");
                var ip = IPAddress.Parse(host);
                // IsLoopback covers the whole 127.x.x.x range, not only 127.0.0.1.
                if (IPAddress.IsLoopback(ip)) return (value, "v11.cm.err.loopback");
                if (ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.Broadcast)) return (value, "v11.cm.err.address");
            }
            else if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return (value, "v11.cm.err.loopback");
        }
        if (rest != "")
        {
            // The 6-character cap (":65535") keeps int.TryParse from overflowing, and
            // NumberStyles.None rejects signs and spaces. "host:" leaves an empty span, which
            // fails to parse.
            if (!rest.StartsWith(':') || rest.Length > 6 || !int.TryParse(rest.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out var port))
                return (value, "v11.cm.err.address");
            // A port like ":70000" fits in six characters and parses, so the range is checked
            // here: 0 and anything above 65535 fail.
            if (port is < 1 or > 65535) return (value, "v11.cm.err.port");
        }
        return (value, null);
    }

    /// <summary>The draft as it would be saved: names and version tidied, the rest trimmed.</summary>
    public static ServerDraft Normalize(ServerDraft d) => d with
    {
        Name = Tidy(d.Name), Game = d.Game.Trim(), Address = CheckAddress(d.Address).Address, Build = d.Build.Trim(),
        Version = Tidy(d.Version), Visibility = d.Visibility.Trim(),
    };

    /// <summary>Why the draft cannot be saved yet, most important first. Empty when it can. There has to be at least a
    /// build to install or a server to connect to.</summary>
    public static List<string> Check(ServerDraft draft)
    {
        var d = Normalize(draft);
        var errors = new List<string>();
        if (d.Name.Length == 0) errors.Add("v11.cm.err.name");
        else if (d.Name.Length > MaxName) errors.Add("v11.cm.err.nameLong");
        // The length bound is applied before the catalog lookup.
        var game = d.Game.Length is > 0 and <= MaxName ? GameCatalog.ById(d.Game) : null;
        if (game == null) errors.Add("v11.cm.err.game");
        // Passed the raw address, because CheckAddress trims by itself.
        if (CheckAddress(draft.Address).Error is { } addressError) errors.Add(addressError);
        if (d.Build != "")
        {
            if (d.Build.Length > MaxBuild || !ProfileCode.LooksLikeCode(d.Build)) errors.Add("v11.cm.err.build");
            else if (game != null && !ProfileCode.Supported(game)) errors.Add("v11.cm.err.buildGame");
        }
        // A Minecraft entry is only of the least worth with somewhere to connect.
        if (game is { IsMinecraft: true } && d.Address == "") errors.Add("v11.cm.err.needAddress");
        else if (d.Address == "" && d.Build == "") errors.Add("v11.cm.err.nothing");

        // Compared after trimming and is case-sensitive, so "Public" fails.
        if (d.Visibility is not ("friends" or "public")) errors.Add("v11.cm.err.visibility");
        // Players are only checked against a valid maximum.
        if (d.Max is < 1 or > MaxPlayers) errors.Add("v11.cm.err.max");
        else if (d.Players is < 0 || d.Players > d.Max) errors.Add("v11.cm.err.players");
        if (d.Mods is < 0 or > MaxMods) errors.Add("v11.cm.err.mods");
        // The version is shown verbatim across the board, so only a plain label is legal.
        if (d.Version.Length > MaxVersion || !VersionRe().IsMatch(d.Version)) errors.Add("v11.cm.err.version");
        return errors;
    }

    // --- freshness ------------------------------------------------------------------------------------------------------

    /// <summary>Whether an entry sent its last heartbeat recently enough to count as online right now.</summary>
    public static bool IsOnline(DateTime? updated, DateTime serverNow) => updated is { } u && serverNow - u < Fresh;
    public static bool IsOnline(GameServer s) => IsOnline(s.Updated, DateTime.UtcNow + Firebase.Skew);

    /// <summary>What a connection sees at <paramref name="serverNow"/>: public servers and its friends' that are not stale,
    /// and the connection's own; own first, then currently-online entries, newest heartbeat first.</summary>
    public static List<GameServer> Visible(IEnumerable<GameServer> all, string me, ISet<string> friends, DateTime serverNow) =>
        all.Where(s => CheckAddress(s.Address).Error == null && s.Name != "")
            .Where(s => s.Owner == me || ((s.Public || friends.Contains(s.Owner)) && s.Updated is { } u && serverNow - u < Stale))
            .OrderByDescending(s => s.Owner == me)        // the owner's own entries come first
            .ThenByDescending(s => IsOnline(s.Updated, serverNow))  // currently-online entries before the ones that just went quiet
            .ThenByDescending(s => s.Updated)             // newest heartbeat first
            .ToList();

    // --- joining --------------------------------------------------------------------------------------------------------

    /// <summary>What joining an entry can do with the current installation of its game.</summary>
    public static JoinPlan Plan(GameServer s, GameState? game)
    {
        // Counts as installed only when the detected game is the entry's own game.
        var installed = game is { Status: Detect.Found, Path: not null } && game.Def.Id == s.Game;
        var mine = s.Game == "minecraft";
        // A build is offered only for a game other than Minecraft whose builds are supported; a
        // Minecraft entry needs an address.
        return new JoinPlan(installed, mine, installed && !mine && s.Build != "" && ProfileCode.Supported(game!.Def),
                            installed && mine && s.Address != "", installed && !mine && s.Address != "");
    }

    static HashSet<string> FriendUids() => [.. Friends.View().Friends.Select(f => f.Uid)];

    /// <summary>
    /// The document name is a full resource path; its last segment is the entry id. Counts are
    /// clamped, max is at least 1, and any visibility but "public" reads as friends.
    /// </summary>
    static GameServer FromDoc(JsonObject doc)
    {
        var fields = Firebase.FromFields(doc["fields"] as JsonObject);
        var name = doc.Str("name") ?? "";
        return new GameServer(name[(name.LastIndexOf('/') + 1)..], Firebase.S(fields, "owner"), Account.CleanName(Firebase.S(fields, "ownerName")),
            Tidy(Firebase.S(fields, "name")), Firebase.S(fields, "game"), Firebase.S(fields, "address"), Firebase.S(fields, "build"),
            (int)Math.Clamp(Firebase.L(fields, "mods"), 0, MaxMods), Firebase.S(fields, "visibility") == "public" ? "public" : "friends",
            (int)Math.Clamp(Firebase.L(fields, "players"), 0, MaxPlayers), (int)Math.Clamp(Firebase.L(fields, "max"), 1, MaxPlayers),
            Tidy(Firebase.S(fields, "version")), Firebase.Time(Firebase.S(fields, "created")), Firebase.Time(Firebase.S(fields, "updated")));
    }

    /// <summary>Every visible board entry, own first; a connection only sees public ones, its friends' and its own. The
    /// query reads the 200 most recently updated rows. `force` bypasses the 30 s cache.</summary>
    public static async Task<List<GameServer>> List(bool force = false)
    {
        if (Program.Demo && DemoList != null) return Cached;
        // The cache is tested before taking the gate, so a fresh cache costs no wait.
        if (!force && _cache != null && DateTime.UtcNow - _cachedAt < TimeSpan.FromSeconds(30)) return _cache;
        await ListGate.WaitAsync();
        try
        {
            var (uid, token, _) = await Hub.Member();
            // One failed friends refresh must not break the whole board.
            try { await Friends.Refresh(); } catch (ServiceError) { }
            var rows = await Hub.Call(Firebase.Url(":runQuery"), HttpMethod.Post, new JsonObject
            {
                ["structuredQuery"] = new JsonObject
                {
                    ["from"] = new JsonArray(new JsonObject { ["collectionId"] = "servers" }),
                    ["orderBy"] = new JsonArray(new JsonObject { ["field"] = new JsonObject { ["fieldPath"] = "updated" }, ["direction"] = "DESCENDING" }),
                    ["limit"] = 200,
                },
            }, token) as JsonArray ?? [];
            // Rows without a document, as an empty result returns, are skipped.
            var servers = rows.Select(r => r?["document"] as JsonObject).OfType<JsonObject>().Select(FromDoc);
            // The 200-row limit applies before this filter, so fewer entries can remain.
            _cache = Visible(servers, uid, FriendUids(), DateTime.UtcNow + Firebase.Skew);
            // Stamped in local time because the freshness test above compares against local time.
            _cachedAt = DateTime.UtcNow;
            Changed?.Invoke();
            return _cache;
        }
        finally { ListGate.Release(); }
    }

    /// <summary>A 20-character entry id from letters and digits, drawn from a cryptographic random source.</summary>
    static string NewId() => RandomNumberGenerator.GetString(IdAlphabet, 20);

    // --- writes ---------------------------------------------------------------------------------------------------------

    /// <summary>Saves the connection's own entry—a new id when the draft has no id—and returns what was stored. The
    /// server stamps the creation and update times.</summary>
    public static async Task<GameServer> Save(ServerDraft draft)
    {
        // Only the first problem is shown, which is why Check lists the most important first.
        if (Check(draft) is [var problem, ..]) throw new ArgumentException(I18n.T(problem, ("n", MaxName)));
        var d = Normalize(draft);
        var (uid, token, name) = await Hub.Member(); // needs the owner's display name
        var create = d.Id == null;
        // A connection may own at most MaxMine entries.
        if (create && (await List()).Count(s => s.Owner == uid) >= MaxMine) throw new ServiceError("TOO_MANY");
        var id = d.Id ?? NewId();
        var fields = new Dictionary<string, object?>
        {
            ["owner"] = uid, ["ownerName"] = name, ["name"] = d.Name, ["game"] = d.Game, ["address"] = d.Address,
            ["build"] = d.Build, ["mods"] = d.Mods, ["visibility"] = d.Visibility, ["players"] = d.Players, ["max"] = d.Max,
            ["version"] = d.Version,
        };
        var write = new JsonObject
        {
            ["update"] = new JsonObject { ["name"] = Firebase.Doc("servers/" + id), ["fields"] = Firebase.ToFields(fields) },
            // "created" only on the first write, so a later heartbeat keeps it where it was.
            ["updateTransforms"] = create ? new JsonArray(Hub.ServerTime("created"), Hub.ServerTime("updated"))
                                          : new JsonArray(Hub.ServerTime("updated")),
            ["currentDocument"] = new JsonObject { ["exists"] = !create },
        };
        // On edits the mask limits the write to these fields, so created is kept; without it
        // Firestore replaces the whole document. A create sends no mask and writes the full
        // document.
        if (!create) write["updateMask"] = new JsonObject { ["fieldPaths"] = new JsonArray(fields.Keys.Select(k => (JsonNode)k).ToArray()) };
        await Hub.Commit([write], token);
        // A local estimate of the server stamp, for the returned copy only.
        var now = DateTime.UtcNow + Firebase.Skew;
        var entry = new GameServer(id, uid, name, d.Name, d.Game, d.Address, d.Build, d.Mods, d.Visibility, d.Players, d.Max, d.Version,
            create ? now : _cache?.FirstOrDefault(s => s.Id == id)?.Created, now);
        Put(entry);
        // Editing a hosted entry keeps the hosted server's player counter.
        if (create || !McHost.List().Any(h => h.Board == id)) KeepAlive(id);
        return entry;
    }

    /// <summary>Takes the entry off the board, and stops a keep-alive that was running for it.</summary>
    public static async Task Remove(string id)
    {
        var token = (await Hub.Member()).Token;
        await Hub.Commit([new JsonObject { ["delete"] = Firebase.Doc("servers/" + id) }], token);
        // Only reached when the delete succeeded; a failed commit leaves the keep-alive running.
        lock (Live) Live.Remove(id);
        // The cache is filtered in place, with no new query.
        _cache = _cache?.Where(s => s.Id != id).ToList();
        Changed?.Invoke();
    }

    /// <summary>Refreshes the entry's player count and last-seen time together. The count is kept inside the entry's own
    /// maximum.</summary>
    public static async Task Heartbeat(string id, int players)
    {
        var token = (await Hub.Member()).Token;
        var known = _cache?.FirstOrDefault(s => s.Id == id);
        // Without a cached copy the count is only bounded by MaxPlayers; for example 12 players
        // against a cached Max of 10 is written as 10.
        var count = Math.Clamp(players, 0, known?.Max ?? MaxPlayers);
        await Hub.Commit([new JsonObject
        {
            ["update"] = new JsonObject { ["name"] = Firebase.Doc("servers/" + id), ["fields"] = Firebase.ToFields(new Dictionary<string, object?> { ["players"] = count }) },
            ["updateMask"] = new JsonObject { ["fieldPaths"] = new JsonArray("players") },
            ["updateTransforms"] = new JsonArray(Hub.ServerTime("updated")),
            ["currentDocument"] = new JsonObject { ["exists"] = true },
        }], token);
        // Only an entry already in the cache is updated locally.
        if (known != null) Put(known with { Players = count, Updated = DateTime.UtcNow + Firebase.Skew });
    }

    static void Put(GameServer s)
    {
        // Replaces any copy with the same id and re-sorts through Visible, using Me so Demo
        // ownership applies.
        _cache = Visible((_cache ?? []).Where(x => x.Id != s.Id).Prepend(s).ToList(), Me, FriendUids(), DateTime.UtcNow + Firebase.Skew);
        Changed?.Invoke();
    }

    // --- keep-alive -----------------------------------------------------------------------------------------------------

    /// <summary>Keeps an entry of this connection's own alive. `players` reads the game's own player counter; passing none
    /// keeps a counter that is already registered.</summary>
    public static void KeepAlive(string id, Func<int>? players = null)
    {
        lock (Live)
        {
            // A call without a counter never overwrites one already registered, but it registers
            // null for a new id.
            if (players != null || !Live.ContainsKey(id)) Live[id] = players;
            // The timer is created once, and its first tick comes one Beat later, not right away;
            // the task BeatAll returns is discarded.
            _beat ??= new Timer(_ => _ = BeatAll(), null, Beat, Beat);
        }
        // Raised outside the lock.
        Changed?.Invoke();
    }

    public static void Release(string id)
    {
        bool had;
        lock (Live) had = Live.Remove(id);
        // Listeners are told only when an id was actually live.
        if (had) Changed?.Invoke();
    }

    public static bool IsLive(string id) { lock (Live) return Live.ContainsKey(id); }

    // --- presentation ---------------------------------------------------------------------------------------------------

    /// <summary>What went wrong, in words a player can act on.</summary>
    public static string Explain(Exception e)
    {
        // Specific codes must precede the bare ServiceError case, which catches every other code.
        switch (e)
        {
            case ServiceError { Code: "DENIED" }: return I18n.T(Account.Owner ? "v11.cm.err.denied.owner" : "v11.cm.err.down");
            // For anyone but the owner, NOT_CONFIGURED falls through to the generic case below.
            case ServiceError { Code: "NOT_CONFIGURED" } when Account.Owner: return I18n.T("v11.cm.err.config.owner");
            case ServiceError { Code: "SIGN_IN" or "SESSION" }: return I18n.T("v11.cm.err.signin");
            case ServiceError { Code: "OFFLINE" } or OfflineException or HttpRequestException: return I18n.T("v11.cm.err.offline");
            case ServiceError { Code: "BUSY" }: return I18n.T("v11.cm.err.busy");
            case ServiceError { Code: "TOO_MANY" }: return I18n.T("v11.cm.err.tooMany", ("n", MaxMine));
            case ServiceError { Code: "NOT_FOUND" or "PRECONDITION" }: return I18n.T("v11.cm.err.gone");
            case ServiceError err: return Account.Owner
                ? I18n.T("v11.cm.err.server", ("reason", err.Message)) : I18n.T("v11.cm.err.down");
            // Save throws ArgumentException with an already translated message.
            case ArgumentException: return e.Message;
            default: return Jobs.Explain(e);
        }
    }

    // --- self-tests -----------------------------------------------------------------------------------------------------

    [SelfTest]
    private static string ServerAddressesChecked()
    {
        // What a listed player's client joins over: an IP, an IPv6 in brackets, a hostname, each with an optional port; a
        // pasted link, a credential, an address that needs URL syntax, an empty host or a loopback address are never
        // published—every joiner would load it.
        foreach (var address in new[] { "192.168.1.5:25565", "play.example.net", "mc.example.org:25566", "[2001:db8::1]:25565", "ABCD-1234", "123456", "Lobby-7" })
            if (CheckAddress(address).Error is { } error) throw new("rejected " + address + ": " + error);
        if (CheckAddress("  play.example.net  ").Address != "play.example.net") throw new("not trimmed");
        Dictionary<string, string> bad = new()
        {
            ["999.1.1.1"] = "v11.cm.err.address", ["1.2.3"] = "v11.cm.err.address",
            ["host:70000"] = "v11.cm.err.port", ["host:0"] = "v11.cm.err.port",
            ["http://evil.example"] = "v11.cm.err.address", ["user:pass@host"] = "v11.cm.err.address", ["a b"] = "v11.cm.err.address",
            ["2001:db8::1"] = "v11.cm.err.address", // an IPv6 is written in brackets and nothing more
            ["127.0.0.1:25565"] = "v11.cm.err.loopback", ["localhost"] = "v11.cm.err.loopback", ["[::1]"] = "v11.cm.err.loopback",
            ["host:"] = "v11.cm.err.address", ["-bad-.example"] = "v11.cm.err.address",
            [new string('a', MaxAddress + 1)] = "v11.cm.err.addressLong",
        };
        foreach (var (address, want) in bad) if (CheckAddress(address).Error != want) throw new($"{address}: got {CheckAddress(address).Error ?? "ok"}, want {want}");
        if (CheckAddress("").Error != null) throw new("empty address must be allowed");
        return $"{bad.Count} bad addresses rejected (links, credentials, loopback, ports), IPs, hosts and room codes accepted";
    }

    [SelfTest]
    private static string ServerDraftsChecked()
    {
        // The same bounds the rules enforce.
        void Want(ServerDraft d, string key) { if (!Check(d).Contains(key)) throw new(key + " not reported: " + string.Join(", ", Check(d))); }
        var ok = new ServerDraft(null, "  Ночь  с друзьями ", "lethal-company", "203.0.113.7:7777", "018f2c3a-6b1e-4f1b-9c55-2d4e8a1f3b77",
            38, "friends", 2, 4, "v64");
        if (Check(ok) is [var oops, ..]) throw new("good draft rejected: " + oops);
        if (Normalize(ok).Name != "Ночь с друзьями") throw new("name not tidied");
        Want(ok with { Name = "   " }, "v11.cm.err.name");
        Want(ok with { Name = new string('x', MaxName + 1) }, "v11.cm.err.nameLong");
        Want(ok with { Game = "no-such-game" }, "v11.cm.err.game");
        Want(ok with { Visibility = "secret" }, "v11.cm.err.visibility");
        Want(ok with { Max = 0 }, "v11.cm.err.max");
        Want(ok with { Players = 5 }, "v11.cm.err.players");
        Want(ok with { Build = "not a code" }, "v11.cm.err.build");
        Want(ok with { Address = "", Build = "" }, "v11.cm.err.nothing");
        Want(ok with { Version = "1.0<script>" }, "v11.cm.err.version");
        // A joinable game alone still needs a way in.
        var mine = new ServerDraft(null, "Выживание", "minecraft", "", "", 0, "friends", 0, 10, "1.21.1");
        Want(mine, "v11.cm.err.needAddress");             // a way in
        Want(mine with { Address = "192.168.1.5", Build = "018f2c3a-6b1e-4f1b-9c55-2d4e8a1f3b77" }, "v11.cm.err.buildGame");
        if (Check(mine with { Address = "192.168.1.5:25565" }).Count != 0) throw new("minecraft draft rejected: " + string.Join(", ", Check(mine with { Address = "192.168.1.5:25565" })));
        return "names, games, addresses, build codes, players and visibility are checked before publishing";
    }

    [SelfTest]
    private static string ServerHeartbeatFreshness()
    {
        // Fifteen minutes after the last heartbeat; an entry more than a week old is hidden unless it is the connection's own.
        var now = new DateTime(2026, 10, 20, 18, 0, 0, DateTimeKind.Utc);
        // A heartbeat stamped in the future still counts as online, since the difference is
        // negative.
        if (!IsOnline(now.AddMinutes(-14), now) || IsOnline(now.AddMinutes(-16), now) || IsOnline(null, now) || !IsOnline(now.AddMinutes(2), now))
            throw new("15-minute window is wrong");
        GameServer S(string id, string owner, string visibility, double minutesAgo) =>
            new(id, owner, owner, id, "valheim", "203.0.113.7:2456", "", 0, visibility, 0, 10, "", now.AddDays(-30), now.AddMinutes(-minutesAgo));
        var board = Visible(
        [
            S("open-old", "stranger", "public", 20), S("mine", "me", "friends", 30 * 24 * 60), S("friend", "pal", "friends", 5),
            S("hidden", "stranger", "friends", 1), S("open-fresh", "stranger", "public", 3),
            S("forgotten", "pal", "public", 8 * 24 * 60), S("bad", "pal", "public", 1) with { Address = "http://evil" },
        ], "me", new HashSet<string> { "pal" }, now);
        var order = string.Join(",", board.Select(s => s.Id));
        // "mine" leads despite being 30 days old; "open-fresh" (3 min) comes before "friend" (5
        // min) as both are online; "open-old" (20 min) is offline and goes last. A stranger's
        // friends-only entry, the 8-day-old one and the link address are dropped.
        if (order != "mine,open-fresh,friend,open-old") throw new(order);
        return "online for 15 minutes after the last heartbeat; friends-only servers of strangers and stale ones are hidden";
    }

    [SelfTest]
    private static string ServerLiveKeepsPlayerCounter()
    {
        try
        {
            KeepAlive("selftest-live", () => 7);
            KeepAlive("selftest-live"); // replacing what keeps the board entry alive must not erase its player counter
            Func<int>? counter; lock (Live) counter = Live.GetValueOrDefault("selftest-live");
            if (counter == null || counter() != 7) throw new("player counter replaced by an edit");
            KeepAlive("selftest-live", () => 3);
            lock (Live) counter = Live.GetValueOrDefault("selftest-live");
            if (counter == null || counter() != 3) throw new("new counter not taken");
            Release("selftest-live");
            if (IsLive("selftest-live")) throw new("not released");
            return "editing a board entry keeps the hosted server's player counter";
        }
        finally { Release("selftest-live"); }
    }
}
