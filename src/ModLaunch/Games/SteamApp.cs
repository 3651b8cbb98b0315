using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace ModLaunch.Games;

/// <summary>One resolved game-install folder, plus where resolution found it.</summary>
public sealed record Located(string Path, string Source);

/// <summary>One installed Steam app (a game or a tool).</summary>
public sealed record SteamApp(
    int AppId,
    string Name,
    string InstallDir,   // the folder name inside steamapps/common
    string Path,         // full path to that folder
    long LastPlayed = 0,
    long SizeOnDisk = 0);
