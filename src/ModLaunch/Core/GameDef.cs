namespace ModLaunch.Core;

/// <summary>One game ModLaunch can mod: its names and colour, where Steam puts it, what starts it, where its
/// mods go and which loader runs them.</summary>
public sealed class GameDef
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    /// <summary>The name where room is short.</summary>
    public required string ShortName { get; init; }
    /// <summary>0 for a game that is not on Steam.</summary>
    public int SteamAppId { get; init; }
    public required string LoaderName { get; init; }
    /// <summary>The game's colour, "#RRGGBB".</summary>
    public required string Accent { get; init; }
    /// <summary>Mods worth having first, as ids in the game's mod catalogue.</summary>
    public string[] Picks { get; init; } = [];
    /// <summary>The game's folder under steamapps/common (Minecraft: its data folder).</summary>
    public required string Folder { get; init; }
    /// <summary>What starts the game, best first, relative to its folder; the first that is there and runs on
    /// this system is started (.exe files on Windows only, the others elsewhere).</summary>
    public string[] Exes { get; init; } = [];
    /// <summary>The mods folder, relative to the game folder.</summary>
    public required string ModsPath { get; init; }
    /// <summary>A file or folder (relative; '*' allowed in its last part) that is there once the loader is installed.</summary>
    public required string LoaderFile { get; init; }
    /// <summary>The game's community on Thunderstore.</summary>
    public string? Community { get; init; }
    /// <summary>The game's domain on Nexus Mods.</summary>
    public string? NexusDomain { get; init; }

    public bool IsMinecraft => Id == "minecraft";

    /// <summary>Its mods come from an outside catalogue: Thunderstore, Nexus Mods, or Modrinth for Minecraft.</summary>
    public bool HasExternalCatalog => Community != null || NexusDomain != null || IsMinecraft;

    /// <summary>The store's header picture of a Steam app; every app has one.</summary>
    public static string SteamArt(int appId) => $"https://cdn.akamai.steamstatic.com/steam/apps/{appId}/header.jpg";
}
