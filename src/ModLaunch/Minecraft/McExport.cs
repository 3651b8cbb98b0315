/*
 * Builds a Modrinth .mrpack archive from an instance folder. Export gathers candidate files
 * through Files, hashes the mod jars and zip packs, and asks a lookup (LookupModrinth by default)
 * which of those SHA-1s it can resolve to a download. Each resolved file becomes a download entry
 * in modrinth.index.json, and every other file is copied under overrides/. The archive is written
 * to a temporary path and moved onto the target only once it is complete. ExportsAPack runs the
 * whole path against a throwaway instance with a faked lookup.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using ModLaunch.Core;
using ModLaunch.Mods;

namespace ModLaunch.Minecraft;

/// Exports an instance as a Modrinth .mrpack. Every hashed jar Modrinth
/// recognises is linked (url + sha1 + size) instead of bundled, which is
/// what keeps the file small and means the mods stay updatable once the
/// pack is imported. The rest, closed-source jars and anything we can't
/// hash, goes in overrides so it still arrives.
public static class McExport
{
    /// <summary>
    /// The booleans choose which parts of the instance Files yields: config (which includes shader
    /// .txt settings), resource and shader packs, saves, options.txt and servers.dat. Only Worlds
    /// is off by default.
    /// </summary>
    public sealed record Options(string Name, string Version, string Summary,
        bool Config = true, bool Packs = true, bool Worlds = false, bool GameOptions = true, bool Servers = true);

    /// <summary>
    /// Linked counts index entries, Bundled counts override files actually written, and Bytes is
    /// the size of the finished archive.
    /// </summary>
    public sealed record Result(int Linked, int Bundled, long Bytes);

    public sealed record Remote(string Url, long Size);

    /// Resolve sha1s to Modrinth downloads. The endpoint takes up to 500 hashes
    /// a call and ignores everything it doesn't recognise.
    public static async Task<Dictionary<string, Remote>> LookupModrinth(
        IReadOnlyList<string> sha1s, CancellationToken ct)
    {
        var result = new Dictionary<string, Remote>(StringComparer.OrdinalIgnoreCase);
        // Batches keep each request within the 500-hash limit, so 1203 hashes become three calls
        // carrying 500, 500 and 203 hashes.
        foreach (var batch in sha1s.Chunk(500))
        {
            var body = new JsonObject { ["hashes"] = new JsonArray(batch.Select(h => (JsonNode)h).ToArray()), ["algorithm"] = "sha1" };
            // A null or non-object response counts as no matches, so that batch adds nothing.
            var found = await Http.PostJson("https://api.modrinth.com/v2/version_files", body, null, ct) as JsonObject ?? [];
            foreach (var (hash, raw) in found)
            {
                var files = raw?["files"] as JsonArray ?? [];
                // A version can carry several files, so the one whose sha1 equals the queried hash
                // is taken rather than the first file listed.
                var primary = files.OfType<JsonNode>().FirstOrDefault(f => string.Equals(f["hashes"]?.Str("sha1"), hash, StringComparison.OrdinalIgnoreCase));
                var url = primary?.Str("url");
                // Matches with no usable URL are dropped, which leaves those files to be bundled.
                if (url is { Length: > 0 })
                    result[hash] = new Remote(url, primary!.Long("size"));
            }
        }
        return result;
    }

    public static async Task<Result> Export(McInstance i, Options o, string target,
        IProgress<InstallStep>? progress, CancellationToken ct,
        Func<IReadOnlyList<string>, CancellationToken, Task<Dictionary<string, Remote>>>? lookup = null)
    {
        // Normalised to a full path so that relative paths from Files resolve against the same
        // root here.
        var root = Path.GetFullPath(i.Dir);
        // Files only, no folders: a pack is files, and shader settings sit next to their packs.
        var files = Files(i, o).DistinctBy(f => f.Rel, StringComparer.OrdinalIgnoreCase).ToList();

        progress?.Report(new InstallStep("install.deps", o.Name));

        // Hash everything up front so we know what to ask Modrinth about.
        var hashes = new Dictionary<string, (string Sha1, string Sha512, long Size)>(StringComparer.OrdinalIgnoreCase);
        // Only entries flagged IsMod are hashed: jars from mods and top-level .zip packs. Config,
        // options and saves always go in overrides.
        foreach (var (rel, isMod) in files.Where(f => f.IsMod))
        {
            ct.ThrowIfCancellationRequested();
            await using var s = File.OpenRead(Path.Combine(root, rel));
            var sha1 = Convert.ToHexString(await SHA1.HashDataAsync(s, ct)).ToLowerInvariant();
            // The SHA-1 pass leaves the stream at its end, so it is rewound before the SHA-512
            // pass reads the same bytes.
            s.Position = 0;
            var sha512 = Convert.ToHexString(await SHA512.HashDataAsync(s, ct)).ToLowerInvariant();
            hashes[rel] = (sha1, sha512, s.Length);
        }

        Dictionary<string, Remote> linked;
        // Duplicate jars are looked up once. Every copy still links, because the match below is
        // keyed by SHA-1 and not by path.
        try { linked = await (lookup ?? LookupModrinth)(hashes.Values.Select(h => h.Sha1).Distinct().ToList(), ct); }
        catch (Exception) when (!ct.IsCancellationRequested) { linked = []; } // no net, everything gets bundled

        // ----- index -----
        var index = new JsonObject
        {
            ["formatVersion"] = 1,
            ["game"] = "minecraft",
            ["versionId"] = o.Version,
            ["name"] = o.Name,
        };
        // A blank or whitespace-only summary leaves the key out instead of writing an empty
        // string.
        if (o.Summary.Trim() != "") index["summary"] = o.Summary.Trim();

        var list = new JsonArray();
        var bundled = new List<string>();
        foreach (var (rel, isMod) in files)
        {
            var posix = rel.Replace('\\', '/');
            // A file is linked only when it was hashed and its SHA-1 came back from the lookup.
            // Everything else falls through to the bundled list.
            if (isMod && hashes.TryGetValue(rel, out var h) && linked.TryGetValue(h.Sha1, out var remote))
            {
                // Jars under mods/ are marked required on servers. Resource and shader packs are
                // client-only, so they get unsupported.
                var server = posix.StartsWith("mods/", StringComparison.Ordinal) ? "required" : "unsupported";
                list.Add(new JsonObject
                {
                    ["path"] = posix,
                    ["hashes"] = new JsonObject { ["sha1"] = h.Sha1, ["sha512"] = h.Sha512 },
                    ["env"] = new JsonObject { ["client"] = "required", ["server"] = server },
                    ["downloads"] = new JsonArray(remote.Url),
                    ["fileSize"] = h.Size,
                });
            }
            else bundled.Add(rel);
        }
        index["files"] = list;

        var deps = new JsonObject { ["minecraft"] = i.GameVersion };
        // Unrecognised loaders, or an empty loader version, add no loader dependency and leave
        // only the game version.
        var key = i.Loader switch { "fabric" => "fabric-loader", "quilt" => "quilt-loader", "forge" => "forge", "neoforge" => "neoforge", _ => null };
        if (key != null && i.LoaderVersion != "")
            deps[key] = i.LoaderVersion;
        index["dependencies"] = deps;

        // ----- zip -----
        progress?.Report(new InstallStep("install.extract", o.Name));
        // The archive is built beside the target, so an existing pack at target stays untouched
        // until the new one is finished.
        var temp = target + ".tmp";
        var packed = 0;
        await using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write))
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            // The index is written first and closed before any override entry is created, because
            // Create mode allows only one open entry at a time.
            var entry = zip.CreateEntry("modrinth.index.json", CompressionLevel.Optimal);
            await using (var w = new StreamWriter(entry.Open()))
                await w.WriteAsync(index.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

            var n = 0;
            foreach (var rel in bundled)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    await using var input = new FileStream(Path.Combine(root, rel), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    var e = zip.CreateEntry("overrides/" + rel.Replace('\\', '/'), CompressionLevel.Optimal);
                    await using var output = e.Open();
                    await input.CopyToAsync(output, ct);
                    // Counted only after a successful copy, so files skipped by the catch below do
                    // not inflate Bundled.
                    packed++;
                }
                catch (IOException) { } // a file vanished mid pack; better a partial export than none
                // Progress is reported every 20 files. With 45 bundled files it fires at 20 (0.44)
                // and 40 (0.89) and not at the end.
                if (++n % 20 == 0)
                    progress?.Report(new InstallStep("install.extract", o.Name, n, bundled.Count, (double)n / bundled.Count));
            }
        }
        // Overwrite is allowed, so re-exporting to the same path replaces the old pack.
        File.Move(temp, target, true);
        return new Result(list.Count, packed, new FileInfo(target).Length);
    }

    /// <summary>
    /// Yields paths relative to the instance root, flagged IsMod when they should be hashed for
    /// linking. Top-level shader .txt files can appear twice (once as packs, once as config);
    /// Export's DistinctBy keeps the first, non-mod flag.
    /// </summary>
    static IEnumerable<(string Rel, bool IsMod)> Files(McInstance i, Options o)
    {
        var root = Path.GetFullPath(i.Dir);
        IEnumerable<string> EnumerateDir(string sub, string pattern = "*")
        {
            var d = Path.Combine(root, sub);
            // A missing folder yields nothing instead of throwing, so bare instances still export.
            return Directory.Exists(d) ? Directory.EnumerateFiles(d, pattern, SearchOption.AllDirectories) : [];
        }

        // Mods dir is flat in practice; zips in it get skipped as it isn't a handled type.
        foreach (var f in EnumerateDir("mods").Where(f => f.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)))
            yield return (Path.GetRelativePath(root, f), true);

        if (o.Packs)
            foreach (var sub in new[] { "resourcepacks", "shaderpacks" })
                // Directory packs are player built; top level metadata (data.json and friends) is theirs.
                foreach (var f in EnumerateDir(sub).Where(f => Path.GetDirectoryName(f) == Path.Combine(root, sub)))
                    yield return (Path.GetRelativePath(root, f), f.EndsWith(".zip", StringComparison.OrdinalIgnoreCase));

        // Shader settings are the .txt files in shaderpacks and count as config.
        if (o.Config)
            foreach (var sub in new[] { "config", "defaultconfigs", "kubejs", "shaderpacks" })
                foreach (var f in EnumerateDir(sub).Where(f => sub != "shaderpacks" || f.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)))
                    yield return (Path.GetRelativePath(root, f), false);

        if (o.GameOptions && File.Exists(Path.Combine(root, "options.txt")))
            yield return ("options.txt", false);
        if (o.Servers && File.Exists(Path.Combine(root, "servers.dat")))
            yield return ("servers.dat", false);

        // Every file under saves is included, recursively, with no filtering.
        if (o.Worlds)
            foreach (var d in EnumerateDir("saves"))
                yield return (Path.GetRelativePath(root, d), false);
    }

    /// <summary>
    /// Self-test: builds a temp instance with one linkable jar, one unknown jar, a config file and
    /// options.txt. It then checks that only the first is linked, that the loader and game
    /// dependencies read back, and that the others land in overrides.
    /// </summary>
    [SelfTest]
    static string ExportsAPack()
    {
        var dir = Path.Combine(Path.GetTempPath(), "ml-export-" + Environment.ProcessId);
        var target = dir + ".mrpack";
        try
        {
            Directory.CreateDirectory(Path.Combine(dir, "mods"));
            Directory.CreateDirectory(Path.Combine(dir, "config"));
            File.WriteAllText(Path.Combine(dir, "mods", "sodium.jar"), "sodium bytes");
            File.WriteAllText(Path.Combine(dir, "mods", "private.jar"), "my own mod");
            File.WriteAllText(Path.Combine(dir, "config", "sodium.json"), "{}");
            File.WriteAllText(Path.Combine(dir, "options.txt"), "fov:0.5");

            var sodiumSha1 = Convert.ToHexString(SHA1.HashData("sodium bytes"u8.ToArray())).ToLowerInvariant();
            var inst = new McInstance { Id = "t", Dir = dir, GameVersion = "1.21.1", Loader = "fabric", LoaderVersion = "0.16.10" };

            // Task.Run with GetResult drives the async export from this synchronous test.
            var r = Task.Run(() => Export(inst,
                new Options("Test", "1.0.0", "s", true, true, false, true, true), target, null, default,
                (_, _) => Task.FromResult(new Dictionary<string, Remote> { [sodiumSha1] = new("https://cdn.modrinth.com/data/x/sodium.jar", 12) }))).GetAwaiter().GetResult();

            var read = McModrinth.ReadIndex(target);
            if (r.Linked != 1 || read.Files.Count != 1 || read.Files[0].Urls[0] != "https://cdn.modrinth.com/data/x/sodium.jar")
                throw new Exception("linked files wrong");
            if (read.Loader != "fabric" || read.LoaderVersion != "0.16.10" || read.GameVersion != "1.21.1")
                throw new Exception("dependencies wrong");

            using var zip = ZipFile.OpenRead(target);
            var entries = zip.Entries.Select(e => e.FullName).ToHashSet();
            if (!entries.Contains("overrides/mods/private.jar") ||
                !entries.Contains("overrides/config/sodium.json") ||
                !entries.Contains("overrides/options.txt") ||
                entries.Contains("overrides/mods/sodium.jar"))
                throw new Exception(string.Join(", ", entries));

            return $"{r.Linked} linked from Modrinth, {r.Bundled} in overrides, index reads back";
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot mask the test's own result or exception.
            try { Directory.Delete(dir, true); } catch { }
            try { File.Delete(target); } catch { }
        }
    }
}
