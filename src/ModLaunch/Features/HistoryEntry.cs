namespace ModLaunch.Features;

/// <summary>One finished job in the history.</summary>
public sealed class HistoryEntry
{
    public required string Title { get; init; }
    public required string Game { get; init; }
    /// <summary>UTC.</summary>
    public DateTime At { get; init; }
    public bool Ok { get; init; }
}
