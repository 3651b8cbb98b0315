namespace ModLaunch.Minecraft;

/// <summary>What a server answered to a status ping; Online false when it did not.</summary>
public sealed record McPing(bool Online, int Players = 0, int Max = 0, string Motd = "");
