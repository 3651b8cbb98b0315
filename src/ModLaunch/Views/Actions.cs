using System.Diagnostics;
using System.Text.Json.Nodes;
using Avalonia.Threading;
using ModLaunch.Core;
using ModLaunch.Features;
using ModLaunch.Mods;
using ModLaunch.Sources;

namespace ModLaunch.Views;

/// <summary>What the buttons of many pages do.</summary>
public static class Actions
{
    /// <summary>Stops the installs queued so far; StopQueue puts a fresh one in its place.</summary>
    static CancellationTokenSource queue = new();

    /// <summary>Starts the game from its own folder; Launcher watches it until it exits. A clean boot (asked, or the
    /// setting "cleanBoot") tidies the setup first, Autopilot's own fixes run unless skipPilot, and vanilla parks the
    /// loader for this session. What goes wrong is a toast; quiet starts without one.</summary>
    public static async void Play(GameState g, bool vanilla = false, bool cleanBoot = false, bool skipPilot = false, bool quiet = false)
    {
        // Minecraft skips every launch step below; its own page starts the build.
        if (g.Def.IsMinecraft)
        {
            MinecraftPage.Play(Minecraft.Mc.Active);                 // a build, through the Minecraft Launcher
            return;
        }
        var clean = cleanBoot || CleanBoot.On;
        var pilot = !skipPilot && Autopilot.BeforePlay;
        // The screen can be null with no main window. Every use of it is null-conditional, so the
        // launch still runs without one.
        var screen = MainWindow.Current?.ShowLaunch(g, LaunchScreen.StepsFor(vanilla, clean, pilot));
        var step = 0;
        // Marks the current step done and the next one working. On a throw, step is still the
        // failing one, so the catch marks that step.
        void Next() { screen?.SetStep(step, LaunchScreen.State.Done, null); screen?.SetStep(++step, LaunchScreen.State.Working, null); }
        try
        {
            screen?.SetStep(0, LaunchScreen.State.Working, null);
            if (g.Path is null) throw new InvalidOperationException(I18n.T("games.notFound"));
            Next();
            if (clean) { CleanBoot.Run(g, quiet); Next(); }
            if (pilot) { await Pilot(g); Next(); }
            // If parking throws partway, the loader is unparked before the error goes on, so it is
            // not left half-parked.
            if (vanilla) { if (g.Path is { } path) try { Vanilla.Park(g.Def, path, "play"); } catch { Vanilla.Unpark(g.Def); throw; } Next(); }
            else if (Inject.InjectMode)
            {
                if (Inject.Prepare(g).Notes is { Count: > 0 } notes) MainWindow.Current?.Toast(string.Join("\n", notes), true);
                Next();
            }
            // A failed start in vanilla "play" mode brings the loader back before the error
            // reaches the toast.
            try { Launcher.Start(g); }
            catch when (vanilla && Vanilla.Mode(g.Def.Id) == "play") { Vanilla.Unpark(g.Def); throw; }
            // After a successful vanilla start, the loader stays parked until this game's process
            // exits.
            if (vanilla && Vanilla.Mode(g.Def.Id) == "play") UnparkOnExit(g);
            screen?.Running();
            if (!quiet) MainWindow.Current?.Toast(I18n.T(vanilla ? "games.startedVanilla" : "games.started", ("game", g.Def.Name)));
            HideLaunchSoon(screen, 1.2);
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception
                                   or HttpRequestException or TaskCanceledException)
        {
            screen?.SetStep(step, LaunchScreen.State.Failed, e.Message);
            HideLaunchSoon(screen, 4);
            MainWindow.Current?.Toast(e.Message, true);
        }
    }

    /// <summary>The launch screen stays a moment so its last state can be read.</summary>
    static void HideLaunchSoon(LaunchScreen? screen, double seconds)
    {
        if (screen is not null) DispatcherTimer.RunOnce(() => MainWindow.Current?.HideLaunch(screen), TimeSpan.FromSeconds(seconds));
    }

    /// <summary>The loader comes back when this session of the game ends.</summary>
    static void UnparkOnExit(GameState g)
    {
        void Back(string id, bool counted, long ms)
        {
            // Exits of other games are ignored. The handler unsubscribes on this game's first
            // exit, so it unparks once per session.
            if (id != g.Def.Id) return;
            Launcher.Exited -= Back;
            Vanilla.Unpark(g.Def);
            g.Refresh();
            AppState.Notify();
        }
        Launcher.Exited += Back;
    }

    /// <summary>Autopilot's own fixes before a start.</summary>
    static async Task Pilot(GameState g)
    {
        var reg = g.Registry!;
        // Plan is asked with true; only the steps marked Auto are applied, in plan order.
        foreach (var s in Autopilot.Plan(g, true).Steps.Where(s => s.Auto))
            switch (s.Kind)
            {
                case "depsOff": foreach (var rel in s.Mods) reg.SetEnabled(rel, true); break;
                case "unused": foreach (var rel in s.Mods) reg.SetEnabled(rel, false); break;
                case "files": foreach (var rel in s.Mods) reg.Remove(rel); break;
                case "unmanaged": AdoptAll(g, s.Mods); break;
                // Waits for the loader job to end before the dependency step, which needs the
                // loader in place.
                case "loader": await Ended(LoaderJob(g)); break;
                case "deps": await InstallMissing(g); break;
            }
    }

    /// <summary>Installs the mods (at their pinned version, else the newest) and the dependencies they need that the
    /// game lacks, a job each (the loader's pack through the loader's own install); returns when every job has ended.</summary>
    public static async Task InstallQueue(GameState g, string title, List<(ModInfo Mod, Pin? Pin)> mods, bool deps = false)
    {
        // The token is captured now. A StopQueue after this point cancels these jobs, but not jobs
        // queued after it.
        var stop = queue.Token;
        var wanted = mods.Select(m => (m.Mod, Version: m.Pin?.Version ?? m.Mod.Version, Dep: deps)).ToList();
        // An index loop, because wanted grows while it is walked. Dependencies added here are
        // scanned in turn, so dependencies of dependencies are pulled in too.
        for (int i = 0; i < wanted.Count; i++)
            foreach (var need in wanted[i].Mod.Dependencies.Select(Recommend.Bare).ToList())
            {
                // Skips the loader, mods already installed, and mods already queued. Ids are
                // compared ignoring case, after versions are stripped by Bare.
                if (Installer.IsLoader(g.Def, need) || g.Registry?.Has(need) == true
                    || wanted.Any(w => w.Mod.Id.Equals(need, StringComparison.OrdinalIgnoreCase))) continue;
                // A dependency the catalogue lacks is skipped. A network failure skips just that
                // one and the rest still install.
                try { if (await Catalog.Get(g.Def, need, stop) is { } dep) wanted.Add((dep, dep.Version, true)); }
                catch (HttpRequestException) { }                       // Health names what is still missing
            }
        // The loader never goes through Installer. It runs as the loader's own job.
        var jobs = wanted.Select(w => Installer.IsLoader(g.Def, w.Mod.Id) ? LoaderJob(g) : Jobs.Run(w.Mod.Name, g.Def.Name, async (_, progress, _) =>
        {
            stop.ThrowIfCancellationRequested();
            await Installer.Install(g, w.Mod, w.Version, w.Dep, progress, stop);
        })).ToList();
        // Waits on the job-ended event rather than on the job itself; Ended also covers jobs that
        // finished before the wait began.
        await Task.WhenAll(jobs.Select(Ended));
        AppState.Notify();
        var ok = jobs.Count(j => j.Status == JobStatus.Done);
        // Posted to the UI thread because this can resume off it. It shows as an error when any
        // job did not end Done, e.g. "3 of 4".
        Dispatcher.UIThread.Post(() => MainWindow.Current?.Toast(I18n.T("mods.queue.done", ("title", title), ("n", ok), ("of", jobs.Count)), ok < jobs.Count));
    }

    /// <summary>Queued installs end as cancelled, and the one running stops.</summary>
    public static void StopQueue()
    {
        // Cancel first, then replace the source, so later queues get a live token instead of one
        // born cancelled.
        queue.Cancel();
        queue = new();
    }

    public static void InstallLoader(GameState g) => LoaderJob(g);

    static Job LoaderJob(GameState g) => Jobs.Run(I18n.T("loader.job", ("loader", g.Def.LoaderName)), g.Def.Name, async (_, progress, _) =>
    {
        // queue.Token is read when the job runs, so a StopQueue before then still reaches it.
        await Loaders.Loader.Install(g.Def, g.Path ?? throw new InvalidOperationException(I18n.T("games.notFound")), progress, queue.Token);
        g.Refresh();
        AppState.Notify();
    });

    /// <summary>The dependencies that switched-on mods need and the game lacks, from the catalogue.</summary>
    public static async Task InstallMissing(GameState g)
    {
        if (g.Registry is not { } reg) return;
        var found = new List<(ModInfo, Pin?)>();
        foreach (var id in DepGraph.Build(reg).Missing(g.Def))
            if (await Catalog.Get(g.Def, id, default) is { } m) found.Add((m, null));
        if (found.Count > 0) await InstallQueue(g, I18n.T("health.deps", ("n", found.Count), ("loader", g.Def.LoaderName)), found, true);
    }

    /// <summary>Files in the mods folder that no entry claims become managed mods, as they are.</summary>
    public static void AdoptAll(GameState g, List<string> unmanaged)
    {
        foreach (var rel in unmanaged)
            g.Registry?.Put(new JsonObject
            {
                ["id"] = rel, ["rel"] = rel, ["name"] = Path.GetFileNameWithoutExtension(rel), ["version"] = "", ["source"] = "local", ["enabled"] = true,
            });
        AppState.Notify();
    }

    /// <summary>Back to a snapshot: each mod switched as it was then, the ones added since removed (an adopted file is
    /// only forgotten, as it was then), and the ones gone since installed again at the version they had.</summary>
    public static void RestoreSnapshot(GameState g, Snapshot s)
    {
        if (g.Registry is not { } reg) return;
        // Snapshot mods without an id are ignored. Lookups ignore case.
        var then = s.Mods.Where(m => m.Str("id") is not null).ToDictionary(m => m.Str("id")!, StringComparer.OrdinalIgnoreCase);
        foreach (var m in reg.List().Where(m => !then.ContainsKey(m.Str("id") ?? "")))
            if (m.Str("source") == "local") reg.Forget(m.Str("rel")!);
            else reg.Remove(m.Str("rel")!);
        reg.Reconcile();
        var gone = new List<(string Id, string Version)>();
        foreach (var (id, old) in then)
        {
            var now = reg.Get(id);
            if (now is null || now.Bool("missing"))
            {
                // Only catalogue-sourced mods can come back. A local mod that is gone stays gone.
                if (old.Str("source") is "thunderstore" or "demo") gone.Add((id, old.Str("version") ?? ""));
                continue;
            }
            var on = old.Bool("enabled", true);
            // Mods present both then and now are only switched; their version is not changed.
            if (now.Bool("enabled", true) != on) reg.SetEnabled(now.Str("rel")!, on);
        }
        // Not awaited: reinstalling runs on after this returns, and the UI is notified before it
        // ends.
        if (gone.Count > 0) _ = Reinstall(g, gone);
        AppState.Notify();
    }

    static async Task Reinstall(GameState g, List<(string Id, string Version)> mods)
    {
        var found = new List<(ModInfo, Pin?)>();
        foreach (var (id, version) in mods)
            try { if (await Catalog.Get(g.Def, id, default) is { } m) found.Add((m, new Pin(0, version == "" ? m.Version : version, ""))); }
            catch (HttpRequestException) { }
        if (found.Count > 0) await InstallQueue(g, I18n.T("v10.ap.undo"), found);
    }

    /// <summary>Makes the game's mods the profile's: the ones missing or at another version installed at the profile's
    /// version, its config files written when asked, and (others false) every other mod switched off. False without the
    /// loader, or when an install failed.</summary>
    public static async Task<bool> InstallCode(GameState g, CodeProfile profile, bool withConfig, bool others)
    {
        if (!g.LoaderInstalled || g.Registry is not { } reg || g.Path is null) return false;
        var wanted = new List<(ModInfo, Pin?)>();
        foreach (var m in profile.Mods.Where(m => m.Enabled && !Installer.IsLoader(g.Def, m.Id)))
            if (reg.Get(m.Id) is not { } have || !Versions.Same(have.Str("version"), m.Version) || !have.Bool("enabled", true))
                if (await Catalog.Get(g.Def, m.Id, default) is { } mod) wanted.Add((mod, new Pin(0, m.Version, "")));
                else return false;
        if (wanted.Count > 0) await InstallQueue(g, profile.Name, wanted);
        // Checked again after the queue, because a job can fail or be stopped; then configs and
        // switch-offs are not applied.
        if (profile.Mods.Where(m => m.Enabled && !Installer.IsLoader(g.Def, m.Id)).Any(m => reg.Get(m.Id) is not { } have || !Versions.Same(have.Str("version"), m.Version)))
            return false;
        if (withConfig)
            foreach (var (rel, bytes) in profile.Configs)
                if (Creator.ProjectImport.Target(g.Path, rel) is { } path)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    File.WriteAllBytes(path, bytes);
                }
        if (!others)
            foreach (var m in reg.List().Where(m => m.Bool("enabled", true) && !m.Bool("missing") && profile.Mods.All(p => !p.Id.Equals(m.Str("id"), StringComparison.OrdinalIgnoreCase))))
                reg.SetEnabled(m.Str("rel")!, false);
        AppState.Notify();
        return true;
    }

    /// <summary>Installs the missing mods of a setup (at their versions) as one job.</summary>
    public static void FixSetup(GameState g, string title, List<SetupMod> missing) => Jobs.Run(title, g.Def.Name, async (job, progress, _) =>
    {
        // All mods run in one job, in order. The first mod the catalogue lacks fails the job, and
        // the mods after it are not installed.
        var stop = queue.Token;
        foreach (var m in missing)
        {
            stop.ThrowIfCancellationRequested();
            var mod = await Catalog.Get(g.Def, m.Id, stop) ?? throw new InvalidOperationException(I18n.T("mods.notFound", ("id", m.Id)));
            await Installer.Install(g, mod, m.Version == "" ? mod.Version : m.Version, false, progress, stop);
        }
        AppState.Notify();
    });

    /// <summary>Ends when the job has ended.</summary>
    static Task Ended(Job job)
    {
        var done = new TaskCompletionSource();
        void On(Job j)
        {
            if (j != job) return;
            Jobs.Finished -= On;
            // TrySetResult, because a late event and the already-ended check below can both fire.
            done.TrySetResult();
        }
        Jobs.Finished += On;
        // A job that ended before the subscription would never raise Finished for us, so finish
        // now.
        if (!job.Active) On(job);
        return done.Task;
    }

    /// <summary>Shows a folder in the system's file manager.</summary>
    public static void OpenFolder(string path)
    {
        try
        {
            // The folder is created first, so opening it does not fail on a path not made yet.
            Directory.CreateDirectory(path);
            // UseShellExecute hands the folder to the system's default handler.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception e) { MainWindow.Current?.Toast(e.Message, true); }
    }
}
