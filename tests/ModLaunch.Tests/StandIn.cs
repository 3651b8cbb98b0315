using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace ModLaunch.Tests;

/// <summary>Runs the stand-in (stubs/StandIn) on a free loopback port with the data that fill writes into its folder,
/// and sends the named hosts to it, until disposed.</summary>
public sealed class StandIn : IDisposable
{
    readonly Process process;
    public readonly string Url, Data;

    public StandIn(Action<string> fill, params string[] hosts)
    {
        Data = Directory.CreateTempSubdirectory("modlaunch-self-standin-").FullName;
        fill(Data);
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        var repo = AppContext.BaseDirectory;
        // Walks up from the test output folder to the folder that holds stubs/StandIn. It throws
        // once GetDirectoryName returns null at the filesystem root.
        while (!File.Exists(Path.Combine(repo, "stubs", "StandIn", "StandIn.csproj")))
            repo = Path.GetDirectoryName(repo) ?? throw new DirectoryNotFoundException("stubs/StandIn");
        process = Process.Start(new ProcessStartInfo("dotnet", ["run", "--project", Path.Combine(repo, "stubs", "StandIn"), "--", "--urls", Url, "--data", Data])
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // The output is thrown away, but reading both redirected streams keeps the child from
        // blocking on a full pipe.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        using var http = new HttpClient();
        for (var t = Stopwatch.StartNew(); ; Thread.Sleep(250))
        {
            // Any HTTP status, even 404, means the server is up. A refused connection surfaces
            // from .Result as AggregateException and is retried after 250 ms.
            try { if (http.GetAsync(Url + "/ISteamApps/GetAppList/v2/").Result.StatusCode != 0) break; }
            catch (AggregateException) { }
            if (process.HasExited || t.Elapsed > TimeSpan.FromMinutes(3)) throw new TimeoutException("the stand-in did not start");
        }
        Environment.SetEnvironmentVariable("MODLAUNCH_HOSTS", string.Join(',', hosts.Select(h => $"{h}={Url}")));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("MODLAUNCH_HOSTS", null);
        // Kill(true) ends the whole process tree, including what dotnet run started.
        // InvalidOperationException is swallowed for a process that has already exited.
        try { process.Kill(true); process.WaitForExit(); } catch (InvalidOperationException) { }
    }
}
