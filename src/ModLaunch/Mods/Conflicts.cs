using ModLaunch.Core;

namespace ModLaunch.Mods;

/// <summary>Files that two switched-on mods both bring, and how much a folder holds.</summary>
public static class Conflicts
{
    static readonly string[] Own = ["manifest.json", "icon.png", "readme.md", "changelog.md", "license", "license.txt", "license.md"];

    public static long FolderSize(string dir) => Directory.Exists(dir)
        ? new DirectoryInfo(dir).EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }).Sum(f => f.Length)
        : 0;

    /// <summary>Each file (by its path inside the mod's folder, a package's own files aside) that more than one
    /// switched-on mod has, with those mods' entries (rel).</summary>
    public static Dictionary<string, List<string>> Find(ModRegistry reg)
    {
        var owners = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in reg.List().Where(m => m.Bool("enabled", true) && !m.Bool("missing")))
        {
            var dir = Path.Combine(reg.ModsDir, m.Str("rel") ?? "");
            if (!Directory.Exists(dir)) continue;
            foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(dir, f).Replace('\\', '/');
                if (Own.Contains(rel.ToLowerInvariant())) continue;
                if (!owners.TryGetValue(rel, out var list)) owners[rel] = list = [];
                list.Add(m.Str("rel")!);
            }
        }
        return owners.Where(kv => kv.Value.Count > 1).ToDictionary(kv => kv.Key, kv => kv.Value);
    }
}
