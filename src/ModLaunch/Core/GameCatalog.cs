/*
 * Holds the fixed list of six games ModLaunch can mod, each a GameDef with its Steam data, start
 * files, mods folder, loader marker and catalogue links. AppState builds one GameState per entry,
 * and ById finds an entry by its id.
 */
namespace ModLaunch.Core;

/// <summary>The games ModLaunch knows how to mod.</summary>
public static class GameCatalog
{
    /// <summary>
    /// AppState builds its game states in this order. Minecraft alone has no Steam app id and no
    /// start files. Picks follow the id form of each game's catalogue: numbers where only
    /// NexusDomain is set, "Author-Name" where a Community is set, and plain names for Minecraft.
    /// </summary>
    public static List<GameDef> All { get; } =
    [
        new()
        {
            // "BepInEx*.dll" in LoaderFile matches any file in BepInEx/core whose name starts with
            // BepInEx and ends with .dll.
            Id = "subnautica", Name = "Subnautica", ShortName = "Subnautica", SteamAppId = 264710, Accent = "#1FA3C4",
            Folder = "Subnautica", Exes = ["Subnautica.exe"],
            LoaderName = "BepInEx", ModsPath = "BepInEx/plugins", LoaderFile = "BepInEx/core/BepInEx*.dll",
            NexusDomain = "subnautica", Picks = ["1262", "12"],
        },
        new()
        {
            Id = "lethal-company", Name = "Lethal Company", ShortName = "Lethal", SteamAppId = 1966720, Accent = "#E4572E",
            Folder = "Lethal Company", Exes = ["Lethal Company.exe"],
            LoaderName = "BepInEx", ModsPath = "BepInEx/plugins", LoaderFile = "BepInEx/core/BepInEx*.dll",
            Community = "lethal-company", NexusDomain = "lethalcompany",
            Picks = ["notnotnotswipez-MoreCompany", "x753-More_Suits", "anormaltwig-LateCompany"],
        },
        new()
        {
            Id = "hollow-knight", Name = "Hollow Knight", ShortName = "Hollow Knight", SteamAppId = 367520, Accent = "#8DA3C7",
            Folder = "Hollow Knight", Exes = ["hollow_knight.exe", "hollow_knight.x86_64"],
            LoaderName = "Modding API", ModsPath = "hollow_knight_Data/Managed/Mods",
            LoaderFile = "hollow_knight_Data/Managed/MMHOOK_Assembly-CSharp.dll",
            NexusDomain = "hollowknight",
        },
        new()
        {
            Id = "valheim", Name = "Valheim", ShortName = "Valheim", SteamAppId = 892970, Accent = "#C7943E",
            // with BepInEx on Linux the game is started through the pack's script
            Folder = "Valheim", Exes = ["valheim.exe", "start_game_bepinex.sh", "valheim.x86_64"],
            LoaderName = "BepInEx", ModsPath = "BepInEx/plugins", LoaderFile = "BepInEx/core/BepInEx*.dll",
            Community = "valheim", NexusDomain = "valheim",
            Picks = ["ValheimModding-Jotunn", "Advize-PlantEverything", "RandyKnapp-EquipmentAndQuickSlots"],
        },
        new()
        {
            Id = "stardew-valley", Name = "Stardew Valley", ShortName = "Stardew", SteamAppId = 413150, Accent = "#F0B429",
            // SMAPI first when it is installed; on Linux "StardewValley" is the game's own start script
            Folder = "Stardew Valley", Exes = ["StardewModdingAPI.exe", "StardewModdingAPI", "Stardew Valley.exe", "StardewValley"],
            LoaderName = "SMAPI", ModsPath = "Mods", LoaderFile = "StardewModdingAPI.dll",
            NexusDomain = "stardewvalley", Picks = ["1915", "541", "1063"],
        },
        new()
        {
            // started from the Minecraft page with an instance, not by its folder
            Id = "minecraft", Name = "Minecraft", ShortName = "Minecraft", Accent = "#5D9C35",
            Folder = ".minecraft", LoaderName = "Fabric", ModsPath = "mods", LoaderFile = "versions/fabric-loader-*",
            Picks = ["sodium", "lithium", "iris"],
        },
    ];

    /// <summary>
    /// Ids are compared exactly and case-sensitively; an unknown id gives null.
    /// </summary>
    public static GameDef? ById(string id) => All.FirstOrDefault(g => g.Id == id);
}
