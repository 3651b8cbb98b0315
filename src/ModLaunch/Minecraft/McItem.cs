namespace ModLaunch.Minecraft;

/// <summary>A thing in a build: a mod jar, a resource or shader pack, or a world. File is its name in its folder.</summary>
public sealed record McItem(string Name, string File, bool Enabled, long Size);
