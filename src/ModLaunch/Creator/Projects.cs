/*
 * Keeps each ModScript project in its own folder under the data directory and packs a finished
 * ModBuild into a zip. Pack picks the layout from the game's loader and fills generated files
 * first, then script writes, then copies from files/, so a later entry replaces an earlier one at
 * the same path. Install unpacks that zip into the game's mods folder, and project.json records
 * each build and install.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ModLaunch.Core;
using ModLaunch.Features;
using ModLaunch.Games;

namespace ModLaunch.Creator;

/// <summary>
/// ModScript 1.x projects: a folder each under DataDir/projects (main.mls, project.json, files/). A build packs
/// into the game's own format, a Content Patcher pack for Stardew Valley or a Thunderstore package for BepInEx
/// games: a project's into projects/_build/&lt;id&gt; (the five newest kept), a loose one into DataDir/builds.
/// </summary>
public static class Projects
{
    /// <summary>
    /// After a project build, Pack deletes every zip beyond the five newest.
    /// </summary>
    const int KeepBuilds = 5;

    /// <summary>
    /// Created on each access, so it always exists and is a full path that ProjectIdOf can compare
    /// against.
    /// </summary>
    public static string Root => Directory.CreateDirectory(Path.Combine(Paths.DataDir, "projects")).FullName;

    /// <summary>Where builds of no project go.</summary>
    public static string OutDir => Directory.CreateDirectory(Path.Combine(Paths.DataDir, "builds")).FullName;

    /// <summary>
    /// Get rejects ids starting with '_', so _build is never listed as a project.
    /// </summary>
    public static string BuildsDir(string projectId) => Path.Combine(Root, "_build", projectId);

    /// <summary>
    /// Folders that Get rejects drop out through OfType; the rest sort by the script's last write
    /// time, newest first.
    /// </summary>
    public static List<Project> List() =>
    [
        .. Directory.EnumerateDirectories(Root).Select(d => Get(Path.GetFileName(d))).OfType<Project>()
            .OrderByDescending(p => p.Updated),
    ];

    /// <summary>The project in Root/id; its name, game and version as the script's head says.</summary>
    public static Project? Get(string id)
    {
        var dir = Path.Combine(Root, id);
        var script = Path.Combine(dir, "main.mls");
        // Ids with path parts are refused, since Path.GetFileName("a/b") is "b" and not the id; so
        // are "" and _build.
        if (id == "" || id.StartsWith('_') || Path.GetFileName(id) != id || !File.Exists(script)) return null;
        var text = File.ReadAllText(script);
        // Head takes the first line starting with the command, up to a # or the line end, trimmed
        // and unquoted: 'mod "My Mod" # x' gives My Mod, and a missing command gives "".
        string Head(string cmd) => Regex.Match(text, $@"(?m)^\s*{cmd}\s+([^#\r\n]+)") is { Success: true } m ? m.Groups[1].Value.Trim().Trim('"') : "";
        return new Project(id, dir, Head("mod"), Head("game"), File.GetLastWriteTimeUtc(script), Head("version"));
    }

    public static Project Create(string name, string code)
    {
        var slug = CustomGames.Slug(name) is { Length: > 0 } s ? s : "mod";
        var id = slug;
        // Adds -2, -3 and so on until no project or leftover build folder has the id: with farm
        // and farm-2 taken, it becomes farm-3.
        for (int n = 2; Directory.Exists(Path.Combine(Root, id)) || Directory.Exists(BuildsDir(id)); n++) id = $"{slug}-{n}";
        var dir = Directory.CreateDirectory(Path.Combine(Root, id)).FullName;
        Directory.CreateDirectory(Path.Combine(dir, "files"));
        File.WriteAllText(Path.Combine(dir, "main.mls"), code);
        new ProjectMeta().Save(dir);
        return Get(id)!;
    }

    /// <summary>Writes the script; the same text leaves the file (and its time) as it was.</summary>
    public static void Save(Project p, string code)
    {
        // Skipping equal text keeps the write time, which List uses to order projects.
        if (File.Exists(p.Script) && File.ReadAllText(p.Script) == code) return;
        File.WriteAllText(p.Script, code);
    }

    /// <summary>The project's folder and its builds.</summary>
    public static void Delete(Project p)
    {
        // Builds live under _build, outside the project folder, so both are removed.
        foreach (var dir in new[] { p.Dir, BuildsDir(p.Id) })
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    /// <summary>A name as a package name: "My Mod" → "My_Mod".</summary>
    public static string PackageName(string name) => Regex.Replace(name.Trim(), @"\W+", "_").Trim('_') is { Length: > 0 } s ? s : "Mod";

    /// <summary>The script's id, else Author.PackageName.</summary>
    public static string UniqueId(ModBuild b) => b.UniqueIdOverride is { Length: > 0 } id ? id : PackageName(b.Author) + "." + PackageName(b.Name);

    public static string? ProjectIdOf(string dir)
    {
        var full = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar);
        return Path.GetDirectoryName(full) == Root ? Get(Path.GetFileName(full))?.Id : null;
    }

    public static string? ProjectIdOfZip(string zip)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(zip));
        // A zip counts as a project build only when it sits directly in Root/_build/<id>; that
        // folder name is returned as the id.
        return dir is not null && Path.GetDirectoryName(dir) == Path.Combine(Root, "_build") ? Path.GetFileName(dir) : null;
    }

    /// <summary>The project's builds, newest first.</summary>
    public static List<FileInfo> Builds(string projectId) => Directory.Exists(BuildsDir(projectId))
        ? [.. new DirectoryInfo(BuildsDir(projectId)).GetFiles("*.zip").OrderByDescending(f => f.LastWriteTimeUtc)]
        : [];

    /// <summary>Packs the build as &lt;PackageName&gt;-&lt;Version&gt;.zip; files/ of the project gives the copies, and
    /// a copied file wins over a generated one. The build is noted in project.json, a failed one too.</summary>
    public static Task<Packed> Pack(ModBuild b, string? projectDir = null) => Task.Run(() =>
    {
        // Any failure records a failed build in project.json before rethrowing.
        try
        {
            if (!b.Ok) throw new InvalidOperationException(I18n.T("cr.build.hasErrors"));
            var game = GameCatalog.ById(b.Game);
            var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            var warnings = new List<string>();
            string format, top;
            switch (game?.LoaderName)
            {
                case "SMAPI":
                    (format, top) = ("content-patcher", CpFolder(b) + "/");
                    ContentPack(b, files, top);
                    break;
                case "BepInEx":
                    (format, top) = ("thunderstore", "");
                    Thunderstore(b, files);
                    // Changes only become content.json for Content Patcher, so here they are
                    // dropped with a warning.
                    if (b.Changes.Count > 0) warnings.Add(I18n.T("cr.pack.changes", ("game", game.Name)));
                    break;
                default:
                    throw new InvalidOperationException(I18n.T("cr.pack.noFormat", ("game", game?.Name ?? b.Game)));
            }
            // A folder (null Data) becomes an empty entry; writes replace generated files at the
            // same path.
            foreach (var (rel, data) in b.Writes) files[top + rel] = data is null ? [] : Encoding.UTF8.GetBytes(data);
            if (format == "thunderstore" && b.Icon != "") Copy(projectDir, b.Icon, "icon.png", files, warnings);
            foreach (var (from, to) in b.Copies) Copy(projectDir, from, top + to, files, warnings);
            if (format == "thunderstore" && !files.ContainsKey("icon.png")) warnings.Add(I18n.T("cr.pack.noIcon"));

            // Only a folder under Root that Get accepts builds into its _build folder; any other
            // projectDir still supplies files/ but builds into OutDir.
            var id = projectDir is null ? null : ProjectIdOf(projectDir);
            var zip = Path.Combine(id is null ? OutDir : Directory.CreateDirectory(BuildsDir(id)).FullName,
                $"{PackageName(b.Name)}-{Regex.Replace(b.Version, @"[^\w.\-+]", "_")}.zip");
            // Building into .tmp and then moving it over the target means an existing zip is
            // replaced only by a complete one; a .tmp left by an earlier failure is deleted first.
            File.Delete(zip + ".tmp");
            using (var archive = ZipFile.Open(zip + ".tmp", ZipArchiveMode.Create))
                foreach (var (name, data) in files)
                {
                    using var s = archive.CreateEntry(name).Open();
                    s.Write(data);
                }
            File.Move(zip + ".tmp", zip, true);
            // Builds lists newest first, so skipping five leaves only older zips to delete.
            if (id is not null) foreach (var old in Builds(id).Skip(KeepBuilds)) old.Delete();
            // Every diagnostic counted here is a warning, since the build passed the Ok check.
            if (projectDir is not null) ProjectMeta.NoteBuild(projectDir, true, b.Diags.Count + warnings.Count, zip, b.Version);
            return new Packed(zip, format, [.. files.Keys], warnings);
        }
        catch
        {
            if (projectDir is not null) ProjectMeta.NoteBuild(projectDir, false, 0, null, b.Version);
            throw;
        }
    });

    /// <summary>Unpacks the build into the game's mods folder over the copy that was there, and notes it in
    /// the project's project.json.</summary>
    public static void Install(GameState g, ModBuild b, Packed packed)
    {
        var mods = g.Registry?.ModsDir ?? throw new InvalidOperationException(I18n.T("cr.install.noGame"));
        // Thunderstore zips are flat and unpack into a folder named after the unique id; Content
        // Patcher zips carry their "[CP] name" folder and unpack into the mods folder. The old
        // folder is deleted first, so files dropped from the build do not linger.
        var folder = Path.Combine(mods, packed.Format == "thunderstore" ? PackageName(UniqueId(b)) : CpFolder(b));
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        ZipFile.ExtractToDirectory(packed.Zip, packed.Format == "thunderstore" ? folder : mods, true);
        // A loose build from OutDir is installed without a note.
        if (ProjectIdOfZip(packed.Zip) is { } id)
            ProjectMeta.Update(Path.Combine(Root, id), m => m.LastInstall = new InstallNote(DateTime.UtcNow, g.Def.Id, b.Version));
    }

    /// <summary>The needs that no mod in the game's mods folder provides: by the registry's ids, the folders'
    /// names and their manifests (SMAPI's UniqueID, Thunderstore's name); a need's version does not count.</summary>
    public static List<string> MissingNeeds(GameState g, ModBuild b)
    {
        var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (g.Registry is { } r)
        {
            foreach (var m in r.List()) have.Add(m.Str("id") ?? "");
            if (Directory.Exists(r.ModsDir))
                foreach (var dir in Directory.EnumerateDirectories(r.ModsDir))
                {
                    have.Add(Path.GetFileName(dir));
                    // Searches the mod folder and its direct subfolders.
                    foreach (var manifest in Directory.EnumerateFiles(dir, "manifest.json", new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 1 }))
                        try
                        {
                            var o = JsonNode.Parse(File.ReadAllText(manifest), null, new() { CommentHandling = System.Text.Json.JsonCommentHandling.Skip, AllowTrailingCommas = true });
                            have.Add(o.Str("UniqueID") ?? o.Str("name") ?? "");
                        }
                        catch (Exception e) when (e is IOException or System.Text.Json.JsonException) { }
                }
        }
        // Each need is tried as written, as Recommend.Bare returns it, and as the text after that
        // result's last hyphen: if Bare gives "Owner-Name", the last try is "Name".
        return [.. b.Needs.Where(n => !have.Contains(n) && !have.Contains(Recommend.Bare(n)) && !have.Contains(Recommend.Bare(n).Split('-')[^1]))];
    }

    /// <summary>
    /// Install uses the same folder name; invalid file-name characters become underscores, so "A/B"
    /// gives "[CP] A_B".
    /// </summary>
    static string CpFolder(ModBuild b) => "[CP] " + string.Join("_", b.Name.Trim().Split(Path.GetInvalidFileNameChars()));

    static byte[] Json(JsonNode node) => Encoding.UTF8.GetBytes(node.ToJsonString(ModScript.Pretty));

    static JsonArray Array(IEnumerable<JsonNode?> items) => new([.. items]);

    /// <summary>manifest.json for SMAPI and content.json for Content Patcher.</summary>
    static void ContentPack(ModBuild b, Dictionary<string, byte[]> files, string top)
    {
        var manifest = new JsonObject
        {
            ["Name"] = b.Name, ["Author"] = b.Author, ["Version"] = b.Version, ["Description"] = b.About, ["UniqueID"] = UniqueId(b),
            ["UpdateKeys"] = Array(b.UpdateKeys.Select(k => (JsonNode?)k)),
            ["ContentPackFor"] = new JsonObject { ["UniqueID"] = "Pathoschild.ContentPatcher" },
            ["Dependencies"] = Array(b.Needs.Select(n => (n, true)).Concat(b.Optional.Select(n => (n, false)))
                .Select(d => (JsonNode?)new JsonObject { ["UniqueID"] = d.n, ["IsRequired"] = d.Item2 })),
        };
        if (b.MinApi != "") manifest["MinimumApiVersion"] = b.MinApi;
        var content = new JsonObject { ["Format"] = "2.0.0" };
        // Deep clones are needed because a JsonNode can have only one parent, and these nodes
        // still belong to the ModBuild.
        if (b.Options.Count > 0) content["ConfigSchema"] = new JsonObject(b.Options.Select(o => KeyValuePair.Create(o.Name, (JsonNode?)o.Option.DeepClone())));
        if (b.Tokens.Count > 0)
            content["DynamicTokens"] = Array(b.Tokens.Select(t => (JsonNode?)new JsonObject { ["Name"] = t, ["Value"] = b.Vars.GetValueOrDefault(t, "") }));
        content["Changes"] = Array(b.Changes.Select(c => c.DeepClone()));
        files[top + "manifest.json"] = Json(manifest);
        files[top + "content.json"] = Json(content);
    }

    /// <summary>A Thunderstore package: manifest.json, README.md and CHANGELOG.md (icon.png comes from files/).</summary>
    static void Thunderstore(ModBuild b, Dictionary<string, byte[]> files)
    {
        files["manifest.json"] = Json(new JsonObject
        {
            ["name"] = PackageName(b.Name), ["version_number"] = b.Version, ["website_url"] = b.Website,
            ["description"] = b.About.Length > 250 ? b.About[..250] : b.About,
            ["dependencies"] = Array(b.Needs.Select(n => (JsonNode?)n)),
        });
        var readme = new StringBuilder($"# {b.Name}\n\n");
        if (b.About != "") readme.Append(b.About).Append("\n\n");
        if (b.Readme != "") readme.Append(b.Readme).Append('\n');
        if (b.Credits != "") readme.Append("## Credits\n\n").Append(b.Credits).Append('\n');
        if (b.License != "") readme.Append("License: ").Append(b.License).Append('\n');
        files["README.md"] = Encoding.UTF8.GetBytes(readme.ToString());
        var log = new StringBuilder("# Changelog\n");
        foreach (var (version, text) in b.Changelog) log.Append($"\n## {version}\n\n{text}\n");
        files["CHANGELOG.md"] = Encoding.UTF8.GetBytes(log.ToString());
    }

    /// <summary>A file (or a folder's files) from the project's files/ into the package.</summary>
    static void Copy(string? projectDir, string from, string to, Dictionary<string, byte[]> files, List<string> warnings)
    {
        // Without a project, src is null, and File.Exists and Directory.Exists return false for
        // null, so the copy is reported missing.
        var src = projectDir is null ? null : ProjectImport.Target(Path.Combine(projectDir, "files"), from);
        // A folder is copied file by file with forward slashes: folder "art" to "assets/" puts
        // art/a/b.png at "assets/a/b.png".
        if (File.Exists(src)) files[to] = File.ReadAllBytes(src);
        else if (Directory.Exists(src))
            foreach (var f in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
                files[to.TrimEnd('/') + "/" + Path.GetRelativePath(src, f).Replace('\\', '/')] = File.ReadAllBytes(f);
        else warnings.Add(I18n.T("cr.pack.missing", ("file", from)));
    }
}
