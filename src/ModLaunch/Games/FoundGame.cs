namespace ModLaunch.Games;

/// <summary>
/// A game discovered on the machine, with the directory entry it was matched to, if any.
/// </summary>
public sealed record FoundGame(
    string Name,
    string Path,
    string Exe,
    int AppId,
    string Store,
    string Engine,
    DirGame? Dir = null);
