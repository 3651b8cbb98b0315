using System.Text.Json.Nodes;

namespace ModLaunch.Features;

/// <summary>A game's mod entries as they were at a moment, and why it was taken.</summary>
public sealed class Snapshot
{
    public required string Reason { get; init; }
    /// <summary>UTC.</summary>
    public DateTime At { get; init; }
    public List<JsonObject> Mods { get; init; } = [];
}
