/*
 * Runs the market against Firestore through Hub. Each public call first gets the member's uid and
 * token from Hub.Member, then reads with Hub.Call or Query and writes with Hub.Commit or
 * Ledger.Apply. Write shapes a single commit write with an optional existence precondition, field
 * mask and server transforms. A listing's file is stored as base64 parts before the listing
 * document that counts them. Buy records the sale, then Download joins the parts and checks them
 * against the stored hash. Amounts are long kopecks throughout. The commission and top-up address
 * are static state that LoadFee refreshes.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using ModLaunch.Core;
using ModLaunch.Social;

namespace ModLaunch.Creator;

/// <summary>A mod, model or script in the market: the document market/{id}, its file in market/{id}/parts.</summary>
public sealed record Listing(string Id, string Uid, string Author, string Title, string Summary, string Description,
    string Kind, string Game, long Price, string License, string Version, string Preview, List<string> Tags,
    List<string> Images, long Size, string Sha256, int Revision, string FileName, string Status, int Sales,
    DateTime? Created, DateTime? Updated)
{
    /// <summary>
    /// Save writes status as either "active" or "hidden", depending on ListingDraft.Hidden.
    /// </summary>
    public bool Active => Status == "active";
}

/// <summary>What the listing wizard sends: a new listing or the changes to one.</summary>
public sealed class ListingDraft
{
    public string Title { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Description { get; set; } = "";
    public string Kind { get; set; } = "model";
    public string License { get; set; } = "personal";
    public string Game { get; set; } = "";
    /// <summary>
    /// Written to the listing unchanged, in kopecks like every other amount here.
    /// </summary>
    public long Price { get; set; }
    public string Version { get; set; } = "1.0.0";
    public string Preview { get; set; } = "";
    public List<string> Tags { get; set; } = [];
    /// <summary>
    /// Saved as status "hidden" instead of "active".
    /// </summary>
    public bool Hidden { get; set; }
    /// <summary>
    /// A local path; when null, Save leaves the listing's existing file fields untouched because
    /// the update mask names only the fields it writes.
    /// </summary>
    public string? File { get; set; }
    public List<string> Images { get; set; } = [];
}

/// <summary>A wallet's totals, in kopecks.</summary>
public sealed record Wallet(long Balance, long Earned, long Spent, long PaidOut, long ToppedUp, long Seq);

/// <summary>A payout request: payouts/{id}.</summary>
public sealed record Payout(string Id, string Uid, string Name, long Amount, string Method, string Status, string Note, DateTime Created);

/// <summary>A top-up request: topups/{id}. Only the owner's side confirms it; the app never credits it.</summary>
public sealed class TopUp
{
    public long Amount { get; init; }
    public string Reference { get; init; } = "";
    public string Status { get; init; } = "pending";
    public DateTime Created { get; init; }
}

/// <summary>One sale of a listing (market/{id}/sales/{buyer}) with the commission on it.</summary>
public sealed record FeeSale(string ListingId, string Buyer, string Seller, string Title, long Price, long Fee, bool Taken, DateTime? Created);

/// <summary>
/// The market: money in kopecks and how it reads, the commission, listings with their files, purchases,
/// the member's wallet, sales, top-ups and payouts. Every movement of money goes through the Ledger.
/// </summary>
public static class Market
{
    /// <summary>
    /// 8 MiB; with 512 KiB parts a file is split into at most 16 parts.
    /// </summary>
    public const int MaxFile = 8 * 1024 * 1024;
    const int PartSize = 512 * 1024;

    /// <summary>
    /// Starts at 10 and changes only through SetFee or a config document read by LoadFee.
    /// </summary>
    public static int FeePercent { get; private set; } = 10;
    /// <summary>
    /// In kopecks, so Money shows it as "100,00 ₽"; Explain passes that text to the market's error
    /// messages.
    /// </summary>
    public static long MinPayout => 10_000;
    public static string Currency => "₽";
    /// <summary>
    /// Empty until LoadFee reads a topUpUrl from the config document.
    /// </summary>
    public static string TopUpUrl { get; private set; } = "";
    public static readonly string[] Kinds = ["model", "texture", "sound", "map", "script"];
    public static readonly string[] Licenses = ["personal", "commercial", "open"];

    /// <summary>
    /// Set only after a read succeeds or finds no config, so any other failure lets the next call
    /// try again.
    /// </summary>
    static bool _feeLoaded;

    /// <summary>
    /// Integer arithmetic truncates: a price of 19900 gives a fee of 1990, and 99 gives 9.
    /// </summary>
    public static long Fee(long price) => price * FeePercent / 100;

    public static void SetFee(int percent) => FeePercent = percent;

    /// <summary>The commission and the top-up address from config/market; without it the defaults stay.</summary>
    public static async Task LoadFee(bool force)
    {
        // Reads as (_feeLoaded && !force) || Program.Demo, so demo mode never loads and force
        // rereads a loaded fee.
        if (_feeLoaded && !force || Program.Demo) return;
        var (_, t, _) = await Hub.Member();
        try
        {
            // A document without a fee field keeps the current percent; the top-up address is
            // taken in either case.
            var f = Firebase.FromFields((await Hub.Call(Firebase.Url("/config/market"), HttpMethod.Get, null, t))?["fields"] as JsonObject);
            if (f.ContainsKey("fee")) FeePercent = (int)Firebase.L(f, "fee");
            TopUpUrl = Firebase.S(f, "topUpUrl");
        }
        catch (ServiceError e) when (e.Code == "NOT_FOUND") { }
        _feeLoaded = true;
    }

    /// <summary>
    /// Decimal comma and a no-break space between thousands.
    /// </summary>
    static readonly NumberFormatInfo Rub = new() { NumberDecimalSeparator = ",", NumberGroupSeparator = "\u00a0" };

    /// <summary>19900 → "199,00 ₽".</summary>
    public static string Money(long cents) => (cents / 100m).ToString("#,0.00", Rub) + " " + Currency;

    /// <summary>"199", "1.99" or "1,99" in kopecks; null for text that is no amount, a negative one or more than two decimals.</summary>
    public static long? ParseMoney(string? text)
    {
        // A comma becomes a point, then only digits and one point are allowed. "1,99" gives 199
        // and "1.5" gives 150, while "-5", "1 000", "1.999" and anything of a billion or more give
        // null.
        if (!decimal.TryParse((text ?? "").Trim().Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var d)
            || d.Scale > 2 || d >= 1_000_000_000m) return null;
        // A scale of at most two decimals makes d × 100 whole, so the cast loses nothing.
        return (long)(d * 100);
    }

    /// <summary>What went wrong, in words: the market's own codes, else as the social pages say it.</summary>
    public static string Explain(Exception e) => e is ServiceError s && I18n.Has("mk.err." + s.Code)
        ? I18n.T("mk.err." + s.Code, ("max", Money(MinPayout))) : Firebase.Explain("market", e);

    /// <summary>
    /// Builds one commit write: exists true requires the document to exist and false requires it to
    /// be absent. A mask limits the update to the named fields so the others are kept. Transforms
    /// such as server timestamps run in the same write.
    /// </summary>
    static JsonObject Write(string path, Dictionary<string, object?> fields, bool? exists = null, string[]? mask = null, params JsonObject[] transforms)
    {
        var w = new JsonObject { ["update"] = new JsonObject { ["name"] = Firebase.Doc(path), ["fields"] = Firebase.ToFields(fields) } };
        if (mask != null) w["updateMask"] = new JsonObject { ["fieldPaths"] = new JsonArray([.. mask.Select(m => (JsonNode?)m)]) };
        if (transforms.Length > 0) w["updateTransforms"] = new JsonArray(transforms);
        if (exists != null) w["currentDocument"] = new JsonObject { ["exists"] = exists };
        return w;
    }

    /// <summary>
    /// An equality filter on one field, for Query.
    /// </summary>
    static JsonObject Where(string field, object value) => new()
    {
        ["fieldFilter"] = new JsonObject { ["field"] = new JsonObject { ["fieldPath"] = field }, ["op"] = "EQUAL", ["value"] = Firebase.ToValue(value) },
    };

    /// <summary>The documents a query finds: under the root, or in every collection of that id with allDescendants.</summary>
    static async Task<List<(string Name, Dictionary<string, object?> F)>> Query(string collection, bool descendants, string token, params JsonObject[] where)
    {
        // At most 1000 documents come back; anything past that is not returned.
        var q = new JsonObject
        {
            ["from"] = new JsonArray(new JsonObject { ["collectionId"] = collection, ["allDescendants"] = descendants }),
            ["limit"] = 1000,
        };
        // One filter is used directly; two or more are combined with AND.
        if (where.Length == 1) q["where"] = where[0];
        else if (where.Length > 1) q["where"] = new JsonObject { ["compositeFilter"] = new JsonObject { ["op"] = "AND", ["filters"] = new JsonArray(where) } };
        // Rows carrying no document are skipped, so an empty result gives an empty list.
        var rows = await Hub.Call(Firebase.Url(":runQuery"), HttpMethod.Post, new JsonObject { ["structuredQuery"] = q }, token) as JsonArray ?? [];
        return [.. rows.Select(r => r?["document"] as JsonObject).OfType<JsonObject>()
            .Select(d => (d.Str("name") ?? "", Firebase.FromFields(d["fields"] as JsonObject)))];
    }

    /// <summary>
    /// The listing id is the last segment of the document's path.
    /// </summary>
    public static Listing FromDoc(string name, Dictionary<string, object?> f) => new(
        name[(name.LastIndexOf('/') + 1)..], Firebase.S(f, "uid"), Firebase.S(f, "author"), Firebase.S(f, "title"),
        Firebase.S(f, "summary"), Firebase.S(f, "description"), Firebase.S(f, "kind"), Firebase.S(f, "game"),
        Firebase.L(f, "price"), Firebase.S(f, "license"), Firebase.S(f, "version"), Firebase.S(f, "preview"),
        Firebase.A(f, "tags"), Firebase.A(f, "images"), Firebase.L(f, "size"), Firebase.S(f, "sha256"),
        (int)Firebase.L(f, "revision"), Firebase.S(f, "fileName"), Firebase.S(f, "status"), (int)Firebase.L(f, "sales"),
        Firebase.Time(Firebase.S(f, "created")), Firebase.Time(Firebase.S(f, "updated")));

    /// <summary>Every listing in the market, newest first.</summary>
    public static async Task<List<Listing>> Listings()
    {
        var (_, t, _) = await Hub.Member();
        // Newest first; listings without a created time sort last.
        return [.. (await Query("market", false, t)).Select(d => FromDoc(d.Name, d.F)).OrderByDescending(l => l.Created)];
    }

    /// <summary>Publishes a new listing or changes one: the file (at most 8 MiB) first, part by part, then the
    /// listing document that names it.</summary>
    public static async Task Save(ListingDraft d, Listing? existing, IProgress<double> progress)
    {
        var (uid, t, name) = await Hub.Member();
        // An update keeps its id; a new listing gets 20 lowercase hex characters from 10 random
        // bytes.
        var id = existing?.Id ?? Convert.ToHexString(RandomNumberGenerator.GetBytes(10)).ToLowerInvariant();
        var fields = new Dictionary<string, object?>
        {
            ["uid"] = uid, ["author"] = Hub.Clip(name, 60), ["title"] = Hub.Clip(d.Title, 60), ["summary"] = Hub.Clip(d.Summary, 200),
            ["description"] = d.Description, ["kind"] = d.Kind, ["game"] = d.Game, ["price"] = d.Price, ["license"] = d.License,
            ["version"] = d.Version, ["preview"] = d.Preview, ["tags"] = d.Tags,
            ["images"] = d.Images,
            ["status"] = d.Hidden ? "hidden" : "active",
        };
        if (d.File != null)
        {
            var data = await File.ReadAllBytesAsync(d.File);
            if (data.Length > MaxFile) throw new ServiceError("TOO_BIG");
            // Ceiling division: 1,200,000 bytes gives 3 parts, two full ones and one of 151,424
            // bytes.
            var parts = (data.Length + PartSize - 1) / PartSize;
            for (int n = 0; n < parts; n++)
            {
                // The last part takes only what is left.
                var chunk = data.AsSpan(n * PartSize, Math.Min(PartSize, data.Length - n * PartSize));
                // Each part is its own commit, and every part is written before the listing
                // document is.
                await Hub.Commit([Write($"market/{id}/parts/{n}", new() { ["data"] = Convert.ToBase64String(chunk) })], t);
                // Progress counts the parts plus one step for the document; with 3 parts it
                // reports 0.25, 0.5 and 0.75, and the final 1 comes after the document commit.
                progress.Report((n + 1.0) / (parts + 1));
            }
            fields["fileName"] = Path.GetFileName(d.File);
            fields["size"] = (long)data.Length;
            fields["parts"] = (long)parts;
            fields["sha256"] = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
            // A new listing starts at revision 1; a replaced file raises the previous revision by
            // one.
            fields["revision"] = (long)(existing?.Revision + 1 ?? 1);
        }
        // Only a new listing gets sales set to 0, so updates never reset the counter Buy
        // increments.
        if (existing == null) fields["sales"] = 0L;
        var stamps = existing == null ? new[] { Hub.ServerTime("created"), Hub.ServerTime("updated") } : [Hub.ServerTime("updated")];
        // A create requires the document to be absent. An update requires it to exist and masks to
        // the fields written, keeping sales, created and untouched file fields.
        await Hub.Commit([Write("market/" + id, fields, existing != null, existing != null ? [.. fields.Keys] : null, stamps)], t);
        progress.Report(1);
    }

    /// <summary>The listings the member has got, paid or free.</summary>
    public static async Task<HashSet<string>> Owned()
    {
        var (uid, t, _) = await Hub.Member();
        // Sale documents sit at market/{listing}/sales/{buyer}, so the third segment from the end
        // is the listing id.
        return [.. (await Query("sales", true, t, Where("buyer", uid))).Select(d => d.Name.Split('/')[^3])];
    }

    /// <summary>Gets a listing: a paid one debits the price as a "purchase" together with its sale record, a free
    /// one writes the sale alone. Then its file, checked against the listing's hash.</summary>
    public static async Task<string> Buy(Listing l)
    {
        var (uid, t, _) = await Hub.Member();
        // A listing already owned is downloaded again without a new sale or payment.
        if (!(await Owned()).Contains(l.Id))
        {
            // The sale document is keyed by the buyer and may not already exist, so a second sale
            // by the same buyer fails its commit.
            JsonObject Sale() => Write($"market/{l.Id}/sales/{uid}", new()
            {
                ["buyer"] = uid, ["seller"] = l.Uid, ["title"] = l.Title, ["price"] = l.Price, ["fee"] = Fee(l.Price),
                ["feeTaken"] = false, ["claimed"] = false,
            }, false, null, Hub.ServerTime("created"));
            // Raises the listing's sales count by one in the same commit as the sale record.
            JsonObject Count() => new()
            {
                ["transform"] = new JsonObject
                {
                    ["document"] = Firebase.Doc("market/" + l.Id),
                    ["fieldTransforms"] = new JsonArray(new JsonObject { ["fieldPath"] = "sales", ["increment"] = new JsonObject { ["integerValue"] = "1" } }),
                },
            };
            // For a paid listing the price is debited with the sale and the count in one Ledger
            // commit; a free listing commits the two writes alone.
            if (l.Price > 0) await Ledger.Apply(uid, "purchase", -l.Price, t, uid, l.Id, l.Uid, Hub.Clip(l.Title), _ => [Sale(), Count()]);
            else await Hub.Commit([Sale(), Count()], t);
        }
        return await Download(l, t);
    }

    static async Task<string> Download(Listing l, string token)
    {
        // Parts count, hash and file name come from a fresh read of the document, not from the
        // Listing passed in.
        var doc = Firebase.FromFields((await Hub.Call(Firebase.Url("/market/" + l.Id), HttpMethod.Get, null, token))?["fields"] as JsonObject);
        var data = new MemoryStream();
        for (long n = 0; n < Firebase.L(doc, "parts"); n++)
        {
            var part = Firebase.FromFields((await Hub.Call(Firebase.Url($"/market/{l.Id}/parts/{n}"), HttpMethod.Get, null, token))?["fields"] as JsonObject);
            data.Write(Convert.FromBase64String(Firebase.S(part, "data")));
        }
        // On a hash mismatch DAMAGED is thrown and nothing is written to disk.
        if (Convert.ToHexString(SHA256.HashData(data.ToArray())).ToLowerInvariant() != Firebase.S(doc, "sha256")) throw new ServiceError("DAMAGED");
        // Saved as DataDir/market/{id}/{file name}; GetFileName drops any folders in the stored
        // name.
        var file = Path.Combine(Directory.CreateDirectory(Path.Combine(Paths.DataDir, "market", l.Id)).FullName,
            Path.GetFileName(Firebase.S(doc, "fileName")));
        await File.WriteAllBytesAsync(file, data.ToArray());
        return file;
    }

    /// <summary>The member's sales not yet booked, each booked as a "sale" of price minus fee that marks it claimed in
    /// the same commit.</summary>
    public static async Task<(int Count, long Amount)> ClaimSales()
    {
        var (uid, t, _) = await Hub.Member();
        int n = 0; long sum = 0;
        // Unclaimed sales across every listing where the member is the seller.
        foreach (var (name, f) in await Query("sales", true, t, Where("seller", uid), Where("claimed", false)))
        {
            var parts = name.Split('/');
            // The price minus the stored fee: 19900 − 1990 = 17910. Free sales give 0, are skipped
            // and stay unclaimed.
            var net = Firebase.L(f, "price") - Firebase.L(f, "fee");
            if (net <= 0) continue;
            // Each sale is booked in its own Ledger commit that also sets claimed, so a booked
            // sale is never booked twice.
            await Ledger.Apply(uid, "sale", net, t, uid, parts[^3], parts[^1], Hub.Clip(Firebase.S(f, "title")), _ =>
                [Write($"market/{parts[^3]}/sales/{parts[^1]}", new() { ["claimed"] = true }, true, ["claimed"])]);
            // Only sales actually booked are counted and summed.
            n++; sum += net;
        }
        return (n, sum);
    }

    public static async Task<Wallet> MyWallet(bool fresh)
    {
        var (uid, t, _) = await Hub.Member();
        // Totals come from the Ledger on every call.
        var w = await Ledger.Read(uid, t);
        return new Wallet(w.Balance, w.Earned, w.Spent, w.PaidOut, w.ToppedUp, w.Seq);
    }

    public static async Task<List<LedgerEntry>> MyLedger(int limit)
    {
        var (uid, t, _) = await Hub.Member();
        return await Ledger.History(uid, t, limit);
    }

    public static async Task<List<Payout>> MyPayouts()
    {
        var (uid, t, _) = await Hub.Member();
        // The payout id is the last path segment; a missing created time counts as now.
        return [.. (await Query("payouts", false, t, Where("uid", uid))).Select(d => new Payout(d.Name[(d.Name.LastIndexOf('/') + 1)..],
            uid, Firebase.S(d.F, "name"), Firebase.L(d.F, "amount"), Firebase.S(d.F, "method"), Firebase.S(d.F, "status"),
            Firebase.S(d.F, "note"), Firebase.Time(Firebase.S(d.F, "created")) ?? DateTime.UtcNow)).OrderByDescending(p => p.Created)];
    }

    public static async Task<List<TopUp>> MyTopUps()
    {
        var (uid, t, _) = await Hub.Member();
        return [.. (await Query("topups", false, t, Where("uid", uid))).Select(d => new TopUp
        {
            Amount = Firebase.L(d.F, "amount"), Reference = Firebase.S(d.F, "reference"), Status = Firebase.S(d.F, "status"),
            Created = Firebase.Time(Firebase.S(d.F, "created")) ?? DateTime.UtcNow,
        }).OrderByDescending(x => x.Created)];
    }

    /// <summary>A pending top-up request; the wallet grows only when the owner confirms the transfer.</summary>
    public static async Task RequestTopUp(long amount, string reference)
    {
        var (uid, t, name) = await Hub.Member();
        // The top-up is written as pending with no Ledger entry, so the balance does not change
        // here.
        var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(10)).ToLowerInvariant();
        await Hub.Commit([Write("topups/" + id, new()
        {
            ["uid"] = uid, ["name"] = name, ["amount"] = amount, ["reference"] = Hub.Clip(reference, 300), ["status"] = "pending",
        }, false, null, Hub.ServerTime("created"))], t);
    }

    /// <summary>Debits the amount as a "payout" and writes the pending request in the same commit.</summary>
    public static async Task RequestPayout(long amount, string method)
    {
        var (uid, t, name) = await Hub.Member();
        var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(10)).ToLowerInvariant();
        // The debit and the pending payouts/{id} document are committed together; the payout id
        // also serves as the ledger entry's reference.
        await Ledger.Apply(uid, "payout", -amount, t, uid, id, "", Hub.Clip(method, 300), _ => [Write("payouts/" + id, new()
        {
            ["uid"] = uid, ["name"] = name, ["amount"] = amount, ["method"] = Hub.Clip(method, 300), ["status"] = "pending", ["note"] = "",
        }, false, null, Hub.ServerTime("created"))]);
    }
}
