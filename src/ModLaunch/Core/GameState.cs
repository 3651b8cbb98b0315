using System.Text.Json.Nodes;
using ModLaunch.Games;

namespace ModLaunch.Core;

/// <summary>One catalogue game as found on this computer: its folder, whether its loader is in, its mods.</summary>
public sealed class GameState(GameDef def)
{
    public GameState() : this(null!) { }
    public GameDef Def { get; init; } = def;
    public string? Path { get; set; }
    public Detect Status { get; set; } = Detect.NotFound;
    /// <summary>The mods ModLaunch manages for it; null while the game is not found.</summary>
    public ModRegistry? Registry { get; private set; }
    public bool LoaderInstalled { get; private set; }
    public int ModCount => Registry?.List().Count ?? 0;

    /// <summary>Looks for the game again: the folder the user chose, else Steam's libraries, else (Minecraft)
    /// the launcher's data folder.</summary>
    public void Refresh()
    {
        Path = Locate();
        Status = Path is null ? Detect.NotFound : Detect.Found;
        LoaderInstalled = Path is not null && Has(Path, Def.LoaderFile);
        var mods = Path is null ? null : System.IO.Path.GetFullPath(System.IO.Path.Combine(Path, Def.ModsPath));
        if (Registry?.ModsDir != mods) Registry = mods is null ? null : new ModRegistry(Def.Id, mods);
    }

    /// <summary>Uses this folder for the game from now on (setting "gamePaths"); null goes back to finding it.</summary>
    public void SetPath(string? path)
    {
        var paths = Settings.Data.Obj("gamePaths");
        if (path is null) paths.Remove(Def.Id);
        else paths[Def.Id] = System.IO.Path.GetFullPath(path);
        Settings.Save();
        Refresh();
    }

    string? Locate()
    {
        if (Settings.Data["gamePaths"].Str(Def.Id) is { } chosen && Directory.Exists(chosen)) return chosen;
        if (Def.SteamAppId > 0)
            return Locator.SteamApps(null).FirstOrDefault(a => a.AppId == Def.SteamAppId)?.Path;
        return Def.IsMinecraft ? MinecraftDirs().FirstOrDefault(Directory.Exists) : null;
    }

    static IEnumerable<string> MinecraftDirs()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsWindows())
            yield return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft");
        else if (OperatingSystem.IsMacOS())
            yield return System.IO.Path.Combine(home, "Library", "Application Support", "minecraft");
        else
        {
            yield return System.IO.Path.Combine(home, ".minecraft");
            yield return System.IO.Path.Combine(home, ".var", "app", "com.mojang.Minecraft", ".minecraft");
        }
    }

    /// <summary>A relative path, with '*' allowed in its last part, names something inside dir.</summary>
    static bool Has(string dir, string rel)
    {
        var full = System.IO.Path.Combine(dir, rel);
        if (!rel.Contains('*')) return File.Exists(full) || Directory.Exists(full);
        var parent = System.IO.Path.GetDirectoryName(full)!;
        try { return Directory.Exists(parent) && Directory.EnumerateFileSystemEntries(parent, System.IO.Path.GetFileName(full)).Any(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }
}
