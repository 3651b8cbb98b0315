/*
 * Lists and changes what a build's folders hold. Folder maps each kind to its subfolder and every
 * operation goes through it, so an unknown kind throws before any disk access. List builds items
 * for display, SetEnabled renames mod jars to switch them on or off, and Remove deletes one item
 * by file name.
 */
using System.IO.Compression;

namespace ModLaunch.Minecraft;

/// <summary>What a build holds, by kind: mods (mods/*.jar, switched off as *.jar.disabled), resource and shader packs
/// (their folders' zips and folders), worlds (saves/).</summary>
public static class McContent
{
    public static DemoSeeder Demo { get; } = new();

    static string Folder(McInstance i, string kind) => Path.Combine(i.Dir, kind switch
    {
        "mod" => "mods", "resourcepack" => "resourcepacks", "shaderpack" => "shaderpacks", "world" => "saves",
        _ => throw new ArgumentException("no kind " + kind),
    });

    public static int Count(McInstance i, string kind) => List(i, kind).Count;

    public static List<McItem> List(McInstance i, string kind)
    {
        var dir = Folder(i, kind);
        // A missing folder lists as empty.
        if (!Directory.Exists(dir)) return [];
        IEnumerable<McItem> items = kind switch
        {
            "mod" => Directory.EnumerateFiles(dir).Select(f => new FileInfo(f))
                .Where(f => f.Name.EndsWith(".jar", StringComparison.OrdinalIgnoreCase) || f.Name.EndsWith(".jar.disabled", StringComparison.OrdinalIgnoreCase))
                .Select(f => new McItem(f.Name.Replace(".disabled", "")[..^4], f.Name, !f.Name.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase), f.Length)),
            "world" => Directory.EnumerateDirectories(dir).Select(d => new McItem(Path.GetFileName(d), Path.GetFileName(d), true, Size(d))),
            _ => Directory.EnumerateFileSystemEntries(dir).Where(p => Directory.Exists(p) || p.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                .Select(p => new McItem(Path.GetFileNameWithoutExtension(p), Path.GetFileName(p), true, Directory.Exists(p) ? Size(p) : new FileInfo(p).Length)),
        };
        return [.. items.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)];
    }

    /// <summary>Switches a mod on or off by its file name.</summary>
    public static void SetEnabled(McInstance i, string file, bool on)
    {
        var dir = Folder(i, "mod");
        // The given name may be in either form; it is reduced to the plain jar name and the move
        // goes between that and jar.disabled. When the source file is absent, as when the mod is
        // already in the wanted state, nothing happens.
        var jar = file.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase) ? file[..^".disabled".Length] : file;
        var (from, to) = on ? (jar + ".disabled", jar) : (jar, jar + ".disabled");
        if (File.Exists(Path.Combine(dir, from))) File.Move(Path.Combine(dir, from), Path.Combine(dir, to));
    }

    public static void Remove(McInstance i, string kind, string file)
    {
        // GetFileName drops any folder part of the name, so only an entry directly inside the
        // kind's folder is deleted.
        var path = Path.Combine(Folder(i, kind), Path.GetFileName(file));
        if (Directory.Exists(path)) Directory.Delete(path, true);
        else if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// Sums every file under the folder, at any depth.
    /// </summary>
    static long Size(string dir) => new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);

    /// <summary>Puts a few made-up mod jars (with their fabric.mod.json) into a build, for the demo.</summary>
    public sealed class DemoSeeder
    {
        public void Seed(McInstance i)
        {
            var mods = Directory.CreateDirectory(Path.Combine(i.Dir, "mods")).FullName;
            foreach (var (id, name) in new[] { ("sodium", "Sodium"), ("lithium", "Lithium"), ("iris", "Iris Shaders"), ("modmenu", "Mod Menu"), ("journeymap", "JourneyMap") })
            {
                var jar = Path.Combine(mods, $"{id}-demo.jar");
                // Existing jars are kept, so seeding twice adds nothing.
                if (File.Exists(jar)) continue;
                using var zip = ZipFile.Open(jar, ZipArchiveMode.Create);
                using var w = new StreamWriter(zip.CreateEntry("fabric.mod.json").Open());
                // The $$ raw string treats single braces as text and {{ }} as holes, so the JSON
                // braces need no escaping.
                w.Write($$"""{"schemaVersion":1,"id":"{{id}}","version":"1.0.0","name":"{{name}}"}""");
            }
        }
    }
}
