namespace ModLaunch.Sources;

/// <summary>One page of a catalogue and how many mods the query found in all.</summary>
public sealed record CatalogPage(List<ModInfo> Mods, int Total);
