using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ModLaunch.Core;
using ModLaunch.Social;

namespace ModLaunch.Creator;

public sealed record LedgerEntry(long Seq, string Kind, long Amount, long Balance,
    string Ref, string Party, string Note, string By, System.DateTime? Created);

public static class Ledger
{
    /// <summary>
    /// Apply refuses any kind not listed here, and the rules self-test also requires "fee" in this
    /// list.
    /// </summary>
    public static readonly string[] Kinds = ["purchase", "sale", "payout", "payout-return", "topup", "grant", "fee"];

    public static WalletState Next(WalletState prev, string kind, long amount)
    {
        // Fees count toward earned alongside sales. Grant appears in no total and only moves the
        // balance.
        long earned = prev.Earned + ((kind == "sale" || kind == "fee") ? amount : 0);
        // Spent and paidOut grow by the negated amount, so a purchase of -19_900 adds 19_900. A
        // payout-return undoes its payout there: -10_000 then +10_000 leaves paidOut at 0.
        return new WalletState(prev.Balance + amount, earned,
            prev.Spent + (kind == "purchase" ? -amount : 0),
            prev.PaidOut + (kind == "payout" || kind == "payout-return" ? -amount : 0),
            prev.ToppedUp + (kind == "topup" ? amount : 0),
            prev.Seq + 1);
    }

    static WalletState From(JsonObject doc)
    {
        var f = Firebase.FromFields(doc["fields"] as JsonObject);
        return new WalletState(
            Firebase.L(f, "balance"), Firebase.L(f, "earned"), Firebase.L(f, "spent"),
            Firebase.L(f, "paidOut"), Firebase.L(f, "toppedUp"), Firebase.L(f, "seq"),
            JsonExt.Str(doc, "updateTime"));
    }

    public static async Task<WalletState> Read(string uid, string token)
    {
        // A missing wallet and a reply that is not an object both read as a zero wallet.
        try { return await Hub.Call(Firebase.Url("/wallets/" + uid), HttpMethod.Get, null, token) is JsonObject d ? From(d) : WalletState.Zero; }
        catch (ServiceError e) when (e.Code == "NOT_FOUND") { return WalletState.Zero; }
    }

    /// <summary>Wallet document write, guarded by the update time that was read, or by
    /// the wallet not existing yet when there was none.</summary>
    static JsonObject WalletWrite(string uid, WalletState next, string updateTime) => new()
    {
        ["update"] = new JsonObject
        {
            ["name"] = Firebase.Doc("wallets/" + uid),
            ["fields"] = Firebase.ToFields(new Dictionary<string, object?>
            {
                ["balance"] = next.Balance, ["earned"] = next.Earned, ["spent"] = next.Spent,
                ["paidOut"] = next.PaidOut, ["toppedUp"] = next.ToppedUp, ["seq"] = next.Seq,
            }),
        },
        ["updateTransforms"] = new JsonArray(Hub.ServerTime("updated")),
        ["currentDocument"] = (updateTime != null) ? new JsonObject { ["updateTime"] = updateTime }
                                                    : new JsonObject { ["exists"] = false },
    };

    /// <summary>
    /// The row must not exist yet, so two turns that computed the same seq cannot both land. One
    /// commit is rejected and retried.
    /// </summary>
    static JsonObject EntryWrite(string uid, WalletState next, string kind, long amount,
        string reference, string party, string note, string by) => new()
    {
        ["update"] = new JsonObject
        {
            ["name"] = Firebase.Doc($"wallets/{uid}/ledger/{next.Seq}"),
            ["fields"] = Firebase.ToFields(new Dictionary<string, object?>
            {
                ["kind"] = kind, ["amount"] = amount, ["balance"] = next.Balance,
                ["seq"] = next.Seq,                      // next.Balance is the new wallet total
                ["ref"] = Hub.Clip(reference, 200), ["party"] = Hub.Clip(party, 128),
                ["note"] = Hub.Clip(note, 300), ["by"] = by,
            }),
        },
        ["updateTransforms"] = new JsonArray(Hub.ServerTime("created")),
        ["currentDocument"] = new JsonObject { ["exists"] = false },
    };

    /// <summary>Apply a signed movement. Same optimistic-retry shape as the market:
    /// read balance and last seq, compute, write wallet + journal row together. Two
    /// turns colliding on the same seq lose one of the two writes and retry; the
    /// journal rows use the seq, so there are no holes and no gaps.</summary>
    /// <param name="extra">Writes that must land in the SAME transaction and commit
    /// together with the wallet and journal rows, or not at all: topup intents, trade ops,
    /// shop orders and settlements, gift boxes. Receives the balance read at the start of
    /// the attempt so those writes can record that balance; if the commit is then
    /// rejected they are rebuilt with the new one, because a record that does not match its
    /// own journal line is worse than no record.</param>
    public static async Task<WalletState> Apply(string uid, string kind, long amount,
        string token, string by, string reference = "", string party = "", string note = "",
        System.Func<WalletState, IEnumerable<JsonObject>>? extra = null)
    {
        // Zero amounts are refused, so every seq has a row that moves the balance.
        if (!Kinds.Contains(kind) || amount == 0) throw new ServiceError("INVALID");
        for (int attempt = 0; ; attempt++)
        {
            var read = await Read(uid, token);
            var next = Next(read, kind, amount);
            // This is checked before anything is written. The error is not in the retry filter, so
            // it is thrown at once.
            if (next.Balance < 0) throw new ServiceError("NO_MONEY");

            var writes = new JsonArray();
            if (extra != null) foreach (var w in extra(read)) writes.Add(w);
            writes.Add(WalletWrite(uid, next, read.UpdateTime));
            writes.Add(EntryWrite(uid, next, kind, amount, reference, party, note, by));

            // The filter lets attempts 0 to 2 retry, so at most four commits are tried. A fourth
            // rejection, or any other error code, goes to the caller. The waits between tries are
            // 250, 500 and 750 ms.
            try { await Hub.Commit(writes, token); return next; }
            catch (ServiceError e) when (e.Code is "PRECONDITION" or "EXISTS" && attempt < 3)
            {
                await Task.Delay(250 * (attempt + 1));
            }
        }
    }

    public static async Task<List<LedgerEntry>> History(string uid, string token, int limit = 100)
    {
        var q = new JsonObject
        {
            ["from"] = new JsonArray(new JsonObject { ["collectionId"] = "ledger" }),
            ["orderBy"] = new JsonArray(new JsonObject { ["field"] = new JsonObject { ["fieldPath"] = "seq" }, ["direction"] = "DESCENDING" }),
            ["limit"] = limit,
        };
        // The query runs under this wallet's document, so "ledger" is this wallet's own journal,
        // newest seq first.
        var rows = await Hub.Call(
            "https://firestore.googleapis.com/v1/" + Firebase.Doc("wallets/" + uid) + ":runQuery?key=" + System.Uri.EscapeDataString(Firebase.ApiKey),
            HttpMethod.Post, new JsonObject { ["structuredQuery"] = q }, token) as JsonArray ?? [];
        // Reply rows without a document are dropped, and a reply that is not an array gives an
        // empty list.
        return rows.Select(r => r?["document"] as JsonObject).OfType<JsonObject>().Select(d =>
        {
            var f = Firebase.FromFields(d["fields"] as JsonObject);
            return new LedgerEntry(Firebase.L(f, "seq"), Firebase.S(f, "kind"), Firebase.L(f, "amount"), Firebase.L(f, "balance"),
                Firebase.S(f, "ref"), Firebase.S(f, "party"), Firebase.S(f, "note"), Firebase.S(f, "by"), Firebase.Time(Firebase.S(f, "created")));
        }).ToList();
    }

    /// <summary>The rules file ships inside the app: it must hold the collections the app
    /// writes to, the same default fee the app computes with, and the fee ledger kind.</summary>
    [SelfTest]
    static string RulesShipWithApp()
    {
        // Asset loading needs a running Avalonia application. The command-line self-check has
        // none, so this test is skipped there.
        if (Avalonia.Application.Current is null) return "skipped (no UI assets in --selfcheck)";
        using var st = Avalonia.Platform.AssetLoader.Open(new System.Uri("avares://ModLaunch/Assets/firestore.rules"));
        var txt = new System.IO.StreamReader(st).ReadToEnd();
        string[] needs = ["rules_version = '2'", "match /friendships/", "match /creations/", "match /reviews/", "function mWalletOk", "match /ledger/"];
        foreach (var n in needs.Where(n => !txt.Contains(n)))
            throw new System.Exception("rules file misses " + n);
        // the fee defaults to the same number the app computes it with
        if (!txt.Contains($"get(mCfg()).data.get('fee', {Market.FeePercent}) : {Market.FeePercent}; }}"))
            throw new System.Exception("default fee in rules differs from market.config.json");
        // the owner fee is a ledger kind on both sides
        if (!txt.Contains("e.kind == 'fee'") || !Kinds.Contains("fee")) throw new System.Exception("fee ledger kind missing");
        return $"complete rules file inside the app ({txt.Length / 1024} KB), default fee {Market.FeePercent}% matches, owner fee kind present";
    }

    /// <summary>Wallet totals after one movement of each kind, and the journal check
    /// accepting a clean chain and rejecting a tampered balance.</summary>
    [SelfTest]
    static string MathMatchesRules()
    {
        var w = WalletState.Zero;
        w = Next(w, "topup", 50_000);
        w = Next(w, "purchase", -19_900);
        w = Next(w, "sale", 17_910);
        w = Next(w, "payout", -10_000);
        w = Next(w, "payout-return", 10_000);
        w = Next(w, "grant", 90);
        // 50_000 - 19_900 + 17_910 - 10_000 + 10_000 + 90 = 48_100 after six movements, and
        // paidOut is back to 0.
        if (w != new WalletState(48_100, 17_910, 19_900, 0, 50_000, 6))
            throw new System.Exception(w.ToString());
        // a line that should reject: a row's balance != previous balance plus its amount,
        // or a hole, or a mismatch between the newest row and the wallet balance
        var good = new List<LedgerEntry>
        {
            new(3, "sale", 17_910, 48_010, "", "", "", "", null),
            new(2, "purchase", -19_900, 30_100, "", "", "", "", null),
            new(1, "topup", 50_000, 50_000, "", "", "", "", null),
        };
        if (!Consistent(good, new WalletState(48_010, 17_910, 19_900, 0, 50_000, 3)))
            throw new System.Exception("consistent journal rejected");
        // Seq 3 still matches, so the wrong balance alone must make this fail.
        if (Consistent(good, new WalletState(99_999, 0, 0, 0, 0, 3)))
            throw new System.Exception("tampered balance accepted");
        return "topup, purchase, sale, payout and its return, grant: balance and totals as the rules expect";
    }

    public static bool Consistent(IReadOnlyList<LedgerEntry> newestFirst, WalletState wallet)
    {
        // An empty journal is accepted whatever the wallet holds.
        if (newestFirst.Count == 0) return true;
        // The newest row must match the last wallet write: same seq and same balance.
        if (newestFirst[0].Seq != wallet.Seq || newestFirst[0].Balance != wallet.Balance) return false;
        for (int i = 0; i + 1 < newestFirst.Count; i++)
        {
            var e = newestFirst[i];
            var prev = newestFirst[i + 1];
            // Each row must follow the row below it by exactly one seq. Its balance must be that
            // row's balance plus its own amount, e.g. 30_100 + 17_910 = 48_010. Only balances are
            // chained; earned, spent and the other totals are not checked here.
            if (e.Seq != prev.Seq + 1 || e.Balance != prev.Balance + e.Amount) return false;
        }
        return true;
    }
}
