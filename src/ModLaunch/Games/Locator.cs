/*
 * Finds Steam installs and the games they hold by reading Steam's own files. SteamRoots turns the
 * folders from Candidates (on Windows led by registry values from FromRegistry) into existing,
 * link-resolved paths, each given once. SteamApps passes those roots, or one given root, through
 * Libraries, which adds every library folder named in each root's libraryfolders.vdf, and then
 * reads each library's app manifests with Manifest. I/O and access errors make a step skip that
 * folder or file rather than fail, so an unreadable library only leaves its apps out.
 */
using System.Runtime.Versioning;

namespace ModLaunch.Games;

/// <summary>
/// Where Steam is and what it has installed, read from its own files: every library listed in
/// libraryfolders.vdf, and each library's steamapps/appmanifest_*.acf. The Windows registry is asked on Windows only.
/// </summary>
public static class Locator
{
    /// <summary>The Steam folders on this computer that exist, each once (a link counts as where it points).</summary>
    public static IEnumerable<string> SteamRoots()
    {
        // Paths compare without case on Windows and with case elsewhere.
        var seen = new HashSet<string>(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        foreach (var dir in Candidates())
        {
            // The resolved path is set inside the try and yielded after it, because C# allows no
            // yield return inside a try block that has a catch clause.
            string real;
            try
            {
                if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) continue;
                // ResolveLinkTarget(true) follows a chain of links to its end and gives null for a
                // plain folder, which then falls back to its full path; trimming the trailing
                // separator lets "C:\Steam\" and "C:\Steam" count as one.
                real = Path.TrimEndingDirectorySeparator(new DirectoryInfo(dir).ResolveLinkTarget(true)?.FullName ?? Path.GetFullPath(dir));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
            if (seen.Add(real)) yield return real;
        }
    }

    static IEnumerable<string> Candidates()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsWindows())
        {
            // Registry values come first, so a Steam installed elsewhere is found before the
            // default Program Files folders.
            foreach (var dir in FromRegistry()) yield return dir;
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam");
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Steam");
        }
        else if (OperatingSystem.IsMacOS())
            yield return Path.Combine(home, "Library", "Application Support", "Steam");
        else
        {
            // Where these are links to one of the folders below, SteamRoots resolves them and
            // yields that folder only once.
            yield return Path.Combine(home, ".steam", "steam");
            yield return Path.Combine(home, ".steam", "root");
            yield return Path.Combine(home, ".local", "share", "Steam");
            yield return Path.Combine(home, ".var", "app", "com.valvesoftware.Steam", ".local", "share", "Steam");  // Flatpak
            yield return Path.Combine(home, "snap", "steam", "common", ".local", "share", "Steam");
        }
    }

    [SupportedOSPlatform("windows")]
    static IEnumerable<string> FromRegistry()
    {
        // Results go into a list rather than being yielded because each lookup sits in a try with
        // a catch; a key that is absent, unreadable or denied adds nothing and the others are
        // still read.
        var found = new List<string>();
        foreach (var (hive, key, value) in new[]
                 {
                     (Microsoft.Win32.Registry.CurrentUser, @"Software\Valve\Steam", "SteamPath"),
                     (Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath"),
                     (Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Valve\Steam", "InstallPath"),
                 })
            try
            {
                using var k = hive.OpenSubKey(key);
                // Only string values count; forward slashes become backslashes, the Windows
                // separator.
                if (k?.GetValue(value) is string dir) found.Add(dir.Replace('/', '\\'));
            }
            catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        return found;
    }

    /// <summary>Every installed app of the Steam at root (null: of every Steam found), once per app id; an app
    /// whose folder is gone is not installed.</summary>
    public static List<SteamApp> SteamApps(string? root)
    {
        // Keyed by app id with TryAdd, so when two libraries hold a manifest for the same app, the
        // first library read wins, roots before the libraries they list.
        var apps = new Dictionary<int, SteamApp>();
        foreach (var lib in Libraries(root is null ? SteamRoots() : [root]))
        {
            var steamapps = Path.Combine(lib, "steamapps");
            List<string> manifests;
            // A library without a readable steamapps folder is skipped.
            try { manifests = [.. Directory.EnumerateFiles(steamapps, "appmanifest_*.acf")]; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
            foreach (var file in manifests)
                if (Manifest(file, steamapps) is { } app) apps.TryAdd(app.AppId, app);
        }
        return [.. apps.Values];
    }

    /// <summary>Each root, then the libraries its libraryfolders.vdf lists (steamapps/ in current Steam, config/ in
    /// older ones; numbered entries, either a block with "path" or the path itself).</summary>
    static IEnumerable<string> Libraries(IEnumerable<string> roots)
    {
        var seen = new HashSet<string>(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        foreach (var root in roots)
        {
            // The root itself is yielded first, unless an earlier root or list already gave the
            // same full path.
            if (seen.Add(Path.GetFullPath(root))) yield return root;
            foreach (var vdf in new[] { Path.Combine(root, "steamapps", "libraryfolders.vdf"), Path.Combine(root, "config", "libraryfolders.vdf") })
            {
                Dictionary<string, object> list;
                // A vdf that is missing or unreadable is skipped; one without a libraryfolders
                // block gives an empty list.
                try { list = Vdf.Get(Vdf.Parse(File.ReadAllText(vdf)), "libraryfolders") as Dictionary<string, object> ?? []; }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
                foreach (var (key, value) in list)
                {
                    // Only numbered keys name libraries; other keys in the block are passed over.
                    if (!int.TryParse(key, out _)) continue;
                    var path = value as string ?? (value as Dictionary<string, object>)?.GetValueOrDefault("path") as string;
                    if (string.IsNullOrWhiteSpace(path)) continue;
                    string full;
                    // A path the system rejects as malformed is skipped; a library that no longer
                    // exists on disk, or was already seen, is not yielded.
                    try { full = Path.GetFullPath(path); } catch (Exception e) when (e is ArgumentException or NotSupportedException) { continue; }
                    if (Directory.Exists(full) && seen.Add(full)) yield return full;
                }
            }
        }
    }

    /// <summary>An appmanifest's AppState: appid, name, installdir, LastPlayed, SizeOnDisk.</summary>
    static SteamApp? Manifest(string file, string steamapps)
    {
        Dictionary<string, object> state;
        try { state = Vdf.Get(Vdf.Parse(File.ReadAllText(file)), "AppState") as Dictionary<string, object> ?? []; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
        string? Field(string key) => state.GetValueOrDefault(key) as string;
        // An app needs a positive numeric appid and a nonempty installdir, else the manifest is
        // ignored.
        if (!int.TryParse(Field("appid"), out var id) || id <= 0 || Field("installdir") is not { Length: > 0 } dir) return null;
        var path = Path.Combine(steamapps, "common", dir);
        // The game folder is steamapps/common/<installdir>; a manifest whose folder is missing
        // counts as not installed.
        if (!Directory.Exists(path)) return null;
        // LastPlayed and SizeOnDisk stay 0 when absent or not a number; the name falls back to the
        // installdir.
        long.TryParse(Field("LastPlayed"), out var played);
        long.TryParse(Field("SizeOnDisk"), out var size);
        return new SteamApp(id, Field("name") is { Length: > 0 } name ? name : dir, dir, path, played, size);
    }
}
