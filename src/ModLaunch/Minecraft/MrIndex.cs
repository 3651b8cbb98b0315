namespace ModLaunch.Minecraft;

/// <summary>What a Modrinth pack's modrinth.index.json says: its name, the game and loader it is for, and the
/// files to download into the build.</summary>
public sealed class MrIndex
{
    public string Name { get; init; } = "";
    public string GameVersion { get; init; } = "";
    public string Loader { get; init; } = "vanilla";
    public string LoaderVersion { get; init; } = "";
    public List<File> Files { get; init; } = [];

    /// <summary>A file of the pack: where it goes in the build, where to get it and its SHA-1.</summary>
    public sealed class File
    {
        public required string Path { get; init; }
        public List<string> Urls { get; init; } = [];
        public string Sha1 { get; init; } = "";
    }
}
