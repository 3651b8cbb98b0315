using Xunit;
using System.IO.Compression;
using System.Text.Json.Nodes;
using ModLaunch.Core;
using ModLaunch.Games;

namespace ModLaunch.Tests;

/// <summary>The Steam store and Web API stand-in (stubs/StandIn), started on a free loopback port, asked by the
/// program's own classes.</summary>
public class StandInTests
{
    /// <summary>
    /// The price is in cents. Free apps (price 0) get no price object at all.
    /// </summary>
    static JsonObject App(int id, string name, string type = "game", int price = 0)
    {
        var app = new JsonObject { ["appid"] = id, ["name"] = name, ["type"] = type };
        if (price > 0) app["price"] = new JsonObject { ["currency"] = "USD", ["initial"] = price, ["final"] = price };
        return app;
    }

    /// <summary>--gen-steam against the stand-in writes the games it served (the keyed store list, two pages of
    /// 50000), not its soundtrack, and the store search finds its apps with their prices.</summary>
    [Fact]
    public async Task GenSteamWritesTheListTheStandInServed()
    {
        var apps = new JsonArray(App(620, "Portal 2", price: 999), App(400, "Portal", price: 199), App(409700, "Portal 2 Soundtrack", "music"));
        // 3 named apps plus 60000 filler apps make 60003. Leaving out the soundtrack gives 60002
        // games, which is more than one page of 50000.
        for (var i = 1; i <= 60_000; i++) apps.Add(App(1_000_000 + i, $"Sample Game {i}"));
        var output = Path.Combine(Directory.CreateTempSubdirectory("modlaunch-self-gen-").FullName, "out.tsv.gz");
        // With a key set, Generate uses the keyed list. The finally block removes the key again.
        Environment.SetEnvironmentVariable("STEAM_API_KEY", "stand-in");
        try
        {
            using var standIn = new StandIn(data => File.WriteAllText(Path.Combine(data, "steam.json"), new JsonObject { ["apps"] = apps }.ToJsonString()),
                "store.steampowered.com", "api.steampowered.com");

            Assert.Equal(0, await SteamCatalog.Generate(["--gen-steam", output]));

            using var gz = new StreamReader(new GZipStream(File.OpenRead(output), CompressionMode.Decompress));
            var lines = gz.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            Assert.StartsWith("# ModLaunch: Steam games, 60002", lines[0]);
            // The lines are sorted by app id: 400, then 620, then 1000001.
            Assert.Equal(["400\tPortal", "620\tPortal 2", "1000001\tSample Game 1"], lines[1..4]);
            Assert.Equal(60_002, lines.Length - 1);
            Assert.DoesNotContain("409700\tPortal 2 Soundtrack", lines);

            I18n.Set("en");
            var hits = await SteamLibrary.Search("portal");
            // The search still returns the soundtrack, and its price is null because App gave it
            // none. 999 cents shows as "9.99 USD".
            Assert.Equal([(400, "1.99 USD"), (620, "9.99 USD"), (409700, null)], hits.Select(h => (h.AppId, (string?)h.Price)));
        }
        finally
        {
            Environment.SetEnvironmentVariable("STEAM_API_KEY", null);
            // Undoes the en language set for this test.
            I18n.Set("ru");
        }
    }

    /// <summary>Without a key the store search is asked; its Games category also holds a soundtrack and a server,
    /// which stay out as they do from the master list.</summary>
    [Fact]
    public async Task GenSteamLeavesTheStoreSearchsSoundtracksAndServersOut()
    {
        // No STEAM_API_KEY is set here, so the store search is used. Of its four apps only two are
        // games, which is too few to write, so Generate returns 1.
        var apps = new JsonArray(App(620, "Portal 2"), App(400, "Portal"), App(409700, "Portal 2 Soundtrack"), App(629760, "Portal 2 Dedicated Server"));
        var output = Path.Combine(Directory.CreateTempSubdirectory("modlaunch-self-gen-").FullName, "out.tsv.gz");
        var log = new StringWriter();
        var console = Console.Out;
        using (var standIn = new StandIn(data => File.WriteAllText(Path.Combine(data, "steam.json"), new JsonObject { ["apps"] = apps }.ToJsonString()),
            "store.steampowered.com", "api.steampowered.com"))
        {
            // The console is captured only while Generate runs, and the finally block restores it
            // even if the assert fails.
            Console.SetOut(log);
            try { Assert.Equal(1, await SteamCatalog.Generate(["--gen-steam", output])); }                   // too few to write
            finally { Console.SetOut(console); }
        }
        Assert.Contains(log.ToString().Split('\n'), l => l.StartsWith("steam: store search → 2 games"));
    }
}
