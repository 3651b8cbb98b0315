using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using ModLaunch.Core;
using ModLaunch.Creator;
using ModLaunch.Features;
using ModLaunch.Social;
using ModLaunch.Views;
using Xunit;

namespace ModLaunch.Tests;

/// <summary>The market against the Firestore stand-in: selling, getting, the wallet and its ledger, the commission;
/// the checks on files, the vault, and scripts going into a game only while it runs.</summary>
public class MarketTests(SocialStandIn standIn) : IClassFixture<SocialStandIn>
{
    const string Script = "mod \"Arena\"\nengine renpy\nhook start {\n  add gold 5\n}\n";

    static async Task<(JsonObject Session, string Uid)> NewAccount(string name)
    {
        Settings.Data["firebase"] = new JsonObject { ["project"] = "ml-test", ["apiKey"] = "stand-in-key" };
        Settings.Data.Remove("account");
        await Account.SignUp(name, $"{name.ToLowerInvariant()}-{Guid.NewGuid():N}@example.test", "secret-123");
        return ((JsonObject)Settings.Data["account"]!.DeepClone(), Account.Uid!);
    }

    static void As(JsonObject session) => Settings.Data["account"] = session.DeepClone();

    [Fact]
    public async Task MarketSellsAScriptAndEveryoneIsPaidThroughTheLedger()
    {
        _ = standIn;
        var (seller, sellerUid) = await NewAccount("Seller");
        var file = Path.Combine(DataDir.Temp(), "arena.modx");
        File.WriteAllText(file, Script);
        await Market.Save(new ListingDraft { Title = "Arena", Kind = "script", Price = 19900, File = file }, null, new Progress<double>());
        var listing = Assert.Single(await Market.Listings(), l => l.Uid == sellerUid);
        Assert.True(listing.Active);
        Assert.Equal(("arena.modx", 0), (listing.FileName, listing.Sales));

        var (buyer, buyerUid) = await NewAccount("Buyer");
        await Ledger.Apply(buyerUid, "grant", 50000, (await Account.Token()).Token, buyerUid);
        var got = await Market.Buy(listing);
        Assert.Equal(Script, File.ReadAllText(got));
        var (item, verdict) = Inject.AddPurchase(listing, got);
        Assert.True(verdict.Ok);
        Assert.Contains(Inject.All(), i => i.Id == item!.Id && i.Listing == listing.Id);
        Assert.Equal(Script, Inject.Code(item!));
        var wallet = await Market.MyWallet(true);
        Assert.Equal("301,00 ₽", Market.Money(wallet.Balance));
        var ledger = await Market.MyLedger(100);
        Assert.True(Ledger.Consistent(ledger, new WalletState(wallet.Balance, wallet.Earned, wallet.Spent, wallet.PaidOut, wallet.ToppedUp, wallet.Seq)));
        Assert.Equal(1, (await Market.Listings()).Single(l => l.Id == listing.Id).Sales);

        Assert.Equal("NO_MONEY", (await Assert.ThrowsAsync<ServiceError>(() => Market.RequestPayout(40000, "card"))).Code);
        await Market.RequestPayout(10000, "card 1234");
        Assert.Equal(("pending", 10000L), (await Market.MyPayouts()).Select(p => (p.Status, p.Amount)).Single());
        await Market.RequestTopUp(5000, "transfer 42");
        Assert.Equal("pending", Assert.Single(await Market.MyTopUps()).Status);
        Assert.Equal(20100, (await Market.MyWallet(true)).Balance);                                  // debited, top-up not credited

        As(seller);
        var claimed = await Market.ClaimSales();
        Assert.Equal((1, "179,10 ₽"), (claimed.Count, Market.Money(claimed.Amount)));
        Assert.Equal((0, 0L), await Market.ClaimSales());                                        // booked once

        var (_, ownerUid) = await NewAccount("Owner");
        ((JsonObject)Settings.Data["firebase"]!)["owner"] = ownerUid;
        try
        {
            var sales = await Commission.AllSales();
            var fees = await Commission.Claim(sales.Where(s => s.ListingId == listing.Id));
            Assert.Equal((1, "19,90 ₽"), (fees.Count, Market.Money(fees.Amount)));
            await Commission.SetPercent(15);
            Market.SetFee(10);
            await Market.LoadFee(true);
            Assert.Equal(15, Market.FeePercent);
        }
        finally { await Commission.SetPercent(10); ((JsonObject)Settings.Data["firebase"]!).Remove("owner"); }
    }

    [Fact]
    public async Task TwoMovementsAtOnceGetSeqOneAndTwo()
    {
        var (_, uid) = await NewAccount("Racer");
        var token = (await Account.Token()).Token;
        var both = await Task.WhenAll(Ledger.Apply(uid, "grant", 100, token, uid), Ledger.Apply(uid, "grant", 200, token, uid));
        Assert.Equal([1L, 2L], both.Select(w => w.Seq).Order());
        var wallet = await Ledger.Read(uid, token);
        Assert.Equal((300L, 2L), (wallet.Balance, wallet.Seq));
        Assert.True(Ledger.Consistent(await Ledger.History(uid, token), wallet));
        Assert.Equal("INVALID", (await Assert.ThrowsAsync<ServiceError>(() => Ledger.Apply(uid, "gift", 1, token, uid))).Code);
    }

    [Fact]
    public async Task CommissionReadsEverySalePastAThousand()
    {
        await NewAccount("Counter");
        var id = "many" + Guid.NewGuid().ToString("N")[..8];
        await Hub.Commit(new JsonArray([.. Enumerable.Range(0, 1001).Select(n => (JsonNode?)new JsonObject
        {
            ["update"] = new JsonObject
            {
                ["name"] = Firebase.Doc($"market/{id}/sales/b{n}"),
                ["fields"] = Firebase.ToFields(new Dictionary<string, object?> { ["price"] = 100L, ["fee"] = 10L }),
            },
        })]), (await Account.Token()).Token);
        Assert.Equal(1001, (await Commission.AllSales()).Count(s => s.ListingId == id));
    }

    [Fact]
    public void MoneyIsReadAndWrittenInKopecks()
    {
        Assert.Equal([19900L, 199L, 199L, 0L], new[] { "199", "1.99", "1,99", "0" }.Select(t => Market.ParseMoney(t)!.Value));
        Assert.All(new[] { "-5", "1.234", "abc", "", null }, t => Assert.Null(Market.ParseMoney(t)));
        Assert.Equal(("179,10 ₽", 1990L, 0L), (Market.Money(17910), Market.Fee(19900), Market.Fee(9)));
    }

    [Fact]
    public void ModerationRefusesFilesThatLeaveTheirFolderOrDoNotParse()
    {
        byte[] Zip(string entry)
        {
            var ms = new MemoryStream();
            using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
            using (var s = new StreamWriter(z.CreateEntry(entry).Open())) s.Write("x");
            return ms.ToArray();
        }
        Assert.True(Moderation.Check("skin.zip", Zip("tex/skin.png")).Ok);
        var slip = Moderation.Check("evil.zip", Zip("../../evil.dll"));
        Assert.False(slip.Ok);
        Assert.Equal("block", Assert.Single(slip.Findings).Level);
        Assert.False(Moderation.Check("bad.zip", [1, 2, 3]).Ok);
        Assert.False(Moderation.Check("x.modx", "mod \"x\"\nhook start {\n  say\n"u8.ToArray()).Ok);
        Assert.True(Moderation.CheckModx(Script).Ok);
        Assert.False(Moderation.Strike("mk_t", "valheim"));
        Assert.True(Moderation.Strike("mk_t", "valheim"));                                       // the second crash suspends
        Moderation.Clear("mk_t");
        Assert.False(Moderation.Strike("mk_t", "valheim"));
    }

    [Fact]
    public void AChangedVaultCopyDoesNotOpen()
    {
        var data = "secret script"u8.ToArray();
        var sealedData = Vault.Seal(data);
        Assert.Equal(data, Vault.Open(sealedData));
        sealedData[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => Vault.Open(sealedData));
    }

    [AvaloniaFact]
    public void RulesShipInsideTheApp()
    {
        var result = Program.RunSelfTest(Program.SelfTests().Single(m => m.Name == "RulesShipWithApp"));
        Assert.StartsWith("complete rules file", result);
    }

    [AvaloniaFact]
    public async Task InjectModePutsAScriptInForOneSession()
    {
        if (OperatingSystem.IsWindows()) return;
        var g = AppState.Game("stardew-valley");
        var dir = DataDir.Temp();
        File.WriteAllText(Path.Combine(dir, "StardewValley"), "#!/bin/sh\nsleep 1\n");
        File.SetUnixFileMode(Path.Combine(dir, "StardewValley"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Directory.CreateDirectory(Path.Combine(dir, "game"));
        File.WriteAllText(Path.Combine(dir, "game", "script.rpy"), "label start:\n    return\n");
        var script = Path.Combine(DataDir.Temp(), "arena.modx");
        File.WriteAllText(script, Script);
        g.SetPath(dir);
        var w = new MainWindow();
        w.Show();
        var (item, _) = Inject.AddLocal(script, g.Def.Id);
        string[] Injected() => Directory.GetFiles(Path.Combine(dir, "game"), "modscript_*");
        try
        {
            Settings.Data.Remove("injectMode");
            Assert.Equal("off", Inject.Status(g));                                                 // off until it is turned on
            Inject.SetOn(true);
            Actions.Play(g, quiet: true);
            Assert.True(Inject.Live(g.Def.Id));
            Assert.NotEmpty(Injected());
            for (var i = 0; i < 300 && Inject.Live(g.Def.Id); i++) await Task.Delay(100);          // after the exit and its settle time
            Assert.False(Inject.Live(g.Def.Id));
            Assert.Empty(Injected());
            Assert.True(File.Exists(Path.Combine(dir, "game", "script.rpy")));
        }
        finally { Settings.Data.Remove("injectMode"); Inject.Remove(item!.Id); g.SetPath(null); w.Close(); }
    }
}
