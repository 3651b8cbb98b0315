namespace ModLaunch.Minecraft;

/// <summary>A Minecraft build: its own folder under DataDir/minecraft/instances, or a folder it was linked to.</summary>
public sealed class McInstance
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>The game folder: mods, saves, resourcepacks, options.txt.</summary>
    public string Dir { get; set; } = "";
    public string? Icon { get; set; }
    /// <summary>A folder of the player's own that ModLaunch only points at.</summary>
    public bool Linked { get; set; }
    public string GameVersion { get; set; } = "";
    /// <summary>vanilla, fabric, quilt, neoforge or forge.</summary>
    public string Loader { get; set; } = "vanilla";
    public string LoaderVersion { get; set; } = "";

    public bool Modded => Loader != "vanilla";

    /// <summary>"Fabric 1.21.1".</summary>
    public string Label => Mc.LoaderName(Loader) + " " + GameVersion;
}
