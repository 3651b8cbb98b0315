using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ModLaunch.Core;
using ModLaunch.Features;
using ModLaunch.Games;

namespace ModLaunch.Creator;

/// <summary>
/// What Creator remembers ON the project itself — project.json beside the script, so the project
/// folder is the project and carries its history wherever it moves. No database, no appdata blob:
/// one small readable file, written on build/test/install/publish, read when the editor opens a
/// project. Unknown fields are kept as they were found (a newer Creator's notes survive an older
/// one); a missing or broken file is an empty memory, not an error.
/// </summary>
public sealed class ProjectMeta
{
    public const string FileName = "project.json";

    // --- what it remembers ------------------------------------------------------------

    public string? HubId;                                  // listing this project uploads to
    public string? ListingId;
    public BuildNote? LastBuild;
    public InstallNote? LastInstall;
    public TestNote? LastTest;
    public List<ReleaseNote> Releases = [];                // oldest first, capped
    /// <summary>
    /// Keys are UTC days as yyyy-MM-dd, so ordinal order is date order: First is the oldest day and
    /// TakeLast the newest.
    /// </summary>
    public SortedDictionary<string, long> Downloads = new(StringComparer.Ordinal);   // day → total, not a time series

    /// <summary>
    /// This holds the whole object last read, known keys included. ToJson overwrites or removes
    /// those, so only unknown keys survive as they were.
    /// </summary>
    private JsonObject _extra = [];

    private static readonly object Gate = new();
    /// <summary>
    /// Relaxed escaping writes non-ASCII text as is, keeping the file readable.
    /// </summary>
    private static readonly JsonSerializerOptions Pretty = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    // keep the file bounded: enough to draw "changed 14 days ago" timelines and "+12 this week",
    // never an ever-growing log of a project's entire life
    private const int KeepReleases = 50;
    private const int KeepDays = 30;
    private const int KeepLines = 40;

    // --- file ------------------------------------------------------------------------

    public static string PathOf(string dir) => Path.Combine(dir, FileName);

    public static ProjectMeta Load(string dir)
    {
        // Any read or parse failure, or a root that is not an object, yields an empty memory.
        try { return File.Exists(PathOf(dir)) ? FromJson(JsonNode.Parse(File.ReadAllText(PathOf(dir))) as JsonObject) : new ProjectMeta(); }
        catch { return new ProjectMeta(); }
    }

    public void Save(string dir)
    {
        if (!Directory.Exists(dir)) return;        // Creator Lite can work off a .mod alone — nothing to remember there
        // Writing a side file and moving it over means an interrupted write leaves the previous
        // project.json in place rather than a truncated one.
        var snap = PathOf(dir) + ".tmp";
        File.WriteAllText(snap, ToJson().ToJsonString(Pretty));
        File.Move(snap, PathOf(dir), overwrite: true);
    }

    /// <summary>Read-modify-write under one lock — Build, Test and the watcher all note things.</summary>
    public static ProjectMeta Update(string dir, Action<ProjectMeta> change)
    {
        // One static lock covers every project folder, and it orders writers inside this process
        // only.
        lock (Gate)
        {
            var m = Load(dir);
            change(m);
            // The returned object carries the change even when the save failed.
            try { m.Save(dir); } catch { /* remembering is not worth failing a build over */ }
            return m;
        }
    }

    private static string Iso(DateTime t) => t.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

    /// <summary>
    /// A stamp without an offset is read as UTC. An unreadable one becomes DateTime.MinValue, which
    /// sorts before every real time.
    /// </summary>
    private static DateTime Time(JsonNode? o, string key) =>
        DateTime.TryParse(o?.Str(key), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t) ? t : DateTime.MinValue;

    /// <summary>
    /// This returns null when the key is missing or holds JSON null, so a test that exited without
    /// a code stays null instead of becoming 0.
    /// </summary>
    private static int? Int(JsonNode? o, string key) => (o as JsonObject)?[key] is JsonValue ? (int)o!.Long(key) : null;

    // --- json --------------------------------------------------------------------------

    public JsonObject ToJson()
    {
        // Cloning leaves _extra untouched and avoids placing a node that already has a parent into
        // a second tree, which System.Text.Json rejects.
        var o = (JsonObject)_extra.DeepClone();                 // unknown (newer) fields pass through untouched
        // A null field removes the key, so a value cleared in memory does not come back from
        // _extra.
        Set(o, "hubId", HubId);
        Set(o, "listingId", ListingId);
        Set(o, "lastBuild", LastBuild is { } b ? new JsonObject { ["time"] = Iso(b.Time), ["ok"] = b.Ok, ["warnings"] = b.Warnings, ["zip"] = b.Zip, ["version"] = b.Version } : null);
        Set(o, "lastInstall", LastInstall is { } i ? new JsonObject { ["time"] = Iso(i.Time), ["game"] = i.Game, ["version"] = i.Version } : null);
        // Seconds are rounded to a tenth, so 151.44 is stored as 151.4. Only the first KeepLines
        // log lines are written.
        Set(o, "lastTest", LastTest is { } t ? new JsonObject { ["time"] = Iso(t.Time), ["ok"] = t.Ok, ["exit"] = t.Exit, ["seconds"] = Math.Round(t.Seconds, 1), ["byUser"] = t.ByUser, ["version"] = t.Version, ["freshLog"] = t.FreshLog, ["errors"] = t.Errors,
                                               ["lines"] = new JsonArray(t.Lines.Take(KeepLines).Select(l => (JsonNode)JsonValue.Create(l)!).ToArray()) } : null);
        // The caps apply again on write, so a file edited to hold more is trimmed on the next
        // save.
        o["releases"] = new JsonArray(Releases.TakeLast(KeepReleases).Select(r => (JsonNode)new JsonObject { ["version"] = r.Version, ["time"] = Iso(r.Time), ["where"] = r.Where }).ToArray());
        var days = new JsonObject();
        foreach (var (day, total) in Downloads.TakeLast(KeepDays)) days[day] = total;
        o["downloads"] = days;
        return o;
    }

    private static void Set(JsonObject o, string key, JsonNode? value)
    {
        if (value is null) o.Remove(key);
        else o[key] = value;
    }

    public static ProjectMeta FromJson(JsonObject? o)
    {
        var m = new ProjectMeta();
        if (o is null) return m;
        m._extra = (JsonObject)o.DeepClone();

        // An empty id reads as no id.
        var hub = o.Str("hubId"); m.HubId = string.IsNullOrEmpty(hub) ? null : hub;
        var list = o.Str("listingId"); m.ListingId = string.IsNullOrEmpty(list) ? null : list;
        if (o["lastBuild"] is JsonObject b) m.LastBuild = new BuildNote(Time(b, "time"), b.Bool("ok"), (int)b.Long("warnings"), b.Str("zip"), b.Str("version") ?? "");
        if (o["lastInstall"] is JsonObject i) m.LastInstall = new InstallNote(Time(i, "time"), i.Str("game") ?? "", i.Str("version") ?? "");
        // A missing freshLog reads as true. A line that is not a string becomes an empty line
        // rather than being dropped.
        if (o["lastTest"] is JsonObject t) m.LastTest = new TestNote(Time(t, "time"), t.Bool("ok"), Int(t, "exit"), t.Double("seconds"), t.Bool("byUser"), t.Str("version") ?? "",
                                                                     t.Arr("lines").Select(x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s : "").Take(KeepLines).ToList(), t.Bool("freshLog", true), (int)t.Long("errors"));
        foreach (var r in o.Arr("releases").OfType<JsonObject>())
            m.Releases.Add(new ReleaseNote(r.Str("version") ?? "", Time(r, "time"), r.Str("where") ?? "hub"));
        if (o["downloads"] is JsonObject d)
            foreach (var (day, v) in d) m.Downloads[day] = d.Long(day);
        return m;
    }

    /// <summary>What the last build + test say about the current script.txt, in UI order:
    /// error (the build already failed) · tested (tested after the last successful build) · built (built, not tested) · changed (not built since your last edit).</summary>
    public string Status(DateTime edited)
    {
        // Checks run in this order and the first that fits wins. edited must be UTC: DateTime
        // comparison ignores Kind, and the stored times are UTC.
        if (LastBuild is null) return "new";
        if (!LastBuild.Ok) return "error";
        // Three seconds of slack let a save landing just after the build stamp still count as
        // built. With a build at 12:00:00, a save at 12:00:03 is built and one at 12:00:04 is
        // changed.
        if (edited > LastBuild.Time.AddSeconds(3)) return "changed";                    // text saved after the build
        // A test up to one second before the build still counts as testing it. An older test
        // leaves the state at built.
        if (LastTest is null || LastTest.Time < LastBuild.Time.AddSeconds(-1)) return "built";
        return LastTest.Ok ? "tested" : "failed";
    }

    public void NoteDownloads(long total, DateTime now)
    {
        // There is one entry per UTC day, so a second note on the same day replaces that day's
        // total.
        Downloads[now.ToUniversalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)] = total;
        while (Downloads.Count > KeepDays) Downloads.Remove(Downloads.First().Key);
    }

    public void NoteRelease(string version, string where, DateTime now)
    {
        Releases.Add(new ReleaseNote(version, now, where));
        // Drops the oldest so the newest KeepReleases stay.
        if (Releases.Count > KeepReleases) Releases.RemoveRange(0, Releases.Count - KeepReleases);
    }

    /// <summary>Remember what this build came out as.</summary>
    public static void NoteBuild(string dir, bool ok, int warnings, string? zip, string version) =>
        Update(dir, m => m.LastBuild = new BuildNote(DateTime.UtcNow, ok, warnings, zip, version));

    /// <summary>A test passes when no error was seen and either the user closed the game or it
    /// exited cleanly (code 0, or no code at all).</summary>
    public static bool Passed(int? exit, bool byUser, int errors) =>
        errors == 0 && (byUser || exit is null or 0);

    // --- this mod's own log lines ---------------------------------------------------
    // A log tail can hold another mod's failure: only lines that name this mod are kept, and
    // warnings stay warnings.

    private static readonly Regex ErrorWord = new(@"\b(error|fatal|exception|failed|skipped)\b|\[(ERROR|FATAL)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    // Only the levels a log writes when the line is a warning, not the word itself. The loaders
    // place the level differently: [Warning\s*: ], [08:12:00] [Warning], and [08:12:00 WARN ].
    private static readonly Regex WarnLevel = new(@"^\s*\[(?:[\d:.]+\s+)?WARN(?:ING)?\b|^\s*\[Warning\s*:|^\s*\[[\d:.]+\]\s*(?:\[[^\]]*\]\s*)?\[WARN(?:ING)?\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Loader lines say "Error", Unity prints "Exception". A warning-level line is not a fault.</summary>
    public static bool IsError(string line) => !WarnLevel.IsMatch(line) && ErrorWord.IsMatch(line);

    /// <summary>
    /// Every pattern is anchored at line start, so a message that merely contains the word warning
    /// is not a warning.
    /// </summary>
    public static bool IsWarning(string line) => WarnLevel.IsMatch(line);

    /// <summary>The words a log may use for this mod — its name, its package name, its unique id and
    /// its creator id — ignoring case and anything shorter than three characters.</summary>
    public static List<string> Needles(ModBuild b)
    {
        // Needles under three characters would match almost any line, so they are dropped.
        // Duplicates ignoring case go so each spelling is checked once.
        string[] all = [b.Name, Projects.PackageName(b.Name), Projects.UniqueId(b), "creator:" + Projects.PackageName(b.Name)];
        return all.Where(n => n.Trim().Length >= 3).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Lines that belong to this mod, with up to four lines of the trace that follows — BepInEx
    /// and SMAPI both print the exception under the line that named it.</summary>
    public static List<string> ModLines(IEnumerable<string> lines, IReadOnlyCollection<string> needles, int max = KeepLines)
    {
        var kept = new List<string>();
        int tracing = 0;
        foreach (var raw in lines)
        {
            var line = raw.TrimEnd();
            // A blank line ends any trace in progress.
            if (line.Length == 0) { tracing = 0; continue; }
            if (needles.Any(n => line.Contains(n, StringComparison.OrdinalIgnoreCase)))
            {
                // Kept lines are cut to 300 characters. Only an error line opens a trace, of at
                // most four follow-up lines, and any other kept line closes it.
                kept.Add(line.Length > 300 ? line[..300] : line); tracing = IsError(line) ? 4 : 0;
            }
            else if (tracing > 0 && (char.IsWhiteSpace(raw[0]) || line.StartsWith("at ", StringComparison.Ordinal)))
            {
                // A follow-up counts when it is indented or starts with "at ". raw[0] exists
                // because a line that is non-empty after TrimEnd was non-empty before it.
                kept.Add(line.Length > 300 ? line[..300] : line); tracing--;
            }
            else tracing = 0;
            // Trace lines count toward max as well.
            if (kept.Count >= max) break;
        }
        return kept;
    }

    public static (List<string> Lines, int Errors) Scan(GameDef game, IList<string> log, ModBuild b)
    {
        var needles = Needles(b);
        var kept = ModLines(log, needles);
        // Issues the log parser finds that name this mod (a skipped mod, for one) count as errors too.
        int skips = Logs.Parse(game, string.Join('\n', log)).Count(i => needles.Any(n => i.Mod.Contains(n, StringComparison.OrdinalIgnoreCase)));
        // The larger of the two counts is taken rather than their sum, so one failure seen both as
        // an error line and as a parser issue counts once: one error line plus one skip gives 1.
        return (kept, Math.Max(kept.Count(IsError), skips));
    }

    /// <summary>The game's log for a test, reduced to the lines that belong to this mod. A log whose
    /// file was last written before the test began is from an earlier run and yields nothing.</summary>
    public static (List<string> Lines, int Errors, bool Fresh, string? Path) ModLog(GameDef game, string? gamePath, ModBuild b, DateTime since)
    {
        var path = Logs.PathFor(game, gamePath);
        // Five seconds of cache-buffer slack: the mod writes its first line moments after the split,
        // and an unflushed header stamped just before it isn't an older file.
        if (path is null || !File.Exists(path) || File.GetLastWriteTimeUtc(path) < since.AddSeconds(-5))
            return ([], 0, false, path);
        var (lines, errors) = Scan(game, Logs.Tail(path), b);
        return (lines, errors, true, path);
    }

    public static string Duration(double seconds)
    {
        // Time is rounded to whole seconds and clamped at zero. 151.4 gives "2:31", and 3909 gives
        // "1:05:09" because it reaches an hour.
        var t = TimeSpan.FromSeconds(Math.Max(0, Math.Round(seconds)));
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";
    }

    // --- self-tests ------------------------------------------------------------------

    /// <summary>The notes survive a build → test round trip, unknown fields (a newer Creator's) pass
    /// through, and a missing or broken file is an empty memory.</summary>
    [SelfTest]
    private static string ProjectMetaRoundTrip()
    {
        // A unique temp folder per run keeps concurrent or leftover runs apart.
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "modlaunch-meta-" + Guid.NewGuid().ToString("N")[..8])).FullName;
        try
        {
            File.WriteAllText(PathOf(dir), """{"future":{"x":1},"hubId":"u_old"}""");           // written by an imaginary newer Creator
            var now = new DateTime(2026, 10, 21, 12, 0, 0, DateTimeKind.Utc);
            Update(dir, m =>
            {
                m.LastBuild = new BuildNote(now, true, 2, "/b/My_Mod-1.2.0.zip", "1.2.0");
                m.LastTest = new TestNote(now.AddMinutes(1), false, 3, 151.4, false, "1.2.0", [@"[Error  : My Mod] boom"], true, 1);
                m.NoteRelease("1.2.0", "hub", now);
                // This makes fifty daily notes against a cap of thirty, so the newest kept total
                // is 49 × 10 = 490.
                for (int i = 0; i < KeepLines + 10; i++) m.NoteDownloads(i * 10, now.AddDays(i));     // more days than are kept
            });
            var m2 = Load(dir);
            if (m2.HubId != "u_old" || m2.LastBuild?.Warnings != 2 || m2.LastBuild.Time != now) throw new InvalidOperationException("build " + m2.LastBuild);
            if (m2.LastTest is not { Ok: false, Exit: 3, Lines.Count: 1, Errors: 1 } || Math.Abs(m2.LastTest.Seconds - 151.4) > 0.01) throw new InvalidOperationException("test " + m2.LastTest);
            if (m2.Releases.Count != 1 || m2.Downloads.Count != KeepDays || m2.Downloads.Values.Last() != (KeepLines + 9) * 10L)
                throw new InvalidOperationException("releases/downloads");
            if (m2.ToJson()["future"]?["x"]?.GetValue<int>() != 1) throw new InvalidOperationException("unknown field dropped");
            if (Load(Path.Combine(dir, "nope")).LastBuild is not null) throw new InvalidOperationException("missing file");
            File.WriteAllText(PathOf(dir), "{broken");
            if (Load(dir).HubId is not null) throw new InvalidOperationException("broken file");
            return "project.json keeps history, unknown fields and survives a broken file";
        }
        finally { try { Directory.Delete(dir, true); } catch { } }
    }

    /// <summary>What a build and a test mean together — error already failed · tested after the last
    /// good build · built but not tested · changed since.</summary>
    [SelfTest]
    private static string ProjectStatusFollowsBuildAndTest()
    {
        var build = new DateTime(2026, 10, 21, 12, 0, 0, DateTimeKind.Utc);
        var m = new ProjectMeta();
        var seen = new List<string> { m.Status(build) };                                          // new

        m.LastBuild = new BuildNote(build, false, 0, null, "1.0.0");
        seen.Add(m.Status(build));                                                                    // error: the last build failed
        m.LastBuild = new BuildNote(build, true, 0, "z", "1.0.0");
        seen.Add(m.Status(build.AddSeconds(-1)));                                                     // built, script unedited since
        seen.Add(m.Status(build.AddMinutes(5)));                                                      // changed: saved after the build

        m.LastTest = new TestNote(build.AddSeconds(30), true, 0, 60, false, "1.0.0", [], true, 0);
        seen.Add(m.Status(build));                                                                    // tested the build it matches
        m.LastTest = m.LastTest with { Ok = false };
        seen.Add(m.Status(build));                                                                    // failed
        m.LastBuild = new BuildNote(build.AddHours(1), true, 0, "z", "1.0.1");                        // rebuilt
        seen.Add(m.Status(build.AddHours(1)));                                                        // built again

        var got = string.Join(",", seen);
        return got == "new,error,built,changed,tested,failed,built"
            ? got : throw new Exception(got);
    }

    /// <summary>Project builds are versioned and pruned to five.</summary>
    [SelfTest]
    private static string ProjectBuildsAreVersioned()
    {
        var tpl = Templates.ById("sdv-seeds").Code;
        var p = Projects.Create("Build Keep Test", tpl);
        try
        {
            string? first = null;
            for (int i = 0; i < 7; i++)
            {
                var packed = Projects.Pack(ModScript.Compile(Regex.Replace(tpl, @"(?m)^\s*version\s+\S+", $"version 1.0.{i}")), p.Dir).GetAwaiter().GetResult();
                first ??= packed.Zip;
                if (Projects.ProjectIdOfZip(packed.Zip) != p.Id) throw new Exception("zip outside project builds: " + packed.Zip);
                // Write times step up one second per build, so age order matches version order
                // when builds are pruned.
                File.SetLastWriteTimeUtc(packed.Zip, DateTime.UtcNow.AddSeconds(i - 100));
            }
            var kept = Projects.Builds(p.Id);
            if (kept.Count != 5) throw new Exception(kept.Count + " builds kept");
            if (File.Exists(first) || !kept[0].Name.EndsWith("-1.0.6.zip"))
                throw new Exception("oldest kept: " + string.Join(", ", kept.Select(f => f.Name)));

            // rewriting identical text keeps the build (no new version) while new text makes one
            var before = File.GetLastWriteTimeUtc(p.Script);
            // Backdating the script shows whether Save rewrote it: saving identical text must
            // leave the old write time.
            File.SetLastWriteTimeUtc(p.Script, before.AddMinutes(-10));
            Projects.Save(p, File.ReadAllText(p.Script));
            if (File.GetLastWriteTimeUtc(p.Script) != before.AddMinutes(-10)) throw new Exception("same text rewritten");

            // project.json remembers the build the script now produces — the newest kept version
            var m2 = Load(p.Dir);
            if (m2.LastBuild is not { Ok: true } || m2.LastBuild.Version != "1.0.6" || m2.LastBuild.Zip != kept[0].FullName)
                throw new Exception("meta " + m2.LastBuild);
            // A loose build (no project folder) is not a project build.
            var loose = Projects.Pack(ModScript.Compile(tpl)).GetAwaiter().GetResult();
            if (Projects.ProjectIdOfZip(loose.Zip) is not null || Projects.ProjectIdOf(Projects.OutDir) is not null)
                throw new Exception("loose build " + loose.Zip);

            // A build that fails is noted in project.json
            try { Projects.Pack(ModScript.Compile("mod \"x\"\ngame nope-game\n"), p.Dir).GetAwaiter().GetResult(); } catch { }
            // MinValue as the edit time keeps "changed" from firing, so only the build result
            // decides.
            if (Load(p.Dir).Status(DateTime.MinValue) != "error")
                throw new Exception("failed build not noted");

            // A user close accepts exit -1 and a nonzero exit alone fails. A seen error fails even
            // after a user close, and no exit code passes.
            if (!Passed(0, false, 0) || !Passed(-1, true, 0) || Passed(3, false, 0) || Passed(0, true, 1) || !Passed(null, false, 0))
                throw new Exception("verdict");

            Projects.Delete(p);
            if (Directory.Exists(Projects.BuildsDir(p.Id))) throw new Exception("builds left after delete");
            return $"5 of 7 versions kept in _build/{p.Id}, newest noted in project.json";
        }
        finally { Projects.Delete(p); }
    }

    /// <summary>The game log keeps only this mod's lines, with the trace under an error line, and a
    /// SMAPI skip of this mod counts as an error.</summary>
    [SelfTest]
    private static string ModLogKeepsOnlyThisMod()
    {
        var b = new ModBuild { Name = "Cheap Seeds", Author = "Mira", Version = "1.0.0", Game = "valheim" };
        // A shared log: another mod's error with its trace, this mod's lines under two spellings
        // of its name, a different mod with a similar name, and a SMAPI skip.
        var raw = """
            [Info   :   BepInEx] Loading [Nautilus 1.0]
            [Error  : Map Mod] NullReferenceException: Object reference not set
              at MapMod.Plugin.Awake ()
            [Info   :Cheap Seeds] prices patched
            [Error  :Mira.Cheap_Seeds] NullReferenceException: boom
              at CheapSeeds.Patch.Apply ()
              at CheapSeeds.Plugin.Awake ()
            [Info   : Other] Cheap Seed is a different mod
            [12:00:01 ERROR SMAPI]    Skipped mods
               - [CP] Cheap Seeds because it needs Content Patcher
            """.Split('\n');
        var (kept, errors) = Scan(GameCatalog.ById("valheim"), raw, b);
        if (kept.Count != 5) throw new Exception(string.Join(" | ", kept));
        if (kept.Any(l => l.Contains("Map Mod") || l.Contains("MapMod") || l.Contains("Other")))
            throw new Exception("foreign mod: " + string.Join(" | ", kept));
        // The trace sits right under the error line, so the first "at CheapSeeds" line is third in
        // the kept list.
        if (errors != 1 || !kept[2].TrimStart().StartsWith("at CheapSeeds")) throw new Exception($"errors {errors}, trace: " + string.Join(" | ", kept));

        // A SMAPI log that skipped this mod
        var smapi = "[12:00:01 INFO  SMAPI] Loading mods...\nSkipped mods\n   - [CP] Cheap Seeds because it needs Content Patcher\n".Split('\n');
        var (kept2, errors2) = Scan(GameCatalog.ById("stardew-valley"), smapi, b);
        if (kept2.Count != 1 || errors2 != 1) throw new Exception($"smapi {kept2.Count}/{errors2}");

        if (Duration(151.4) != "2:31" || Duration(3909) != "1:05:09") throw new Exception("duration " + Duration(151.4));
        // A skipped patch entry logged at WARN is a warning, not an error.
        if (IsError("[12:04:15 WARN  Content Patcher] [CP] Cheap Seeds > entry #2 was skipped.")
            || !IsWarning("[12:04:15 WARN  Content Patcher] [CP] Cheap Seeds > entry #2 was skipped.")
            || !IsWarning("[Warning:  Cheap Seeds] slow")
            || IsWarning("[Info   :Cheap Seeds] warning: none") || !IsError("[Error  :Cheap Seeds] boom") || !IsError("[12:00:01 ERROR SMAPI]    Skipped mods"))
            throw new Exception("levels");

        return $"{kept.Count} of {raw.Length} log lines are this mod's, {errors} error; SMAPI skip counted";
    }
}
