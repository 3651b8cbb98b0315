namespace ModLaunch.Core;

/// <summary>Whether a game was found on this computer.</summary>
public enum Detect { NotFound, Found }
