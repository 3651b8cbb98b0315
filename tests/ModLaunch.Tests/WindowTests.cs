using System.Net;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using ModLaunch.Core;
using ModLaunch.Features;
using ModLaunch.Views;
using Xunit;

namespace ModLaunch.Tests;

/// <summary>The window's own parts: the launch screen, getting a game from Steam and the offline state.</summary>
public class WindowTests
{
    /// <summary>
    /// Layout is updated first so the visual tree holds the current texts. A null text becomes "".
    /// </summary>
    static List<string> Texts(Control c)
    {
        c.UpdateLayout();
        return [.. c.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? "")];
    }

    [AvaloniaFact]
    public async Task PlayShowsItsStepsThenTheRunningGameOrWhereItFailed()
    {
        // The game executable here is a shell script, so the test does nothing on Windows.
        if (OperatingSystem.IsWindows()) return;
        var g = AppState.Game("stardew-valley");
        var dir = DataDir.Temp();
        // The script sleeps one second so the game is still running when the screen is checked.
        // The script needs the execute bit set.
        File.WriteAllText(Path.Combine(dir, "StardewValley"), "#!/bin/sh\nsleep 1\n");
        File.SetUnixFileMode(Path.Combine(dir, "StardewValley"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var w = new MainWindow();
        w.Show();
        try
        {
            g.SetPath(dir);
            Actions.Play(g, quiet: true);
            w.UpdateLayout();
            var screen = Assert.Single(w.GetVisualDescendants().OfType<LaunchScreen>());
            var texts = Texts(screen);
            Assert.Equal(["launch.step.check", "launch.step.start"],                                 // inject mode is off until turned on
                new[] { "launch.step.check", "launch.step.clean", "launch.step.pilot", "launch.step.vanilla", "launch.step.inject", "launch.step.start" }
                    .Where(k => texts.Contains(I18n.T(k))));
            Assert.Contains(I18n.T("launch.running", ("game", g.Def.Name)), texts);

            g.SetPath(null);                                                                      // gone: the first step fails
            Actions.Play(g, quiet: true);
            w.UpdateLayout();
            screen = Assert.Single(w.GetVisualDescendants().OfType<LaunchScreen>());
            Assert.Contains(I18n.T("games.notFound"), Texts(screen));
            Assert.DoesNotContain(I18n.T("launch.running", ("game", g.Def.Name)), Texts(screen));
        }
        finally
        {
            Launcher.Stop(g.Def.Id);
            // Waits up to 5 s (50 × 100 ms) for the launcher to report that the game has stopped.
            for (var i = 0; i < 50 && Launcher.IsRunning(g.Def.Id); i++) await Task.Delay(100);
            g.SetPath(null);
            w.Close();
        }
    }

    [AvaloniaFact]
    public async Task GetGameWatchesSteamUntilTheGameIsInstalled()
    {
        if (OperatingSystem.IsWindows()) return;
        var home = Environment.GetEnvironmentVariable("HOME");
        var fake = DataDir.Temp();
        var steam = Path.Combine(fake, ".local", "share", "Steam");
        Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
        // Points HOME at the fake folder so Steam is looked up under .local/share/Steam. The
        // finally block restores it.
        Environment.SetEnvironmentVariable("HOME", fake);
        var g = AppState.Game("stardew-valley");
        try
        {
            g.SetPath(null);
            Assert.NotEqual(Detect.Found, g.Status);
            GetGame.Watch(g);
            Assert.True(GetGame.IsWatching(g.Def.Id));
            // The manifest is written only after watching has started, so the watcher has to
            // notice a new install.
            File.WriteAllText(Path.Combine(steam, "steamapps", $"appmanifest_{g.Def.SteamAppId}.acf"),
                $"\"AppState\"\n{{\n\"appid\" \"{g.Def.SteamAppId}\"\n\"name\" \"Stardew Valley\"\n\"installdir\" \"Stardew Valley\"\n}}\n");
            Directory.CreateDirectory(Path.Combine(steam, "steamapps", "common", "Stardew Valley"));
            // Waits up to 8 s (80 × 100 ms) for the watcher to stop by itself.
            for (var i = 0; i < 80 && GetGame.IsWatching(g.Def.Id); i++) await Task.Delay(100);
            Assert.Equal(Detect.Found, g.Status);
            Assert.False(GetGame.IsWatching(g.Def.Id));
        }
        finally { GetGame.StopWatching(g.Def.Id); Environment.SetEnvironmentVariable("HOME", home); g.Refresh(); }
    }

    [Fact]
    public async Task OfflineWhileNoHostAnswersAndBackOnceOneDoes()
    {
        // The port is released right away, so connecting to "closed" fails while "open" is then
        // bound by the listener.
        static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); var p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }
        var hosts = Environment.GetEnvironmentVariable("MODLAUNCH_HOSTS");
        var closed = FreePort();
        var open = FreePort();
        using var listener = new HttpListener { Prefixes = { $"http://127.0.0.1:{open}/" } };
        listener.Start();
        // Answers exactly one request, and answers it with 404.
        _ = Task.Run(async () => { var c = await listener.GetContextAsync(); c.Response.StatusCode = 404; c.Response.Close(); });
        Environment.SetEnvironmentVariable("MODLAUNCH_HOSTS", $"down.example.test=http://127.0.0.1:{closed},up.example.test=http://127.0.0.1:{open}");
        try
        {
            await Assert.ThrowsAnyAsync<HttpRequestException>(() => Http.Text("http://down.example.test/x"));
            Assert.True(Offline.Now);
            await Assert.ThrowsAnyAsync<HttpRequestException>(() => Http.Text("http://up.example.test/x"));   // a 404 is an answer
            Assert.False(Offline.Now);
        }
        finally { Environment.SetEnvironmentVariable("MODLAUNCH_HOSTS", hosts); Offline.Set(false); }
    }
}
