namespace ModLaunch.Minecraft;

/// <summary>A server in a build's list (servers.dat): its name and address.</summary>
public sealed record McServerEntry(string Name, string Address);
