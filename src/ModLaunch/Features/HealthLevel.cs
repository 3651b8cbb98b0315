namespace ModLaunch.Features;

/// <summary>How bad a health issue of a game's setup is.</summary>
public enum HealthLevel { Warning, Critical }
