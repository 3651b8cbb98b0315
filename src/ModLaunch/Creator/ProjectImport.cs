/*
 * Turns an existing mod, given as a folder or a .zip archive, into a new project made of a
 * generated build script and a files/ copy of the mod's content. Read walks the source once
 * without writing anything. On that pass it drops junk and unsafe paths, finds a manifest.json at
 * the top or inside a single shared folder, and fills an ImportedMod with name, version,
 * dependencies, file list, size and warnings. Create runs that read, writes the script built by
 * Script, then walks the source again with a target folder, reusing the Prefix found on the first
 * pass. If copying fails, Create deletes the project.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ModLaunch.Core;

namespace ModLaunch.Creator;

/// <summary>Сборка проекта из чужого мода: ZIP, папка, Thunderstore или SMAPI.</summary>
public static class ProjectImport
{
    /// <summary>
    /// Limit on non-junk entries in a source. Use throws above it, and the folder walk stops
    /// collecting at one entry past it so that check can fire.
    /// </summary>
    public const int MaxFiles = 2000;
    /// <summary>
    /// 512 MiB in total. The read pass checks it against sizes from entry metadata, and the copy
    /// pass checks it against bytes actually read.
    /// </summary>
    public const long MaxBytes = 512 * 1024 * 1024;
    /// <summary>
    /// Cap on copy lines written into the script; files beyond it are reported only as a count in a
    /// trailing comment.
    /// </summary>
    public const int MaxCopyLines = 300;

    /// <summary>Мусор систем и экосистем, который не копируется в проект.</summary>
    private static readonly string[] Junk =
    [
        ".git/", "__MACOSX/", ".DS_Store", "Thumbs.db", "desktop.ini",
    ];

    /// <summary>
    /// Цель копии внутри корня файлов отделения, ИЛИ <c>null</c> для пути, которому
    /// не место на диске.
    /// </summary>
    public static string? Target(string filesDir, string relative)
    {
        // Backslashes become slashes so archive names written with Windows separators are split
        // and checked the same way as names written with '/'.
        var path = relative.Replace('\\', '/');
        // The colon test rejects drive forms such as "C:/Windows/x.dll" and "C:x.dll" on every
        // platform.
        if (path is "" || path.StartsWith('/') || path.Contains(':') || path.Contains('\0') || Path.IsPathRooted(path))
        {
            // Path.Combine(filesDir, "/etc/passwd") = "/etc/passwd", поэтому
            // пути от корня отвергаются сразу.
            return null;
        }
        // Any "." or ".." segment rejects the path outright, e.g. "a/../../x.dll" or "a/./b", even
        // when it would still resolve inside the root.
        if (path.Split('/').Any(static part => part is "." or ".."))
        {
            return null;
        }
        // The root gets exactly one trailing separator, so the prefix test cannot accept a sibling
        // folder such as "files2" for "files".
        var root = Path.GetFullPath(filesDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar)));
        // The resolved path must lie strictly below the root, compared ignoring case. For example,
        // root "/tmp/p/files/" with "plugins/x.dll" gives "/tmp/p/files/plugins/x.dll", which is
        // accepted.
        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && full.Length > root.Length ? full : null;
    }

    /// <summary>Снимает описание исходника без записи на диск.</summary>
    public static ImportedMod Read(string path)
    {
        // Trailing separators are trimmed so a folder given as "Mods/Cool/" still yields "Cool";
        // for a zip, the name is the file name without its extension.
        var dir = path.TrimEnd('/', '\\');
        var m = new ImportedMod { Name = Directory.Exists(path) ? Path.GetFileName(dir) : Path.GetFileNameWithoutExtension(dir) };
        // A null target makes Walk describe only: it fills m and records skipped paths without
        // writing to disk.
        Walk(path, m, null);
        return m;
    }

    /// <summary>Снимает описание и создаёт отделение: скрипт + files/.</summary>
    public static Project Create(string path, string name, string game, string author)
    {
        ImportedMod m = Read(path);
        // The caller's game wins unless it reduces to an empty word. In that case the manifest's
        // game is used, which only the SMAPI branch sets, or else an empty string.
        if (Templates.Word(game) == "")
        {
            game = m.Game ?? "";
        }
        // Name and author each fall back first to the manifest or source value, then to the
        // template default.
        if (name.Trim() == "")
        {
            name = (m.Name.Trim() is { Length: > 0 } n ? n : Templates.DefaultName());
        }
        if (author.Trim() == "")
        {
            author = (m.Author.Trim() is { Length: > 0 } a ? a : Templates.DefaultAuthor());
        }
        // The project and its script exist before any file is copied, so the second walk has a
        // files folder to write into.
        Project project = Projects.Create(name, Script(m, name, game, author));
        try
        {
            // This second pass over the same source relies on m.Prefix set during Read. As a
            // result, entries under "[CP] Cheap Seeds/" land directly in files/ without that
            // folder level.
            Walk(path, m, Path.Combine(project.Dir, "files"));
        }
        catch
        {
            // Недокопированное отделение не остаётся на диске.
            Projects.Delete(project);
            throw;
        }
        return project;
    }

    /// <summary>Скрипт сборки: копии перечислены явно, чтобы автор видел состав.</summary>
    public static string Script(ImportedMod m, string name, string game, string author)
    {
        var sb = new StringBuilder();
        void Line(string s = "") => sb.Append(s).Append('\n');
        Line("# " + Templates.Text(I18n.T("v12h2.imp.script.head", ("kind", KindTitle(m.Kind)))));
        Line("mod \"" + Templates.Text(name) + "\"");
        // A version made only of word characters, dots, hyphens and plus signs, such as
        // "2.0.0-beta+1", is kept; anything else becomes "1.0.0".
        Line("version " + (Regex.IsMatch(m.Version, @"^[\w.\-+]+$") ? m.Version : "1.0.0"));
        Line("author \"" + Templates.Text(author) + "\"");
        if (m.About.Trim() != "")
        {
            Line("about \"" + Templates.Text(m.About) + "\"");
        }
        Line("game " + Templates.Word(game));
        // Only https addresses are written; any other website value is dropped.
        if (m.Website.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            Line("website \"" + Templates.Text(m.Website) + "\"");
        }
        // The icon line appears only for Thunderstore sources with icon.png at the top level. The
        // same flag later removes icon.png from the copy lines.
        var icon = m.Kind == "thunderstore" && m.Files.Contains("icon.png");
        if (icon)
        {
            Line("icon \"icon.png\"");
        }
        if (m.Needs.Count > 0)
        {
            Line();
            // Needs are written four per line, so nine ids give lines of 4, 4 and 1.
            foreach (var page in m.Needs.Chunk(4))
            {
                Line("needs " + string.Join(' ', page));
            }
        }
        if (m.KeepManifest)
        {
            Line();
            Line("# " + Templates.Text(I18n.T("v12h2.imp.script.manifest")));
        }
        // Files that the header already represents (see Generated) get no copy line.
        var keep = m.Files.Where(f => !Generated(m, f, icon)).ToList();
        if (keep.Count > 0)
        {
            Line();
            Line("# " + Templates.Text(I18n.T("v12h2.imp.script.files")));
            var done = 0;
            foreach (var file in keep)
            {
                // Paths containing '$' and files past MaxCopyLines get no line, but still count
                // toward the remainder: with 305 plain files the note reports 5.
                if (file.Contains('$') || done == MaxCopyLines)
                {
                    continue;
                }
                // Backslashes are escaped before quotes so the backslash added for a quote is not
                // doubled.
                var escaped = file.Replace("\\", "\\\\").Replace("\"", "\\\"");
                Line($"copy \"{escaped}\" to \"{escaped}\"");
                done++;
            }
            if (done < keep.Count)
            {
                Line("# " + Templates.Text(I18n.T("v12h2.imp.script.more", ("n", keep.Count - done))));
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Decides which files the script header stands for instead of a copy line. For Thunderstore
    /// these are manifest.json, README.md, CHANGELOG.md and a declared icon; for SMAPI it is the
    /// manifest unless an entry DLL keeps it. Names are compared exactly.
    /// </summary>
    private static bool Generated(ImportedMod m, string f, bool icon) => m.Kind switch
    {
        "thunderstore" => f is "manifest.json" or "README.md" or "CHANGELOG.md" || (icon && f == "icon.png"),
        "smapi" => f == "manifest.json" && !m.KeepManifest,
        _ => false,
    };

    /// <summary>
    /// Any kind other than the two package kinds is shown with the localized plain-files title.
    /// </summary>
    public static string KindTitle(string kind) => kind switch
    {
        "thunderstore" => "Thunderstore",
        "smapi" => "SMAPI",
        _ => I18n.T("v12h2.imp.kind.files"),
    };

    /// <summary>Обход источника: папка или ZIP. <paramref name="copyTo"/> — куда писать.</summary>
    private static void Walk(string path, ImportedMod m, string? copyTo)
    {
        if (Directory.Exists(path))
        {
            var root = Path.GetFullPath(path);
            // Ссылки не обходятся: иначе чтение могло бы уйти за пределы папки.
            var probe = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
            // Each entry holds only a path, a size and an open callback; no content is read here.
            var all = new List<Entry>();
            foreach (var file in Directory.EnumerateFiles(root, "*", probe))
            {
                // The walk stops after MaxFiles+1 non-junk entries, enough for Use to reject the
                // source without enumerating a huge tree.
                if (all.Count > MaxFiles)
                {
                    break;
                }
                var rel = Path.GetRelativePath(root, file).Replace('\\', '/');
                // Junk is skipped before it is counted, so a .git folder with thousands of objects
                // does not reach the limit.
                if (IsJunk(rel))
                {
                    continue;
                }
                var info = new FileInfo(file);
                all.Add(new(rel, info.Length, () => File.OpenRead(file)));
            }
            Use(all, m, copyTo);
            return;
        }
        if (File.Exists(path) && path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            // The archive stays open until Use returns, because each Entry opens its stream from
            // it later; Use must therefore run inside this scope.
            using var zip = ZipFile.OpenRead(path);
            // Directory entries, whose names end with a separator, are dropped. Junk filtering for
            // zip entries is left to Use.
            Use(zip.Entries.Where(static e => !e.FullName.EndsWith('/') && !e.FullName.EndsWith('\\'))
                .Select(static e => new Entry(e.FullName.Replace('\\', '/'), e.Length, e.Open)).ToList(), m, copyTo);
            return;
        }
        // Anything that is neither a directory nor an existing .zip file is rejected.
        throw new InvalidOperationException(I18n.T("v12h2.imp.err.notFound"));
    }

    /// <summary>
    /// Patterns ending in '/' match a folder at the start of the path or deeper, e.g. "sub/.git/x".
    /// Other patterns match the end of the relative path, e.g. "assets/.DS_Store".
    /// </summary>
    private static bool IsJunk(string rel) =>
        Junk.Any(j => j.EndsWith('/') ? rel.StartsWith(j, StringComparison.OrdinalIgnoreCase) || rel.Contains("/" + j, StringComparison.OrdinalIgnoreCase)
                                      : rel.EndsWith(j, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Shared by both passes. With no target it filters, describes and measures the source into m;
    /// with a target it copies the entries under m.Prefix into that folder.
    /// </summary>
    private static void Use(List<Entry> all, ImportedMod m, string? copyTo)
    {
        // Служебные файлы (.git и т. п.) не копируются, поэтому и в предел не входят.
        if (all.Count(static e => !IsJunk(e.Rel)) > MaxFiles)
        {
            throw new InvalidOperationException(I18n.T("v12h2.imp.err.tooMany", ("n", MaxFiles)));
        }
        // The probe folder is never created. It only gives Target a root to test relative paths
        // against, so unsafe entries are gone before Describe sees them.
        var probe = Path.Combine(Path.GetTempPath(), "modlaunch-import-probe");
        var kept = new List<Entry>();
        foreach (var e in all)
        {
            if (IsJunk(e.Rel))
            {
                continue;
            }
            if (Target(probe, e.Rel) == null)
            {
                // Skipped paths are recorded only on the read pass, so the copy pass does not add
                // them a second time.
                if (copyTo is null)
                {
                    m.Skipped.Add(e.Rel);
                }
                continue;
            }
            kept.Add(e);
        }
        if (copyTo is null)
        {
            // Describe sees only the filtered list. An entry like "/abs.txt" would otherwise add
            // an empty top-level name and defeat the single-folder manifest search.
            Describe(kept, m);
        }
        // Only entries below the prefix are used, and the prefix folder itself is excluded. With
        // an empty prefix, every kept entry passes.
        var folder = kept.Where(e => e.Rel.StartsWith(m.Prefix, StringComparison.Ordinal) && e.Rel.Length > m.Prefix.Length).ToList();
        if (copyTo is null)
        {
            m.Bytes = folder.Sum(static e => e.Size);
            if (m.Bytes > MaxBytes)
            {
                throw new InvalidOperationException(I18n.T("v12h2.imp.err.tooBig", ("mb", MaxBytes / 1024 / 1024)));
            }
            // Paths are made relative to the prefix and sorted ordinally, which keeps the copy
            // lines in a stable order.
            m.Files.AddRange(folder.Select(e => e.Rel[m.Prefix.Length..]).OrderBy(static f => f, StringComparer.Ordinal));
            if (m.Files.Count == 0)
            {
                throw new InvalidOperationException(I18n.T("v12h2.imp.err.empty"));
            }
            if (m.Skipped.Count > 0)
            {
                m.Warnings.Add("v12h2.imp.warn.skipped");
            }
            // The warning counts only files that could get a copy line, matching how Script fills
            // its cap.
            if (m.Files.Count(static f => !f.Contains('$')) > MaxCopyLines)
            {
                m.Warnings.Add("v12h2.imp.warn.manyFiles");
            }
            return;
        }
        Directory.CreateDirectory(copyTo);
        // counted: предел считается по реально прочитанным байтам, а не по
        // размеру из метаданных записи.
        var counted = 0L;
        var buffer = new byte[80 * 1024];
        foreach (var e in folder)
        {
            // Target is checked again against the real folder; a null result skips the entry
            // without any record.
            var target = Target(copyTo, e.Rel[m.Prefix.Length..]);
            if (target is null)
            {
                continue;
            }
            // Parent folders such as files/plugins are created for each file as it is copied.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using var input = e.Open();
            using var output = File.Create(target);
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                counted += read;
                // The counter accumulates across all files, so the cap applies to the whole copy.
                // The exception makes Create delete the half-filled project.
                if (counted > MaxBytes)
                {
                    throw new InvalidOperationException(I18n.T("v12h2.imp.err.tooBig", ("mb", MaxBytes / 1024 / 1024)));
                }
                output.Write(buffer, 0, read);
            }
        }
    }

    private sealed record Entry(string Rel, long Size, Func<Stream> Open);

    private static void Describe(List<Entry> files, ImportedMod m)
    {
        // A top-level manifest.json is matched ignoring case and leaves the prefix empty.
        var manifest = files.FirstOrDefault(e => e.Rel.Equals("manifest.json", StringComparison.OrdinalIgnoreCase));
        if (manifest is null)
        {
            // Манифест в единственной общей папке: её имя становится префиксом
            // и именем мода.
            var tops = files.Select(e => e.Rel.Split('/')[0]).Distinct(StringComparer.Ordinal).ToList();
            // The folder manifest is looked up only when every file sits under one shared top
            // folder; a single loose top-level file prevents it.
            manifest = tops.Count == 1 && files.All(e => e.Rel.Contains('/')) ? files.FirstOrDefault(e => e.Rel.Equals(tops[0] + "/manifest.json", StringComparison.OrdinalIgnoreCase)) : null;
            if (manifest is not null)
            {
                m.Prefix = tops[0] + "/";
                m.Name = tops[0];
            }
        }
        if (manifest is null)
        {
            return;
        }
        JsonObject? node;
        try
        {
            // Комментарии и хвостовые запятые допускаются.
            using var reader = new StreamReader(manifest.Open(), Encoding.UTF8, true);
            // The reader skips a UTF-8 byte order mark, and property lookups ignore case, so
            // "Name" and "name" both match.
            node = JsonNode.Parse(reader.ReadToEnd(), new JsonNodeOptions { PropertyNameCaseInsensitive = true }, Loose) as JsonObject;
        }
        catch (Exception ex) when (ex is JsonException or IOException or InvalidDataException)
        {
            // An unreadable or malformed manifest leaves the defaults in place and only adds a
            // warning; the import goes on.
            m.Warnings.Add("v12h2.imp.warn.badManifest");
            return;
        }
        // The node is null when the root is not an object, such as an array; nothing is read then.
        if (node is null)
        {
            return;
        }
        // version_number marks Thunderstore and is tested first, and UniqueID marks SMAPI. A
        // manifest with neither changes only the prefix and name set above.
        if (node.ContainsKey("version_number"))
        {
            Thunderstore(node, m);
        }
        else if (node.ContainsKey("UniqueID"))
        {
            Smapi(node, m);
        }
    }

    private static readonly JsonDocumentOptions Loose = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    /// <summary>
    /// Returns the trimmed string value, or empty when the key is missing or holds a non-string
    /// such as a number.
    /// </summary>
    private static string Str(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim() : "";

    /// <summary>Идентификатор годится в needs.</summary>
    private static bool NeedOk(string s) => Regex.IsMatch(s, @"^[A-Za-z0-9_.\-]+$");

    private static void Thunderstore(JsonObject o, ImportedMod m)
    {
        m.Kind = "thunderstore";
        if (Str(o, "name") is { Length: > 0 } name)
        {
            // Underscores become spaces, so "More_Slots" gives "More Slots".
            m.Name = name.Replace('_', ' ');
        }
        if (Str(o, "version_number") is { Length: > 0 } v)
        {
            m.Version = v;
        }
        // Description and website are overwritten even when empty; Script then omits them.
        m.About = Str(o, "description");
        m.Website = Str(o, "website_url");
        // Non-string items become empty strings and then fail NeedOk.
        foreach (var d in (o["dependencies"] as JsonArray ?? []).Select(static d => d is JsonValue val && val.TryGetValue<string>(out var s) ? s.Trim() : ""))
        {
            // Any id mentioning BepInExPack is dropped, and repeats are skipped while the first
            // order is kept.
            if (!NeedOk(d) || d.Contains("BepInExPack", StringComparison.OrdinalIgnoreCase) || m.Needs.Contains(d))
            {
                continue;
            }
            m.Needs.Add(d);
        }
    }

    private static void Smapi(JsonObject o, ImportedMod m)
    {
        m.Kind = "smapi";
        // This game is used by Create only when the caller passes none.
        m.Game = "stardew-valley";
        if (Str(o, "Name") is { Length: > 0 } name)
        {
            m.Name = name;
        }
        m.Author = Str(o, "Author");
        if (Str(o, "Version") is { Length: > 0 } v)
        {
            m.Version = v;
        }
        m.About = Str(o, "Description");
        foreach (var dep in (o["Dependencies"] as JsonArray ?? []).OfType<JsonObject>())
        {
            // Only an explicit boolean false skips a dependency; a missing or non-boolean
            // IsRequired counts as required.
            if (dep["IsRequired"] is JsonValue req && req.TryGetValue<bool>(out var required) && !required)
            {
                // Необязательные зависимости в needs не попадают.
                continue;
            }
            var id = Str(dep, "UniqueID");
            if (NeedOk(id) && !m.Needs.Contains(id))
            {
                m.Needs.Add(id);
            }
        }
        // Content Patcher packs only add a warning; the ContentPackFor id never goes into needs.
        if (o["ContentPackFor"] is JsonObject cp && Str(cp, "UniqueID").Equals("Pathoschild.ContentPatcher", StringComparison.OrdinalIgnoreCase))
        {
            m.Warnings.Add("v12h2.imp.warn.content");
        }
        if (Str(o, "EntryDll") != "")
        {
            // Keeping the manifest makes Generated leave it among the copy lines and makes Script
            // add the manifest note.
            m.KeepManifest = true;
            m.Warnings.Add("v12h2.imp.warn.entryDll");
        }
    }

    /// <summary>
    /// Builds a Thunderstore folder and an SMAPI zip in a temporary folder and imports each through
    /// Create. It then checks the compiled scripts and the copied files, and confirms that no
    /// escaping entry was written anywhere.
    /// </summary>
    [SelfTest]
    private static string ImportThunderstoreAndSmapi()
    {
        var root = Path.Combine(Path.GetTempPath(), "modlaunch-import-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            var ts = Directory.CreateDirectory(Path.Combine(root, "ts")).FullName;
            // BOM в начале манифеста должен разбираться.
            File.WriteAllText(Path.Combine(ts, "manifest.json"), "\uFEFF{\"name\":\"More_Slots\",\"version_number\":\"1.2.3\",\"website_url\":\"https://example.com\",\"description\":\"Eight more slots\",\"dependencies\":[\"BepInEx-BepInExPack-5.4.2100\",\"ExampleTeam-EquipmentAndQuickSlots-2.1.0\",\"bad dep\"]}");
            File.WriteAllText(Path.Combine(ts, "README.md"), "# readme");
            Directory.CreateDirectory(Path.Combine(ts, "plugins"));
            File.WriteAllText(Path.Combine(ts, "plugins", "MoreSlots.dll"), "dll");
            File.WriteAllText(Path.Combine(ts, "config.cfg"), "a=1");
            // Служебная папка .git с тысячами файлов не копируется и в предел файлов не входит.
            var git = Directory.CreateDirectory(Path.Combine(ts, ".git", "objects")).FullName;
            // MaxFiles+1 junk files: if junk were counted, Create would throw the too-many error.
            for (var i = 0; i <= MaxFiles; i++)
            {
                File.WriteAllText(Path.Combine(git, i.ToString()), "");
            }
            // The blank name is taken from the manifest, while the given game and author win.
            var project = Create(ts, "", "valheim", "Mira");
            var built = ModScript.Compile(File.ReadAllText(project.Script), null);
            if (!built.Ok)
            {
                throw new Exception("ts: " + string.Join("; ", built.Diags.Select(static d => d.Line + " " + d.Message)));
            }
            if (built.Name != "More Slots" || built.Version != "1.2.3" || built.Game != "valheim" || built.Author != "Mira")
            {
                throw new Exception($"ts head: {built.Name}|{built.Version}|{built.Game}|{built.Author}");
            }
            if (built.Needs.Count != 1 || built.Needs[0] != "ExampleTeam-EquipmentAndQuickSlots-2.1.0")
            {
                // BepInExPack и некорректный идентификатор в needs не попадают.
                throw new Exception("ts needs: " + string.Join(",", built.Needs));
            }
            // Exactly plugins/MoreSlots.dll and config.cfg are expected, since the manifest and
            // README are represented by the header.
            if (built.Copies.Count != 2 || built.Copies.Any(static c => c.From is "manifest.json" or "README.md"))
            {
                throw new Exception("ts copies: " + string.Join(",", built.Copies.Select(static c => c.From)));
            }
            if (!File.Exists(Path.Combine(project.Dir, "files", "plugins", "MoreSlots.dll")))
            {
                throw new Exception("ts files not copied");
            }
            Projects.Delete(project);

            // SMAPI-пакет в подпапке архива, с двумя небезопасными путями.
            var archive = Path.Combine(root, "cp.zip");
            using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            {
                void Add(string name, string text)
                {
                    using var stream = new StreamWriter(zip.CreateEntry(name).Open());
                    stream.Write(text);
                }
                // Комментарий и хвостовая запятая в манифесте должны разбираться.
                Add("[CP] Cheap Seeds/manifest.json", "{ // SMAPI любит комментарии\n\"Name\": \"Cheap Seeds\", \"Author\": \"Abi\", \"Version\": \"2.0.0\", \"UniqueID\": \"Abi.CheapSeeds\",\"ContentPackFor\": {\"UniqueID\": \"Pathoschild.ContentPatcher\"}, \"Dependencies\": [{\"UniqueID\": \"ExampleDev.JsonAssets\", \"IsRequired\": false}, {\"UniqueID\": \"Abi.Core\"}],}");
                Add("[CP] Cheap Seeds/content.json", "{\"Format\":\"2.0.0\",\"Changes\":[]}");
                Add("[CP] Cheap Seeds/assets/seeds.png", "png");
                // This entry and the next both fail Target, which is why the read below expects
                // two skipped paths.
                Add("[CP] Cheap Seeds/../../evil.txt", "evil");
                Add("/abs.txt", "evil");
            }
            var smapi = Read(archive);
            if (smapi.Kind != "smapi" || smapi.Game != "stardew-valley" || smapi.Skipped.Count != 2)
            {
                throw new Exception($"smapi read: {smapi.Kind}|{smapi.Game}|{smapi.Skipped.Count}");
            }
            var project2 = Create(archive, "", "", "");
            var built2 = ModScript.Compile(File.ReadAllText(project2.Script), null);
            if (!built2.Ok || built2.Name != "Cheap Seeds" || built2.Author != "Abi" || built2.Version != "2.0.0" || built2.Game != "stardew-valley")
            {
                throw new Exception($"smapi head: {built2.Name}|{built2.Author}|{built2.Version}|{built2.Game}");
            }
            if (built2.Needs.Count != 1 || built2.Needs[0] != "Abi.Core")
            {
                // Необязательная зависимость и ContentPackFor в needs не попадают.
                throw new Exception("smapi needs: " + string.Join(",", built2.Needs));
            }
            if (built2.Copies.Any(static c => c.From == "manifest.json") || !built2.Copies.Any(static c => c.From == "content.json"))
            {
                throw new Exception("smapi copies");
            }
            if (!File.Exists(Path.Combine(project2.Dir, "files", "assets", "seeds.png")))
            {
                throw new Exception("smapi files not copied");
            }
            // Both places an escaping write could reach are searched before the project is
            // deleted.
            var evil = Directory.EnumerateFiles(Projects.Root, "evil.txt", SearchOption.AllDirectories).Any() || File.Exists(Path.Combine(root, "evil.txt"));
            Projects.Delete(project2);
            if (evil)
            {
                throw new Exception("zip slip wrote outside the project");
            }
            return "Thunderstore and SMAPI imported, 2 unsafe paths rejected";
        }
        finally
        {
            try
            {
                // Errors during cleanup are swallowed so they cannot replace the test's own
                // result.
                Directory.Delete(root, true);
            }
            catch
            {
                // тестовый временный каталог — чтобы не маскировать исход сверки
            }
        }
    }

    /// <summary>
    /// Checks that Target rejects each listed path and accepts a nested path with a space that
    /// resolves under the root. The root folder is never created, because Target does not touch the
    /// disk.
    /// </summary>
    [SelfTest]
    private static string ImportRejectsTraversal()
    {
        var root = Path.Combine(Path.GetTempPath(), "modlaunch-files");
        var bad = new[] { "../x.dll", "a/../../x.dll", "/etc/passwd", "C:/Windows/x.dll", "C:x.dll", "a/./b", "..", "" };
        if (bad.FirstOrDefault(r => Target(root, r) is not null) is { } hit)
        {
            throw new Exception("accepted " + hit);
        }
        var ok = Target(root, "plugins/My Mod/x.dll");
        if (ok is null || !ok.StartsWith(Path.GetFullPath(root), StringComparison.Ordinal))
        {
            throw new Exception("rejected a normal path");
        }
        return $"{bad.Length} unsafe paths rejected";
    }
}
