namespace ModLaunch.Creator;

/// <summary>One thing a check found in a mod's files; only "info" leaves a verdict clean.</summary>
public sealed record Finding(string Level);
