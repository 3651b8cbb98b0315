namespace ModLaunch.Features;

/// <summary>
/// Identifies a mod by the game it belongs to, its source, its id and its version.
/// </summary>
/// <param name="GameId">The game's identifier.</param>
/// <param name="Source">Where the mod comes from.</param>
/// <param name="Id">The mod's id within its source.</param>
/// <param name="Version">The mod's version.</param>
public sealed record ModLinkTarget(string GameId, string Source, string Id, string Version);
