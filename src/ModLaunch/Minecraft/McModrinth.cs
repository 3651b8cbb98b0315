/*
 * Works with Modrinth for one build: reading and importing .mrpack files, searching for mods that
 * fit the build, and installing a mod together with the mods it requires. Import builds on
 * ReadIndex and Mc.Create, and both Import and Install download through Fetch, which writes to a
 * .part file and moves it into place only after its SHA-1 matches. Import deletes the new build
 * when any step throws, while Install keeps whatever files it finished before an error.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using ModLaunch.Core;
using ModLaunch.Mods;
using ModLaunch.Sources;

namespace ModLaunch.Minecraft;

/// <summary>Modrinth for a build: .mrpack packs read and imported, mods searched for the build's version and loader
/// and installed into its mods folder (api.modrinth.com v2).</summary>
public static class McModrinth
{
    const string Api = "https://api.modrinth.com/v2";

    public static MrIndex ReadIndex(string mrpack)
    {
        using var zip = ZipFile.OpenRead(mrpack);
        // A zip without modrinth.index.json is not a pack and throws.
        using var s = (zip.GetEntry("modrinth.index.json") ?? throw new InvalidDataException("no modrinth.index.json")).Open();
        var index = JsonNode.Parse(s);
        var deps = index?["dependencies"] as JsonObject ?? [];
        // The loader is the first dependency key other than minecraft; having none means vanilla.
        var loader = deps.Select(d => d.Key).FirstOrDefault(k => k != "minecraft") ?? "";
        // fabric-loader and quilt-loader map to fabric and quilt, while any other key such as
        // neoforge is used as it stands; files whose env marks the client as unsupported are left
        // out, and files with no env are kept.
        return new MrIndex
        {
            Name = index.Str("name") ?? Path.GetFileNameWithoutExtension(mrpack),
            GameVersion = deps.Str("minecraft") ?? "",
            Loader = loader switch { "fabric-loader" => "fabric", "quilt-loader" => "quilt", "" => "vanilla", _ => loader },
            LoaderVersion = loader == "" ? "" : deps.Str(loader) ?? "",
            Files = [.. index.Arr("files").OfType<JsonObject>().Where(f => f["env"]?.Str("client") != "unsupported").Select(f => new MrIndex.File
            {
                Path = f.Str("path") ?? "", Urls = [.. f.Arr("downloads").Select(u => u?.ToString() ?? "")], Sha1 = f["hashes"].Str("sha1") ?? "",
            })],
        };
    }

    /// <summary>A new build from a pack: its files downloaded and checked against their SHA-1, then overrides/ (and
    /// client-overrides/) unpacked over them. A pack that fails leaves no build behind.</summary>
    public static async Task<McInstance> Import(string mrpack, IProgress<InstallStep>? progress = null, CancellationToken ct = default)
    {
        var index = ReadIndex(mrpack);
        // The build exists on disk before any download, so the catch below can remove it.
        var i = Mc.Create(index.Name, index.GameVersion, index.Loader, index.LoaderVersion);
        try
        {
            for (int n = 0; n < index.Files.Count; n++)
            {
                var f = index.Files[n];
                progress?.Report(new InstallStep("dl.download", Path.GetFileName(f.Path), n, index.Files.Count));
                // A null target for any pack path stops the whole import.
                var target = Creator.ProjectImport.Target(i.Dir, f.Path) ?? throw new InvalidDataException("unsafe path " + f.Path);
                // Only the first download URL is tried.
                await Fetch(f.Urls.FirstOrDefault() ?? throw new InvalidDataException("no download for " + f.Path), target, f.Sha1, ct);
            }
            foreach (var prefix in new[] { "overrides/", "client-overrides/" })
                Installer.Extract(mrpack, i.Dir, prefix, progress ?? new Progress<InstallStep>(), index.Name, ct);
            return i;
        }
        catch
        {
            // Any failure, cancellation included, deletes the half-made build before the exception
            // goes on.
            Mc.Delete(i);
            throw;
        }
    }

    /// <summary>Mods on Modrinth for the build's game version and loader.</summary>
    public static async Task<List<ModInfo>> Search(McInstance i, string text, CancellationToken ct = default)
    {
        // Each condition is its own inner array, as Modrinth's facet syntax combines inner arrays
        // with AND, so hits must match game version, loader and project type mod.
        var facets = new JsonArray(new JsonArray($"versions:{i.GameVersion}"), new JsonArray($"categories:{i.Loader}"), new JsonArray("project_type:mod")).ToJsonString();
        // Query and facets are URL-escaped; at most 30 hits come back.
        var res = await Http.GetJson($"{Api}/search?query={Uri.EscapeDataString(text)}&facets={Uri.EscapeDataString(facets)}&limit=30", ct);
        return [.. res.Arr("hits").Select(h => new ModInfo
        {
            Id = h.Str("project_id") ?? "", Name = h.Str("title") ?? "", Author = h.Str("author") ?? "", Description = h.Str("description") ?? "",
            Source = "modrinth", Icon = h.Str("icon_url"), Downloads = h.Long("downloads"), Categories = [.. h.Arr("categories").Select(c => c?.ToString() ?? "")],
            Url = "https://modrinth.com/mod/" + (h.Str("slug") ?? h.Str("project_id")),
        })];
    }

    /// <summary>The project's newest version for the build into its mods folder, with the required mods it names
    /// that are not there yet. Returns the file names written.</summary>
    public static async Task<List<string>> Install(McInstance i, string projectId, CancellationToken ct = default)
    {
        var written = new List<string>();
        // A breadth-first walk: the requested project first, then the required dependencies of
        // each project installed; seen keeps a project from being handled twice, even in a
        // dependency cycle.
        var todo = new Queue<string>([projectId]);
        var seen = new HashSet<string>();
        while (todo.TryDequeue(out var id))
        {
            if (!seen.Add(id)) continue;
            // Loaders and game versions are sent as JSON arrays.
            var loaders = Uri.EscapeDataString(new JsonArray(i.Loader).ToJsonString());
            var versions = Uri.EscapeDataString(new JsonArray(i.GameVersion).ToJsonString());
            // The first version returned is taken as the newest; if none fits this loader and
            // version, the install stops and files already written stay.
            var version = (await Http.GetJson($"{Api}/project/{Uri.EscapeDataString(id)}/version?loaders={loaders}&game_versions={versions}", ct) as JsonArray)?.FirstOrDefault()
                          ?? throw new InvalidOperationException(I18n.T("mc.noVersion", ("version", i.Label)));
            // The file marked primary, else the first one.
            var file = version.Arr("files").FirstOrDefault(f => f.Bool("primary")) ?? version.Arr("files").FirstOrDefault()
                       ?? throw new InvalidDataException("no file");
            // GetFileName keeps a server-given name from pointing outside the mods folder.
            var name = Path.GetFileName(file.Str("filename") ?? "mod.jar");
            var target = Path.Combine(Directory.CreateDirectory(Path.Combine(i.Dir, "mods")).FullName, name);
            // A mod already present, on or off, is skipped, and its dependencies are not queued.
            if (File.Exists(target) || File.Exists(target + ".disabled")) continue;
            await Fetch(file.Str("url")!, target, file["hashes"].Str("sha1") ?? "", ct);
            written.Add(name);
            // Only required dependencies that carry a project id are followed.
            foreach (var dep in version.Arr("dependencies").Where(d => d.Str("dependency_type") == "required" && d.Str("project_id") is not null))
                todo.Enqueue(dep.Str("project_id")!);
        }
        return written;
    }

    /// <summary>Downloads into target, refusing bytes whose SHA-1 is not the one given.</summary>
    static async Task Fetch(string url, string target, string sha1, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // The download lands in a .part file, so a failed or cancelled download leaves nothing
        // under the real name.
        await Http.Download(url, target + ".part", null, ct);
        await using (var s = File.OpenRead(target + ".part"))
            if (sha1 != "" && !Convert.ToHexString(await SHA1.HashDataAsync(s, ct)).Equals(sha1, StringComparison.OrdinalIgnoreCase))
            {
                // The stream is closed before the delete so the file is no longer held open.
                s.Close();
                File.Delete(target + ".part");
                throw new InvalidDataException(I18n.T("mc.badHash", ("file", Path.GetFileName(target))));
            }
        // Overwrites any file already at the target.
        File.Move(target + ".part", target, true);
    }
}
