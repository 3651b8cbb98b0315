using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using ModLaunch.Core;
using ModLaunch.Creator;
using ModLaunch.Social;

namespace ModLaunch.Features;

/// <summary>
/// One-click backup: a zip ModLaunch-yyyyMMdd-HHmmss.zip (local time) of the data folder without its cache (data/),
/// each game's mod list (modlists/&lt;game&gt;.json) and, when asked, its saves (saves/&lt;game&gt;/), with
/// manifest.json {"reason", "device", "version", "at", "games", "saves"}. It goes to Documents/ModLaunch/Backups, a
/// sync app's folder, a folder of the user's, or the signed-in account's documents (users/{uid}/backups/{name}, the
/// zip in parts); the newest Keep stay. Settings: bkDest {"id", "custom"}, bkLast (the last result), bkSaves, bkKeep.
/// Changed is raised on the calling thread.
/// </summary>
public static class OneClickBackup
{
    public static event Action? Changed;

    /// <summary>
    /// 256L &lt;&lt; 20 is 256 MiB, 1L &lt;&lt; 20 is 1 MiB and 8 &lt;&lt; 20 is 8 MiB. With 512
    /// KiB parts, a cloud zip is at most 16 parts.
    /// </summary>
    const long MaxFile = 256L << 20;        // a file past this is left out of a backup to a folder
    const long MaxCloudFile = 1L << 20;     // and of one to the account, whose zip is at most MaxCloud
    const int MaxCloud = 8 << 20;
    const int PartSize = 512 * 1024;
    /// <summary>
    /// The same pattern names a backup and, through At, parses it back, so a zip named any other
    /// way is not treated as a backup.
    /// </summary>
    const string Format = "'ModLaunch-'yyyyMMdd-HHmmss'.zip'";

    static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>The places the demo shots show instead of this machine's.</summary>
    public static List<BackupTarget>? DemoTargets { get; set; }

    public static bool Running { get; private set; }

    static JsonObject Dest => Settings.Data.Obj("bkDest");

    public static string CurrentId => Dest.Str("id") ?? "local";

    public static bool WithSaves
    {
        get => Settings.Data.Bool("bkSaves");
        set { Settings.Data["bkSaves"] = value; Saved(); }
    }

    public static int Keep
    {
        // Reads are clamped to 1..100 and default to 10, so Skip(Keep) always keeps at least the
        // newest backup.
        get => (int)Math.Clamp(Settings.Data.Long("bkKeep", 10), 1, 100);
        set { Settings.Data["bkKeep"] = (long)Math.Clamp(value, 1, 100); Saved(); }
    }

    /// <summary>
    /// An "at" that does not parse gives DateTime.MinValue instead of failing.
    /// </summary>
    public static BackupResult? Last => Settings.Data["bkLast"] is JsonObject o
        ? new BackupResult
        {
            Ok = o.Bool("ok"), Target = o.Str("target") ?? "", Name = o.Str("name"), Size = o.Long("size"),
            Skipped = (int)o.Long("skipped"), Error = o.Str("error"),
            At = DateTime.TryParse(o.Str("at"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at) ? at : DateTime.MinValue,
        }
        : null;

    static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify);

    /// <summary>A sync app's folders under the home, the usual one first (an absolute one stays as it is).</summary>
    static string[] Roots(string id) => id switch
    {
        "onedrive" => [Environment.GetEnvironmentVariable("OneDrive") ?? "OneDrive", "OneDrive"],
        "gdrive" => ["Google Drive", "GoogleDrive", "My Drive"],
        "dropbox" => ["Dropbox"],
        "yandex" => ["Yandex.Disk", "YandexDisk"],
        "mega" => ["MEGA", "MEGAsync"],
        _ => ["iCloudDrive", "Library/Mobile Documents/com~apple~CloudDocs"],
    };

    static BackupTarget Make(string id, string kind, bool on, string? folder) => new(id, kind, I18n.T("v11.bk.dest." + id), on, folder);

    /// <summary>Every place, whether it can take a backup now, and its folder.</summary>
    public static List<BackupTarget> Targets()
    {
        if (DemoTargets != null) return [.. DemoTargets];
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify);
        // MyDocuments can come back empty with DoNotVerify, and then home/Documents is used.
        var list = new List<BackupTarget> { Make("local", "local", true, Path.Combine(docs != "" ? docs : Path.Combine(Home, "Documents"), "ModLaunch", "Backups")) };
        foreach (var id in new[] { "onedrive", "gdrive", "dropbox", "yandex", "mega", "icloud" })
        {
            // The first root that exists wins, in the order Roots gives.
            var root = Roots(id).Select(r => Path.Combine(Home, r)).FirstOrDefault(Directory.Exists);
            list.Add(Make(id, "service", root != null, root == null ? null : Path.Combine(root, "ModLaunch Backups")));
        }
        var custom = Dest.Str("custom");
        // A custom folder counts as available only while it exists.
        list.Add(Make("custom", "custom", custom != null && Directory.Exists(custom), custom));
        list.Add(Make("cloud", "cloud", Firebase.Configured && Account.SignedIn, null));
        return list;
    }

    public static void Choose(string id)
    {
        Dest["id"] = id;
        Saved();
    }

    public static void SetCustom(string folder)
    {
        Dest["custom"] = folder;
        Dest["id"] = "custom";
        Saved();
    }

    static void Saved()
    {
        Settings.Save();
        Changed?.Invoke();
    }

    /// <summary>Where a game keeps its saves: Unity's LocalLow (~/.config/unity3d off Windows), the app data
    /// folder, or its own folder.</summary>
    static string? SavesOf(GameState g)
    {
        string LocalLow(string company, string product) => OperatingSystem.IsWindows()
            ? Path.Combine(Home, "AppData", "LocalLow", company, product)
            : Path.Combine(Home, ".config", "unity3d", company, product);
        return g.Def.Id switch
        {
            "valheim" => LocalLow("IronGate", "Valheim"),
            "hollow-knight" => LocalLow("Team Cherry", "Hollow Knight"),
            "lethal-company" => LocalLow("ZeekerssRBLX", "Lethal Company"),
            "stardew-valley" => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "StardewValley", "Saves"),
            "subnautica" when g.Path != null => Path.Combine(g.Path, "SNAppData", "SavedGames"),
            "minecraft" when g.Path != null => Path.Combine(g.Path, "saves"),
            _ => null,
        };
    }

    /// <summary>Backs up to the chosen place (reason: "manual" when null, "safety" before a restore), keeps the
    /// newest Keep there and remembers the result as Last. The saves go in when the setting says so, or when asked.</summary>
    public static async Task<BackupResult> Run(string? reason, IProgress<double>? progress, bool saves = false)
    {
        // A second run while one is going only returns an error. It leaves bkLast and Running
        // alone.
        if (Running) return new BackupResult { Target = CurrentId, At = DateTime.UtcNow, Error = I18n.T("v11.bk.err.running") };
        // An unknown or stale id falls back to the first target, which is always "local".
        var t = Targets().FirstOrDefault(x => x.Id == CurrentId) ?? Targets()[0];
        // Set before the first await so that a re-entrant call is refused by the check above.
        Running = true;
        Changed?.Invoke();
        BackupResult r;
        try { r = await To(t, reason ?? "manual", progress, saves); }
        catch (Exception e) { r = new BackupResult { Target = t.Id, At = DateTime.UtcNow, Error = Explain(e) }; }
        Settings.Data["bkLast"] = new JsonObject
        {
            ["ok"] = r.Ok, ["target"] = r.Target, ["name"] = r.Name, ["at"] = r.At.ToString("o", CultureInfo.InvariantCulture),
            ["size"] = r.Size, ["skipped"] = (long)r.Skipped, ["error"] = r.Error,
        };
        Running = false;
        Saved();
        return r;
    }

    static async Task<BackupResult> To(BackupTarget t, string reason, IProgress<double>? progress, bool withSaves)
    {
        if (!t.Available) return new BackupResult { Target = t.Id, At = DateTime.UtcNow, Error = I18n.T("v11.bk.err.unavailable", ("name", t.Title)) };

        // The settings as they are now, and what the games hold, read here on the calling thread as the app reads them.
        Settings.Save();
        // Mod lists are captured here, before the work moves to the thread pool.
        var lists = new Dictionary<string, JsonObject>();
        var saves = new List<(string, string)>();
        // Only games detected as found go in.
        foreach (var g in AppState.Games.Where(g => g.Status == Detect.Found))
        {
            try
            {
                if (g.Registry is { } reg && ModSetup.Capture(reg) is { Count: > 0 } mods)
                    lists[g.Def.Id] = new JsonObject { ["name"] = g.Def.Name, ["loader"] = g.LoaderInstalled, ["mods"] = ModSetup.ToJson(mods) };
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            // Saves go in when the setting is on or when the caller asks for them.
            if ((WithSaves || withSaves) && SavesOf(g) is { } dir && Directory.Exists(dir)) saves.Add((g.Def.Id, dir));
        }

        // Local time, because names are local and At reads them back as local.
        var at = DateTime.Now;
        if (t.Kind == "cloud") return await ToCloud(lists, [.. saves], reason, at, progress);

        var folder = Directory.CreateDirectory(t.Folder!).FullName;
        while (File.Exists(Path.Combine(folder, at.ToString(Format, CultureInfo.InvariantCulture)))) at = at.AddSeconds(1);
        // The loop above moved the time forward one second at a time until the name is free, so an
        // existing zip is never overwritten.
        var zip = Path.Combine(folder, at.ToString(Format, CultureInfo.InvariantCulture));
        // The zip is written on the thread pool. Lists and saves were gathered earlier.
        var skipped = await Task.Run(() => Write(Paths.DataDir, zip, lists, [.. saves], reason, progress, MaxFile));
        // ListFolder is newest first and already includes the new zip, so older ones past Keep are
        // deleted. Any zip in the folder whose name parses counts.
        foreach (var old in ListFolder(t.Id, folder).Skip(Keep)) File.Delete(old.File!);
        return new BackupResult { Ok = true, Target = t.Id, Name = Path.GetFileName(zip), At = at.ToUniversalTime(), Size = new FileInfo(zip).Length, Skipped = skipped };
    }

    /// <summary>Writes the zip. A file past maxBytes, or one another program holds, is left out and counted; the
    /// count comes back. A zip that fails half way is deleted.</summary>
    public static int Write(string dataDir, string zipPath, Dictionary<string, JsonObject> modLists, (string Game, string Folder)[] saves,
        string reason, IProgress<double>? progress, long maxBytes)
    {
        // Entry names always use '/', which Extract splits on.
        static string Rel(string root, string file) => Path.GetRelativePath(root, file).Replace('\\', '/');
        // The trailing separator keeps a sibling such as "cache2" from being excluded.
        var cache = Path.Combine(Path.GetFullPath(dataDir), "cache") + Path.DirectorySeparatorChar;
        // When the zip goes inside the data folder, earlier backups in the same folder would
        // otherwise be zipped into the new one.
        var own = Path.GetDirectoryName(Path.GetFullPath(zipPath));      // earlier backups there stay out
        var files = new List<(FileInfo File, string Entry)>();
        foreach (var f in new DirectoryInfo(dataDir).EnumerateFiles("*", SearchOption.AllDirectories))
            if (!f.FullName.StartsWith(cache, StringComparison.Ordinal) && !(f.DirectoryName == own && At(f.Name) != null))
                files.Add((f, "data/" + Rel(dataDir, f.FullName)));
        foreach (var (game, folder) in saves)
            if (File.Exists(folder)) files.Add((new FileInfo(folder), $"saves/{game}/{Path.GetFileName(folder)}"));
            else foreach (var f in new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories)) files.Add((f, $"saves/{game}/{Rel(folder, f.FullName)}"));

        // Exists first: a file gone since it was listed (a settings file being swapped in) counts as empty.
        var total = Math.Max(1, files.Sum(f => f.File.Exists ? f.File.Length : 0));
        long done = 0;
        int skipped = 0;
        // Set only when at least one save file actually made it in.
        var withSaves = false;
        // Sorted, so the manifest lists games in a stable order. It starts with the games whose
        // mod list is included.
        var games = new SortedSet<string>(modLists.Keys);
        try
        {
            using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
            void Text(string entry, string text)
            {
                using var w = new StreamWriter(zip.CreateEntry(entry).Open());
                w.Write(text);
            }
            // Mod lists are written first and are never held to maxBytes.
            foreach (var (game, list) in modLists) Text($"modlists/{game}.json", list.ToJsonString(Indented));
            foreach (var (file, entry) in files)
            {
                var size = file.Exists ? file.Length : 0;
                done += size;
                // Skipped bytes still count, so progress reaches 1.
                progress?.Report((double)done / total);
                // For example, with MaxCloudFile a 2 MiB file is left out.
                if (size > maxBytes) { skipped++; continue; }
                // Only IOException, such as a file another program holds, is skipped. Any other
                // failure aborts the whole zip.
                try { zip.CreateEntryFromFile(file.FullName, entry, CompressionLevel.Optimal); }
                catch (IOException) { skipped++; continue; }
                if (!entry.StartsWith("saves/", StringComparison.Ordinal)) continue;
                games.Add(entry.Split('/')[1]);
                withSaves = true;
            }
            // The manifest is written last, so "games" and "saves" reflect what actually went in.
            Text("manifest.json", new JsonObject
            {
                ["reason"] = reason, ["device"] = Environment.MachineName, ["version"] = Http.Version,
                ["at"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                ["games"] = new JsonArray([.. games.Select(g => (JsonNode?)g)]),
                ["saves"] = withSaves,
            }.ToJsonString(Indented));
        }
        catch
        {
            // The using has already closed the zip by now. Deleting a file that is not there does
            // not throw, so this also holds when Open itself failed.
            File.Delete(zipPath);
            throw;
        }
        return skipped;
    }

    /// <summary>The time in a backup's name, as UTC; null for a name that is not one.</summary>
    static DateTime? At(string name) => DateTime.TryParseExact(name, Format, CultureInfo.InvariantCulture,
        DateTimeStyles.AssumeLocal | DateTimeStyles.AdjustToUniversal, out var at) ? at : null;

    /// <summary>
    /// Safety marks the backups Restore makes before it writes anything.
    /// </summary>
    static BackupEntry Entry(string target, string name, DateTime at, long size, JsonObject? m, string? file) => new()
    {
        Target = target, Name = name, At = at, Size = size, File = file,
        Safety = m.Str("reason") == "safety", Saves = m.Bool("saves"),
        Device = m.Str("device") ?? "", Version = m.Str("version") ?? "",
        Games = [.. m.Arr("games").Select(g => g?.ToString() ?? "")],
    };

    static JsonObject? Manifest(ZipArchive zip)
    {
        if (zip.GetEntry("manifest.json") is not { } entry) return null;
        using var s = entry.Open();
        // A manifest that is not a JSON object gives null.
        return JsonNode.Parse(s) as JsonObject;
    }

    /// <summary>The backups in a folder, newest first; one whose manifest cannot be read is listed without it.</summary>
    public static List<BackupEntry> ListFolder(string target, string folder)
    {
        if (!Directory.Exists(folder)) return [];
        var list = new List<BackupEntry>();
        // The pattern is loose. At below is the exact check.
        foreach (var file in Directory.EnumerateFiles(folder, "ModLaunch-*.zip"))
        {
            if (At(Path.GetFileName(file)) is not { } at) continue;
            JsonObject? m = null;
            try
            {
                using var zip = ZipFile.OpenRead(file);
                m = Manifest(zip);
            }
            catch (Exception e) when (e is IOException or InvalidDataException or JsonException or UnauthorizedAccessException) { }
            // An unreadable zip is still listed, without manifest details, so it can be seen and
            // deleted.
            list.Add(Entry(target, Path.GetFileName(file), at, new FileInfo(file).Length, m, file));
        }
        return [.. list.OrderByDescending(e => e.At)];
    }

    public static async Task<List<BackupEntry>> List(BackupTarget t)
    {
        // A folder target without a folder lists nothing.
        if (t.Kind != "cloud") return await Task.Run(() => t.Folder == null ? [] : ListFolder(t.Id, t.Folder));
        var (uid, token, _) = await Hub.Member();
        return await CloudList(uid, token);
    }

    /// <summary>Puts a backup back: it is read and opened first (the safety copy may push it out of the newest Keep, and
    /// a damaged one changes nothing), then what is here now goes to a "safety" backup, then the files go back and the
    /// settings into the live Settings.Data - all but the backup choice and its last result, which stay this machine's.</summary>
    public static async Task<RestoreResult> Restore(BackupEntry e, IProgress<double>? progress)
    {
        if (Running) throw new InvalidOperationException(I18n.T("v11.bk.err.running"));
        // The whole backup is read into memory before anything changes.
        var data = e.File != null ? await File.ReadAllBytesAsync(e.File) : await CloudGet(e.Name);
        using var zip = new ZipArchive(new MemoryStream(data));
        // saves the backup puts back are kept in the safety copy too, whatever the saves setting says
        var safety = await Run("safety", null, zip.Entries.Any(x => x.FullName.StartsWith("saves/", StringComparison.Ordinal)));
        // No safety copy means nothing is restored.
        if (!safety.Ok) throw new InvalidOperationException(safety.Error);

        Running = true;
        Changed?.Invoke();
        try
        {
            // Games without a known saves place map to null, and their saves entries are skipped.
            var savesTo = AppState.Games.ToDictionary(g => g.Def.Id, SavesOf);
            // Files are written on the thread pool. Settings are applied back here.
            var (files, reload, lists, saves, config) = await Task.Run(() => Extract(zip, savesTo, progress));
            if (config != null)
            {
                var s = Settings.Data;
                // The nodes are cloned because a JsonNode can have only one parent, and Clear
                // would detach them.
                var keep = new[] { "bkDest", "bkLast" }.Where(k => s[k] != null).ToDictionary(k => k, k => s[k]!.DeepClone());
                s.Clear();
                foreach (var (k, v) in config) s[k] = v?.DeepClone();
                foreach (var (k, v) in keep) s[k] = v;
                Settings.Save();
                // "ru" is used when the restored settings have no language.
                I18n.Set(s.Str("lang") ?? "ru");
                Look.Apply();
            }
            return new RestoreResult(files, reload, lists, saves, safety.Name ?? "");
        }
        finally
        {
            Running = false;
            Changed?.Invoke();
        }
    }

    static (int Files, string[] Reload, int ModLists, int Saves, JsonObject? Config) Extract(ZipArchive zip,
        Dictionary<string, string?> savesTo, IProgress<double>? progress)
    {
        var root = Path.GetFullPath(Paths.DataDir);
        // files also counts config.json, which goes into Settings.Data instead of onto disk.
        int files = 0, lists = 0, saves = 0, n = 0;
        var reload = new List<string>();
        JsonObject? config = null;
        foreach (var entry in zip.Entries)
        {
            // Progress goes by entry count, not by bytes.
            progress?.Report((double)++n / zip.Entries.Count);
            // At most three pieces: "saves/game/a/b.sav" becomes "saves", "game" and "a/b.sav".
            var parts = entry.FullName.Split('/', 3);
            // Folder entries and top-level entries such as manifest.json are skipped.
            if (entry.FullName.EndsWith('/') || parts.Length < 2) continue;
            using var mem = new MemoryStream();
            using (var s = entry.Open()) s.CopyTo(mem);
            var bytes = mem.ToArray();
            string? to = null;
            // Mod lists are only counted. Nothing is written for them.
            if (parts[0] == "modlists") lists++;
            else if (parts[0] == "data" && entry.FullName == "data/config.json") { config = JsonNode.Parse(bytes) as JsonObject; files++; }
            else if (parts[0] == "data") to = Inside(root, entry.FullName[5..]);
            else if (parts[0] == "saves" && parts.Length == 3 && savesTo.GetValueOrDefault(parts[1]) is { } dir) { to = Inside(Path.GetFullPath(dir), parts[2]); saves++; }
            if (to == null) continue;
            // Reload gets every data file that is new or whose bytes differ from what is on disk
            // now.
            if (parts[0] == "data" && !(File.Exists(to) && File.ReadAllBytes(to).AsSpan().SequenceEqual(bytes))) reload.Add(entry.FullName[5..]);
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            // Existing files are overwritten.
            File.WriteAllBytes(to, bytes);
            files++;
        }
        return (files, [.. reload], lists, saves, config);
    }

    /// <summary>A path in the zip under root, or null for one that would climb out of it.</summary>
    static string? Inside(string root, string rel)
    {
        // GetFullPath resolves ".." first. The separator added below keeps "/data2" from passing
        // as inside "/data".
        var full = Path.GetFullPath(Path.Combine(root, rel));
        return full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? full : null;
    }

    public static async Task Delete(BackupEntry e)
    {
        if (e.File != null) await Task.Run(() => File.Delete(e.File));
        else
        {
            var (uid, token, _) = await Hub.Member();
            await CloudDelete(uid, token, e.Name);
        }
        Changed?.Invoke();
    }

    /// <summary>What went wrong with a backup, in words a player can act on.</summary>
    public static string Explain(Exception e) => e switch
    {
        ServiceError or OfflineException => Firebase.Explain("bk", e),
        InvalidDataException or JsonException => I18n.T("v11.bk.err.damaged"),
        UnauthorizedAccessException => I18n.T("v11.bk.err.denied"),
        DirectoryNotFoundException or FileNotFoundException => I18n.T("v11.bk.err.gone"),
        IOException when (e.HResult & 0xFFFF) is 28 or 39 or 112 => I18n.T("v11.bk.err.full"),
        _ => Jobs.Explain(e),
    };

    // --- the account's documents ---------------------------------------------------------------

    static string Doc(string uid, string name) => $"users/{uid}/backups/{name}";

    static async Task<BackupResult> ToCloud(Dictionary<string, JsonObject> lists, (string, string)[] saves, string reason, DateTime at,
        IProgress<double>? progress)
    {
        // The existing names are read so that a second backup within the same second gets a free
        // name.
        var (uid, token, _) = await Hub.Member();
        var old = await CloudList(uid, token);
        while (old.Any(e => e.Name == at.ToString(Format, CultureInfo.InvariantCulture))) at = at.AddSeconds(1);
        var name = at.ToString(Format, CultureInfo.InvariantCulture);
        // Built in the cache folder, which Write leaves out of data/, and deleted whatever
        // happens.
        var zip = Path.Combine(Paths.CacheDir, name);
        // Writing the zip fills the first half of the progress.
        var half = progress == null ? null : new Progress<double>(p => progress.Report(p / 2));
        byte[] data;
        JsonObject? m;
        int skipped;
        try
        {
            skipped = await Task.Run(() => Write(Paths.DataDir, zip, lists, saves, reason, half, MaxCloudFile));
            // The manifest is read back so the document carries what actually went in.
            using (var z = ZipFile.OpenRead(zip)) m = Manifest(z);
            data = await File.ReadAllBytesAsync(zip);
        }
        finally { File.Delete(zip); }
        // Files over 1 MiB are already left out. A zip still over 8 MiB fails as a whole.
        if (data.Length > MaxCloud) throw new ServiceError("TOO_BIG");

        // Ceiling division: 1,300,000 bytes makes 3 parts (524,288 + 524,288 + 251,424).
        var parts = (data.Length + PartSize - 1) / PartSize;
        for (var n = 0; n < parts; n++)
        {
            var chunk = data.AsSpan(n * PartSize, Math.Min(PartSize, data.Length - n * PartSize));
            await Hub.Commit([Put($"{Doc(uid, name)}/parts/{n}", new() { ["data"] = Convert.ToBase64String(chunk) })], token);
            // With 3 parts this reports 0.625, 0.75 and 0.875. The last step is left for the
            // document.
            progress?.Report(0.5 + 0.5 * (n + 1) / (parts + 1));
        }
        // The listed document is committed only after every part, so a listing never shows a
        // backup whose parts are incomplete.
        await Hub.Commit([Put(Doc(uid, name), new()
        {
            ["name"] = name, ["reason"] = reason, ["device"] = m.Str("device"), ["version"] = m.Str("version"),
            ["games"] = m.Arr("games").Select(g => g?.ToString() ?? "").ToList(), ["saves"] = m.Bool("saves"),
            ["size"] = (long)data.Length, ["parts"] = (long)parts, ["sha256"] = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant(),
        })], token);
        // The listing now includes the new backup, so it counts toward Keep.
        foreach (var gone in (await CloudList(uid, token)).Skip(Keep)) await CloudDelete(uid, token, gone.Name);
        return new BackupResult { Ok = true, Target = "cloud", Name = name, At = at.ToUniversalTime(), Size = data.Length, Skipped = skipped };
    }

    static JsonObject Put(string path, Dictionary<string, object?> fields) =>
        new() { ["update"] = new JsonObject { ["name"] = Firebase.Doc(path), ["fields"] = Firebase.ToFields(fields) } };

    static async Task<List<JsonObject>> Documents(string path, string token) =>
        [.. ((await Hub.Call(Firebase.Url("/" + path) + "&pageSize=300", HttpMethod.Get, null, token))?["documents"] as JsonArray ?? []).OfType<JsonObject>()];

    static async Task<List<BackupEntry>> CloudList(string uid, string token)
    {
        var list = new List<BackupEntry>();
        foreach (var d in await Documents($"users/{uid}/backups", token))
        {
            var f = Firebase.FromFields(d["fields"] as JsonObject);
            // A document whose name does not parse as a backup name is left out.
            if (At(Firebase.S(f, "name")) is not { } at) continue;
            var m = new JsonObject
            {
                ["reason"] = Firebase.S(f, "reason"), ["device"] = Firebase.S(f, "device"), ["version"] = Firebase.S(f, "version"),
                ["saves"] = Firebase.B(f, "saves"), ["games"] = new JsonArray([.. Firebase.A(f, "games").Select(g => (JsonNode?)g)]),
            };
            list.Add(Entry("cloud", Firebase.S(f, "name"), at, Firebase.L(f, "size"), m, null));
        }
        return [.. list.OrderByDescending(e => e.At)];
    }

    /// <summary>A backup's zip from its parts, checked against the hash it was stored with.</summary>
    static async Task<byte[]> CloudGet(string name)
    {
        var (uid, token, _) = await Hub.Member();
        var doc = Firebase.FromFields((await Hub.Call(Firebase.Url("/" + Doc(uid, name)), HttpMethod.Get, null, token))?["fields"] as JsonObject);
        var data = new MemoryStream();
        for (long n = 0; n < Firebase.L(doc, "parts"); n++)
        {
            var part = Firebase.FromFields((await Hub.Call(Firebase.Url($"/{Doc(uid, name)}/parts/{n}"), HttpMethod.Get, null, token))?["fields"] as JsonObject);
            data.Write(Convert.FromBase64String(Firebase.S(part, "data")));
        }
        // The hash covers the parts joined in order. A mismatch means nothing is restored.
        if (Convert.ToHexString(SHA256.HashData(data.ToArray())).ToLowerInvariant() != Firebase.S(doc, "sha256")) throw new ServiceError("DAMAGED");
        return data.ToArray();
    }

    /// <summary>A backup's document and its parts, together.</summary>
    static async Task CloudDelete(string uid, string token, string name)
    {
        // The parts are listed first, then deleted in the same commit as the document.
        var parts = await Documents($"{Doc(uid, name)}/parts", token);
        await Hub.Commit([.. parts.Select(p => (JsonNode?)new JsonObject { ["delete"] = p.Str("name") }),
            new JsonObject { ["delete"] = Firebase.Doc(Doc(uid, name)) }], token);
    }
}
