namespace ModLaunch.Features;

/// <summary>A newer version of an installed mod. Key is game:id; Major when the first number goes up.</summary>
public sealed record ModUpdate(string Key, string Id, string Name, string From, string To, string? Notes, bool Major, string Source);
