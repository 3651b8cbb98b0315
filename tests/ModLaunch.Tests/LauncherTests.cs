using Xunit;
using ModLaunch.Core;
using ModLaunch.Features;

namespace ModLaunch.Tests;

/// <summary>Starting a game's own executable and what its sessions leave behind.</summary>
public class LauncherTests
{
    /// <summary>A catalogue game whose folder holds a script as its executable.</summary>
    static GameState ScriptGame(string body)
    {
        var g = AppState.Game("stardew-valley");
        var dir = DataDir.Temp();
        var script = Path.Combine(dir, "StardewValley");
        File.WriteAllText(script, "#!/bin/sh\n" + body + "\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        g.SetPath(dir);
        return g;
    }

    [Fact]
    public async Task LauncherStartsAScriptWatchesItAndReportsItsExit()
    {
        if (OperatingSystem.IsWindows()) return;
        var g = ScriptGame("sleep 1\nexit 3");
        var exited = new TaskCompletionSource<(string Id, bool Counted, long Ms)>();
        void OnExit(string id, bool counted, long ms) { if (id == g.Def.Id) exited.TrySetResult((id, counted, ms)); }
        Launcher.Exited += OnExit;
        try
        {
            Launcher.Start(g);
            Assert.True(Launcher.IsRunning(g.Def.Id));
            Assert.NotNull(Launcher.StartedAt(g.Def.Id));
            Assert.Throws<InvalidOperationException>(() => Launcher.Start(g));                    // one at a time

            var (_, counted, ms) = await exited.Task.WaitAsync(TimeSpan.FromSeconds(20));
            Assert.False(counted);                                                                 // a second is not play
            Assert.InRange(ms, 900, 15000);
            Assert.False(Launcher.IsRunning(g.Def.Id));
            var exit = Launcher.LastExit(g.Def.Id)!;
            Assert.Equal(3, exit.Code);
            Assert.False(exit.ByUser);
            Assert.Equal(0, PlayTime.Get(g.Def.Id).Sessions);
        }
        finally { Launcher.Exited -= OnExit; g.SetPath(null); }
    }

    [Fact]
    public async Task LauncherStopEndsTheGameAsTheUsersChoice()
    {
        if (OperatingSystem.IsWindows()) return;
        var g = ScriptGame("sleep 60");
        var exited = new TaskCompletionSource();
        void OnExit(string id, bool counted, long ms) { if (id == g.Def.Id) exited.TrySetResult(); }
        Launcher.Exited += OnExit;
        try
        {
            Launcher.Start(g);
            Launcher.Stop(g.Def.Id);
            await exited.Task.WaitAsync(TimeSpan.FromSeconds(20));
            Assert.True(Launcher.LastExit(g.Def.Id)!.ByUser);
            Assert.False(Launcher.IsRunning(g.Def.Id));
        }
        finally { Launcher.Exited -= OnExit; g.SetPath(null); }
    }

    [Fact]
    public void LauncherRefusesAGameWithNothingToStart()
    {
        var g = AppState.Game("hollow-knight");
        g.SetPath(DataDir.Temp());
        try { Assert.Throws<FileNotFoundException>(() => Launcher.Start(g)); }
        finally { g.SetPath(null); }
    }

    [Fact]
    public void PlayTimeFormatsMinutesAndHoursInTheLanguage()
    {
        try
        {
            I18n.Set("en");
            Assert.Equal(["< 1 min", "40 min", "2 h 05 min"], new[] { 59_000L, 40 * 60_000L, 125 * 60_000L }.Select(PlayTime.Format));
            I18n.Set("ru");
            Assert.Equal("2 ч 05 мин", PlayTime.Format(125 * 60_000L));
        }
        finally { I18n.Set("ru"); }
    }

    [Fact]
    public void NewGamesAreRecentFromTheirMark()
    {
        var g = AppState.Game("subnautica");
        Assert.Equal(DateTime.MinValue, NewGames.Recent(g));
        NewGames.Mark(g.Def.Id);
        Assert.InRange(NewGames.Recent(g), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
    }
}
