/*
 * Checks the ModScript 1.x compiler and the Projects, install and log helpers built on it.
 * ModScript.Compile turns script text into a build with Ok, Diags (line, message, warning flag),
 * Vars, Log, Changes (JSON patch objects) and Writes (relative path plus text), and the tests read
 * these back. Diagnostic messages are keys such as "err.import", optionally followed by '|' and an
 * argument. Project tests make a folder with Projects.Create, compile its script, and pass the
 * build to Projects.Pack and sometimes Projects.Install. Each test that creates a project deletes
 * it in a finally block, so no folder lingers in Projects.List for another test.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using Xunit;
using ModLaunch.Core;
using ModLaunch.Creator;
using ModLaunch.Features;

namespace ModLaunch.Tests;

/// <summary>ModScript 1.x: what a script compiles into, and the projects that pack, install and read their logs.</summary>
public class ModScriptTests
{
    [Fact]
    public void OneXCommandsMakeChangesWritesAndVars()
    {
        // Traced: "for i in 1..4" runs four times (i = 1, 2, 3, 4), adding 1, 10, 100 and 1, so
        // total is 112. The call price(5, 3) returns 5 * 3 = 15.
        var b = ModScript.Compile("""
            mod "Farm Plus"
            version 2.1.0
            author "Mira"
            game stardew-valley
            def price(base, times) {
              return $base * $times
            }
            let total = 0
            for i in 1..4 {
              if $i == 2 {
                inc total 10
              } else if $i == 3 {
                inc total 100
              } else {
                inc total 1
              }
            }
            let cost = price(5, 3)
            put jam "Name" = "Me_Jam"
            put jam "Price" = $cost
            entry "Data/Objects" "Me_Jam" = $jam
            mail "Me_Hi" = "Hello from $author_name"
            map "Me_Cave" = "assets/cave.tmx"
            when Season = spring summer {
              entry "Data/Objects" "Me_Tea" = "tea"
            }
            write "notes/readme.txt" = "total $total"
            ini "settings.ini" "Main" speed = 2
            ini "settings.ini" "Main" speed = 3
            ini "settings.ini" "Other" on = true
            config "BepInEx/config/x.cfg" "General" volume = 5
            """);
        // On failure the message lists each diagnostic as line:message, so the failing script line
        // is visible.
        Assert.True(b.Ok, string.Join("; ", b.Diags.Select(d => $"{d.Line}:{d.Message}")));
        Assert.Equal("112", b.Vars["total"]);
        Assert.Equal("15", b.Vars["cost"]);
        // Changes follow script order: the entry line, then mail (Data/mail), then map
        // (Maps/<name>), then the entry inside the when block. The write, ini and config lines go
        // to Writes instead.
        Assert.Equal(["Data/Objects", "Data/mail", "Maps/Me_Cave", "Data/Objects"], b.Changes.Select(c => c["Target"]!.ToString()));
        // Vars keeps cost as the string "15", but once put into the $jam object it is written as
        // the JSON number 15.
        Assert.Equal("""{"Name":"Me_Jam","Price":15}""", b.Changes[0]["Entries"]!["Me_Jam"]!.ToJsonString());
        Assert.Equal("Hello from $author_name", b.Changes[1]["Entries"]!["Me_Hi"]!.ToString());       // unknown $name stays
        // An unknown variable is only a warning, which is why b.Ok still held above. Its argument
        // after '|' names the variable.
        Assert.Contains(b.Diags, d => d.Warning && d.Message == "err.noVar|author_name");
        // A map line compiles to a Load change whose FromFile is the given asset path.
        Assert.Equal("Load", b.Changes[2]["Action"]!.ToString());
        Assert.Equal("assets/cave.tmx", b.Changes[2]["FromFile"]!.ToString());
        // Only changes inside a when block get a When object; its several values are joined with
        // ", ".
        Assert.Null(b.Changes[0]["When"]);
        Assert.Equal("spring, summer", b.Changes[3]["When"]!["Season"]!.ToString());
        Assert.Equal("total 112", b.Writes.Single(w => w.Rel == "notes/readme.txt").Data);
        // Lines for the same ini file merge into one write. A key repeated in a section keeps its
        // last value (3, not 2), sections keep first-seen order with a blank line between them,
        // and pairs are written as key=value.
        Assert.Equal("[Main]\nspeed=3\n\n[Other]\non=true\n", b.Writes.Single(w => w.Rel == "settings.ini").Data);
        // A config line writes "key = value" with spaces, unlike the ini format above.
        Assert.Equal("[General]\nvolume = 5\n", b.Writes.Single(w => w.Rel == "BepInEx/config/x.cfg").Data);
    }

    [Fact]
    public void ErrorsAreNotedOnTheirLineAndTheRunGoesOn()
    {
        // Each line below holds one fault, and compiling goes on after each one, as the later
        // print shows.
        var b = ModScript.Compile("""
            mod "x"
            game stardew-valley
            frobnicate 1
            break
            return 1
            write "../out.txt" = "no"
            let n = 1 / 0
            def loop() {
              loop()
            }
            loop()
            while true {
              let spin = 1
            }
            else {
            }
            print "still here"
            if 1 > 0 {
            """);
        // Warnings are dropped, and each message is cut at '|' so only its key is compared.
        var errors = b.Diags.Where(d => !d.Warning).Select(d => (d.Line, d.Message.Split('|')[0])).ToList();
        // Traced: unknown command at 3, break outside a loop at 4, return outside a def at 5, a
        // write path leaving the folder at 6, 1 / 0 at 7, the self-call inside loop() at 9 (not
        // the outer call at 11), the endless while at 12, an else with no if at 15, and the
        // unclosed if at 18.
        Assert.Equal([(3, "err.unknown"), (4, "err.break"), (5, "err.return"), (6, "err.path"), (7, "err.zero"), (9, "err.deep"),
            (12, "err.loop"), (15, "err.else"), (18, "err.openBrace")], errors.OrderBy(e => e.Line));
        // Only the print runs into Log; the faulty lines before it add nothing.
        Assert.Equal(["still here"], b.Log);
        // The refused "../out.txt" write yields no Writes entry at all.
        Assert.Empty(b.Writes);
        Assert.False(b.Ok);
        // A script lacking both head lines gets err.noName and then err.noGame, with no other
        // diagnostics.
        Assert.Equal(["err.noName", "err.noGame"], ModScript.Compile("print 1").Diags.Select(d => d.Message));
        Assert.Contains(ModScript.Compile("mod \"x\"\ngame stardew-valley\nif 1 > 0\n{\n  print \"a\"\n}\n").Diags, d => d.Line == 4 && !d.Warning);   // '{' on its own line
    }

    [Fact]
    public void ImportRunsAScriptBesideTheFileAndNoOther()
    {
        var dir = DataDir.Temp();
        File.WriteAllText(Path.Combine(dir, "shop.mls"), "shop \"SeedShop\" sells \"(O)472\" price 5\nlet from_shop = yes\n");
        var main = Path.Combine(dir, "main.mls");
        // The second argument is the main file's path, which imports resolve against. main.mls
        // itself is never written, and "../main.mls" leaves the folder.
        var b = ModScript.Compile("mod \"x\"\ngame stardew-valley\nimport \"shop.mls\"\nimport \"../main.mls\"\n", main);
        // A let in the imported file is visible in the importer's Vars.
        Assert.Equal("yes", b.Vars["from_shop"]);
        Assert.Equal("Data/Shops", b.Changes.Single()["Target"]!.ToString());
        Assert.Equal([(4, "err.import|../main.mls")], b.Diags.Select(d => (d.Line, d.Message)));
        // Without a file path there is no folder to resolve against, so even a plain relative
        // import fails.
        Assert.Contains(ModScript.Compile("mod \"x\"\ngame stardew-valley\nimport \"shop.mls\"\n").Diags, d => d.Message.StartsWith("err.import"));
    }

    [Fact]
    public async Task EveryTemplatePacksAsItsProject()
    {
        // Each pair is a template id and the pack format its project should produce.
        foreach (var (id, format) in new[] { ("sdv-seeds", "content-patcher"), ("sdv-fish", "content-patcher"), ("valheim-builder", "thunderstore"), ("blank", "content-patcher") })
        {
            var p = Projects.Create(I18n.T("cr.ex." + id), Templates.ById(id).Code);
            try
            {
                // Passing the script path lets template imports resolve beside the project script.
                var b = ModScript.Compile(File.ReadAllText(p.Script), p.Script);
                Assert.True(b.Ok, id + ": " + string.Join("; ", b.Diags.Select(d => $"{d.Line}:{d.Message}")));
                var packed = await Projects.Pack(b, p.Dir);
                Assert.Equal(format, packed.Format);
                // ProjectIdOfZip recovers the project id from the packed zip alone.
                Assert.Equal(p.Id, Projects.ProjectIdOfZip(packed.Zip));
                // Pack records the zip as LastBuild in the project's meta.
                Assert.Equal(packed.Zip, p.Meta().LastBuild?.Zip);
            }
            finally { Projects.Delete(p); }
        }
        var seeds = ModScript.Compile(Templates.ById("sdv-seeds").Code);
        Assert.Equal(18, seeds.Changes.Count);                                                  // nine seeds, and nine more in winter
        // The last seed change is one of the winter copies, with When Winter set to "true".
        Assert.Equal("true", seeds.Changes[^1]["When"]!["Winter"]!.ToString());
    }

    [Fact]
    public async Task StardewProjectInstallsIntoTheGameAndFindsWhatItNeeds()
    {
        var g = AppState.Game("stardew-valley");
        var game = DataDir.Temp();
        // An empty loader file in the folder; SetPath then points the game state at it.
        File.WriteAllText(Path.Combine(game, "StardewModdingAPI.dll"), "");
        g.SetPath(game);
        // The first need and the option with default 5 and values 5 and 10 are checked in
        // manifest.json and content.json below.
        var p = Projects.Create("Cheap Seeds", "mod \"Cheap Seeds\"\nversion 1.2.0\nauthor \"Mira\"\ngame stardew-valley\n" +
            "needs Pathoschild.ContentPatcher Abi.Core\noption Price = 5 5 10\nedit \"Data/Objects\" \"472\" Price = $Price\ncopy \"assets\" to \"assets\"\n");
        try
        {
            // copy sources are read from the project's "files" subfolder.
            Directory.CreateDirectory(Path.Combine(p.Dir, "files", "assets"));
            File.WriteAllText(Path.Combine(p.Dir, "files", "assets", "seeds.png"), "png");
            var b = ModScript.Compile(File.ReadAllText(p.Script));
            var packed = await Projects.Pack(b, p.Dir);
            // An older install with an extra "old" folder, so the test can see Install replace the
            // whole folder.
            Directory.CreateDirectory(Path.Combine(game, "Mods", "[CP] Cheap Seeds", "old"));
            Projects.Install(g, b, packed);

            // The install folder is "[CP] " followed by the mod name.
            var mod = Path.Combine(game, "Mods", "[CP] Cheap Seeds");
            Assert.False(Directory.Exists(Path.Combine(mod, "old")));                              // over the older copy
            Assert.True(File.Exists(Path.Combine(mod, "assets", "seeds.png")));
            var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(mod, "manifest.json")))!;
            // UniqueID is the author, a dot, then the mod name with spaces turned to underscores.
            Assert.Equal("Mira.Cheap_Seeds", manifest["UniqueID"]!.ToString());
            // The first need becomes ContentPackFor, and both needs are counted in Dependencies.
            Assert.Equal("Pathoschild.ContentPatcher", manifest["ContentPackFor"]!["UniqueID"]!.ToString());
            Assert.Equal(2, manifest["Dependencies"]!.AsArray().Count);
            var content = JsonNode.Parse(File.ReadAllText(Path.Combine(mod, "content.json")))!;
            // AllowValues lists the option's values after the default. The $Price reference is
            // written as the token {{Price}} rather than the number 5.
            Assert.Equal("5, 10", content["ConfigSchema"]!["Price"]!["AllowValues"]!.ToString());
            Assert.Equal("{{Price}}", content["Changes"]![0]!["Fields"]!["472"]!["Price"]!.ToString());
            // Time is cleared before comparing because it holds the install moment.
            Assert.Equal(new InstallNote(default, "stardew-valley", "1.2.0"), p.Meta().LastInstall! with { Time = default });

            // MissingNeeds keeps script order and lists every need with no manifest in Mods.
            Assert.Equal(["Pathoschild.ContentPatcher", "Abi.Core"], Projects.MissingNeeds(g, b));
            Directory.CreateDirectory(Path.Combine(game, "Mods", "ContentPatcher"));
            // This manifest has a // comment and a trailing comma, and it still counts as
            // installing Pathoschild.ContentPatcher.
            File.WriteAllText(Path.Combine(game, "Mods", "ContentPatcher", "manifest.json"), "{ // SMAPI\n\"UniqueID\": \"Pathoschild.ContentPatcher\",}");
            Assert.Equal(["Abi.Core"], Projects.MissingNeeds(g, b));
        }
        finally { Projects.Delete(p); g.SetPath(null); }
    }

    [Fact]
    public async Task ValheimProjectPacksAThunderstorePackage()
    {
        var p = Projects.Create("More Slots", """
            mod "More Slots"
            version 1.0.1
            author "Mira"
            game valheim
            about "Eight more slots"
            website "https://example.com/slots"
            icon "icon.png"
            needs ExampleTeam-EquipmentAndQuickSlots-2.1.0
            changelog "1.0.1" "Fixed the hotbar"
            copy "plugins/MoreSlots.dll" to "plugins/MoreSlots.dll"
            """);
        try
        {
            File.WriteAllText(Path.Combine(p.Dir, "files", "icon.png"), "icon");
            Directory.CreateDirectory(Path.Combine(p.Dir, "files", "plugins"));
            File.WriteAllText(Path.Combine(p.Dir, "files", "plugins", "MoreSlots.dll"), "dll");
            var packed = await Projects.Pack(ModScript.Compile(File.ReadAllText(p.Script)), p.Dir);
            // The zip name is the mod name with underscores, a dash, and the version.
            Assert.Equal("More_Slots-1.0.1.zip", Path.GetFileName(packed.Zip));
            Assert.Empty(packed.Warnings);
            using var zip = ZipFile.OpenRead(packed.Zip);
            // The project holds only the icon and the plugin; Pack adds manifest.json, README.md
            // and CHANGELOG.md. Entries are sorted ordinally so the order is fixed.
            Assert.Equal(["CHANGELOG.md", "README.md", "icon.png", "manifest.json", "plugins/MoreSlots.dll"], zip.Entries.Select(e => e.FullName).Order(StringComparer.Ordinal));
            using var s = zip.GetEntry("manifest.json")!.Open();
            var manifest = JsonNode.Parse(s)!;
            Assert.Equal("More_Slots", manifest["name"]!.ToString());
            Assert.Equal("1.0.1", manifest["version_number"]!.ToString());
            Assert.Equal("https://example.com/slots", manifest["website_url"]!.ToString());
            // The needs string is copied into dependencies unchanged.
            Assert.Equal("ExampleTeam-EquipmentAndQuickSlots-2.1.0", manifest["dependencies"]![0]!.ToString());
        }
        finally { Projects.Delete(p); }
    }

    [Fact]
    public async Task ABuildWithErrorsOrForAGameWithNoPackIsNotPacked()
    {
        var p = Projects.Create("Broken", "mod \"Broken\"\ngame stardew-valley\n");
        try
        {
            // A build with an error is not packed, and the project's status becomes "error".
            await Assert.ThrowsAsync<InvalidOperationException>(() => Projects.Pack(ModScript.Compile("mod \"Broken\"\ngame stardew-valley\nnope\n"), p.Dir));
            Assert.Equal("error", p.Meta().Status(DateTime.MinValue));
            // A game with no pack format also throws, and neither attempt leaves a build behind.
            await Assert.ThrowsAsync<InvalidOperationException>(() => Projects.Pack(ModScript.Compile("mod \"Broken\"\ngame hollow-knight\n"), p.Dir));
            Assert.Empty(Projects.Builds(p.Id));
        }
        finally { Projects.Delete(p); }
    }

    [Fact]
    public void ProjectsListTheirHeadAndSkipBuildFolders()
    {
        // The head is read past a full-line # comment and a trailing # comment.
        var p = Projects.Create("Head Test", "# a comment\nmod \"Head Test\"  # trailing\nversion 0.3.0\ngame valheim\n");
        try
        {
            var listed = Projects.List().Single(x => x.Id == p.Id);
            Assert.Equal(("Head Test", "valheim", "0.3.0"), (listed.Name, listed.Game, listed.Version));
            // Folders whose id starts with '_' are not listed as projects.
            Assert.DoesNotContain(Projects.List(), x => x.Id.StartsWith('_'));
            Assert.Equal(p.Id, Projects.ProjectIdOf(p.Dir));
            // A second project with the same name gets its own id. The finally block matches both
            // "Head Test" and "" because that project's script has no mod line.
            Assert.NotEqual(p.Id, Projects.Create("Head Test", "").Id);
        }
        finally { foreach (var x in Projects.List().Where(x => x.Name is "Head Test" or "")) Projects.Delete(x); }
    }

    [Fact]
    public void LoaderLogsAreFoundAndTheirLastLinesRead()
    {
        var game = DataDir.Temp();
        var valheim = GameCatalog.ById("valheim")!;
        // The log path depends on the game's loader; the folder layout is checked below.
        var path = Logs.PathFor(valheim, game)!;
        Assert.Equal(Path.Combine(game, "BepInEx", "LogOutput.log"), path);
        Assert.Equal(Path.Combine(game, "logs", "latest.log"), Logs.PathFor(GameCatalog.ById("minecraft")!, game));
        // With no game folder the log path is still found, ending under StardewValley/ErrorLogs.
        Assert.EndsWith(Path.Combine("StardewValley", "ErrorLogs", "SMAPI-latest.txt"), Logs.PathFor(GameCatalog.ById("stardew-valley")!, null));
        // A game with no known loader log gives null.
        Assert.Null(Logs.PathFor(GameCatalog.ById("hollow-knight")!, game));

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // FileShare.ReadWrite keeps the file open for writing while Tail reads it.
        using var writer = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
        for (int i = 0; i < 20_000; i++) writer.WriteLine($"[Info   : BepInEx] line {i}");
        var tail = Logs.Tail(path);                                                               // the game still has it open
        Assert.Equal("[Info   : BepInEx] line 19999", tail[^1]);
        // Tail returns only the last part of the 20,000 lines, ending at the newest one.
        Assert.True(tail.Count < 20_000);
        Assert.All(tail, l => Assert.StartsWith("[Info   : BepInEx] line ", l));                 // no cut first line

        // The name is the text after "- " and before " because" in the Skipped mods block.
        var skipped = Logs.Parse(GameCatalog.ById("stardew-valley")!, "[12:00 ERROR SMAPI] Skipped mods\n[12:00 ERROR SMAPI]    - Cheap Seeds because it needs X\n");
        Assert.Equal(["Cheap Seeds"], skipped.Select(i => i.Mod));
        // The same text gives nothing under the valheim parser, so log parsing is chosen per game.
        Assert.Empty(Logs.Parse(valheim, "Skipped mods\n - Cheap Seeds because it needs X\n"));
    }
}
