using ModLaunch.Creator;
using ModLaunch.Features;
using ModLaunch.Sources;

namespace ModLaunch.Views;

/// <summary>
/// One pass of the "Test in game" button: compile, pack, install, pull in what the mod
/// needs, launch, wait for a verdict — and keep enough about it that the project page can
/// show the result instead of offering the same run again.
///
/// A run is fire-and-forget (the user can leave the page mid-way), so this is a single
/// static rather than something a page owns.
/// </summary>
public sealed class Playtest
{
    public enum Stage { Build, Install, Needs, Launch, Running, Done, Failed }
    /// <summary>
    /// Only the timeline stages, in order; Done and Failed are end states, not steps.
    /// </summary>
    public static readonly Stage[] Steps = [Stage.Build, Stage.Install, Stage.Needs, Stage.Launch, Stage.Running];

    /// Fires on every change: a page's timeline follows along without polling.
    public static event Action? Changed;

    public static Playtest? Current { get; private set; }

    /// Which project this was for — a finished run stays up until the next one starts.
    public string ProjectId { get; }
    public string Dir { get; }
    public string Name { get; }
    public string Version { get; }
    public string GameId { get; }

    public Stage Step { get; private set; }
    /// Where it stopped, for the timeline's red dot.
    public Stage? FailedAt { get; private set; }
    public string? Error { get; private set; }
    public DateTime? Started { get; private set; }

    /// What came back: the verdict, the settle time and what the log had to say.
    public TestNote? Result { get; private set; }
    public string? LogPath { get; private set; }

    /// Things that went wrong but did not stop it — a pack warning, a mod that could not be found.
    public List<string> Notes { get; } = [];

    /// <summary>
    /// False only once the run has ended, whether it succeeded or failed.
    /// </summary>
    public bool Active => Step is not (Stage.Done or Stage.Failed);

    readonly ModBuild _build;

    Playtest(Project p, ModBuild b)
    {
        ProjectId = p.Id; Dir = p.Dir;
        // An empty name or game in the build falls back to the project's own.
        Name = b.Name == "" ? p.Name : b.Name;
        Version = b.Version;
        GameId = b.Game == "" ? p.Game : b.Game;
        _build = b;
    }

    /// The run behind a project's testing/failed timeline, or null when another one ran last.
    public static Playtest? For(string projectId) => Current?.ProjectId == projectId ? Current : null;

    /// <summary>
    /// When this is false, a run always fails at Launch instead of starting the game.
    /// </summary>
    static bool MayLaunch => !Program.Screenshot && !Program.Demo
                          && !Core.Paths.DataDir.Contains("modlaunch-self", StringComparison.OrdinalIgnoreCase);
    bool _cancel;

    /// The only way in. A run that has not reached its running game yet is left to finish (null then).
    public static ModBuild? Start(Project p, string code)
    {
        var previous = Current;
        // A previous run still in Running may be replaced; RunSteps then closes its game.
        if (previous is { Active: true } && previous.Step is not Stage.Running)
        {
            MainWindow.Current?.Toast(Core.I18n.T("v12.pj.busy"), false); return null;
        }
        // Current is swapped before the run starts, so For() of the old project returns null from
        // here on.
        Current = new Playtest(p, ModScript.Compile(code, p.Script));
        // Not awaited; Run catches its own exceptions and turns them into Fail.
        _ = Current.Run(previous);
        return Current._build;
    }

    void Set(Stage s) { Step = s; Changed?.Invoke(); }
    void Fail(string error)
    {
        FailedAt = Step; Error = error; Step = Stage.Failed;
        Changed?.Invoke();
    }

    /// A launched game is closed; before that, the run is abandoned.
    public void Stop()
    {
        // Once the game is up, stopping means closing it; OnExit then finishes the run normally.
        if (Step is Stage.Launch or Stage.Running && Features.Launcher.IsRunning(GameId))
        {
            Features.Launcher.Stop(GameId);
            return;
        }
        // Before that, the flag is only checked between steps, so the current step completes
        // first.
        _cancel = true;
        if (Step == Stage.Needs) Actions.StopQueue();
    }

    async Task Run(Playtest? previous)
    {
        try { await RunSteps(previous); }
        catch (Exception e)
        {
            // Unsubscribed so a game exit after this failure cannot start a Finish.
            Features.Launcher.Exited -= OnExit;
            // Only fails a run that has not already ended.
            if (Active) Fail(Core.Jobs.Explain(e));
        }
    }

    async Task RunSteps(Playtest? previous)
    {
        Set(Stage.Build);
        // The failed build is recorded in the project meta before the run fails.
        if (!_build.Ok) { ProjectMeta.NoteBuild(Dir, false, 0, null, Version); Fail(Core.I18n.T("cr.build.hasErrors")); return; }
        Packed packed;
        try { packed = await Projects.Pack(_build, Dir); }
        catch (Exception e) { Fail(Core.Jobs.Explain(e)); return; }
        Notes.AddRange(packed.Warnings);
        if (_cancel) { Fail(Core.I18n.T("v12.pj.cancelled")); return; }

        var g = Core.AppState.Games.FirstOrDefault(x => x.Def.Id == GameId);
        if (g?.Path is null || g.Registry is null) { Fail(Core.I18n.T("cr.install.noGame")); return; }
        if (!g.LoaderInstalled)
        {
            Fail(Core.I18n.T("games.loaderMissing", ("loader", g.Def.LoaderName))); return;
        }
        if (Features.Launcher.IsRunning(GameId))
        {
            // Only the game of the previous test run may be closed for a new one;
            // everything else goes through the "close it first" answer.
            if (previous is not { Step: Stage.Running } || previous.GameId != GameId) { Fail(Core.I18n.T("v12.pj.err.running", ("game", g.Def.Name))); return; }
            // Close what the previous run left running and wait for it to go away
            Features.Launcher.Stop(GameId);
            // Waits at most 60 × 250 ms = 15 s for the old game to close.
            for (var i = 0; i < 60 && Features.Launcher.IsRunning(GameId); i++) await Task.Delay(250);
            if (Features.Launcher.IsRunning(GameId)) { Fail(Core.I18n.T("v12.pj.err.running", ("game", g.Def.Name))); return; }
        }

        Set(Stage.Install);
        try { Projects.Install(g, _build, packed); }
        catch (Exception e) { Fail(Core.Jobs.Explain(e)); return; }
        Core.AppState.Notify();

        // What this build needs and the instance does not have, looked up by name.
        Set(Stage.Needs);
        var missing = Projects.MissingNeeds(g, _build);
        if (missing.Count > 0)
        {
            var found = new List<ModInfo>();
            foreach (var need in missing)
            {
                if (_cancel) break;
                try { if (await Catalog.Get(g.Def, need, default) is { } m) found.Add(m); } catch { }
            }
            if (found.Count > 0 && !_cancel) await Actions.InstallQueue(g, Name, [.. found.Select(m => (m, (Pin?)null))]);
            var still = Projects.MissingNeeds(g, _build);
            if (still is { Count: > 0 }) Notes.Add(Core.I18n.T("cr.install.needs", ("mods", string.Join(", ", still))));
        }
        if (_cancel) { Fail(Core.I18n.T("v12.pj.cancelled")); return; }

        Set(Stage.Launch);
        if (!MayLaunch) { Fail(Core.I18n.T("v12.pj.err.notStarted")); return; }
        // Subscribed before Play so an exit right after starting is not missed.
        Features.Launcher.Exited += OnExit;
        var since = DateTime.UtcNow;
        Actions.Play(g, false, false, true, true);
        // A Minecraft client takes a while to open — do not call that 'it never started'.
        // The stage stays, the clock runs on, Stop is still there.
        for (var i = 0; i < (g.Def.IsMinecraft ? 240 : 12) && Step == Stage.Launch
                 && !Features.Launcher.IsRunning(GameId) && !_cancel; i++) await Task.Delay(250);
        // The wait allows 240 × 250 ms = 60 s for Minecraft and 3 s for other games. If OnExit has
        // already moved the step on, Finish owns the run now.
        if (Step != Stage.Launch) return;
        if (!Features.Launcher.IsRunning(GameId))
        {
            Features.Launcher.Exited -= OnExit;
            Fail(Core.I18n.T(_cancel ? "v12.pj.cancelled" : "v12.pj.err.notStarted")); return;
        }
        // The launcher's own start time is preferred over the moment just before Play.
        Started = Features.Launcher.StartedAt(GameId) ?? since;
        Set(Stage.Running);
    }

    void OnExit(string gameId, bool counted, long ms)
    {
        // Exits of other games, or any exit once the run has ended, are ignored.
        if (gameId != GameId || Step is not (Stage.Launch or Stage.Running)) return;
        Features.Launcher.Exited -= OnExit;
        _ = Finish();
    }

    /// The second the game went away: read the log, write the verdict down, say so.
    async Task Finish()
    {
        try
        {
            var info = Features.Launcher.LastExit(GameId);
            var since = info?.Started ?? Started ?? DateTime.UtcNow;
            Started ??= since;
            var g = Core.AppState.Game(GameId);
            await Task.Delay(400);   // the final reads and flushes of the loader after it says it has stopped
            var gamePath = g.Path;
            (List<string> Lines, int Total, bool Full, string? Path) log = gamePath is null ? ([], 0, false, null)
                : await Task.Run(() => ProjectMeta.ModLog(g.Def, gamePath, _build, since));
            LogPath = log.Path;
            // Settle time in seconds, for example 83500 ms gives 83.5.
            var settle = (info?.Ms ?? (long)(DateTime.UtcNow - since).TotalMilliseconds) / 1000.0;
            var byUser = info?.ByUser == true;
            var note = new TestNote(DateTime.UtcNow, ProjectMeta.Passed(info?.Code, byUser, log.Total),
                info?.Code, settle, byUser, Version, log.Lines, log.Full, log.Total);
            Result = note;
            ProjectMeta.Update(Dir, m => m.LastTest = note);
            Step = Stage.Done;
            Changed?.Invoke();
            MainWindow.Current?.Toast(Core.I18n.T(note.Ok ? "v12.pj.toast.ok" : "v12.pj.toast.bad", ("name", Name)), !note.Ok);
        }
        catch (Exception e) { if (Active) Fail(Core.Jobs.Explain(e)); }
    }

    internal static void Demo(Project? p, Stage step = Stage.Running, TimeSpan? ago = null)
    {
        // A null project clears the current run.
        if (p is null) { Current = null; return; }
        // A demo run never calls Run; by default it shows a game started 83 s ago.
        Current = new Playtest(p, ModScript.Compile(File.ReadAllText(p.Script))) { Step = step,
            Started = DateTime.UtcNow - (ago ?? TimeSpan.FromSeconds(83)) };
    }
}
