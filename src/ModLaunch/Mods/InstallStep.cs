namespace ModLaunch.Mods;

/// <summary>One step of an install as it reports its progress: Key is the step's string key, Name what it
/// works on; Done of Total items, or Ratio 0..1 (below 0: unknown).</summary>
public sealed record InstallStep(string Key, string Name, int Done = 0, int Total = 0, double Ratio = -1);
