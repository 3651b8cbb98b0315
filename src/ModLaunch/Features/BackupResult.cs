namespace ModLaunch.Features;

/// <summary>How a backup went: where to, when (UTC), the zip's name and size, the files left out, or what went wrong.</summary>
public sealed class BackupResult
{
    public bool Ok { get; init; }
    public string Target { get; init; } = "";
    public string? Name { get; init; }
    public DateTime At { get; init; }
    public long Size { get; init; }
    public int Skipped { get; init; }
    public string? Error { get; init; }
}
