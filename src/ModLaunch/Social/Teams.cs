using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ModLaunch.Core;
using ModLaunch.Creator;

namespace ModLaunch.Social;

// Team lists, membership and shared projects. Every change is one Hub commit.
public static partial class Teams
{
    public const int MaxName = 40;
    public const int MaxAbout = 200;
    public const int MaxMembers = 25;
    public const int MaxMine = 5;
    public const int MaxScript = 100_000;
    private const string IdAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
    /// <summary>
    /// I, O, 0 and 1 are left out so a code read aloud is not misread; 32 symbols over 8 places
    /// give 2^40 possible codes. The self-test checks this.
    /// </summary>
    private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public static readonly string[] Colors =
    { "violet", "blue", "green", "orange", "pink", "cyan", "red", "yellow" };

    private static readonly SemaphoreSlim Gate = new(1);
    private static List<Team>? _mine;
    private static List<Team>? _invites;

    [GeneratedRegex("^[A-Z0-9]{2,5}$")]
    private static partial Regex TagRe();
    [GeneratedRegex("^[A-Z0-9]{8}$")]
    private static partial Regex CodeRe();
    [GeneratedRegex("[\\u0000-\\u001f\\u007f]")]
    private static partial Regex Control();
    [GeneratedRegex("\\s+")]
    private static partial Regex Spaces();

    // In-memory fixture used in demo mode in place of the Hub.
    internal static List<Team>? DemoMine { get; set; }
    internal static List<Team>? DemoInvites { get; set; }
    internal static Dictionary<string, List<TeamProject>>? DemoProjects { get; set; }
    internal const string DemoUid = "demo-me";

    /// <summary>Who the client treats as me: the demo member in demo, otherwise whoever is
    /// signed in.</summary>
    public static string Me => Program.Demo && DemoMine is not null ? DemoUid : Account.Uid;

    /// <summary>
    /// Never null: with nothing loaded a fresh empty list comes back, and adding to it stores
    /// nothing.
    /// </summary>
    public static List<Team> Mine => (Program.Demo ? DemoMine : null) ?? _mine ?? new();
    public static List<Team> Invites => (Program.Demo ? DemoInvites : null) ?? _invites ?? new();
    /// <summary>True once the first list has been read, or the demo lists are set.</summary>
    public static bool Loaded => (Program.Demo && DemoMine is not null) || _mine is not null;
    /// <summary>Fires after every list change so a visible page can repaint.</summary>
    public static event Action? Changed;

    private static string Tidy(string? value) => Spaces().Replace(Control().Replace(value ?? "", ""), " ").Trim();

    /// <summary>A tag suggested from a team name: the first letters of up to four words, or
    /// one word cut to five characters; padded from "DEV" when shorter than two.</summary>
    public static string SuggestTag(string name)
    {
        // Transliterate first; without it Cyrillic letters would all fall into the separator class
        // and the words would vanish. Split can yield empty strings at the ends, hence the filter.
        var words = Regex.Split(Translit(name).ToUpperInvariant(), "[^A-Z0-9]+")
            .Where(w => w != "").ToList();
        // Two words or more give initials, at most four ("Ночная студия" gives "NS"); one word is
        // taken whole and cut to five ("modders" gives "MODDE").
        var tag = words.Count >= 2 ? new string(words.Take(4).Select(w => w[0]).ToArray())
            : words.FirstOrDefault() ?? "";
        if (tag.Length > 5) tag = tag[..5];
        // "" becomes "DEV" and "X" becomes "XDE"; a two-letter tag is left alone.
        if (tag.Length < 2) tag = (tag + "DEV")[..3];
        return tag;
    }

    private static string Translit(string s)
    {
        // Entry i here stands for character i of the string below; both hold 33 entries, so adding
        // a letter to one needs the same position in the other. ъ and ь map to nothing.
        var letters = new[]
        { "a", "b", "v", "g", "d", "e", "e", "zh", "z", "i", "y", "k", "l", "m", "n",
          "o", "p", "r", "s", "t", "u", "f", "h", "c", "ch", "sh", "sch", "", "y", "", "e", "yu", "ya" };
        var cyrillic = "абвгдеёжзийклмнопрстуфхцчшщъыьэюя";
        var sb = new StringBuilder();
        // Lower-cased first, so capital Cyrillic letters match the table too.
        foreach (var ch in s.ToLowerInvariant())
        {
            var i = cyrillic.IndexOf(ch);
            sb.Append(i >= 0 ? letters[i] : ch.ToString());
        }
        return sb.ToString();
    }

    // used by tests and Check
    public static TeamDraft Normalize(TeamDraft d) => d with
    {
        Name = Tidy(d.Name), Tag = Tidy(d.Tag).ToUpperInvariant(),
        Color = Colors.Contains(d.Color) ? d.Color : Colors[0], About = Tidy(d.About)
    };

    /// <summary>Rule keys, empty when the draft is valid. The form shows the first key.
    /// Name must be non-empty after cleaning and at most MaxName chars; tag must match
    /// TagRe() (2-5 A-Z/0-9); about must be <= MaxAbout chars.</summary>
    public static List<string> Check(TeamDraft draft)
    {
        // Rules apply to the cleaned draft, so spaces and control characters do not count toward
        // lengths, and an unknown color never fails because Normalize replaces it with the first
        // color.
        var d = Normalize(draft);
        var bad = new List<string>();
        if (d.Name.Length == 0) bad.Add("v13.team.err.name");
        else if (d.Name.Length > MaxName) bad.Add("v13.team.err.nameLong");
        if (!TagRe().IsMatch(d.Tag)) bad.Add("v13.team.err.tag");
        if (d.About.Length > MaxAbout) bad.Add("v13.team.err.about");
        return bad;
    }

    /// <summary>Upper case, without spaces or dashes. Null if the shape is off,
    /// so the dialog can refuse before a round trip.</summary>
    public static string? CleanCode(string? input)
    {
        // Only whitespace and dashes are removed; any other stray character makes the shape fail,
        // so "ABCD-EFG!" gives null.
        var raw = Regex.Replace((input ?? "").ToUpperInvariant(), "[\\s-]", "");
        return CodeRe().IsMatch(raw) ? raw : null;
    }

    private static string NewId()
        => RandomNumberGenerator.GetString(IdAlphabet.AsSpan(), 20);

    private static string NewCode()
        => RandomNumberGenerator.GetString(CodeAlphabet.AsSpan(), 8);

    // an 8-char code shown as two groups of four
    public static string ShowCode(string code)
        => code.Length == 8 ? code[..4] + "-" + code[4..] : code;

    /// <summary>
    /// The id is the last path segment of the document name. A color outside Colors falls back to
    /// the first one, and only string entries of names are kept.
    /// </summary>
    private static Team FromDoc(JsonObject doc)
    {
        var f = Firebase.FromFields(doc["fields"] as JsonObject);
        var names = f.TryGetValue("names", out var x) && x is Dictionary<string, object?> m
            ? m.Where(kv => kv.Value is string).ToDictionary(kv => kv.Key, kv => Account.CleanName((string)kv.Value!))
            : new Dictionary<string, string>();
        var name = doc.Str("name") ?? "";
        return new Team(name[(name.LastIndexOf('/') + 1)..], Tidy(Firebase.S(f, "name")),
            Firebase.S(f, "tag"), Colors.Contains(Firebase.S(f, "color")) ? Firebase.S(f, "color") : Colors[0],
            Tidy(Firebase.S(f, "about")), Firebase.S(f, "owner"), Firebase.A(f, "members"),
            names, Firebase.A(f, "invites"), Firebase.S(f, "code"),
            Firebase.Time(Firebase.S(f, "created")), Firebase.Time(Firebase.S(f, "updated")));
    }

    /// <summary>Teams one account sees: its own (members) or invitations.</summary>
    private static async Task<List<Team>> Query(string field, string uid, string token)
    {
        var rows = await Hub.Call(Firebase.Url(":runQuery"), HttpMethod.Post, new JsonObject
        {
            ["structuredQuery"] = new JsonObject
            {
                ["from"] = new JsonArray(new JsonObject { ["collectionId"] = "teams" }),
                ["where"] = new JsonObject { ["fieldFilter"] = new JsonObject
                {
                    ["field"] = new JsonObject { ["fieldPath"] = field },
                    ["op"] = "ARRAY_CONTAINS",
                    ["value"] = new JsonObject { ["stringValue"] = uid }
                }},
                ["limit"] = 20
            }
        }, token) as JsonArray ?? new JsonArray();
        // Oldest team first; a team without a created time sorts last.
        return rows.Select(r => r?["document"] as JsonObject)
            .OfType<JsonObject>().Select(FromDoc)
            .OrderBy(t => t.Created ?? DateTime.MaxValue).ToList();
    }

    /// <summary>Reads both lists again. A failure keeps the old lists - a flaky network
    /// must not empty the screen - and rethrows so the caller can say it is stale.</summary>
    public static async Task Refresh()
    {
        // In demo the fixture lists stand; nothing is read.
        if (Program.Demo && DemoMine is not null) return;
        await Gate.WaitAsync();
        try
        {
            var (uid, token, _) = await Hub.Member();
            // The gate keeps two refreshes from interleaving their assignments; Changed fires only
            // after it is released.
            _mine = await Query("members", uid, token);
            // Drop the invitations already answered.
            _invites = (await Query("invites", uid, token)).Where(t => !t.Members.Contains(uid)).ToList();
        }
        finally { Gate.Release(); }
        Changed?.Invoke();
    }

    /// <summary>Stores one team locally in mine and out of invites, so every page that
    /// reads either list sees the change without waiting for the next refresh.</summary>
    private static void Put(Team t)
    {
        // A new list replaces the old one instead of being edited in place, so a page still
        // enumerating the previous Mine never sees it change under it.
        var mine = new List<Team>(_mine ?? new());
        var i = mine.FindIndex(x => x.Id == t.Id);
        if (i >= 0) mine[i] = t; else mine.Add(t);
        _mine = mine;
        _invites = (_invites ?? new()).Where(x => x.Id != t.Id).ToList();
        Changed?.Invoke();
    }

    /// <summary>Removes a team everywhere it is listed locally - left, deleted, or invite answered.</summary>
    private static void Drop(string id)
    {
        _mine = (_mine ?? new()).Where(x => x.Id != id).ToList();
        _invites = (_invites ?? new()).Where(x => x.Id != id).ToList();
        Changed?.Invoke();
    }

    private static async Task<Team> Load(string id, string token)
        => FromDoc(await Hub.Call(Firebase.Url("/teams/" + id), HttpMethod.Get, null, token)
            as JsonObject ?? throw new ServiceError("NOT_FOUND"));

    /// <summary>Only schema fields. No session name, token, url or request path is ever stored.</summary>
    private static Dictionary<string, object?> Fields(Team t) => new()
    {
        ["name"] = t.Name, ["tag"] = t.Tag, ["color"] = t.Color, ["about"] = t.About,
        ["owner"] = t.Owner, ["members"] = t.Members, ["names"] = t.Names,
        ["invites"] = t.Invites, ["code"] = t.Code
    };

    /// <summary>
    /// Keys must be names from Fields; an unknown key throws KeyNotFoundException and a repeated
    /// one throws ArgumentException. The exists precondition makes a create fail on an id already
    /// taken and an edit fail on a deleted team.
    /// </summary>
    private static JsonObject Write(Team t, IEnumerable<string> keys, bool create = false)
    {
        var all = Fields(t);
        var subset = keys.ToDictionary(k => k, k => all[k]);
        var w = new JsonObject
        {
            ["update"] = new JsonObject { ["name"] = Firebase.Doc("teams/" + t.Id), ["fields"] = Firebase.ToFields(subset) },
            ["updateTransforms"] = create
                ? new JsonArray(Hub.ServerTime("created"), Hub.ServerTime("updated"))
                : new JsonArray(Hub.ServerTime("updated")),
            ["currentDocument"] = new JsonObject { ["exists"] = !create }
        };
        // A create carries every field; an edit names its fields so the rest of the document stays.
        if (!create) w["updateMask"] = new JsonObject { ["fieldPaths"] = new JsonArray(subset.Keys.Select(k => (JsonNode)k).ToArray()) };
        return w;
    }

    /// <summary>
    /// exists=false makes the whole commit fail when the code document already exists, so two teams
    /// never share one code.
    /// </summary>
    private static JsonObject CodeWrite(string code, string team, string owner) => new()
    {
        ["update"] = new JsonObject
        {
            ["name"] = Firebase.Doc("teamcodes/" + code),
            ["fields"] = Firebase.ToFields(new Dictionary<string, object?> { ["team"] = team, ["owner"] = owner })
        },
        ["currentDocument"] = new JsonObject { ["exists"] = false }
    };

    private static JsonObject Delete(string doc) => new() { ["delete"] = Firebase.Doc(doc) };

    public static async Task<Team> Create(TeamDraft draft)
    {
        var bad = Check(draft);
        if (bad.Count >= 1) throw new ArgumentException(I18n.T(bad[0], ("n", MaxName)));
        var d = Normalize(draft);
        var (uid, token, name) = await Hub.Member();
        // The limit check below needs the real list, so the first create reads it if it has never
        // been loaded.
        if (_mine == null) await Refresh();
        if (Mine.Count >= MaxMine) throw new ServiceError("TOO_MANY");
        var t = new Team(NewId(), d.Name, d.Tag, d.Color, d.About, uid, new() { uid },
            new() { [uid] = name }, new(), NewCode(), null, null);
        // The code's document rides the same commit, so nobody can hold a code that points
        // at a team the database refused.
        await Hub.Commit(new JsonArray(Write(t, Fields(t).Keys, true), CodeWrite(t.Code, t.Id, uid)), token);
        // Local time until the next read - the saved document holds the server's.
        var now = DateTime.UtcNow + Firebase.Skew;
        t = t with { Created = now, Updated = now };
        Put(t);
        return t;
    }

    /// <summary>Owner only.</summary>
    public static async Task<Team> Edit(Team t, TeamDraft draft)
    {
        var bad = Check(draft);
        if (bad.Count >= 1) throw new ArgumentException(I18n.T(bad[0], ("n", MaxName)));
        var d = Normalize(draft);
        var token = (await Hub.Member()).Token;
        // Only these four fields are written; owner, members and the code stay as stored.
        var changed = t with { Name = d.Name, Tag = d.Tag, Color = d.Color, About = d.About };
        await Hub.Commit(new JsonArray(Write(changed, ["name", "tag", "color", "about"])), token);
        Put(changed);
        return changed;
    }

    /// <summary>New invitation code. The old one stops working in the same commit.</summary>
    public static async Task<Team> NewCode(Team t)
    {
        var (uid, token, _) = await Hub.Member();
        var changed = t with { Code = NewCode() };
        // Writing the new code, deleting the old code document and creating the new one go in one
        // commit, so either all happen or none.
        await Hub.Commit(new JsonArray(Write(changed, ["code"]),
            Delete("teamcodes/" + t.Code), CodeWrite(changed.Code, t.Id, uid)), token);
        Put(changed);
        return changed;
    }

    /// <summary>Joins by code. Entering the code of one of your own teams just returns it.</summary>
    public static async Task<Team> Join(string input)
    {
        var code = CleanCode(input) ?? throw new ServiceError("BAD_CODE");
        var (uid, token, name) = await Hub.Member();
        JsonObject f;
        // An empty body is treated like an unknown code.
        try { f = await Hub.Call(Firebase.Url("/teamcodes/" + code), HttpMethod.Get, null, token) as JsonObject ?? throw new ServiceError("BAD_CODE"); }
        // An unknown code reads back as a bad code.
        catch (ServiceError e) when (e.Code == "NOT_FOUND") { throw new ServiceError("BAD_CODE"); }
        var id = Firebase.S(Firebase.FromFields(f["fields"] as JsonObject), "team");
        // An existing membership returns the local copy with no write.
        return Mine.FirstOrDefault(t => t.Id == id) ?? await Enter(id, uid, token, name, code);
    }

    public static async Task<Team> Accept(Team invite)
    {
        var (uid, token, name) = await Hub.Member();
        return await Enter(invite.Id, uid, token, name, null);
    }

    // A map key in an updateMask is quoted in backticks, so a backtick is dropped from the uid.
    private static JsonObject Values(params string[] values)
        => new() { ["values"] = new JsonArray(values.Select(v => Firebase.ToValue(v)).ToArray()) };
    /// <summary>
    /// Example: "abc" becomes names.`abc`.
    /// </summary>
    private static string NameField(string uid) => "names.`" + uid.Replace("`", "") + "`";

    private static async Task<Team> Enter(string id, string uid, string token, string name, string? code)
    {
        // Counted against the local list, before anything is written.
        if (Mine.Count >= MaxMine) throw new ServiceError("TOO_MANY");
        // The transforms add this member and drop the invitation without replacing either list.
        var set = new JsonObject { ["names"] = new JsonObject { ["mapValue"] = new JsonObject { ["fields"] = new JsonObject { [uid] = Firebase.ToValue(name) } } } };
        var touched = new JsonArray(NameField(uid));
        // Only a join by code sends joined; accepting an invitation sends no code.
        if (code is not null) { set["joined"] = Firebase.ToValue(code); touched.Add("joined"); }
        var write = new JsonObject
        {
            ["update"] = new JsonObject { ["name"] = Firebase.Doc("teams/" + id), ["fields"] = set },
            ["updateMask"] = new JsonObject { ["fieldPaths"] = touched },
            ["updateTransforms"] = new JsonArray(
                new JsonObject { ["fieldPath"] = "members", ["appendMissingElements"] = Values(uid) },
                new JsonObject { ["fieldPath"] = "invites", ["removeAllFromArray"] = Values(uid) },
                Hub.ServerTime("updated")),
            ["currentDocument"] = new JsonObject { ["exists"] = true }
        };
        try { await Hub.Commit(new JsonArray(write), token); }
        catch (ServiceError e) when (e.Code == "DENIED" && code != null) { throw new ServiceError("FULL_OR_CODE"); }
        // Read back from the server, because the final members and invites lists come from the
        // server-side transforms.
        var t = await Load(id, token);
        Put(t);
        return t;
    }

    /// <summary>Removes the invitation.</summary>
    public static async Task Decline(Team invite)
    {
        var (uid, token, _) = await Hub.Member();
        // Empty fields and an empty mask write no fields; only the invites transform and the
        // update time apply.
        var write = new JsonObject
        {
            ["update"] = new JsonObject { ["name"] = Firebase.Doc("teams/" + invite.Id), ["fields"] = new JsonObject() },
            ["updateMask"] = new JsonObject { ["fieldPaths"] = new JsonArray() },
            ["updateTransforms"] = new JsonArray(new JsonObject { ["fieldPath"] = "invites", ["removeAllFromArray"] = Values(uid) }, Hub.ServerTime("updated")),
            ["currentDocument"] = new JsonObject { ["exists"] = true }
        };
        await Hub.Commit(new JsonArray(write), token);
        Drop(invite.Id);
    }

    /// <summary>Owner only. Adds one pending invitation; a member or an already invited
    /// friend leaves the team as it is.</summary>
    public static async Task<Team> Invite(Team t, string friendUid)
    {
        // Nothing is written for a member or an existing invitee; the same instance comes back
        // without a round trip.
        if (t.Members.Contains(friendUid) || t.Invites.Contains(friendUid)) return t;
        // Pending invitations count toward the limit: 20 members and 5 invitations already make
        // 25, so the next invite is FULL.
        if (t.Members.Count + t.Invites.Count >= MaxMembers) throw new ServiceError("FULL");
        var token = (await Hub.Member()).Token;
        var changed = t with { Invites = [.. t.Invites, friendUid] };
        await Hub.Commit(new JsonArray(Write(changed, ["invites"])), token);
        Put(changed);
        return changed;
    }

    /// <summary>Owner only; the owner never goes through this. Also clears a pending invitation.</summary>
    public static async Task<Team> Kick(Team t, string uid)
    {
        // Kicking the owner is a no-op that returns the team unchanged.
        if (uid == t.Owner) return t;
        var token = (await Hub.Member()).Token;
        var changed = t with
        {
            Members = t.Members.Where(m => m != uid).ToList(),
            Names = new(t.Names), Invites = t.Invites.Where(i => i != uid).ToList()
        };
        changed.Names.Remove(uid);
        // The whole names map is in the mask, so the stored map becomes this copy without the
        // kicked uid.
        await Hub.Commit(new JsonArray(Write(changed, ["members", "names", "invites"])), token);
        Put(changed);
        return changed;
    }

    /// <summary>An owner leaving deletes the whole team and every project it keeps.</summary>
    public static async Task Leave(Team t)
    {
        var (uid, token, _) = await Hub.Member();
        if (uid == t.Owner)
        {
            // Only the projects that could be listed are deleted; a failed listing does not
            // stop the team going.
            var deletes = new JsonArray();
            // Projects reads a single page of at most 100 documents.
            try { foreach (var p in await Projects(t)) deletes.Add(Delete("teams/" + t.Id + "/projects/" + p.Id)); }
            catch (ServiceError) { /* what was listed will do */ }
            // The code document goes in the same commit as the team, so a deleted team leaves no
            // code that still resolves.
            deletes.Add(Delete("teamcodes/" + t.Code));
            deletes.Add(Delete("teams/" + t.Id));
            await Hub.Commit(deletes, token);
        }
        else
        {
            var write = new JsonObject
            {
                ["update"] = new JsonObject { ["name"] = Firebase.Doc("teams/" + t.Id), ["fields"] = new JsonObject() },
                ["updateMask"] = new JsonObject { ["fieldPaths"] = new JsonArray(NameField(uid)) },
                ["updateTransforms"] = new JsonArray(new JsonObject { ["fieldPath"] = "members", ["removeAllFromArray"] = Values(uid) }, Hub.ServerTime("updated")),
                ["currentDocument"] = new JsonObject { ["exists"] = true }
            };
            await Hub.Commit(new JsonArray(write), token);
        }
        Drop(t.Id);
    }

    /// <summary>Document id for a project: its local id with everything outside letters,
    /// digits, '_' and '-' turned into '-', at most 64 chars, "project" when empty.</summary>
    public static string ProjectId(Project p)
    {
        var safe = Regex.Replace(p.Id, "[^A-Za-z0-9_-]", "-");
        // Example: "my proj.v2" becomes "my-proj-v2"; an empty id becomes "project".
        return safe is not { Length: > 0 } ? "project"
            : safe.Length <= 64 ? safe : safe[..64];
    }

    /// <summary>Projects the team shares, readable by every member, newest first.</summary>
    public static async Task<List<TeamProject>> Projects(Team t)
    {
        // A team missing from the demo fixture has no projects.
        if (Program.Demo && DemoProjects is not null) return DemoProjects.GetValueOrDefault(t.Id) ?? new();
        var token = (await Hub.Member()).Token;
        var base_ = Firebase.Url("/teams/" + t.Id + "/projects");
        // Only one page of at most 100 documents is read.
        var docs = await Hub.Call(base_ + "&pageSize=100", HttpMethod.Get, null, token);
        var rows = docs?["documents"] as JsonArray ?? [];
        return rows.OfType<JsonObject>().Select(doc =>
        {
            var f = Firebase.FromFields(doc["fields"] as JsonObject);
            var name = doc.Str("name") ?? "";
            return new TeamProject(name[(name.LastIndexOf('/') + 1)..], Tidy(Firebase.S(f, "name")),
                Firebase.S(f, "game"), Firebase.S(f, "version"),
                Firebase.S(f, "by"), Account.CleanName(Firebase.S(f, "byName")),
                Firebase.S(f, "script"), Firebase.Time(Firebase.S(f, "updated")));
        }).OrderByDescending(p => p.Updated).ToList();
    }

    /// <summary>Shares a copy of the local project. A different project with the same name
    /// gets its own document; this one is replaced.</summary>
    public static async Task Share(Team t, Project p)
    {
        var script = File.ReadAllText(p.Script);
        // Refused here first, so an oversized script never goes out.
        if (script.Length > MaxScript) throw new ServiceError("TOO_BIG");
        var (uid, token, name) = await Hub.Member();
        var d = new Dictionary<string, object?>
        {
            ["name"] = Tidy(p.Name) is { Length: > 0 } n ? (n.Length > 60 ? n[..60] : n) : "Project",
            ["game"] = p.Game.Length > 60 ? p.Game[..60] : p.Game,
            ["version"] = p.Version.Length > 24 ? p.Version[..24] : p.Version,
            ["by"] = uid, ["byName"] = name, ["script"] = script
        };
        // With no mask and no precondition, this creates the document or replaces it whole.
        var w = new JsonObject
        {
            ["update"] = new JsonObject
            {
                ["name"] = Firebase.Doc("teams/" + t.Id + "/projects/" + ProjectId(p)),
                ["fields"] = Firebase.ToFields(d)
            },
            ["updateTransforms"] = new JsonArray(Hub.ServerTime("updated"))
        };
        await Hub.Commit(new JsonArray(w), token);
    }

    public static async Task Unshare(Team t, TeamProject p)
    {
        var token = (await Hub.Member()).Token;
        await Hub.Commit(new JsonArray(Delete("teams/" + t.Id + "/projects/" + p.Id)), token);
    }

    /// <summary>Copies a team project into the local projects folder.</summary>
    public static Project Take(TeamProject p)
    {
        // Matched through ProjectId, so a project shared from this machine and taken back
        // overwrites the same local project.
        var have = ModLaunch.Creator.Projects.List().FirstOrDefault(x => ProjectId(x) == p.Id);
        if (have is null) return ModLaunch.Creator.Projects.Create(p.Name, p.Script);
        ModLaunch.Creator.Projects.Save(have, p.Script);
        return ModLaunch.Creator.Projects.Get(have.Id) ?? have;
    }

    /// <summary>Turns whatever came back into one sentence the player can act on.</summary>
    public static string Explain(Exception e) => e switch
    {
        ServiceError { Code: "SIGN_IN" } => I18n.T("v13.team.err.signIn"),
        ServiceError { Code: "BAD_CODE" } => I18n.T("v13.team.err.code"),
        ServiceError { Code: "FULL_OR_CODE" } => I18n.T("v13.team.err.fullOrCode", ("n", MaxMembers)),
        ServiceError { Code: "FULL" } => I18n.T("v13.team.err.full", ("n", MaxMembers)),
        ServiceError { Code: "TOO_MANY" } => I18n.T("v13.team.err.tooMany", ("n", MaxMine)),
        ServiceError { Code: "TOO_BIG" } => I18n.T("v13.team.err.tooBig"),
        // Refused by the backend
        ServiceError { Code: "DENIED" } => I18n.T(Account.Owner ? "v13.team.err.denied.owner" : "v13.team.err.down"),
        // Configuration and server detail are shown to the owner only.
        ServiceError { Code: "NOT_CONFIGURED" } when Account.Owner => I18n.T("v11.cm.err.config.owner"),
        ServiceError { Message: var m } when Account.Owner => I18n.T("v11.cm.err.server", ("reason", m)),
        ServiceError => I18n.T("v13.team.err.down"),
        ArgumentException a => a.Message,
        _ => I18n.T("v13.team.err.down"),
    };

    [SelfTest]
    private static string TeamsDraftsChecked()
    {
        if (Check(new("  Студия   Ночь ", "nite", "violet", "")).Count != 0) throw new("valid draft rejected");
        var d = Normalize(new(" a\u0007b ", "ab", "nope", "x"));
        if (d is null || d.Name != "ab" || d.Tag != "AB" || d.Color != "violet") throw new("normalize");
        // Each draft breaks one rule: empty name, short tag, long tag, tag with a dash,
        // 41-character name, 201-character about.
        TeamDraft[] bad = { new("", "AB", "blue", ""), new("x", "A", "blue", ""), new("x", "TOOLONG", "blue", ""),
            new("x", "A-B", "blue", ""), new(new string('x', 41), "AB", "blue", ""), new("x", "AB", "blue", new('y', 201)) };
        for (var i = 0; i < bad.Length; i++) if (Check(bad[i]).Count == 0) throw new("bad draft accepted: " + bad[i]);

        if (SuggestTag("Ночная студия") != "NS" || SuggestTag("modders") != "MODDE" || SuggestTag("x") != "XDE")
            throw new("tag " + SuggestTag("Ночная студия") + "/" + SuggestTag("modders") + "/" + SuggestTag("x"));

        if (CleanCode("abcd-efgh") != "ABCDEFGH" || CleanCode(" ab cd ef gh ") != "ABCDEFGH"
            || CleanCode("abc") != null || CleanCode("ABCD-EFG!") != null) throw new("code");
        var code = NewCode();
        // A fresh code must survive CleanCode, hold no ambiguous characters and show with a dash
        // after four characters.
        if (CleanCode(code) != code || code.IndexOfAny(['0', 'O', '1', 'I']) >= 0 || ShowCode(code)[4] != '-') throw new("new code " + code);

        // Owner writes a snapshot minus the member - the mask must name exactly what changed
        var t = new Team("T".PadRight(20, 'x'), "n", "AB", "blue", "", "o", ["o"],
            new() { ["o"] = "Owner" }, ["me"], "ABCDEFGH", null, null);
        var c = t with { Members = ["o"] };
        // The mask must name exactly the three keys passed in, and names must still go out as a
        // map.
        var w = Write(c, ["members", "names", "invites"]);
        if (w["updateMask"]!["fieldPaths"]!.AsArray().Count != 3 || w["update"]!["fields"]!["names"]!["mapValue"] is null) throw new("owner write");
        if (NameField("abc") != "names.`abc`") throw new("name field path");
        return "drafts, tags, codes and writes checked";
    }
}
