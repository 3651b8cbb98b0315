/*
 * Keeps the player's hosted Minecraft servers as folders under the data directory, each described
 * by a host.json that Save writes and List reads back. Start checks the EULA file, downloads the
 * server jar (and the Fabric launcher) when the host is not installed, merges its settings into
 * server.properties, then launches java and registers the McHostRun in Runs under the host id.
 * Runs and Starting are shared across threads and are only touched under their own locks.
 * McHostRun calls back into Forget and Notify when its process ends. Each change raises Changed
 * through Notify so views can refresh.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using ModLaunch.Core;
using ModLaunch.Games;
using ModLaunch.Mods;
using ModLaunch.Social;

namespace ModLaunch.Minecraft;

/// <summary>
/// The player's own Minecraft servers, in DataDir/hosts/&lt;id&gt;/ (host.json beside the server's files). A server
/// starts only once its EULA is accepted (eula=true in eula.txt); the first start fetches the version's server.jar
/// from Mojang (and Fabric's server launcher for a Fabric server), then server.properties is written and
/// `java -Xmx…M -jar … nogui` runs as a McHostRun. A server on the board keeps its entry alive while it runs.
/// </summary>
public static class McHost
{
    /// <summary>
    /// Create accepts only these names and stores "normal" for any other value.
    /// </summary>
    public static readonly string[] Difficulties = ["peaceful", "easy", "normal", "hard"];

    /// <summary>
    /// Raised by Notify here and from McHostRun; handlers run on the calling thread, which may be a
    /// process-event thread.
    /// </summary>
    public static event Action? Changed;

    /// <summary>
    /// Live runs by host id; a run removes itself through Forget once its process has ended.
    /// </summary>
    static readonly Dictionary<string, McHostRun> Runs = [];
    /// <summary>
    /// Holds an id from the top of Start until its finally block, so IsStarting stays true through
    /// a download.
    /// </summary>
    static readonly HashSet<string> Starting = [];

    /// <summary>
    /// The hosts folder is created on every access, so callers never meet a missing root.
    /// </summary>
    static string Root => Directory.CreateDirectory(Path.Combine(Paths.DataDir, "hosts")).FullName;

    /// <summary>
    /// Only folders holding a host.json count, and a file that throws JsonException is skipped
    /// instead of failing the whole list; results come oldest first by Created.
    /// </summary>
    public static List<McHosted> List() =>
    [
        .. Directory.EnumerateDirectories(Root).Select(d => (Dir: d, File: Path.Combine(d, "host.json"))).Where(x => File.Exists(x.File))
            .Select(x => { try { return McHosted.FromJson(Path.GetFileName(x.Dir), x.Dir, JsonNode.Parse(File.ReadAllText(x.File))!); } catch (System.Text.Json.JsonException) { return null; } })
            .OfType<McHosted>().OrderBy(h => h.Created),
    ];

    public static McHosted Create(string name, string version, string loader, int port, int maxPlayers, string motd, string difficulty, bool whiteList, int memoryMb)
    {
        // An empty slug falls back to "server".
        var slug = CustomGames.Slug(name) is { Length: > 0 } s ? s : "server";
        var id = slug;
        // If folder <slug> exists, it tries <slug>-2, then <slug>-3, until a name is free.
        for (int n = 2; Directory.Exists(Path.Combine(Root, id)); n++) id = $"{slug}-{n}";
        // A blank name becomes the id, and any loader other than "fabric" is stored as "vanilla".
        var h = new McHosted
        {
            Id = id, Dir = Directory.CreateDirectory(Path.Combine(Root, id)).FullName, Name = name.Trim() == "" ? id : name.Trim(), GameVersion = version,
            Loader = loader == "fabric" ? "fabric" : "vanilla", Port = port, MaxPlayers = maxPlayers, Motd = motd, WhiteList = whiteList,
            Difficulty = Difficulties.Contains(difficulty) ? difficulty : "normal", MemoryMb = memoryMb,
        };
        // Saved at once, so List shows the new host before it is ever started.
        Save(h);
        return h;
    }

    public static void Save(McHosted h)
    {
        // The folder is re-created in case it was removed, so the write cannot fail for a missing
        // directory.
        Directory.CreateDirectory(h.Dir);
        File.WriteAllText(Path.Combine(h.Dir, "host.json"), h.ToJson().ToJsonString());
        Notify();
    }

    /// <summary>The server's folder goes, world and all; a running one is stopped first.</summary>
    public static void Delete(McHosted h)
    {
        // The process gets up to ten seconds to exit before it is killed, so the folder is not
        // held open during the delete.
        Running(h.Id)?.StopNow(TimeSpan.FromSeconds(10));
        if (Directory.Exists(h.Dir)) Directory.Delete(h.Dir, true);
        Notify();
    }

    public static McHostRun? Running(string id) { lock (Runs) return Runs.GetValueOrDefault(id); }

    /// <summary>
    /// An empty board id never matches, so hosts that are not on the board are never returned.
    /// </summary>
    public static McHostRun? RunningFor(string boardId) { lock (Runs) return Runs.Values.FirstOrDefault(r => r.Host.Board == boardId && boardId != ""); }

    public static bool IsStarting(string id) { lock (Starting) return Starting.Contains(id); }

    public static bool EulaAccepted(McHosted h)
    {
        var eula = Path.Combine(h.Dir, "eula.txt");
        // Any line reading eula=true, ignoring surrounding whitespace and case, counts; a missing
        // file means not accepted.
        return File.Exists(eula) && File.ReadLines(eula).Any(l => l.Trim().Equals("eula=true", StringComparison.OrdinalIgnoreCase));
    }

    public static void AcceptEula(McHosted h)
    {
        Directory.CreateDirectory(h.Dir);
        // Replaces the whole file with a header comment, the current UTC time in RFC 1123 form,
        // and eula=true.
        File.WriteAllText(Path.Combine(h.Dir, "eula.txt"),
            $"#By changing the setting below to TRUE you are indicating your agreement to our EULA (https://aka.ms/MinecraftEULA).\n#{DateTime.UtcNow:R}\neula=true\n");
        Notify();
    }

    public static bool NeedsDownload(McHosted h) => !h.Installed;

    /// <summary>Fetches what the server needs, writes its properties and runs it.</summary>
    public static async Task Start(McHosted h, IProgress<InstallStep>? progress = null, CancellationToken ct = default)
    {
        // Throws before anything is downloaded or marked as starting.
        if (!EulaAccepted(h)) throw new InvalidOperationException(I18n.T("mc.host.eula"));
        // Starting, running and stopping all count as active, so a second Start returns without
        // launching another java.
        if (Running(h.Id) is { Active: true }) return;
        // Added before Notify, so listeners already see IsStarting as true.
        lock (Starting) Starting.Add(h.Id);
        Notify();
        // A Win32Exception from Process.Start, such as java missing from the PATH, surfaces as the
        // localized no-Java message.
        try
        {
            if (NeedsDownload(h)) await Download(h, progress, ct);
            WriteProperties(h);
            var psi = new ProcessStartInfo("java")
            {
                WorkingDirectory = h.Dir, UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            // Each argument goes in separately, so paths need no quoting; a MemoryMb of 2048 gives
            // -Xmx2048M.
            foreach (var a in new[] { $"-Xmx{h.MemoryMb}M", "-jar", h.Jar, "nogui" }) psi.ArgumentList.Add(a);
            var process = Process.Start(psi) ?? throw new InvalidOperationException("java did not start");
            var run = new McHostRun(h, process);
            // Replaces any run left under this id.
            lock (Runs) Runs[h.Id] = run;
            // Output and exit handlers are hooked only after registration, so an immediate exit
            // still finds this run for Forget to remove.
            run.Begin();
        }
        catch (System.ComponentModel.Win32Exception) { throw new InvalidOperationException(I18n.T("mc.host.noJava")); }
        finally
        {
            // Cleared whether the launch succeeded, threw or was cancelled.
            lock (Starting) Starting.Remove(h.Id);
            Notify();
        }
    }

    /// <summary>server.jar from the version's Mojang record; for Fabric also its server launcher.</summary>
    static async Task Download(McHosted h, IProgress<InstallStep>? progress, CancellationToken ct)
    {
        // A ratio of -1 tells the listener the total size is unknown.
        void Step(long done, long total) => progress?.Report(new InstallStep("dl.download", h.Label, Ratio: total > 0 ? (double)done / total : -1));
        var manifest = await Http.GetJson("https://piston-meta.mojang.com/mc/game/version_manifest_v2.json", ct);
        // When no url is found for the game version, the noVersion error is thrown.
        var url = manifest.Arr("versions").FirstOrDefault(v => v.Str("id") == h.GameVersion).Str("url")
                  ?? throw new InvalidOperationException(I18n.T("mc.noVersion", ("version", h.GameVersion)));
        var server = (await Http.GetJson(url, ct))?["downloads"]?["server"].Str("url")
                     ?? throw new InvalidOperationException(I18n.T("mc.host.noServer", ("version", h.GameVersion)));
        // Downloads to a .part file and renames it only after completion, so an interrupted
        // download never leaves a truncated server.jar.
        await Http.Download(server, Path.Combine(h.Dir, "server.jar.part"), Step, ct);
        File.Move(Path.Combine(h.Dir, "server.jar.part"), Path.Combine(h.Dir, "server.jar"), true);
        if (!h.Fabric) return;
        // A stored LoaderVersion is reused; otherwise the first loader listed for this game
        // version is taken.
        var loader = h.LoaderVersion != "" ? h.LoaderVersion
            : (await Http.GetJson($"https://meta.fabricmc.net/v2/versions/loader/{h.GameVersion}", ct) as JsonArray)?.FirstOrDefault()?["loader"].Str("version")
              ?? throw new InvalidOperationException(I18n.T("mc.noVersion", ("version", h.Label)));
        // Falls back to installer "1.0.1" when the response is not an array or gives no version.
        var installer = (await Http.GetJson("https://meta.fabricmc.net/v2/versions/installer", ct) as JsonArray)?.FirstOrDefault().Str("version") ?? "1.0.1";
        await Http.Download($"https://meta.fabricmc.net/v2/versions/loader/{h.GameVersion}/{loader}/{installer}/server/jar", Path.Combine(h.Dir, h.Jar + ".part"), Step, ct);
        File.Move(Path.Combine(h.Dir, h.Jar + ".part"), Path.Combine(h.Dir, h.Jar), true);
        // Records the chosen loader, so later downloads fetch the same one.
        h.LoaderVersion = loader;
        Save(h);
    }

    /// <summary>server.properties with the host's port, players, motd, difficulty and white-list; other keys kept.</summary>
    static void WriteProperties(McHosted h)
    {
        var file = Path.Combine(h.Dir, "server.properties");
        // A new file starts with a single comment line.
        var lines = File.Exists(file) ? File.ReadAllLines(file).ToList() : ["#Minecraft server properties"];
        // An empty motd falls back to the server's name.
        var set = new Dictionary<string, string>
        {
            ["server-port"] = h.Port.ToString(CultureInfo.InvariantCulture), ["max-players"] = h.MaxPlayers.ToString(CultureInfo.InvariantCulture),
            ["motd"] = h.Motd == "" ? h.Name : h.Motd, ["difficulty"] = h.Difficulty, ["white-list"] = h.WhiteList ? "true" : "false",
        };
        // Each managed key replaces its first existing "key=" line or is appended; other keys and
        // comments stay. A port of 25566 turns "server-port=25565" into "server-port=25566".
        foreach (var (key, value) in set)
        {
            var at = lines.FindIndex(l => l.StartsWith(key + "=", StringComparison.Ordinal));
            if (at >= 0) lines[at] = key + "=" + value; else lines.Add(key + "=" + value);
        }
        File.WriteAllLines(file, lines);
    }

    public static int ModCount(McHosted h) =>
        Directory.Exists(Path.Combine(h.Dir, "mods")) ? Directory.EnumerateFiles(Path.Combine(h.Dir, "mods"), "*.jar").Count() : 0;

    /// <summary>The builds whose mods fit the server: the same game version, and Fabric.</summary>
    public static List<McInstance> ModSources(McHosted h) =>
        h.Fabric ? [.. Mc.Instances().Where(i => i.Loader == "fabric" && i.GameVersion == h.GameVersion && McContent.Count(i, "mod") > 0)] : [];

    /// <summary>The build's switched-on mods into the server's mods folder; how many were copied.</summary>
    public static int CopyMods(McHosted h, McInstance source)
    {
        // Creates the mods folder when it is missing.
        var mods = Directory.CreateDirectory(Path.Combine(h.Dir, "mods")).FullName;
        var n = 0;
        // Only enabled mods are copied, overwriting files of the same name; jars already in the
        // folder stay.
        foreach (var m in McContent.List(source, "mod").Where(m => m.Enabled))
        {
            File.Copy(Path.Combine(source.Dir, "mods", m.File), Path.Combine(mods, m.File), true);
            n++;
        }
        // Lets views refresh the count that ModCount reports.
        Notify();
        return n;
    }

    /// <summary>The address friends on the same network join at, or null with no network.</summary>
    public static string? LanAddress(McHosted h) => LanIp() is { } ip ? $"{ip}:{h.Port}" : null;

    /// <summary>
    /// Takes the first IPv4, non-loopback address of any interface that is up, in the order the
    /// system lists them, or null when there is none.
    /// </summary>
    public static string? LanIp() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))?.ToString();

    /// <summary>The first port from 25565 that no server here uses and nothing else holds.</summary>
    public static int FreePort()
    {
        // Ports of every host here are excluded, running or not.
        var taken = List().Select(h => h.Port).ToHashSet();
        // Scans 100 ports, from 25565 to 25664.
        for (var port = 25565; port < 25665; port++)
        {
            if (taken.Contains(port)) continue;
            try
            {
                // Binding briefly shows that nothing holds the port right now; something else may
                // still take it before the server starts.
                var l = new TcpListener(IPAddress.Any, port);
                l.Start();
                l.Stop();
                return port;
            }
            catch (SocketException) { }
        }
        // When all 100 ports are taken, 25565 is returned anyway.
        return 25565;
    }

    /// <summary>Puts the server on the board as that entry; a running one keeps it alive with its player counter.</summary>
    public static void SetBoard(McHosted h, string boardId)
    {
        h.Board = boardId;
        Save(h);
        // Only a run already in the "running" state starts the keep-alive here; a run still
        // starting does it itself once its Done line appears.
        if (Running(h.Id) is { State: "running" } run && boardId != "") Servers.KeepAlive(boardId, () => run.Players);
    }

    public static void Forget(McHostRun run)
    {
        // Removes the entry only if it is this run, so an old run exiting late cannot drop a newer
        // run under the same id.
        lock (Runs)
            if (Runs.GetValueOrDefault(run.Host.Id) == run) Runs.Remove(run.Host.Id);
    }

    public static void Notify() => Changed?.Invoke();

    /// <summary>Every running server stops (the window closes).</summary>
    public static void StopAll()
    {
        List<McHostRun> all;
        // Copied under the lock and stopped outside it, so the lock is not held while each server
        // waits, and Forget from exiting runs can still take it.
        lock (Runs) all = [.. Runs.Values];
        // Servers stop one after another, each waiting up to ten seconds before being killed.
        foreach (var run in all) run.StopNow(TimeSpan.FromSeconds(10));
    }

    /// <summary>A running server for the screenshots, with these console lines and players.</summary>
    public static McHostRun Demo(McHosted h, string[] lines, int players)
    {
        // With no process, Begin is never called, so nothing is read and no players are pinged.
        var run = new McHostRun(h, null);
        run.DemoFill(lines, players);
        // Registered like a real run, so Running and RunningFor find it.
        lock (Runs) Runs[h.Id] = run;
        return run;
    }
}
