namespace ModLaunch.Features;

/// <summary>How much one game was played through ModLaunch.</summary>
public sealed class PlayStats
{
    public long TotalMs { get; init; }
    public int Sessions { get; init; }
    /// <summary>UTC; null when never played.</summary>
    public DateTime? LastPlayed { get; init; }
}
