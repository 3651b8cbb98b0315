/*
 * Immutable record pairing a name and folder with game, loader and mod details.
 */
using System.Text.Json.Nodes;

namespace ModLaunch.Minecraft;

public sealed record McFound(string Name, string Dir, string Source,
    string GameVersion, string Loader, string LoaderVersion, int Mods);
