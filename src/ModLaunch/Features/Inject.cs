using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Avalonia.Threading;
using ModLaunch.Core;
using ModLaunch.Creator;
using ModLaunch.Games;
using ModScriptX;

namespace ModLaunch.Features;

/// <summary>
/// The opt-in live layer: for this session items are placed into the game and cleanly removed
/// when it closes — even if the game crashed (session file + next-launch recovery).
/// Off by default: injection touches the installed game, the rest of the app must not need that.
/// </summary>
public static class Inject
{
    public static event Action? Changed;
    static void Notify() => Changed?.Invoke();

    static readonly JsonFile Lib = new(Path.Combine(Paths.DataDir, "injects", "library.json"),
        () => new JsonObject { ["items"] = new JsonObject() });

    public static bool InjectMode => Settings.Data.Bool("injectMode", false);

    public static void SetOn(bool on)
    {
        Settings.Data["injectMode"] = on;
        Settings.Save();
        // The vanilla toggle was only ever the same switch under an older name: turn it off and
        // everything that was left standing gets put back. One cause, one fix.
        if (!on)
            foreach (var g in AppState.Games.Where(g => Vanilla.Mode(g.Def.Id) == "inject"))
                try { Vanilla.Unpark(g.Def); g.Refresh(); } catch { }
        Notify();
        AppState.Notify();
    }

    /// <summary>
    /// Creates the folder on every access, so callers never need to check that it exists.
    /// </summary>
    static string Dir => Directory.CreateDirectory(Path.Combine(Paths.DataDir, "injects")).FullName;

    static JsonObject Items => Lib.Data.Obj("items");

    public static List<InjectItem> All() => Items
        .Select(kv => Read(kv.Key, kv.Value as JsonObject)).OfType<InjectItem>()
        .OrderByDescending(i => i.Added).ToList();

    public static List<InjectItem> ForGame(string gameId) =>
        All().Where(i => i.Game == gameId).ToList();

    public static InjectItem? Get(string id) => Read(id, Items[id] as JsonObject);

    static InjectItem? Read(string id, JsonObject? o)
    {
        if (o == null) return null;
        // Stored in round-trip format and converted to UTC; a missing or unparseable value gives
        // null, which sorts last in All.
        var when = DateTime.TryParse(o.Str("added"), out var added) ? added.ToUniversalTime() : (DateTime?)null;
        // Missing fields fall back to defaults: title to the id, kind to modx, source to local,
        // enabled to true.
        return new InjectItem(id, o.Str("title") ?? id, o.Str("game") ?? "", o.Str("kind") ?? "modx",
            o.Str("source") ?? "local", o.Str("listing"), o.Str("seller") ?? "",
            o.Str("fileName") ?? "", o.Str("sha256") ?? "", o.Bool("enabled", true),
            o.Str("localPath"), o.Str("changes") ?? "", when, ScriptGuard.Report.From(o["guard"]));
    }

    /// <summary>
    /// Case-insensitive: "Pack.ZIP" is a package; anything not modx or zip is a plain file.
    /// </summary>
    static string KindOf(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".modx" => "modx",
        ".zip" => "package",
        _ => "file",
    };

    static string BlobPath(string id) => Path.Combine(Dir, id + ".bin");

    public static (InjectItem? item, Verdict verdict) AddPurchase(Listing l, string file)
    {
        // The finally below deletes the passed-in file on every path, including a rejected verdict
        // or an exception.
        try
        {
            var raw = File.ReadAllBytes(file);
            var fileName = !string.IsNullOrEmpty(l.FileName) ? l.FileName : Path.GetFileName(file);
            var verdict = Moderation.Check(fileName, raw);
            // One id per listing: buying the same listing again overwrites its entry and blob.
            var id = "mk_" + l.Id;
            Moderation.Note(id, l.Title, verdict, "buy");
            if (!verdict.Ok) return (null, verdict);

            var (packaged, guard) = ScriptGuard.Protect(fileName, raw);
            // The stored hash is taken over the packaged bytes, not the sealed blob; Load compares
            // against that same value.
            File.WriteAllBytes(BlobPath(id), Vault.Seal(packaged));
            Items[id] = new JsonObject
            {
                ["title"] = l.Title,
                ["game"] = GameCatalog.ById(l.Game) != null ? l.Game : "",
                ["kind"] = KindOf(fileName), ["source"] = "market", ["listing"] = l.Id,
                ["seller"] = l.Author, ["fileName"] = fileName, ["sha256"] = Hash(packaged),
                ["enabled"] = true, ["changes"] = verdict.Changes,
                ["added"] = DateTime.UtcNow.ToString("o"), ["guard"] = guard.Json(),
            };
            Lib.Save();
            Notify();
            return (Get(id), verdict);
        }
        finally { try { File.Delete(file); } catch { } }
    }

    static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>Add from disk (the files the library grows from day one). Modx: can appear in the library.</summary>
    public static (InjectItem? item, Verdict verdict) AddImport(string path, string gameId)
    {
        var raw = File.ReadAllBytes(path);
        var fileName = Path.GetFileName(path);
        var verdict = Moderation.Check(fileName, raw);
        // The id is the first 12 hex characters (48 bits) of the content hash, so importing the
        // same bytes again replaces the same entry.
        var id = "im_" + Hash(raw)[..12];
        var name = Path.GetFileNameWithoutExtension(path);
        var seller = "";
        if (KindOf(fileName) == "modx")
        {
            var doc = ModxDoc.Parse(Encoding.UTF8.GetString(raw));
            if (doc.Name != "") name = doc.Name;
            seller = doc.Author;
            // The game from the file is used only when the caller gave none and the catalog knows
            // it.
            if (gameId == "" && GameCatalog.ById(doc.Game) != null) gameId = doc.Game;
        }
        Moderation.Note(id, name, verdict, "import");
        if (!verdict.Ok) return (null, verdict);

        var (packaged, guard) = ScriptGuard.Protect(fileName, raw);
        File.WriteAllBytes(BlobPath(id), Vault.Seal(packaged));
        Items[id] = new JsonObject
        {
            ["title"] = name, ["game"] = gameId, ["kind"] = KindOf(fileName), ["source"] = "import",
            ["seller"] = seller, ["fileName"] = fileName, ["sha256"] = Hash(packaged), ["enabled"] = true,
            ["changes"] = verdict.Changes, ["added"] = DateTime.UtcNow.ToString("o"), ["guard"] = guard.Json(),
        };
        Lib.Save();
        Notify();
        return (Get(id), verdict);
    }

    /// <summary>
    /// Ages existing copies to the format they should have today. Only touches sealed items — a
    /// file on disk stays wherever the user put it — and only rewrites what actually changed, so
    /// re-running it is free. Returns how many copies were rewritten.
    /// </summary>
    public static int Harden()
    {
        var n = 0;
        // Only sealed items without a guard report are chosen; once hardened they carry one, so a
        // second run finds nothing to do.
        foreach (var i in All().Where(i => i.Sealed && i.Guard == null))
        {
            try
            {
                // Open detects content, so a copy sealed by the previous version (which guessed
                // from the extension) hardens correctly too.
                var raw = Load(i);
                var (packaged, guard) = ScriptGuard.Protect(i.FileName, raw);
                File.WriteAllBytes(BlobPath(i.Id), Vault.Seal(packaged));
                // The entry is looked up again because it may have been removed while this copy
                // was being rewritten.
                if (Items[i.Id] is not JsonObject o) continue; // removed while we were working
                o["sha256"] = Hash(packaged);
                o["guard"] = guard.Json();
                n++;
            }
            catch (Exception) { /* one unreadable copy must not stop the rest */ }
        }
        // Saves and notifies only when at least one copy was rewritten.
        if (n > 0) { Lib.Save(); Notify(); }
        return n;
    }

    /// <summary>
    /// Your own mod by path: the file stays where it is; every launch re-reads it, so editing it
    /// is editing it live — there is no "added" state to fall out of sync with the file.
    /// </summary>
    public static (InjectItem? item, Verdict verdict) AddLocal(string modxPath, string gameId)
    {
        var text = File.ReadAllText(modxPath);
        var verdict = Moderation.CheckModx(text);
        var doc = ModxDoc.Parse(text);
        var full = Path.GetFullPath(modxPath);
        // The id hashes the lowercased full path plus the game id: one file added for two games
        // gives two items, and re-adding it for the same game replaces the entry.
        var id = "my_" + Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(full.ToLowerInvariant() + "|" + gameId)))[..12].ToLowerInvariant();
        Moderation.Note(id, doc.Name, verdict, "local");
        if (!verdict.Ok) return (null, verdict);

        Items[id] = new JsonObject
        {
            ["title"] = doc.Name == "" ? Path.GetFileNameWithoutExtension(modxPath) : doc.Name,
            ["game"] = gameId, ["kind"] = "modx", ["source"] = "local",
            ["seller"] = Social.Account.Get().Name ?? "",
            ["fileName"] = Path.GetFileName(modxPath), ["localPath"] = full, ["enabled"] = true,
            ["changes"] = verdict.Changes, ["added"] = DateTime.UtcNow.ToString("o"),
        };
        Lib.Save();
        Notify();
        return (Get(id), verdict);
    }

    public static void SetEnabled(string id, bool on)
    {
        if (Items[id] is not JsonObject o) return;
        o["enabled"] = on;
        // Re-enabling clears the item's moderation record, including the strikes that may have
        // disabled it.
        if (on) Moderation.Clear(id); // the item has earned another go
        Lib.Save();
        Notify();
    }

    public static void SetGame(string id, string gameId)
    {
        if (Items[id] is not JsonObject o) return;
        o["game"] = gameId;
        Lib.Save();
        Notify();
    }

    public static void Remove(string id)
    {
        Items.Remove(id);
        try { File.Delete(BlobPath(id)); } catch { }
        Lib.Save();
        Notify();
    }

    /// <summary>
    /// Fills the library with three demo items for the first found game: a bought modx, an
    /// imported one and a local one.
    /// </summary>
    public static void Demo()
    {
        // Uses the first found non-Minecraft game, or no game when none is found.
        var gameId = AppState.Games.FirstOrDefault(g => g.Status == Detect.Found && !g.Def.IsMinecraft)?.Def.Id ?? "";
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "modlaunch-shots-injects")).FullName;
        var modxPath = Path.Combine(dir, "arena.modx");
        File.WriteAllText(modxPath, Views.CreatorPage.ArenaExample());

        // AddPurchase deletes the file it is given, so arena.modx is gone afterwards.
        AddPurchase(new Listing("demo-arena", "seller", "Mira", "Arena waves", "", "", "script", gameId,
            9900, "personal", "1.0.0", "", new List<string>(), new List<string>(), 0, "", 1,
            "arena.modx", "active", 12, DateTime.UtcNow.AddDays(-4), DateTime.UtcNow), modxPath);
        var gameplay = Path.Combine(dir, "night-market.modx");
        File.WriteAllText(gameplay,
"""
# Night Market by Nox — prices drop after dark
mod "Night Market"
version 2.1.0
author "Nox"

# discount in percent
let night_discount = 35
let night_start = 20

fn price_after_dark(price, hour) {
    if hour >= night_start {
        return price * (100 - night_discount) / 100
    }
    return price
}

hook start {
    say "Night market is open"
    log price_after_dark(200, 22)
}

""");
        AddImport(gameplay, gameId);
        var local = Path.Combine(dir, "gold.modx");
        File.WriteAllText(local, "mod \"Gold boost\"\nversion 1.0.0\n\nhook start {\n  gold += 500\n  say \"+500 gold\"\n}\n");
        AddLocal(local, gameId);
    }

    // The game's own copy of the file: the user's creation (name, author, changes) is the
    // original, nothing of theirs is altered.
    public static string? Code(InjectItem i)
    {
        if (i.Kind != "modx") return null;
        try { return Encoding.UTF8.GetString(Load(i)); } catch { return null; }
    }

    /// <summary>
    /// The item's bytes. A protected copy is opened and checked against the hash that was taken
    /// when it was stored. <c>Vault.Open</c> authenticates the package; the hash is what makes the
    /// checked build, the saved guard list and the installed original three ways the SAME text
    /// (an item changed by hand without relocking is refused here too).
    /// </summary>
    static byte[] Load(InjectItem i)
    {
        // Unsealed items are local ones, read fresh from their own path on every call.
        if (!i.Sealed) return File.ReadAllBytes(i.LocalPath!);
        var raw = Vault.Open(File.ReadAllBytes(BlobPath(i.Id)));
        // The hash is of the packaged bytes before sealing, the same value stored at add or harden
        // time, so any mismatch throws rather than loading.
        if (Hash(raw) != i.Sha256) throw new InvalidDataException("hash");
        return ScriptGuard.Unpack(raw);
    }

    static string SessionFile(string gameId) => Path.Combine(Dir, $"session-{gameId}.json");

    /// <summary>Is this game's session live (written, and not yet torn down)?</summary>
    public static bool Live(string gameId) => File.Exists(SessionFile(gameId));

    /// <summary>How a game's injects sit right now, for its badge.</summary>
    public static string Status(GameState g)
    {
        // A live session wins over every other state.
        if (Live(g.Def.Id)) return "live";
        if (InjectMode && Vanilla.Mode(g.Def.Id) == "inject") return "clean";
        return InjectMode ? "ready" : "off";
    }

    /// <summary>
    /// Applies this session's injects onto the game's folder. Fail-soft per item: one that
    /// does not verify or does not build is skipped with a line; the game starts either way.
    /// </summary>
    public static InjectReport Prepare(GameState g)
    {
        var sw = Stopwatch.StartNew();
        var notes = new List<string>();
        var root = g.Path;
        // No path or a Minecraft game gives an empty report with nothing touched.
        if (root == null || g.Def.IsMinecraft) return new InjectReport(0, 0, 0, false, notes);

        // A session still standing from an earlier launch is taken back first.
        if (Live(g.Def.Id))
            try { Cleanup(g.Def.Id, false); } catch { }

        // LIVE is LIVE: this is the decisive switch. It covers the state the failed "clean
        // pipeline" left behind — files already parked by the vanilla toggle — which a
        // park-only check cannot see, and which is exactly why a user ended up with a touched
        // game that was thought clean.
        var parked = Vanilla.Mode(g.Def.Id) == "inject";
        // Parked loader files are put back before anything is applied, since an injected mod needs
        // the loader present to run.
        if (parked) Vanilla.Unpark(g.Def);

        var done = new JsonArray();
        var failed = 0;
        foreach (var item in ForGame(g.Def.Id).Where(i => i.Enabled))
        {
            try
            {
                var bytes = Load(item);
                // The marketplace gate again, here where it matters: an item that made it onto
                // disk without passing it — restored by hand, or an old copy from before the
                // gate existed — will not enter a game. Same text, same verdict, every time.
                var v = Moderation.Check(item.FileName, bytes);
                if (!v.Ok)
                {
                    Moderation.Note(item.Id, item.Title, v, "launch");
                    failed++;
                    notes.Add(I18n.T("v11.inj.blocked", ("title", item.Title)));
                    continue;
                }
                var rec = Apply(item, bytes, g, root, notes);
                if (rec == null) { failed++; continue; }
                done.Add(rec);
                // Rewritten after every placed item, not once at the end, so a crash partway
                // through still leaves a record of everything already in the game for Cleanup or
                // Recover to take back.
                File.WriteAllText(SessionFile(g.Def.Id), new JsonObject { ["path"] = root, ["at"] = DateTime.UtcNow.ToString("o"), ["items"] = done }
                    .ToJsonString());
            }
            catch (Exception)
            {
                failed++;
                notes.Add(I18n.T("v11.inj.failed", ("title", item.Title)));
            }
        }
        Notify();
        return new InjectReport(sw.ElapsedMilliseconds, done.Count, failed, parked, notes);
    }

    /// <summary>Build/place one item; the record lets removal take back exactly what was put in.</summary>
    static JsonObject? Apply(InjectItem item, byte[] bytes, GameState g, string root, List<string> notes)
    {
        if (item.Kind == "modx")
        {
            // ~id in the NAME: the plugin GUID comes from the same slug, and a differing name
            // (and with it the GUID) is the whole difference — same build dir, same file names,
            // two different mods in one preloader bucket.
            var inj = Injector.Inject(Namespaced(Encoding.UTF8.GetString(bytes), item.Id), root);
            // An unparsed doc or no matching target gives null, which Prepare counts as failed.
            if (!inj.Doc.Ok || inj.Target == null) return null;
            if (inj.Target.Id == "unity")
            {
                // A modx that fails to build must never leave a half-done game behind,
                // and a refused build must SAY WHY. The reason rides back on the Apply result so
                // the switch panel can show it inline — "this mod did not load" is what the user
                // reported; the reason is what tells them what to change.
                if (!Built(root, inj.Doc.Id))
                {
                    try { Injector.Eject(inj.Doc.Id, root); } catch { }
                    // The reason is appended to the same line, so the user sees in one note what
                    // to change.
                    notes.Add(I18n.T("v11fix.inj.buildFailed", ("title", item.Title)) + Reason(inj.Note));
                    return null;
                }
                else if (item.Sealed)
                {
                    // What is downloaded is REPLACED by its compiled package, not run next to it:
                    // one copy of the mod can be updated or withdrawn, two copies of the same
                    // mod are not a thing that can be answered for.
                    foreach (var f in inj.Files.Where(f => f.EndsWith(".cs") || f.EndsWith(".csproj")))
                        try { File.Delete(Path.Combine(root, f)); } catch { }
                }
            }
            return new JsonObject { ["id"] = item.Id, ["kind"] = "modx", ["modx"] = inj.Doc.Id };
        }

        // Mod files: a folder of their own under the game's mods folder (when that lies inside the
        // game), otherwise under the game folder; removal = delete the folder.
        var @base = g.Registry?.ModsDir is { } d && Inside(d, root) ? d : root;
        var folder = Path.Combine(@base, "ML-inject-" + item.Id);
        var placed = new JsonArray();
        try
        {
            if (item.Kind == "package")
            {
                using var z = new System.IO.Compression.ZipArchive(new MemoryStream(bytes));
                // Names ending in '/' are directory entries; folders are created from the file
                // paths instead.
                foreach (var entry in z.Entries.Where(e => !e.FullName.EndsWith('/')))
                {
                    // Zip Slip: an entry that would land outside the item's own folder is skipped.
                    var target = Path.GetFullPath(Path.Combine(folder, entry.FullName));
                    // Entries that resolve outside the item's folder, for example through "..",
                    // are skipped rather than extracted.
                    if (!Inside(target, folder)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    entry.ExtractToFile(target, true);
                    placed.Add(Path.GetRelativePath(root, target));
                }
            }
            else
            {
                Directory.CreateDirectory(folder);
                var file = Path.Combine(folder, Path.GetFileName(item.FileName));
                File.WriteAllBytes(file, bytes);
                placed.Add(Path.GetRelativePath(root, file));
            }
        }
        catch
        {
            // Partially-written = no record = nothing ever cleans it: on its own folder, where
            // nothing of the user's lives — restore what just went in instead.
            try { if (Directory.Exists(folder)) Directory.Delete(folder, true); } catch { }
            // Rethrown after the folder is removed so Prepare counts the item as failed and
            // records nothing for it.
            throw;
        }
        return new JsonObject { ["id"] = item.Id, ["kind"] = item.Kind, ["folder"] = Path.GetRelativePath(root, folder), ["files"] = placed };
    }

    /// <summary>Did the target's own build put the plugin in?</summary>
    internal static bool Built(string root, string id)
    {
        var plugins = Path.Combine(root, "BepInEx", "plugins");
        // Both plugin layouts are accepted: a ModScript_<id> folder holding the dll, or the dll
        // directly in plugins.
        return File.Exists(Path.Combine(plugins, "ModScript_" + id, "ModScript_" + id + ".dll"))
            || File.Exists(Path.Combine(plugins, "ModScript_" + id + ".dll"));
    }

    /// <summary>One short line about why the build refused, for the user's side (≤ one line by contract).</summary>
    internal static string Reason(string? note)
    {
        // Example: "build failed: \n  CS1002 expected ;\nmore" gives ": CS1002 expected ;". Lines
        // over 140 characters are cut to 140 plus an ellipsis, and an empty note gives "".
        var first = (note ?? "").Replace("build failed:", "").Trim().Split('\n')
            .FirstOrDefault(l => l.Trim() != "")?.Trim() ?? "";
        if (first.Contains("BepInEx is not installed")) return ": " + I18n.T("v15.inj.noBepinex");
        return first == "" ? "" : ": " + (first.Length > 140 ? first[..140] + "…" : first);
    }

    // Two different mods give themselves two different IDENTITIES: the printed plugin GUID is a
    // function of the name, and the dll is ModScript_<GUID> — a mod that keeps the same name as
    // before gets the same GUID and tramples the OTHER mod's dll in the preloader's bucket.
    //
    // The library copy carries the store id in its NAME so two different items can never share
    // one identity. This is not, and must not become, a check on what the mod "is" — names stay
    // the author's; only the copy a player's game runs gets told apart from a bought one.
    static string Namespaced(string source, string injectId)
    {
        var tag = " ~" + injectId;
        var m = System.Text.RegularExpressions.Regex.Match(source, @"(?m)^\s*mod\s+""([^""]*)""");
        // Returns the source unchanged when there is no mod line or the name already ends in the
        // tag, so namespacing twice is harmless. Example: mod "Test" with id t1 becomes mod "Test
        // ~t1".
        return !m.Success || m.Groups[1].Value.EndsWith(tag) ? source
            : source[..m.Groups[1].Index] + m.Groups[1].Value + tag
              + source[(m.Groups[1].Index + m.Groups[1].Length)..];
    }

    /// <summary>Is the item a level under its root (and not FOLDED there by separator variants)?</summary>
    static bool Inside(string path, string root)
    {
        var p = Path.GetFullPath(path);
        // The trailing separator stops a sibling with the same prefix from matching: with root
        // C:\Game, C:\GameX\a fails and C:\Game\a passes. The root itself is not inside.
        var r = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return p.StartsWith(r, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Takes back everything this session placed, then (best effort) parks again. Idempotent.</summary>
    /// <param name="park">Also (best effort) run the clean pipeline and park the loader again
    /// when inject mode is on and the loader is not parked already.</param>
    public static int Cleanup(string gameId, bool park = true)
    {
        var removed = 0;
        var session = SessionFile(gameId);
        if (File.Exists(session))
        {
            JsonObject? s = null;
            try { s = JsonNode.Parse(File.ReadAllText(session)) as JsonObject; } catch { }
            // Without a usable root no items are touched, but the session file is still deleted
            // below.
            if (s?.Str("path") is { } root && Directory.Exists(root))
                foreach (var item in s.Arr("items").OfType<JsonObject>())
                {
                    try
                    {
                        if (item.Str("kind") == "modx" && item.Str("modx") is { } docId) Injector.Eject(docId, root);
                        foreach (var rel in item.Arr("files").Select(x => x?.ToString()).OfType<string>())
                        {
                            // Only ever what we created: relative, and inside the game folder.
                            var full = Path.Combine(root, rel);
                            if (Inside(full, root) && File.Exists(full)) File.Delete(full);
                        }
                        if (item.Str("folder") is { } sub)
                        {
                            // Whole folder, if every file in it is ours (it always is — folder per item).
                            var dir = Path.Combine(root, sub);
                            if (Inside(dir, root) && Directory.Exists(dir)) Directory.Delete(dir, true);
                        }
                        // Counts items, not files.
                        removed++;
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* a dll in use keeps its file */ }
                }
            try { File.Delete(session); } catch { }
        }
        if (park && InjectMode)
        {
            var g = AppState.Games.FirstOrDefault(x => x.Def.Id == gameId);
            if (g?.Path is { } p && !g.Def.IsMinecraft)
            {
                // The clean pipeline first (restore/disarm, then put the plugin back if the user
                // wants it) — the decision is theirs, and it is remembered.
                if (CleanBoot.On) try { CleanBoot.Run(g, true); } catch { }
                // Then the modding toggle — only files WE can see are ever touched. The guard is
                // "not parked already", not "plugin present": with the plugin switch OFF the launch
                // cleanup just put everything back, and the old `plugin present` guard then made
                // this stop — the user's modding switch OFF was left out of the game they had
                // ordered clean, which is exactly the reported breach. Nothing foreign is moved.
                try
                {
                    // Parks only when not parked already and there are loader files to move.
                    if (!Vanilla.IsParked(gameId) && Vanilla.LoaderFiles(g.Def, p).Count > 0)
                        Vanilla.Park(g.Def, p, "inject");
                }
                catch { }
                g.Refresh();
            }
        }
        Notify();
        return removed;
    }

    /// <summary>
    /// Removes the injects once the game has REALLY stopped — after the user's launcher and
    /// the script may still keep the game running (Steam, Epic, a Howl with its own window).
    /// Called when the tracked process is gone; re-checks, because launchers hand off.
    /// </summary>
    public static async Task AfterExit(GameDef game, TimeSpan ran)
    {
        // Reads as Minecraft, or (mode off and no session). A live session is still taken down
        // after inject mode has been turned off.
        if (game.IsMinecraft || !InjectMode && !Live(game.Id)) return;

        // Quick exits are the interesting ones: the script may still be starting the real game.
        if (ran < TimeSpan.FromSeconds(20)) await Task.Delay(15000);

        // Every three seconds, up to a day: restoring guards and puts backups back, and only a
        // game that really closed is allowed that.
        for (int i = 0; i < 28_800 && Vanilla.GameProcessRunning(game); i++)
            await Task.Delay(3000);

        // What this session added, taken BEFORE the files go.
        var ids = SessionIds(game.Id);
        var exit = Launcher.LastExit(game.Id);
        // Counted as a crash only when the user did not stop it, it ran under 60 s and it exited
        // with a real nonzero code; a null code never counts.
        var crashed = exit is { ByUser: false, Ms: < 60_000, Code: not null and not 0 };

        Dispatcher.UIThread.Post(() =>
        {
            // The post runs later on the UI thread, so it checks again: a game restarted in the
            // meantime keeps its injects.
            if (Launcher.IsRunning(game.Id)) return; // the user started it again in the meantime
            Cleanup(game.Id, true);
            // A mod that takes the game down gets a strike; once the strikes say so it is
            // suspended. A clean session clears the slate for everything that took part in it.
            var suspended = new List<string>();
            foreach (var id in ids)
            {
                if (!crashed) { Moderation.Clear(id); continue; }
                if (!Moderation.Strike(id, game.Id)) continue;
                var x = Get(id);
                if (x == null) continue;
                SetEnabled(id, false);
                suspended.Add(x.Title);
            }
            if (suspended.Count > 0)
                Views.MainWindow.Current?.Toast(I18n.T("v11.inj.suspended", ("list", string.Join(", ", suspended))), true);
            AppState.Notify();
        });
    }

    static List<string> SessionIds(string gameId)
    {
        try
        {
            return JsonNode.Parse(File.ReadAllText(SessionFile(gameId))) is JsonObject o
                ? o.Arr("items").OfType<JsonObject>().Select(e => e.Str("id")).OfType<string>().ToList()
                : [];
        }
        catch { return []; }
    }

    /// <summary>
    /// Startup: a session that survived its game (crash, sudden exit) still removes cleanly.
    /// Inject mode OFF is the user's answer to "take it out of my game": it always wins,
    /// crashed or not — every session file is swept.
    /// </summary>
    public static void Recover()
    {
        try
        {
            foreach (var f in Directory.EnumerateFiles(Dir, "session-*.json"))
            {
                // Example: "session-abc.json" gives the game id "abc".
                var gameId = Path.GetFileNameWithoutExtension(f)["session-".Length..];
                var def = GameCatalog.ById(gameId);
                // A game that is still running is not cleaned under it; AfterExit waits instead.
                // Five minutes is past the 20 s limit, so the quick-exit delay is skipped.
                if (def != null && Vanilla.GameProcessRunning(def)) { _ = AfterExit(def, TimeSpan.FromMinutes(5)); continue; }
                Cleanup(gameId, true);
            }
        }
        catch { }
    }

    [SelfTest]
    static string InjectorPutsAndTakesBack()
    {
        var root = Path.Combine(Paths.DataDir, "inject-test", "Game");
        // Any folder left from an earlier run is wiped so leftovers cannot pass the check.
        if (Directory.Exists(root)) Directory.Delete(root, true);
        Directory.CreateDirectory(Path.Combine(root, "game"));
        File.WriteAllText(Path.Combine(root, "game", "script.rpy"), "label start:\n    return\n");
        var def = GameCatalog.All.First(d => !d.IsMinecraft);
        var g = new GameState { Def = def, Path = root, Status = Detect.Found };

        var modx = new InjectItem("t1", "Test", def.Id, "modx", "local", null, "", "t.modx", "", true, null, "", null, null);
        var pack = modx with { Id = "t2", Kind = "package", FileName = "p.zip" };
        var mod = Encoding.UTF8.GetBytes("mod \"Test\"\nengine renpy\nhook start {\n  add gold 5\n}\n");
        var notes = new List<string>();
        var a = Apply(modx, mod, g, root, notes) ?? throw new Exception("modx not applied");
        var zip = new MemoryStream();
        using (var z = new System.IO.Compression.ZipArchive(zip, System.IO.Compression.ZipArchiveMode.Create, true))
        using (var s = new StreamWriter(z.CreateEntry("tex/skin.png").Open())) s.Write("png");
        var b = Apply(pack, zip.ToArray(), g, root, notes) ?? throw new Exception("package not applied");
        if (!File.Exists(Path.Combine(root, "game", "modscript_Test_t1.rpy"))) throw new Exception("rpy missing");

        // Write a session the way Launcher does, tear it down, and demand an untouched folder.
        var session = SessionFile("inject-test");
        File.WriteAllText(session, new JsonObject { ["path"] = root, ["items"] = new JsonArray { a, b } }.ToJsonString());
        var removed = Cleanup("inject-test", false);
        var after = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(root, f)).Where(f => !f.StartsWith(".modscript")).ToList();
        Directory.Delete(Path.Combine(Paths.DataDir, "inject-test"), true);
        // Expects both records removed and only script.rpy left; files under .modscript are not
        // counted.
        if (removed != 2 || after.Count != 1) throw new Exception($"removed {removed}, left: {string.Join(", ", after)}");
        return "2 injects in and out, only the game's own file is left";
    }
}
