using System.Diagnostics;
using System.Text;
using Avalonia.Media.Imaging;
using ModLaunch.Core;
using ModLaunch.Social;

namespace ModLaunch.Minecraft;

/// <summary>
/// Everything the app shows for one hosted world, running or not.
/// </summary>
public sealed class McHostRun
{
    /// <summary>
    /// The console keeps the newest 500 lines and drops the oldest first.
    /// </summary>
    private const int Keep = 500;
    private readonly Process? _process;
    private readonly List<string> _lines = new();
    private readonly CancellationTokenSource _watch = new();

    public event Action<string>? Line;

    public string State { get; private set; } = "starting";
    public bool Active => State != "stopped";
    public int Players { get; private set; }
    public int Max { get; private set; }
    public int? ExitCode { get; private set; }
    public McHosted Host { get; }

    internal McHostRun(McHosted host, Process? process)
    {
        Host = host;
        _process = process;
        Max = host.MaxPlayers;
    }

    public List<string> Lines
    {
        // Output handlers add lines from other threads, so readers get a copy taken under the
        // lock.
        get { lock (_lines) return _lines.ToList(); }
    }

    internal void Begin()
    {
        if (_process == null) return;
        _process.EnableRaisingEvents = true;
        // A null Data marks the end of the stream, not an empty line.
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) Add(e.Data); };
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) Add(e.Data); };
        _process.Exited += (_, _) => Ended();
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        // The process can exit before the Exited handler is attached. Ended is called directly in
        // that case, and its guard makes a second call a no-op.
        if (_process.HasExited) Ended();

        _ = Task.Run(WatchPlayers);
    }

    private void Add(string line)
    {
        lock (_lines)
        {
            _lines.Add(line);
            if (_lines.Count > Keep) _lines.RemoveRange(0, _lines.Count - Keep);
        }
        // 'Done (...)! For help' means the server is accepting connections, so the board
        // entry is kept alive from then on.
        if (State == "starting" && line.Contains("Done (") && line.Contains("help"))
        {
            State = "running";
            // KeepAlive gets a callback rather than a number, so the board always reads the
            // current player count. An empty Board means the world is not listed.
            if (Host.Board != "") Servers.KeepAlive(Host.Board, () => Players);
            McHost.Notify();
        }
        Line?.Invoke(line);
    }

    private void Ended()
    {
        // The lock makes the switch to stopped happen once when Exited and the HasExited check
        // both fire. Everything below it then runs once.
        lock (_watch)
        {
            if (State == "stopped") return;
            State = "stopped";
        }
        // ExitCode is null when there is no process, and stays null if it cannot be read.
        try { ExitCode = _process?.ExitCode; }
        catch (InvalidOperationException) { }
        _watch.Cancel();
        if (Host.Board != "") Servers.Release(Host.Board);
        McHost.Forget(this);
        McHost.Notify();
    }

    private async Task WatchPlayers()
    {
        try
        {
            while (!_watch.IsCancellationRequested)
            {
                // Cancelling the token makes Delay throw, which ends the loop via the catch below.
                await Task.Delay(TimeSpan.FromSeconds(15), _watch.Token);
                if (State != "running") continue;   // pinging is only for a running server
                var s = await McServers.Ping($"127.0.0.1:{Host.Port}", _watch.Token);
                if (!s.Online) continue;
                // Notify only on a change, so a steady server does not redraw the app every 15
                // seconds.
                if (s.Players != Players || s.Max != Max)
                {
                    Players = s.Players; Max = s.Max;
                    McHost.Notify();
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// Types a command at the server. The server may have exited already.
    public void Send(string command)
    {
        // Line breaks become spaces, so one call can never feed the server more than one command.
        var line = command.Replace("\r", " ").Replace("\n", " ").Trim();
        if (line == "" || !Active) return;
        if (line.Length > 256) line = line[..256];
        // The echo is added even without a process, so the console still shows what was typed.
        Add("> " + line);
        if (_process == null) return;
        try { _process.StandardInput.WriteLine(line); _process.StandardInput.Flush(); }
        catch (Exception e) when (e is IOException or InvalidOperationException) { }
    }

    public async Task Stop()
    {
        if (!Active) return;
        // Stopping still counts as Active, which is what lets the following Send("stop") through.
        State = "stopping";
        McHost.Notify();
        Send("stop");
        if (_process == null) { Ended(); return; }
        // The server gets one minute to save and exit. After that the whole process tree is
        // killed, and the Exited handler still runs Ended.
        using var wait = new CancellationTokenSource(TimeSpan.FromMinutes(1));
        try { await _process.WaitForExitAsync(wait.Token); }
        catch (OperationCanceledException) { Kill(); }
    }

    internal void StopNow(TimeSpan wait)
    {
        if (!Active || _process == null) return;
        // State is not changed here, so Active stays true and the stop command is sent.
        Send("stop");
        try { if (!_process.WaitForExit(wait)) Kill(); }
        catch (InvalidOperationException) { }
    }

    private void Kill()
    {
        try { _process?.Kill(entireProcessTree: true); }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
    }

    /// <summary>
    /// Demo lines skip the 500-line cap, the Line event and the board keep-alive.
    /// </summary>
    internal void DemoFill(IEnumerable<string> lines, int players)
    {
        lock (_lines) _lines.AddRange(lines);
        State = "running";
        Players = players;
    }
}

/// Pictures for builds: pixel-art motifs shipped in the app, plus a picture of the
/// player's own. A default is worked out from the build's own Id, so a build keeps the same
/// picture and nobody has to pick one before the build looks like itself.
public static class McIcons
{
    /// The pictures shipped in the app, by asset name.
    public static readonly string[] Builtin =
    {
        "meadow", "stone", "sand", "snow", "crystal", "magma", "planks", "amethyst", "gold",
        "ocean", "pickaxe", "sword", "potion", "heart", "star", "mushroom", "lantern", "gem",
    };

    public static string DefaultFor(McInstance i)
    {
        // FNV-1a over the Id's chars. Unlike string.GetHashCode, which is randomized per process,
        // this gives the same picture on every launch.
        uint h = 2166136261;
        foreach (var c in i.Id) h = unchecked((h ^ c) * 16777619);
        return Builtin[(int)(h % (uint)Builtin.Length)];
    }

    /// What to draw for a build: its own picture, or the stable default.
    public static string Effective(McInstance i) =>
        string.IsNullOrEmpty(i.Icon) ? "builtin:" + DefaultFor(i) : i.Icon;

    public static string AssetName(string builtin) => $"mc-icons/{builtin}.png";

    /// Copy the picture somewhere the launcher keeps and referenced from then on, so the
    /// file the player dropped can be deleted without losing it. Linked builds keep theirs
    /// under the data folder, so nothing is written into their folder; scanned ones have
    /// one anyway and keep it there.
    public static void SetCustom(McInstance i, string file)
    {
        using var s = File.OpenRead(file);
        Bitmap img;
        try { img = Bitmap.DecodeToWidth(s, 256, BitmapInterpolationMode.HighQuality); }
        catch (NullReferenceException e) { throw new InvalidDataException(I18n.T("mc.icon.bad", ("name", Path.GetFileName(file))), e); }   // Skia's answer to a file that is no picture
        using var own = img;
        // Linked builds store theirs as <Id>.png under the data folder, and others as icon.png in
        // their own folder.
        var dir = i.Linked ? Path.Combine(Paths.DataDir, "minecraft", "icons") : i.Dir;
        var path = Path.Combine(dir, i.Linked ? i.Id + ".png" : "icon.png");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        img.Save(path);
        Set(i, path);
    }
    public static void SetBuiltin(McInstance i, string name) => Set(i, "builtin:" + name);
    public static void Reset(McInstance i) => Set(i, null);

    private static void Set(McInstance i, string? icon)
    {
        i.Icon = icon;
        Mc.Save(i);
        // The profile is what the launcher's own card shows, so it follows.
        try { McProfiles.Sync(i, false); } catch { }
        Mc.Notify();
    }

    /// A small thumbnail as a data URL.
    public static string? DataUrl(McInstance i)
    {
        try
        {
            var key = Effective(i);
            Stream? src = null;
            if (key.StartsWith("builtin:", StringComparison.Ordinal))
                src = Avalonia.Platform.AssetLoader.Open(new Uri("avares://ModLaunch/Assets/" + AssetName(key[8..])));
            else if (Path.IsPathFullyQualified(key) && File.Exists(key))
                src = File.OpenRead(key);
            else if (key.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                // A remote picture, cached under the hash of its address.
                var p = Path.Combine(Paths.CacheDir, "img",
                    Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(key))) + ".bin");
                // Only an already cached copy is read, and nothing is downloaded here. Without one
                // there is no thumbnail.
                if (File.Exists(p)) src = File.OpenRead(p);
            }
            if (src == null) return null;
            using (src)
            {
                using var img = Bitmap.DecodeToWidth(src, 128, BitmapInterpolationMode.HighQuality);
                using var ms = new MemoryStream();
                img.Save(ms);
                return "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
            }
        }
        catch { return null; }
    }

    // -------------------------------------------------------------- self-tests ---

    [SelfTest]
    private static string EveryBuildGetsAPicture()
    {
        // Stable across launches, and spread out rather than piling everything onto one
        // picture, so a list of builds is readable at a glance.
        var a = DefaultFor(new McInstance { Id = "vyzhivanie" });
        var b = DefaultFor(new McInstance { Id = "vyzhivanie" });
        if (a != b) throw new Exception("default picture is not stable");
        // The bar is at least half the pictures, 9 of 18, across 200 ids.
        var used = Enumerable.Range(0, 200).Select(n => DefaultFor(new McInstance { Id = "build-" + n })).Distinct().Count();
        if (used < Builtin.Length / 2) throw new Exception($"only {used} pictures used for 200 builds");
        if (Effective(new McInstance { Id = "x", Icon = "builtin:gem" }) != "builtin:gem")
            throw new Exception("chosen picture ignored");
        return $"stable default, {used} of {Builtin.Length} pictures across 200 builds";
    }
}
