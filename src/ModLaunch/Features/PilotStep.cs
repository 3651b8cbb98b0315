namespace ModLaunch.Features;

/// <summary>One thing Autopilot found in a game's setup: a health issue, whether Autopilot fixes it itself, what it
/// costs the score, and whether it only makes the game faster.</summary>
public sealed class PilotStep
{
    public required string Kind { get; init; }
    public HealthLevel Level { get; init; }
    public required string Title { get; init; }
    public string Text { get; init; } = "";
    public List<string> Mods { get; init; } = [];
    public bool Auto { get; init; }
    public int Penalty { get; init; }
    public bool Optimize { get; init; }
}
