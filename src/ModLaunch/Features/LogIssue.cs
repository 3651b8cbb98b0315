namespace ModLaunch.Features;

/// <summary>A mod that a loader's log says it could not load.</summary>
public sealed record LogIssue(string Mod);
