namespace ModLaunch.Sources;

/// <summary>A mod's page: the mod, its readme in blocks, the pictures the readme shows, and the mods it needs.</summary>
public sealed record ModDetails(ModInfo Mod, List<DetailBlock> Blocks, List<string> Images, List<ModInfo> Requirements);
