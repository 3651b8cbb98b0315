using System.Diagnostics;
using ModLaunch.Core;

namespace ModLaunch.Features;

/// <summary>
/// Starts a game's own executable in its folder and watches the process, so ModLaunch knows while it runs,
/// how it ended and for how long it was played. Exited is raised on the thread that called Start when it has
/// a synchronization context (the UI thread), else on a pool thread.
/// </summary>
public static class Launcher
{
    /// <summary>How the last session of a game ended.</summary>
    public sealed class ExitInfo
    {
        /// <summary>UTC.</summary>
        public DateTime? Started { get; init; }
        public long? Ms { get; init; }
        /// <summary>Closed through Stop.</summary>
        public bool ByUser { get; init; }
        public int? Code { get; init; }
    }

    sealed class Session(Process process, DateTime started)
    {
        public readonly Process Process = process;
        public readonly DateTime Started = started;
        public volatile bool ByUser;
    }

    /// <summary>A session shorter than this was a start that fell over, not play: PlayTime does not count it.</summary>
    const long CountsFromMs = 10_000;

    static readonly Dictionary<string, Session> Running = [];
    static readonly Dictionary<string, ExitInfo> Exits = [];

    /// <summary>(game id, counted in PlayTime, milliseconds it ran).</summary>
    public static event Action<string, bool, long>? Exited;

    public static bool IsRunning(string gameId) { lock (Running) return Running.ContainsKey(gameId); }

    public static DateTime? StartedAt(string gameId) { lock (Running) return Running.GetValueOrDefault(gameId)?.Started; }

    public static ExitInfo? LastExit(string gameId) { lock (Running) return Exits.GetValueOrDefault(gameId); }

    /// <summary>Starts the game, or the program given for it (a launcher found on PATH). Screenshot mode starts nothing.</summary>
    public static void Start(GameState g, string? program = null)
    {
        if (Program.Screenshot) return;
        var dir = g.Path ?? throw new InvalidOperationException($"{g.Def.Name} is not found on this computer");
        var exe = program ?? g.Def.Exes
            .Where(e => e.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) == OperatingSystem.IsWindows())
            .Select(e => Path.Combine(dir, e)).FirstOrDefault(File.Exists)
            ?? throw new FileNotFoundException($"{g.Def.Name}: nothing to start in {dir}");
        lock (Running)
        {
            if (Running.ContainsKey(g.Def.Id)) throw new InvalidOperationException($"{g.Def.Name} is already running");
            var process = Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = dir, UseShellExecute = false })
                ?? throw new InvalidOperationException($"{exe} did not start");
            var session = new Session(process, DateTime.UtcNow);
            Running[g.Def.Id] = session;
            _ = Watch(g.Def.Id, session, SynchronizationContext.Current);
        }
    }

    /// <summary>Asks the game to close; a game with no window, or one still there after five seconds, is ended.</summary>
    public static void Stop(string gameId)
    {
        Session? s;
        lock (Running) s = Running.GetValueOrDefault(gameId);
        if (s is null) return;
        s.ByUser = true;
        try
        {
            if (s.Process.CloseMainWindow())
                _ = Task.Delay(5000).ContinueWith(_ => { try { s.Process.Kill(true); } catch (InvalidOperationException) { } });
            else s.Process.Kill(true);
        }
        catch (InvalidOperationException) { }        // already gone
    }

    static async Task Watch(string gameId, Session s, SynchronizationContext? context)
    {
        await s.Process.WaitForExitAsync().ConfigureAwait(false);
        var ms = (long)(DateTime.UtcNow - s.Started).TotalMilliseconds;
        int? code = null;
        try { code = s.Process.ExitCode; } catch (InvalidOperationException) { }
        var counted = ms >= CountsFromMs;
        if (counted)
            try
            {
                PlayTime.Add(gameId, s.Started, ms);
                BuildTime.Add(AppState.Game(gameId), s.Started, ms);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        lock (Running)
        {
            Exits[gameId] = new ExitInfo { Started = s.Started, Ms = ms, ByUser = s.ByUser, Code = code };
            Running.Remove(gameId);
        }
        s.Process.Dispose();
        if (context is null) Exited?.Invoke(gameId, counted, ms);
        else context.Post(_ => Exited?.Invoke(gameId, counted, ms), null);
    }
}
