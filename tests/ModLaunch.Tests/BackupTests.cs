/*
 * Exercises one-click backups through OneClickBackup and checks results by listing folders,
 * opening zips and reading settings back. Each BackupTests case runs inside InFolder, which makes
 * a fresh temporary folder the custom destination and afterwards removes the backup keys from
 * Settings.Data and saves. The cases cover a direct Write with a size limit, repeated runs with a
 * keep count, a missing folder, restores with their safety copies, a damaged zip, deletion and the
 * settings page's backups tab. CloudBackupTests signs up on the SocialStandIn fixture and runs the
 * same keep, restore and delete cycle on the cloud destination. Settings and OneClickBackup state
 * are static and shared by every test, so each test undoes what it changes in a finally block.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using ModLaunch.Core;
using ModLaunch.Features;
using ModLaunch.Views;
using Xunit;

namespace ModLaunch.Tests;

/// <summary>One-click backups to a folder: what goes in, how many stay, restore, delete; the backups tab.</summary>
public class BackupTests
{
    /// <summary>A fresh folder chosen as the place; the test runs, then the choice and its options are forgotten.</summary>
    static async Task InFolder(Func<string, Task> test)
    {
        var folder = DataDir.Temp();
        // The folder is chosen before the test body runs, so Run and ListFolder("custom", folder)
        // in the tests both use it.
        OneClickBackup.SetCustom(folder);
        try { await test(folder); }
        finally
        {
            // Removing these keys and saving keeps a test's destination, last result, keep count
            // and saves option from reaching later tests.
            foreach (var k in new[] { "bkDest", "bkLast", "bkKeep", "bkSaves" }) Settings.Data.Remove(k);
            Settings.Save();
        }
    }

    [Fact]
    public Task AFilePastTheLimitIsLeftOutAndCounted() => InFolder(folder =>
    {
        var data = DataDir.Temp();
        File.WriteAllText(Path.Combine(data, "config.json"), "{}");
        File.WriteAllBytes(Path.Combine(data, "big.bin"), new byte[4096]);
        Directory.CreateDirectory(Path.Combine(data, "cache"));
        File.WriteAllText(Path.Combine(data, "cache", "picture.png"), "x");
        var zip = Path.Combine(folder, "ModLaunch-20260101-120000.zip");

        var lists = new Dictionary<string, JsonObject> { ["valheim"] = new() { ["mods"] = new JsonArray() } };
        // The last argument is a 1024-byte limit: big.bin, at 4096 bytes, is over it, so it is
        // left out and the returned count is 1; the cache picture is also absent from the expected
        // entries although it is under the limit.
        Assert.Equal(1, OneClickBackup.Write(data, zip, lists, [], "manual", null, 1024));
        using (var z = ZipFile.OpenRead(zip))
            Assert.Equal(["data/config.json", "manifest.json", "modlists/valheim.json"], z.Entries.Select(e => e.FullName).Order());

        var e = Assert.Single(OneClickBackup.ListFolder("custom", folder));
        // The stamp 20260101-120000 in the file name is read as local time and compared after
        // conversion to UTC.
        Assert.Equal(new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Local).ToUniversalTime(), e.At);
        // Only valheim has a mod list in the zip, so only valheim's list of backups holds it.
        Assert.Equal([zip], Backups.List("valheim"));
        Assert.Empty(Backups.List("subnautica"));
        return Task.CompletedTask;
    });

    [Fact]
    public Task OnlyTheNewestKeepStay() => InFolder(async folder =>
    {
        // With Keep at 2, three runs leave the third and second backups, newest first, and the
        // first file is deleted.
        OneClickBackup.Keep = 2;
        var names = new List<string>();
        for (var i = 0; i < 3; i++)
        {
            var r = await OneClickBackup.Run(null, null);
            Assert.True(r.Ok, r.Error);
            names.Add(r.Name!);
        }
        Assert.Equal([names[2], names[1]], OneClickBackup.ListFolder("custom", folder).Select(e => e.Name));
        Assert.False(File.Exists(Path.Combine(folder, names[0])));
        Assert.Equal(names[2], OneClickBackup.Last?.Name);
    });

    [Fact]
    public Task APlaceThatIsGoneFailsAndSaysSo() => InFolder(async folder =>
    {
        // With the folder gone, Run fails with the localized unavailable message naming the custom
        // destination, and Last records that same error.
        Directory.Delete(folder);
        var r = await OneClickBackup.Run(null, null);
        Assert.False(r.Ok);
        Assert.Equal(I18n.T("v11.bk.err.unavailable", ("name", I18n.T("v11.bk.dest.custom"))), r.Error);
        Assert.Equal(r.Error, OneClickBackup.Last?.Error);
    });

    [AvaloniaFact]
    public Task RestoreUndoesASettingsChangeAndLeavesASafetyCopy() => InFolder(async folder =>
    {
        // Ocean is saved in the backup and snow is current when restoring, so the restored theme
        // shows the backup was applied, and the safety copy must hold snow.
        Look.SetTheme("ocean");
        var backup = await OneClickBackup.Run(null, null);
        Look.SetTheme("snow");
        try
        {
            var r = await OneClickBackup.Restore(OneClickBackup.ListFolder("custom", folder).Single(e => e.Name == backup.Name), null);
            Assert.Equal("ocean", Look.Theme);
            Assert.Equal("custom", OneClickBackup.CurrentId);

            // The safety copy is made at restore time, so it is the newest and lists first.
            var safety = OneClickBackup.ListFolder("custom", folder)[0];
            Assert.True(safety.Safety);
            Assert.Equal(r.Safety, safety.Name);
            using var z = ZipFile.OpenRead(safety.File!);
            using var config = z.GetEntry("data/config.json")!.Open();
            Assert.Equal("snow", JsonNode.Parse(config).Str("theme"));
        }
        finally { Look.SetTheme("store"); }
    });

    [AvaloniaFact]
    public Task RestoringSavesWithTheSavesSettingOffKeepsTheCurrentOnesInTheSafetyCopy() => InFolder(async folder =>
    {
        var g = AppState.Game("subnautica");
        g.SetPath(DataDir.Temp());
        var save = Path.Combine(g.Path!, "SNAppData", "SavedGames", "slot0000", "gameinfo.json");
        Directory.CreateDirectory(Path.GetDirectoryName(save)!);
        File.WriteAllText(save, "old");
        try
        {
            // Saves go into the backup with WithSaves on; turning it off before Restore still
            // brings back "old", while the safety copy still keeps the current "new" save.
            OneClickBackup.WithSaves = true;
            var backup = await OneClickBackup.Run(null, null);
            OneClickBackup.WithSaves = false;
            File.WriteAllText(save, "new");
            var r = await OneClickBackup.Restore(OneClickBackup.ListFolder("custom", folder).Single(e => e.Name == backup.Name), null);
            Assert.Equal("old", File.ReadAllText(save));
            using var z = ZipFile.OpenRead(OneClickBackup.ListFolder("custom", folder).Single(e => e.Name == r.Safety).File!);
            var kept = z.GetEntry("saves/subnautica/slot0000/gameinfo.json");
            Assert.NotNull(kept);                                                                    // the saves of now, in the safety copy
            using var text = new StreamReader(kept.Open());
            Assert.Equal("new", text.ReadToEnd());
        }
        finally { g.SetPath(null); }
    });

    [AvaloniaFact]
    public Task ADamagedBackupChangesNothing() => InFolder(async folder =>
    {
        // A text file named like a backup is still listed; Restore throws, Explain turns the
        // exception into the damaged message, and one entry remaining shows no safety copy was
        // written.
        File.WriteAllText(Path.Combine(folder, "ModLaunch-20260101-120000.zip"), "not a zip");
        var e = Assert.Single(OneClickBackup.ListFolder("custom", folder));
        Assert.Equal(I18n.T("v11.bk.err.damaged"), OneClickBackup.Explain(await Assert.ThrowsAnyAsync<Exception>(() => OneClickBackup.Restore(e, null))));
        Assert.Single(OneClickBackup.ListFolder("custom", folder));
    });

    [Fact]
    public Task DeleteTakesTheFileAndTheRowAndSaysSo() => InFolder(async folder =>
    {
        await OneClickBackup.Run(null, null);
        var t = OneClickBackup.Targets().Single(x => x.Id == "custom");
        var e = Assert.Single(await OneClickBackup.List(t));
        // The handler is removed in finally because Changed is static; exactly one raise is
        // expected per Delete.
        var changed = 0;
        void Count() => changed++;
        OneClickBackup.Changed += Count;
        try { await OneClickBackup.Delete(e); }
        finally { OneClickBackup.Changed -= Count; }
        Assert.Equal(1, changed);
        Assert.False(File.Exists(e.File));
        Assert.Empty(await OneClickBackup.List(t));
    });

    [AvaloniaFact]
    public void TheBackupsTabFindsDropboxInTheHome()
    {
        // HOME points at a temporary folder holding Dropbox, so the tab should report Dropbox
        // found and Google Drive missing, and the Dropbox target becomes its "ModLaunch Backups"
        // subfolder.
        var home = DataDir.Temp();
        Directory.CreateDirectory(Path.Combine(home, "Dropbox"));
        var was = Environment.GetEnvironmentVariable("HOME");
        Environment.SetEnvironmentVariable("HOME", home);
        var w = new MainWindow();
        try
        {
            w.Show();
            w.Navigate(() => new SettingsPage("backups"));
            w.UpdateLayout();
            // Finds the TextBlock showing the destination's title and returns every text under its
            // parent, which includes the row's state text.
            string[] State(string id)
            {
                var title = w.CurrentPage!.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == I18n.T("v11.bk.dest." + id));
                return [.. ((Control)title.Parent!).GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? "")];
            }
            Assert.Contains(I18n.T("v11.bk.state.found"), State("dropbox"));
            Assert.Contains(I18n.T("v11.bk.state.missing"), State("gdrive"));
            Assert.Equal(Path.Combine(home, "Dropbox", "ModLaunch Backups"), OneClickBackup.Targets().Single(t => t.Id == "dropbox").Folder);
        }
        finally
        {
            w.Close();      // the panel stops listening to the backups
            Environment.SetEnvironmentVariable("HOME", was);
        }
    }
}

/// <summary>One-click backups in the signed-in account's documents, on the stand-in's Firestore.</summary>
public class CloudBackupTests(SocialStandIn standIn) : IClassFixture<SocialStandIn>
{
    [AvaloniaFact]
    public async Task TheAccountKeepsRestoresAndDeletesABackup()
    {
        Settings.Data["firebase"] = new JsonObject { ["project"] = "ml-backup", ["apiKey"] = "stand-in-key" };
        Settings.Data.Remove("account");
        await Social.Account.SignUp("Keeper", $"keeper-{Guid.NewGuid():N}@example.test", "secret-123");
        OneClickBackup.Choose("cloud");
        try
        {
            var t = OneClickBackup.Targets().Single(x => x.Id == "cloud");
            Assert.True(t.Available, standIn.Server.Url);
            // True is saved in the backup and false is set before restoring, so
            // Autopilot.BeforePlay reading true proves the cloud restore applied settings.
            Settings.Data["autopilotBeforePlay"] = true;
            var r = await OneClickBackup.Run(null, null);
            Assert.True(r.Ok, r.Error);
            var e = Assert.Single(await OneClickBackup.List(t));
            Assert.Equal((r.Name, r.Size), (e.Name, e.Size));

            Settings.Data["autopilotBeforePlay"] = false;
            var restored = await OneClickBackup.Restore(e, null);
            Assert.True(Autopilot.BeforePlay);
            var list = await OneClickBackup.List(t);
            // The restore adds a safety copy, listed before the original backup.
            Assert.Equal([restored.Safety, e.Name], list.Select(x => x.Name));
            Assert.True(list[0].Safety);

            // Deleting the safety copy leaves only the original backup.
            await OneClickBackup.Delete(list[0]);
            Assert.Equal([e.Name], (await OneClickBackup.List(t)).Select(x => x.Name));
        }
        finally
        {
            // These keys are the ones this test sets; removing and saving them keeps the cloud
            // account and destination out of other tests.
            foreach (var k in new[] { "bkDest", "bkLast", "autopilotBeforePlay", "account", "firebase" }) Settings.Data.Remove(k);
            Settings.Save();
        }
    }
}
