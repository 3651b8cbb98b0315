namespace ModLaunch.Features;

/// <summary>Outcome of a restore: what came back, and whether a game restart is needed.</summary>
public sealed record RestoreResult(
    int Files,
    IReadOnlyList<string> Restart,
    int ModLists,
    int Saves,
    string Safety)
{
    /// <summary>
    /// An empty Restart list means no restart; null would throw here.
    /// </summary>
    public bool NeedsRestart => Restart.Count > 0;
}
