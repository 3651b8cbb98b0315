/*
 * Tests the core helpers with no UI: text lookup and plural choice, forgiving reads from JSON
 * objects, a JSON file that recovers from a corrupt copy, settings saved under the data folder,
 * and HTTP calls rerouted to a local listener by an environment variable. The I18n tests switch
 * the process-wide language and set it back to "ru" in finally, so later tests see the same
 * language whatever fails. The tests that touch Settings or the data folder rely on the assembly
 * running its tests one after another.
 */
using Xunit;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using ModLaunch.Core;

namespace ModLaunch.Tests;

public class CoreTests
{
    [Fact]
    public void I18nFillsPlaceholdersAndFallsBackToTheKey()
    {
        try
        {
            I18n.Set("en");
            Assert.Equal("Cancel", I18n.T("common.cancel"));
            // An unknown key comes back as the key itself, even when placeholder values are given;
            // Raw returns null for it instead, so a caller can tell that the text is missing.
            Assert.Equal("no.such.key", I18n.T("no.such.key", ("n", 3)));
            Assert.Null(I18n.Raw("en", "no.such.key"));
            Assert.Equal("Отмена", I18n.Raw("ru", "common.cancel"));
            // With English selected, 2 takes the third of the forms given.
            Assert.Equal("many", I18n.Plural(2, "one", "few", "many"));
            I18n.Set("ru");
            Assert.Equal("Отмена", I18n.T("common.cancel"));
            // Under ru the form follows the last digits: 1 and 21 take "one", 3 takes "few", 5
            // takes "many", and 12 and 111 take "many" because their last two digits fall in the
            // teens.
            Assert.Equal(["one", "few", "many", "many", "one", "many"],
                new[] { 1, 3, 5, 12, 21, 111 }.Select(n => I18n.Plural(n, "one", "few", "many")));
        }
        finally { I18n.Set("ru"); }
    }

    [Fact]
    public void JsonExtReadsForgivinglyAndAttachesContainers()
    {
        var o = JsonNode.Parse("""{"s":"x","n":5,"d":2.5,"b":true,"ns":"7","bad":[1]}""")!.AsObject();
        Assert.Equal("x", o.Str("s"));
        // Str gives a number as its text but gives null for an array.
        Assert.Equal("5", o.Str("n"));
        Assert.Null(o.Str("bad"));
        // Long truncates 2.5 to 2, parses the string "7", and falls back to the given default 9
        // when the text "x" cannot be read as a number.
        Assert.Equal(5, o.Long("n"));
        Assert.Equal(2, o.Long("d"));
        Assert.Equal(7, o.Long("ns"));
        Assert.Equal(9, o.Long("s", 9));
        Assert.True(o.Bool("b"));
        // On a field that is not a boolean, Bool returns the default it was given.
        Assert.True(o.Bool("s", true));
        Assert.Equal(2.5, o.Double("d"));
        // Obj and Arr create a missing container and attach it to the object, so writes through
        // the returned node show up in o.
        o.Obj("profile")["seen"] = 1;
        o.Arr("list").Add(2);
        Assert.Equal(1, o["profile"]!["seen"]!.GetValue<int>());
        Assert.Single(o["list"]!.AsArray());
        Assert.Empty(o.Obj("bad"));                      // a field of another kind is not replaced
        Assert.IsType<JsonArray>(o["bad"]);
    }

    [Fact]
    public void JsonFileSavesAndReadsBackAndSurvivesABrokenFile()
    {
        // A unique subfolder under the data folder keeps this file apart from other runs; the
        // folder is not created here.
        var path = Path.Combine(Paths.DataDir, "test-" + Guid.NewGuid().ToString("N"), "f.json");
        // The factory supplies the data used when the file is missing or cannot be parsed.
        var f = new JsonFile(path, () => new JsonObject { ["items"] = new JsonArray() });
        f.Data.Arr("items").Add("a");
        f.Save();
        // A second JsonFile with an empty default still reads "a", so the default is used only
        // when the file cannot be read.
        Assert.Equal("a", new JsonFile(path, () => []).Data.Arr("items")[0]!.ToString());
        File.WriteAllText(path, "{ broken");
        // After the file is overwritten with invalid JSON, loading falls back to the factory
        // instead of throwing.
        Assert.Empty(new JsonFile(path, () => new JsonObject { ["items"] = new JsonArray() }).Data.Arr("items"));
    }

    [Fact]
    public void SettingsLiveInTheDataDir()
    {
        // DataDir's module initializer points MODLAUNCH_DATA at a temp folder named
        // modlaunch-self-…, and Paths.DataDir must follow it.
        Assert.Contains("modlaunch-self", Paths.DataDir);
        Settings.Data["testKey"] = "v";
        Settings.Save();
        // The raw config.json is read back, to check that Save writes it directly in the data
        // folder.
        Assert.Equal("v", JsonNode.Parse(File.ReadAllText(Path.Combine(Paths.DataDir, "config.json")))!.Str("testKey"));
    }

    [Fact]
    public async Task HttpSendsANamedHostToItsStandIn()
    {
        // Port 0 lets the OS choose a free port; the probe is stopped at once so that HttpListener
        // can bind that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        server.Start();
        // MODLAUNCH_HOSTS maps the https host name to the local http server, so Http sends
        // requests for that host here.
        Environment.SetEnvironmentVariable("MODLAUNCH_HOSTS", $"api.example.test=http://127.0.0.1:{port}");
        var seen = new List<string>();
        // Each request is recorded as method, path with query, x-key header and body; /missing
        // gets 404, and every other path gets {"ok":true}.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var ctx = await server.GetContextAsync();
                var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                seen.Add($"{ctx.Request.HttpMethod} {ctx.Request.Url!.PathAndQuery} {ctx.Request.Headers["x-key"]} {body}");
                ctx.Response.StatusCode = ctx.Request.Url.AbsolutePath == "/missing" ? 404 : 200;
                await ctx.Response.OutputStream.WriteAsync("""{"ok":true}"""u8.ToArray());
                ctx.Response.Close();
            }
        });
        Assert.True((await Http.GetJson("https://api.example.test/v1/a?q=1")).Bool("ok"));
        await Http.PostJson("https://api.example.test/v1/b", new JsonObject { ["x"] = 1 }, new() { ["x-key"] = "k" }, default);
        // A 404 reply makes GetJson throw HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => Http.GetJson("https://api.example.test/missing"));
        // The GET has neither a header nor a body, which leaves two trailing spaces in the
        // recorded line.
        Assert.Equal("GET /v1/a?q=1  ", seen[0]);
        Assert.Equal("""POST /v1/b k {"x":1}""", seen[1]);
    }
}
