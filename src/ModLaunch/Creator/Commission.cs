using System.Net.Http;
using System.Text.Json.Nodes;
using ModLaunch.Core;

namespace ModLaunch.Creator;

/// Commission on sales: every sale across the listings, the fees in them, and collecting those fees
/// into the wallet. The fee charged on a sale sits on it as `fee`; `config/market` holds the current rate.
public static class Commission
{
    /// Every sale of every listing, newest first.
    public static async Task<List<FeeSale>> AllSales()
    {
        if (Program.Demo) return Demo();
        var (_, t, _) = await Hub.Member();
        // One query across every listing at once — a collection-group read.
        var query = new JsonObject
        {
            ["structuredQuery"] = new JsonObject
            {
                ["from"] = new JsonArray(new JsonObject { ["collectionId"] = "sales", ["allDescendants"] = true }),
                ["limit"] = 1000,
            },
        };
        var sales = new List<FeeSale>();
        // A query answers at most its limit: the next page starts where the last one ended.
        for (var page = 0; ; page += 1000)
        {
            // The same query object is sent again with the next offset: 0, 1000, 2000 and so on.
            query["structuredQuery"]!["offset"] = page;
            var body = await Hub.Call(Social.Firebase.Url(":runQuery"), HttpMethod.Post, query, t);
            foreach (var row in (body as JsonArray) ?? [])
            {
                if (row?["document"] is not JsonObject doc) continue;
                var name = (doc.Str("name") ?? "").Split('/');
                // A sale's name ends in market/{listing}/sales/{buyer}. Only sales under market
                // are kept, and the listing id and buyer id come from those path parts.
                if (name.Length < 4 || name[^4] != "market") continue;
                var d = Social.Firebase.FromFields(doc["fields"] as JsonObject);
                sales.Add(new FeeSale(name[^3], name[^1], Social.Firebase.S(d, "seller"), Social.Firebase.S(d, "title"),
                    Social.Firebase.L(d, "price"), Social.Firebase.L(d, "fee"), Social.Firebase.B(d, "feeTaken"),
                    Social.Firebase.Time(Social.Firebase.S(d, "created"))));
            }
            // Only rows holding a document are counted. A page with fewer than 1000 sales is the
            // last one; a page of exactly 1000 leads to one more query.
            if (((body as JsonArray) ?? []).Count(r => r?["document"] is JsonObject) < 1000) break;
        }
        return sales.OrderByDescending(s => s.Created).ToList();
    }

    public static FeeSummary Summary(List<FeeSale> sales)
    {
        // Free sales are left out of every total, including the sale count and turnover.
        var paid = sales.Where(s => s.Price > 0).ToList();
        return new FeeSummary(Market.FeePercent,
            paid.Sum(s => s.Fee), paid.Where(s => s.Taken).Sum(s => s.Fee), paid.Where(s => !s.Taken).Sum(s => s.Fee),
            paid.Count, paid.Sum(s => s.Price), paid.Take(50).ToList());
    }

    /// Set the commission rate in `config/market`, clamped to 0–50%.
    public static async Task SetPercent(int percent)
    {
        // Clamped before the demo branch, so demo mode sees the same range. For example, 80
        // becomes 50 and -5 becomes 0.
        percent = Math.Clamp(percent, 0, 50);
        if (Program.Demo || Program.Screenshot) { Market.SetFee(percent); return; }
        var (by, t, _) = await Hub.Member();
        var writes = new JsonArray
        {
            new JsonObject
            {
                ["update"] = new JsonObject
                {
                    ["name"] = Social.Firebase.Doc("config/market"),
                    ["fields"] = Social.Firebase.ToFields(new Dictionary<string, object?> { ["fee"] = (long)percent, ["by"] = by }),
                },
                ["updateTransforms"] = new JsonArray(Hub.ServerTime("updated")),
            },
        };
        await Hub.Commit(writes, t);
        // The local rate changes only after the commit returns. A failed commit throws and leaves
        // it as it was.
        Market.SetFee(percent);
    }

    /// Mark sold-on sales' commission as collected. Each is its own ledger entry rather than one
    /// lump, so the history names the listing it is from.
    public static async Task<(int Count, long Amount)> Claim(IEnumerable<FeeSale> sales)
    {
        var (uid, t, _) = await Hub.Member();
        int n = 0; long sum = 0;
        // Sales already taken, sales with no fee and free sales are passed over, so claiming the
        // same list twice adds nothing.
        foreach (var sale in sales.Where(s => !s.Taken && s.Fee > 0 && s.Price > 0))
        {
            // Each sale is committed on its own. If one fails, the exception ends the loop, the
            // sales before it stay marked, and no count is returned.
            await Ledger.Apply(uid, "fee", sale.Fee, t, uid, sale.ListingId, sale.Buyer,
                Hub.Clip(sale.Title), _ => new[]
                {
                    new JsonObject
                    {
                        ["update"] = new JsonObject
                        {
                            ["name"] = Social.Firebase.Doc($"market/{sale.ListingId}/sales/{sale.Buyer}"),
                            ["fields"] = Social.Firebase.ToFields(new Dictionary<string, object?> { ["feeTaken"] = true }),
                        },
                        ["updateMask"] = new JsonObject { ["fieldPaths"] = new JsonArray((JsonNode?)"feeTaken") },
                        ["currentDocument"] = new JsonObject { ["exists"] = true },
                    },
                });
            n++; sum += sale.Fee;
        }
        return (n, sum);
    }

    static List<FeeSale> Demo()
    {
        // A fixed seed gives the same demo times on every run. The nine newest demo sales are left
        // unclaimed.
        var rnd = new Random(14);
        var paid = Core.Demo.Listings().Where(l => l.Price > 0).ToList();
        var sales = new List<FeeSale>();
        for (var i = 0; i < 38 && paid.Count > 0; i++)
        {
            var l = paid[i % paid.Count];
            // Earlier is more likely to be already claimed — somewhere to collect from.
            sales.Add(new FeeSale(l.Id, "buyer" + i, l.Uid, l.Title, l.Price, Market.Fee(l.Price),
                i >= 9, DateTime.UtcNow.AddHours(-i * 7 - rnd.Next(6))));
        }
        return sales;
    }

    [SelfTest]
    static string CommissionSumsUp()
    {
        var sales = new List<FeeSale>
        {
            new("a", "b1", "s", "A", 19900, 1990, false, DateTime.UtcNow),
            new("a", "b2", "s", "A", 19900, 1990, true, DateTime.UtcNow.AddDays(-1)),
            new("f", "b3", "s", "Free", 0, 0, false, DateTime.UtcNow), // free sales take no commission
        };
        var s = Summary(sales);
        // Two paid sales of 19900 with a fee of 1990 each give a total of 3980, 1990 taken, 1990
        // pending, 2 sales and 39800 turnover. The free sale adds nothing.
        if (s.Total != 3980 || s.Taken != 1990 || s.Pending != 1990 || s.Sales != 2 || s.Turnover != 39800)
            throw new Exception(s.ToString());
        // Claiming a fee is an entry going INTO the wallet — it counts as earned, the same as a sale.
        var next = Ledger.Next(WalletState.Zero, "fee", 1990);
        if (next.Balance != 1990 || next.Earned != 1990 || next.Seq != 1) throw new Exception(next.ToString());
        return "fees total, taken and pending; free sales ignored; fee entry counts as earned";
    }
}

/// Commission totals over paid sales: the current rate, fees in all, collected and still pending,
/// the number of paid sales, their turnover, and up to 50 of them.
public sealed record FeeSummary(int Percent, long Total, long Taken, long Pending, int Sales, long Turnover,
    List<FeeSale> Recent);
