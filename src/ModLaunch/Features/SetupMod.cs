namespace ModLaunch.Features;

/// <summary>One mod of a game's setup: its id, name, version, where it came from ("file" for one of the player's
/// own files) and whether it is on.</summary>
public sealed record SetupMod(string Id, string Name, string Version, string Source, bool Enabled);
