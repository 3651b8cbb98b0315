using ModLaunch.Core;
using ModLaunch.Features;
using System.Linq;
using System.Net;
using System.Text.Json.Nodes;

namespace ModLaunch.Social;

/// <summary>What is different between your setup on this PC and your owned PC(s).</summary>
public sealed record CloudDiff(
    List<(GameState Game, bool Loader, List<SetupMod> Mods)> Here,   //missing mods here
    List<(string Id, string Name, int Mods)> NotFound,               //other PCs' games this one does not have
    string Device,                                                   //most recent other PC
    DateTime At,                                                     //when it last synced
    UiConfig? Style)                                                 //that PC's theme, if different
{
    public int Mods => Here.Sum(h => h.Mods.Count);
    public bool Empty => Here.Count == 0 && NotFound.Count == 0 && Style is null;
}


/// <summary>
/// The owned-account cloud profile - ONE JSON document per account in Firestore.
/// A device keeps its own game setup under its own id and merges the
/// badges/rewards object-wise, so neither PC overwrites the other's progress.
/// Only while play sync is on and the account is signed in.
/// </summary>
public static class CloudProfile
{
    public static bool On => Settings.Data.Bool("cloudSync", true);

    /// <summary>A stable per-PC id, created on first use.</summary>
    public static string DeviceId
    {
        get
        {
            var existing = Settings.Data.Str("deviceId");
            if (!string.IsNullOrEmpty(existing)) return existing!;
            // 16 hex characters taken from the GUID's "N" form.
            var id = Guid.NewGuid().ToString("N")[..16];
            Settings.Data["deviceId"] = id;              //setting only - no backup, no sync
            Settings.Save();
            return id;
        }
    }

    /// <summary>When this PC last wrote the cloud profile (UTC ISO), for the account page.</summary>
    public static string? LastSync => Settings.Data.Str("cloudSyncedAt");

    private static async Task<(string Uid, string Token)> Auth()
    {
        if (!Firebase.Configured) throw new ServiceError("NOT_CONFIGURED");
        if (!Account.SignedIn) throw new ServiceError("SIGN_IN");
        return await Account.Token();
    }

    public static async Task<JsonObject?> Fetch()
    {
        var (uid, token) = await Auth();
        var r = await Firebase.Send(Firebase.Url("/cloud/" + uid), HttpMethod.Get, null, token, null);
        if (r.Status == HttpStatusCode.NotFound) return null;
        if ((int)r.Status is < 200 or >= 300) throw new ServiceError(r.Status == HttpStatusCode.Forbidden ? "DENIED" : "SERVER", Firebase.Reason(r));
        // The whole profile is stored as one JSON string in the document's "data" field.
        return JsonNode.Parse(Firebase.S(Firebase.FromFields(r.Body?["fields"] as JsonObject), "data")) as JsonObject;
    }

    /// <summary>This PC's part of the cloud profile, merged into what is there already.</summary>
    public static JsonObject Build(JsonObject? cloud)
    {
        var games = new JsonObject();
        // Minecraft is left out, as is any game not found or without a registry. Games with no
        // mods are dropped too.
        foreach (var g in AppState.Games.Where(g => g.Status == Detect.Found && !g.Def.IsMinecraft && g.Registry != null))
        {
            List<SetupMod> mods;
            try { mods = ModSetup.Capture(g.Registry!); } catch { continue; }
            if (mods.Count == 0) continue;
            games[g.Def.Id] = new JsonObject
            {
                ["name"] = g.Def.Name,
                ["loader"] = g.LoaderInstalled,
                ["mods"] = ModSetup.ToJson(mods),
            };
        }
        var at = DateTime.UtcNow.ToString("o");
        // The cloud's nodes already have a parent, and System.Text.Json refuses to attach a node
        // twice, so the devices object is cloned.
        var devices = cloud?["devices"] is JsonObject d ? (JsonObject)d.DeepClone() : new JsonObject();
        devices[DeviceId] = new JsonObject
        {
            ["name"] = Environment.MachineName,
            ["at"] = at,
            ["games"] = games,
            //build times, so a friend can see how quickly a setup was finished
            ["builds"] = BuildTime.Snapshot(),
        };
        //keep only the newest few - the profile is tiny but tidy anyway
        foreach (var id in devices.OrderByDescending(d => d.Value.Str("at")).Skip(6).Select(d => d.Key).ToList())
            devices.Remove(id);

        return new JsonObject
        {
            ["v"] = 2,
            ["device"] = DeviceId,
            ["at"] = at,
            ["devices"] = devices,
            ["profile"] = MergeProfile(cloud?["profile"] as JsonObject, Settings.Data.Obj("profile")),
            ["style"] = Configs.Capture(I18n.T("v10.cloud.styleName", ("pc", Environment.MachineName)), null),
        };
    }

    /// <summary>The newest OTHER PC's record, if there is one.</summary>
    public static (string Id, JsonObject Record)? Other(JsonObject cloud)
    {
        var devices = cloud["devices"] as JsonObject ?? new JsonObject();
        // This PC is never its own "other", and the newest remaining PC by "at" wins.
        return devices.Where(d => d.Key != DeviceId && d.Value is JsonObject)
            .OrderByDescending(d => d.Value.Str("at"))
            .Select(d => ((string Id, JsonObject Record)?)(d.Key, (JsonObject)d.Value!))
            .FirstOrDefault();
    }

    /// <summary>The two PCs' profiles merged - badges/rewards as a union, the rest best-effort.</summary>
    public static JsonObject MergeProfile(JsonObject? a, JsonObject b)
    {
        // b's values win on shared keys, and a only fills keys b lacks. After that, seen and days
        // are unions of both.
        var m = (JsonObject)b.DeepClone();
        if (a is null) return m;
        foreach (var (k, v) in a)
        {
            if (!m.ContainsKey(k) && v != null) m[k] = v.DeepClone();
        }
        MergeUnique(m, a, "seen");
        MergeUnique(m, a, "days");
        //do not carry another PC's client-side case suspense state into this one - it is just what
        //was on screen there, and would pop that PC's case open a second time over here
        m.Remove("cases");
        return m;
    }

    internal static void MergeUnique(JsonObject into, JsonObject? from, string key)
    {
        if (from?[key] is not JsonArray b) return;
        if (into[key] is not JsonArray a) a = new JsonArray();
        // Entries are compared as text, so ["x"] merged with ["x","y"] gives ["x","y"].
        var have = a.Select(n => n?.ToString()).ToHashSet();
        foreach (var n in b)
        {
            var s = n?.ToString();
            if (s != null && have.Add(s)) a.Add(JsonValue.Create(s));
        }
        into[key] = a.DeepClone();
    }

    /// <summary>What changed between the cloud this PC last saw and now (shown ONCE).</summary>
    public static CloudDiff Compare(JsonObject cloud)
    {
        var here = new List<(GameState, bool, List<SetupMod>)>();
        var notFound = new List<(string, string, int)>();

        var other = Other(cloud);
        var games = other?.Record["games"] as JsonObject ?? new JsonObject();
        foreach (var (id, node) in games)
        {
            if (node is not JsonObject g) continue;
            // Mods whose source is "file" are left out of both the missing list and the not-found
            // counts.
            var mods = ModSetup.FromJson(g["mods"] as JsonArray).Where(m => m.Source != "file").ToList();
            if (mods.Count == 0) continue;
            var gs = AppState.Games.FirstOrDefault(x => x.Def.Id == id);
            if (gs is null || gs.Status != Detect.Found || gs.Registry is null)
                notFound.Add((id, g.Str("name") ?? id, mods.Count));
            else
            {
                var missing = ModSetup.Differences(gs.Registry, mods).Missing;
                // The loader counts as missing only when the other PC had it and this one does
                // not.
                var loader = !gs.LoaderInstalled && g.Bool("loader");
                if (missing.Count > 0 || loader) here.Add((gs, loader, missing));
            }
        }

        UiConfig? style = null;
        // A style is offered only when another PC wrote the document last.
        if (cloud.Str("device") != DeviceId)
        {
            var raw = cloud.Str("style");
            if (!string.IsNullOrEmpty(raw))
            {
                var s = Configs.Parse(raw!, "cloud");
                // An accent missing from the other style does not count as a difference.
                if (s.Get("theme") != Look.Theme || s.Get("accent")?.Equals(Look.Accent, StringComparison.OrdinalIgnoreCase) == false)
                    style = s with { Id = "cloud", Name = s.Name };
            }
        }

        // With no other PC the time is DateTime.MinValue.
        var at = DateTime.TryParse(other?.Record.Str("at"), null, System.Globalization.DateTimeStyles.RoundtripKind, out var t) ? t : DateTime.MinValue;
        return new CloudDiff(here, notFound, other?.Record.Str("name") ?? "", at, style);
    }

    /// <summary>Write this PC's part of the cloud profile.</summary>
    public static async Task Push(JsonObject? cloud)
    {
        var (uid, token) = await Auth();
        var json = Build(cloud).ToJsonString();
        // The size is checked on the serialized string before anything is sent.
        if (json.Length > 900_000) throw new ServiceError("TOO_BIG");
        var body = new JsonObject { ["fields"] = Firebase.ToFields(new Dictionary<string, object?> { ["data"] = json, ["device"] = DeviceId }) };
        var r = await Firebase.Send(Firebase.Url("/cloud/" + uid), HttpMethod.Patch, body, token, null);
        if ((int)r.Status is < 200 or >= 300) throw new ServiceError(r.Status == HttpStatusCode.Forbidden ? "DENIED" : "SERVER", Firebase.Reason(r));
        // The sync time is recorded only after the write succeeded.
        Settings.Data["cloudSyncedAt"] = DateTime.UtcNow.ToString("o");
        Settings.Save();
    }

    /// <summary>Bring another PC's progress over - badges/rewards only, mods are still ask-first.</summary>
    public static void TakeProfile(JsonObject cloud)
    {
        var devices = cloud["devices"] as JsonObject ?? new JsonObject();
        foreach (var (id, node) in devices)
            if (id != DeviceId && node?["builds"] is JsonObject b) BuildTime.Adopt(b);
        if (cloud["profile"] is not JsonObject theirs) return;
        // Here the cloud is a and local is b: local values win, the cloud fills gaps, seen and
        // days are unioned, and cases are dropped.
        Settings.Data["profile"] = MergeProfile(theirs, Settings.Data.Obj("profile"));
        Settings.Save();
    }

    /// <summary>True when the cloud holds something this PC has not seen yet.</summary>
    public static bool ShouldOffer(JsonObject cloud, CloudDiff diff)
        => !diff.Empty && Settings.Data.Str("cloudDismissed") != Stamp(cloud);

    /// <summary>
    /// The stamp ignores this PC's own pushes: its device entry is excluded from Other, and the
    /// top-level "at" counts only when another PC wrote last. A dismissal therefore holds until
    /// another PC syncs.
    /// </summary>
    private static string Stamp(JsonObject cloud) => (Other(cloud)?.Record.Str("at") ?? "") + "|" + (cloud.Str("device") != DeviceId ? cloud.Str("at") ?? "" : "");

    public static void Dismiss(JsonObject cloud) { Settings.Data["cloudDismissed"] = Stamp(cloud); Settings.Save(); }

    [SelfTest]
    static string CloudProfileMergesRewards()
    {
        // a plays the cloud and b this PC. frame exists only in a, so it must survive, and b's
        // cases must be removed.
        var a = JsonNode.Parse("{\"frame\":\"gold\",\"seen\":[\"x\"],\"days\":[\"2026-10-19\"]}") as JsonObject;
        var b = JsonNode.Parse("{\"seen\":[\"y\"],\"days\":[\"2026-10-20\"],\"cases\":{\"opened\":[\"a:2\"]}}") as JsonObject;
        var m = CloudProfile.MergeProfile(a, b);
        if (m.Str("frame") != "gold") throw new Exception("frame lost");
        if (m.Arr("seen").Count != 2 || m.Arr("days").Count != 2 || m.ContainsKey("cases")) throw new Exception(m.ToJsonString());
        return "rewards and play days from both PCs are kept";
    }
}
