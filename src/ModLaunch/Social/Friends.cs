/*
 * Keeps this account's friend code, presence and friendships as Firestore documents, read with
 * Hub.Call and written with Hub.Commit, and caches one FriendsView for the pages. MyCode claims a
 * code with a create-only write and stores it in the account's users document in the same commit.
 * Refresh writes the account's presence, queries the friendships that list its uid, then reads
 * each accepted friend's users document to build the view. Accept and Remove, and Add when it
 * writes, commit to the friendships document named by Pair and then force a refresh. The cached
 * view, its time and the code belong to the uid in _of, and Mine drops them when the signed-in
 * account changes.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using ModLaunch.Core;
using ModLaunch.Creator;
using ModLaunch.Features;

namespace ModLaunch.Social;

/// <summary>
/// Friends, in Firestore: each account's friend code (codes/{XXXXXXXX} → its uid), its presence (users/{uid}: state
/// online / playing / offline, the game, since when, last seen by the server's clock) and friendships
/// (friendships/{uidA_uidB}, a request until the other side accepts). What others see of you follows the setting
/// "friendsMode": all, online (no game) or hidden. Changed is raised on whatever thread refreshed.
/// </summary>
public static class Friends
{
    /// <summary>
    /// 32 symbols with no I, O, 0 or 1, so eight draws give 32^8 = 2^40 possible codes; Add rejects
    /// any typed character outside this set.
    /// </summary>
    const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    /// <summary>A presence written inside this window is live.</summary>
    static readonly TimeSpan Live = TimeSpan.FromMinutes(3);
    /// <summary>
    /// How long Refresh without force reuses the cached view: one built 20 s ago is kept, one built
    /// 31 s ago is rebuilt.
    /// </summary>
    static readonly TimeSpan Keep = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Raised at the end of each Refresh that built a view, after the gate is released, on the
    /// thread that finished the refresh.
    /// </summary>
    public static event Action? Changed;

    /// <summary>In the demo: the view the pages show instead of asking anyone.</summary>
    public static FriendsView? DemoView { get; set; }

    /// <summary>
    /// Built only by Refresh; null before the first refresh and after Mine clears it for another
    /// account.
    /// </summary>
    static FriendsView? _view;
    /// <summary>
    /// UTC time the cached view was built, compared with Keep.
    /// </summary>
    static DateTime _at;
    /// <summary>
    /// The raw eight characters without the dash; null until MyCode has read or claimed one.
    /// </summary>
    static string? _code;
    /// <summary>The account the cached view and code are of.</summary>
    static string? _of;
    /// <summary>
    /// One permit, so only one refresh writes presence and rebuilds the view at a time; the Keep
    /// check runs before the wait, so two forced calls both run, one after the other.
    /// </summary>
    static readonly SemaphoreSlim Gate = new(1);

    public static string Mode
    {
        // Any stored value other than "online" or "hidden", including none, reads as "all".
        get => Settings.Data.Str("friendsMode") is "online" or "hidden" ? Settings.Data.Str("friendsMode")! : "all";
        set
        {
            // The value is stored as given; the getter turns an unknown one back into "all".
            Settings.Data["friendsMode"] = value;
            Settings.Save();
            // A forced refresh on the thread pool republishes presence under the new mode; the
            // setter neither waits for it nor sees its outcome.
            _ = Task.Run(() => Refresh(true)).ContinueWith(_ => { }, TaskScheduler.Default);
        }
    }

    public static FriendsView View()
    {
        // In the demo the pages get the preset view and nothing is fetched.
        if (Program.Demo && DemoView is { } demo) return demo;
        // Runs first so a view cached for a previous account is never returned.
        Mine();
        // Placeholder with empty lists: the code if known, dashed, and the current mode.
        var fresh = new FriendsView(Firebase.Configured, Account.SignedIn, ShowCode(_code ?? ""), Mode, [], [], [], "");
        // The cached view gets the current Mode copied in, because the setting may have changed
        // since it was built; when signed out the placeholder is returned even if a view is
        // cached.
        return _view is { } v && Account.SignedIn ? v with { Mode = Mode } : fresh;
    }

    /// <summary>Forgets what was cached of another account.</summary>
    static void Mine()
    {
        // Same uid: the cache stays; another uid or sign-out clears view and code, and a null view
        // makes the next Refresh run regardless of _at.
        if (_of == Account.Uid) return;
        (_of, _view, _code) = (Account.Uid, null, null);
    }

    /// <summary>
    /// "ABCD2345" becomes "ABCD-2345"; any other length, the empty string included, is returned
    /// unchanged.
    /// </summary>
    static string ShowCode(string code) => code.Length == 8 ? code[..4] + "-" + code[4..] : code;

    /// <summary>
    /// Ordinal order gives both members the same document id: Pair("b", "a") and Pair("a", "b")
    /// both give "a_b".
    /// </summary>
    static string Pair(string a, string b) => string.CompareOrdinal(a, b) < 0 ? a + "_" + b : b + "_" + a;

    /// <summary>This account's code, made (and claimed in codes/) the first time.</summary>
    public static async Task<string> MyCode()
    {
        var (uid, token, name) = await Hub.Member();
        Mine();
        // A code already known for this account is returned without any request.
        if (_code is not null) return ShowCode(_code);
        JsonNode? me = null;
        // NOT_FOUND means the account has no users document yet, which leaves the code empty and
        // starts the draws below.
        try { me = await Hub.Call(Firebase.Url("/users/" + uid), HttpMethod.Get, null, token); }
        catch (ServiceError e) when (e.Code == "NOT_FOUND") { }
        var code = Firebase.S(Firebase.FromFields(me?["fields"] as JsonObject), "code");
        // Up to five draws; each commit creates codes/{fresh} only if no document exists there and
        // writes the code into the presence document, so both land together or neither does.
        for (var tries = 0; code == "" && tries < 5; tries++)
        {
            var fresh = RandomNumberGenerator.GetString(Alphabet, 8);
            try
            {
                await Hub.Commit([
                    new JsonObject
                    {
                        // The code document maps back to the owner's uid and name, which Add reads
                        // to find who to ask.
                        ["update"] = new JsonObject { ["name"] = Firebase.Doc("codes/" + fresh), ["fields"] = Firebase.ToFields(new Dictionary<string, object?> { ["uid"] = uid, ["name"] = name }) },
                        ["currentDocument"] = new JsonObject { ["exists"] = false },
                    },
                    Presence(uid, name, new Dictionary<string, object?> { ["code"] = fresh }),
                ], token);
                // Set only after the commit succeeded; an EXISTS failure leaves code empty and the
                // loop draws again.
                code = fresh;
            }
            catch (ServiceError e) when (e.Code == "EXISTS") { }                       // taken: draw again
        }
        // After five taken draws the code is "", and that empty string is cached and returned
        // until Mine clears it.
        _code = code;
        return ShowCode(code);
    }

    /// <summary>Writes this account's presence, then reads its friendships and the friends' presence. Without force a
    /// view younger than half a minute is kept.</summary>
    public static async Task Refresh(bool force = false)
    {
        // In the demo with a preset view nothing is written or read.
        if (Program.Demo && DemoView is not null) return;
        Mine();
        // Skips the work, and Changed, while an unforced view is younger than Keep.
        if (!force && _view is not null && DateTime.UtcNow - _at < Keep) return;
        var (uid, token, name) = await Hub.Member();
        await Gate.WaitAsync();
        try
        {
            // Presence is written before friends are read, so every refresh also stamps this
            // account's "seen" on the server unless the mode is hidden.
            await Hub.Commit([Presence(uid, name, State())], token);
            // Finds every friendship whose members array holds this uid, pending or accepted; a
            // reply that is not an array counts as no rows.
            var rows = await Hub.Call(Firebase.Url(":runQuery"), HttpMethod.Post, new JsonObject
            {
                ["structuredQuery"] = new JsonObject
                {
                    ["from"] = new JsonArray(new JsonObject { ["collectionId"] = "friendships" }),
                    ["where"] = new JsonObject
                    {
                        ["fieldFilter"] = new JsonObject { ["field"] = new JsonObject { ["fieldPath"] = "members" }, ["op"] = "ARRAY_CONTAINS", ["value"] = Firebase.ToValue(uid) },
                    },
                },
            }, token) as JsonArray ?? [];
            // "seen" is stamped by the server's clock, so the local time is shifted by
            // Firebase.Skew before the two are compared.
            var now = DateTime.UtcNow + Firebase.Skew;
            List<Friend> friends = [];
            List<Request> incoming = [], outgoing = [];
            // Rows without a document's fields are dropped by OfType before the fields are
            // converted.
            foreach (var f in rows.Select(r => r?["document"]?["fields"] as JsonObject).OfType<JsonObject>().Select(Firebase.FromFields))
            {
                // The other member's uid; a friendship that lists only this uid is skipped.
                var other = Firebase.A(f, "members").FirstOrDefault(m => m != uid);
                if (other is null) continue;
                // The name each side stored in the friendship's names map, cleaned; "" when it is
                // missing.
                var otherName = f.GetValueOrDefault("names") is Dictionary<string, object?> names && names.GetValueOrDefault(other) is string n ? Account.CleanName(n) : "";
                var at = Firebase.Time(Firebase.S(f, "at"));
                // Not yet accepted: a request this account sent goes to outgoing, one sent by the
                // other side to incoming, and no presence is read for it.
                if (Firebase.S(f, "status") != "accepted")
                {
                    (Firebase.S(f, "from") == uid ? outgoing : incoming).Add(new Request(other, otherName, at));
                    continue;
                }
                Dictionary<string, object?> p = [];
                // One read per accepted friend; NOT_FOUND leaves p empty, so "seen" becomes
                // DateTime.MinValue and the friend shows offline.
                try { p = Firebase.FromFields((await Hub.Call(Firebase.Url("/users/" + other), HttpMethod.Get, null, token))?["fields"] as JsonObject); }
                catch (ServiceError e) when (e.Code == "NOT_FOUND") { }
                var seen = Firebase.Time(Firebase.S(p, "seen")) ?? DateTime.MinValue;
                // Seen 2 minutes ago keeps the stored state; seen 4 minutes ago gives "offline"
                // whatever was stored, and the next line maps any other stored value to "offline"
                // too.
                var state = now - seen < Live ? Firebase.S(p, "state") : "offline";
                if (state is not ("online" or "playing")) state = "offline";
                var game = state == "playing" ? Firebase.S(p, "game") : "";
                // The name in the friend's presence wins over the one stored in the friendship;
                // game, game name and "since" are kept only for the states they belong to.
                friends.Add(new Friend(other, Firebase.S(p, "name") is { Length: > 0 } pn ? Account.CleanName(pn) : otherName, state, game,
                    state == "playing" ? Firebase.S(p, "gameName") : "", state == "offline" ? null : Firebase.Time(Firebase.S(p, "since")), seen));
            }
            // Friends are sorted by name, case-insensitively in the current culture; requests keep
            // the order the query returned.
            _view = new FriendsView(true, true, ShowCode(_code ?? ""), Mode, [.. friends.OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase)], incoming, outgoing, "");
            // Stamped after the view is built, so Keep counts from the end of the refresh.
            _at = DateTime.UtcNow;
        }
        finally { Gate.Release(); }
        Changed?.Invoke();
    }

    /// <summary>What others may see of this account now.</summary>
    static Dictionary<string, object?> State()
    {
        // Only in mode "all" is a game reported: the first game in AppState.Games that Launcher
        // says is running.
        var playing = Mode == "all" ? AppState.Games.FirstOrDefault(g => Launcher.IsRunning(g.Def.Id)) : null;
        return new()
        {
            ["state"] = Mode == "hidden" ? "offline" : playing is null ? "online" : "playing",
            ["game"] = playing?.Def.Id ?? "", ["gameName"] = playing?.Def.Name ?? "",
            ["since"] = playing is null ? "" : (Launcher.StartedAt(playing.Def.Id) ?? DateTime.UtcNow).ToString("o"),
        };
    }

    static JsonObject Presence(string uid, string name, Dictionary<string, object?> fields)
    {
        // The caller's dictionary gets "name" added; the update mask lists only these keys, so
        // other fields of users/{uid}, such as "code", are left as they are.
        fields["name"] = name;
        return new JsonObject
        {
            ["update"] = new JsonObject { ["name"] = Firebase.Doc("users/" + uid), ["fields"] = Firebase.ToFields(fields) },
            ["updateMask"] = new JsonObject { ["fieldPaths"] = new JsonArray([.. fields.Keys.Select(k => (JsonNode?)k)]) },
            ["updateTransforms"] = Mode == "hidden" ? new JsonArray() : new JsonArray(Hub.ServerTime("seen")),   // hidden: no "last online"
        };
    }

    /// <summary>Asks the owner of a code to be friends: "sent", "accepted" when they had asked first, or "already";
    /// with their name.</summary>
    public static async Task<(string State, string Name)> Add(string code)
    {
        var (uid, token, name) = await Hub.Member();
        // Case and separators are dropped: "abcd-2345" and "ABCD 2345" both become "ABCD2345".
        var key = new string([.. code.ToUpperInvariant().Where(char.IsLetterOrDigit)]);
        if (key.Length != 8 || key.Any(c => !Alphabet.Contains(c))) throw new ServiceError("BAD_CODE");
        JsonNode? owner;
        try { owner = await Hub.Call(Firebase.Url("/codes/" + key), HttpMethod.Get, null, token); }
        catch (ServiceError e) when (e.Code == "NOT_FOUND") { throw new ServiceError("BAD_CODE"); }
        var o = Firebase.FromFields(owner?["fields"] as JsonObject);
        var other = Firebase.S(o, "uid");
        var otherName = Account.CleanName(Firebase.S(o, "name"));
        if (other == uid) throw new ServiceError("SELF");
        // One document per pair, whoever asks first.
        var id = Pair(uid, other);
        JsonNode? was = null;
        try { was = await Hub.Call(Firebase.Url("/friendships/" + id), HttpMethod.Get, null, token); }
        catch (ServiceError e) when (e.Code == "NOT_FOUND") { }
        var f = Firebase.FromFields(was?["fields"] as JsonObject);
        // Already friends: nothing is written.
        if (was is not null && Firebase.S(f, "status") == "accepted") return ("already", otherName);
        // The other side asked first, so asking back accepts their request.
        if (was is not null && Firebase.S(f, "from") == other)
        {
            await Accept(other);
            return ("accepted", otherName);
        }
        // A pending request from this account is left as it is, without another write.
        if (was is not null) return ("sent", otherName);
        // Creates the pending request only if the document still does not exist, with the server's
        // time in "at" and both names stored.
        await Hub.Commit([new JsonObject
        {
            ["update"] = new JsonObject
            {
                ["name"] = Firebase.Doc("friendships/" + id),
                ["fields"] = Firebase.ToFields(new Dictionary<string, object?>
                {
                    ["members"] = new List<string> { uid, other }, ["from"] = uid, ["status"] = "pending",
                    ["names"] = new Dictionary<string, object?> { [uid] = name, [other] = otherName },
                }),
            },
            ["updateTransforms"] = new JsonArray(Hub.ServerTime("at")),
            ["currentDocument"] = new JsonObject { ["exists"] = false },
        }], token);
        // Forced so the new request appears in the outgoing list at once.
        await Refresh(true);
        return ("sent", otherName);
    }

    public static async Task Accept(string uid)
    {
        // Only "status" and this account's entry in "names" are written, and the commit requires
        // the document to exist, so a request already withdrawn is not recreated.
        var (me, token, name) = await Hub.Member();
        await Hub.Commit([new JsonObject
        {
            ["update"] = new JsonObject
            {
                ["name"] = Firebase.Doc("friendships/" + Pair(me, uid)),
                ["fields"] = new JsonObject
                {
                    ["status"] = Firebase.ToValue("accepted"),
                    ["names"] = new JsonObject { ["mapValue"] = new JsonObject { ["fields"] = new JsonObject { [me] = Firebase.ToValue(name) } } },
                },
            },
            ["updateMask"] = new JsonObject { ["fieldPaths"] = new JsonArray("status", "names." + me) },
            ["updateTransforms"] = new JsonArray(Hub.ServerTime("at")),
            ["currentDocument"] = new JsonObject { ["exists"] = true },
        }], token);
        await Refresh(true);
    }

    /// <summary>Ends a friendship, or declines or takes back a request.</summary>
    public static async Task Remove(string uid)
    {
        var (me, token, _) = await Hub.Member();
        // The same delete ends a friendship, declines an incoming request or withdraws an outgoing
        // one, because Pair names the one document for both sides.
        await Hub.Commit([new JsonObject { ["delete"] = Firebase.Doc("friendships/" + Pair(me, uid)) }], token);
        await Refresh(true);
    }

    /// <summary>
    /// The two codes this class raises get their own messages; everything else goes to
    /// Firebase.Explain under "friends".
    /// </summary>
    public static string Explain(Exception e) => e switch
    {
        ServiceError { Code: "BAD_CODE" } => I18n.T("v11.cm.f.err.code"),
        ServiceError { Code: "SELF" } => I18n.T("v11.cm.f.err.self"),
        _ => Firebase.Explain("friends", e),
    };
}
