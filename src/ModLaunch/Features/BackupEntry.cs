namespace ModLaunch.Features;

/// <summary>One backup at a place: a zip in its folder (File), or in the account's documents (no File).</summary>
public sealed class BackupEntry
{
    public required string Target { get; init; }
    /// <summary>ModLaunch-yyyyMMdd-HHmmss.zip, local time; in the cloud its document's id.</summary>
    public required string Name { get; init; }
    /// <summary>UTC, from the name.</summary>
    public DateTime At { get; init; }
    public long Size { get; init; }
    /// <summary>Taken by a restore just before it put an older one back.</summary>
    public bool Safety { get; init; }
    public bool Saves { get; init; }
    public string Device { get; init; } = "";
    public string Version { get; init; } = "";
    /// <summary>The games whose mod list or saves it holds.</summary>
    public List<string> Games { get; init; } = [];
    public string? File { get; init; }
}
