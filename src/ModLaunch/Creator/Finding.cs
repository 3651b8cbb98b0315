namespace ModLaunch.Creator;

/// <summary>One thing a check found in a mod's files: "info", "warn", or "block", which refuses the file; only "info"
/// leaves a verdict clean.</summary>
public sealed record Finding(string Level, string Text = "");
