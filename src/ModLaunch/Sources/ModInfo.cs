namespace ModLaunch.Sources;

/// <summary>One mod of a catalogue, as its newest version describes it.</summary>
public sealed class ModInfo
{
    /// <summary>Thunderstore's full name, Owner-Name.</summary>
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string Author { get; init; } = "";
    public string Description { get; init; } = "";
    public string Version { get; init; } = "";
    /// <summary>Where it comes from: "thunderstore", or "demo".</summary>
    public string Source { get; init; } = "thunderstore";
    public string? Url { get; init; }
    public string? Icon { get; init; }
    public long Downloads { get; init; }
    public long Rating { get; init; }
    public DateTime? UpdatedAt { get; init; }
    public string[] Categories { get; init; } = [];
    /// <summary>What it needs, as Owner-Name-1.2.3.</summary>
    public List<string> Dependencies { get; init; } = [];
    public bool Adult { get; init; }
    public bool Deprecated { get; init; }
}
