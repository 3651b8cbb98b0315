namespace ModLaunch.Features;

/// <summary>A mod profile as an r2modman code carries it: its name, its mods at their versions, and its config files.</summary>
public sealed class CodeProfile
{
    /// <summary>A mod of the profile: Owner-Name and its version.</summary>
    public sealed record Mod(string Id, string Version, bool Enabled = true);

    public string Name { get; init; } = "";
    public List<Mod> Mods { get; init; } = [];
    /// <summary>The config files, by their path in the game folder (BepInEx/config/…).</summary>
    public Dictionary<string, byte[]> Configs { get; init; } = [];
    public int ConfigFiles => Configs.Count;
}
