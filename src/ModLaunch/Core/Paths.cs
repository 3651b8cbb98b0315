namespace ModLaunch.Core;

/// <summary>Where ModLaunch keeps its data: env MODLAUNCH_DATA when set, else the OS app-data folder.</summary>
public static class Paths
{
    public static string DataDir => Directory.CreateDirectory(
        Environment.GetEnvironmentVariable("MODLAUNCH_DATA") is { Length: > 0 } dir ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModLaunch")).FullName;

    public static string CacheDir => Directory.CreateDirectory(Path.Combine(DataDir, "cache")).FullName;
}
