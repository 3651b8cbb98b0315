namespace ModLaunch.Minecraft;

/// <summary>Demo builds for the screenshots: three builds of different loaders, each with its own picture.</summary>
public static class McDemo
{
    public static void Pictures()
    {
        if (Mc.Instances().Count > 0) return;
        foreach (var (name, version, loader, picture) in new[]
        {
            ("Survival", "1.21.1", "fabric", "meadow"), ("Create Above", "1.20.1", "forge", "gold"), ("Skyblock", "1.21.1", "vanilla", "ocean"),
        })
            McIcons.SetBuiltin(Mc.Create(name, version, loader), picture);
    }
}
