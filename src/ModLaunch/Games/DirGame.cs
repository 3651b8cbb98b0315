namespace ModLaunch.Games;

/// <summary>
/// An entry of the game directory: a catalogue game, or a Steam game from the Steam catalogue. Folder is its
/// folder under steamapps/common; Community its Thunderstore community, NexusDomain its Nexus Mods domain;
/// Loader, LoaderFile, Exes and ModsPath how it is modded, as in <see cref="Core.GameDef"/>; Rank its place in
/// the catalogue (0: from the Steam catalogue).
/// </summary>
public sealed record DirGame(
    string Key,
    string Name,
    int SteamAppId,
    string? Folder,
    string? Community,
    string? NexusDomain,
    string? Loader,
    string? LoaderFile,
    List<string> Exes,
    string? ModsPath,
    int Rank,
    int PickCount);
