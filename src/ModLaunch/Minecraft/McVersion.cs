namespace ModLaunch.Minecraft;

/// <summary>A Minecraft release.</summary>
public sealed record McVersion(string Id);
