/*
 * Produces fixed made-up mod and market data in place of the real sources. One shared table of
 * twenty mods becomes a per-game ModInfo list in All, which Catalog filters, sorts and pages, and
 * which Many and Details look up by id. Games writes to disk: it points four catalogue games at
 * folders it creates, saves those folders in the settings through SetPath, registers six mods
 * each, adds play sessions and then calls AppState.Notify so the window recomposes. Mod and
 * listing fields are derived from their table index, so each call gives the same values.
 */
using ModLaunch.Sources;

namespace ModLaunch.Core;

/// <summary>Made-up data for the demo and its screenshots: about twenty mods a game, with every field the
/// catalogue, the mod page and the AI builds' picker read.</summary>
public static partial class Demo
{
    /// <summary>
    /// Needs is the index of another row in this table that the mod depends on, or -1 for none;
    /// Better Map's 0 points at Core Library, and All turns it into a dependency id.
    /// </summary>
    static readonly (string Name, string About, string[] Tags, int Needs)[] Mods =
    [
        ("Core Library", "Shared code other mods need: config, events and a mod menu.", ["libraries", "utility"], -1),
        ("Better Map", "A minimap in the corner and pins that you can name on the big map.", ["qol", "map", "ui"], 0),
        ("Quick Stack", "Puts what you carry into nearby chests with one key: inventory quality of life.", ["qol", "inventory"], 0),
        ("HD Textures", "Sharper textures for the ground, trees and buildings: better graphics, same speed.", ["graphics", "texture", "visual"], -1),
        ("Golden Light", "Warmer lighting, softer shadows and a new weather sky.", ["graphics", "lighting", "weather"], -1),
        ("Smooth FPS", "Performance fixes: fewer stutters, faster loading, more fps on old computers.", ["performance", "fix"], -1),
        ("More Players", "Raises the lobby size so more friends can join your multiplayer game.", ["multiplayer", "coop", "lobby"], 0),
        ("Shared Chests", "Chests your coop friends can open too, with a log of who took what.", ["multiplayer", "coop", "storage"], 0),
        ("Hard Nights", "Enemies hit harder after dark: survival difficulty for those who want a challenge.", ["difficulty", "hard", "survival"], -1),
        ("Real Hunger", "Food spoils and you get hungry: realism for survival runs.", ["realism", "survival", "food"], 0),
        ("Big Backpack", "Twelve more inventory slots and a bag you can craft.", ["inventory", "items", "crafting"], 0),
        ("New Weapons", "Thirty new weapons with their own recipes and sounds.", ["weapon", "items", "content"], 0),
        ("Wild Creatures", "New creatures and enemies in every biome.", ["creature", "enemy", "content", "biome"], 0),
        ("Builder's Kit", "Build anywhere: snap points, more pieces and a building menu.", ["building", "base", "qol"], 0),
        ("Calm Music", "New ambient music for every place and time of day.", ["sound", "music", "atmosphere"], -1),
        ("Clear HUD", "A clean interface: smaller bars, hide the hud with one key.", ["ui", "hud", "qol"], -1),
        ("Pet Companion", "A pet that follows you, fights with you and carries things.", ["pet", "companion", "creature"], 0),
        ("Trader Plus", "A trader with a shop that changes each week: economy and money.", ["trade", "shop", "economy"], 0),
        ("Fishing Fix", "Fishing that is easy to learn: better bait and a calmer minigame.", ["fishing", "qol", "fix"], -1),
        ("God Mode Trainer", "Cheat menu: infinite health, unlock all, fly.", ["cheat", "trainer"], -1),
    ];

    /// <summary>The game's made-up mods, searched, sorted and paged as the real catalogue is.</summary>
    public static CatalogPage Catalog(GameDef game, Query q)
    {
        // The text is lowercased and split on spaces, and every word must occur, ignoring case, in
        // the name, description or space-joined tags; "map qol" matches Better Map, and empty text
        // gives no words, so every mod passes.
        var words = q.Text.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A category of "all" or "" turns the filter off; any other value must equal one of the
        // mod's tags exactly.
        var found = All(game).Where(m => (q.Category is "all" or "" || m.Categories.Contains(q.Category))
            && words.All(w => $"{m.Name} {m.Description} {string.Join(' ', m.Categories)}".Contains(w, StringComparison.OrdinalIgnoreCase)));
        // Downloads, rating and update date all fall as the table index rises, so each sort gives
        // the table's own order.
        var sorted = (q.SortBy switch
        {
            SortBy.Rating => found.OrderByDescending(m => m.Rating),
            SortBy.Updated => found.OrderByDescending(m => m.UpdatedAt),
            _ => found.OrderByDescending(m => m.Downloads),
        }).ToList();
        // A page below 1 counts as 1, and the skip is (page − 1) × PageSize + Offset; with a page
        // size of 20, page 2 and offset 3 skip 23 mods, and the total is the match count before
        // paging.
        return new([.. sorted.Skip((Math.Max(1, q.Page) - 1) * Sources.Catalog.PageSize + q.Offset).Take(Sources.Catalog.PageSize)], sorted.Count);
    }

    /// <summary>
    /// Results follow the order of ids, and an id with no demo mod is dropped.
    /// </summary>
    public static List<ModInfo> Many(GameDef game, List<string> ids) => [.. ids.Select(id => All(game).FirstOrDefault(m => m.Id == id)).OfType<ModInfo>()];

    /// <summary>
    /// The body is a heading, a paragraph with the description and one list item per tag; each
    /// dependency id goes through Features.Recommend.Bare before lookup, and Many drops any that
    /// name no demo mod.
    /// </summary>
    public static ModDetails Details(GameDef game, ModInfo mod) => new(mod,
        [new("h", mod.Name), new("p", mod.Description), .. mod.Categories.Select(c => new DetailBlock("li", c))], [],
        Many(game, [.. mod.Dependencies.Select(Features.Recommend.Bare)]));

    static List<ModInfo> All(GameDef game)
    {
        // The owner is "Demo" plus the short name without spaces, and it prefixes every id:
        // Valheim's Better Map becomes "DemoValheim-Better_Map".
        var owner = "Demo" + game.ShortName.Replace(" ", "");
        // A fixed day rather than the clock, so update dates stay the same on every run.
        var day = new DateTime(2026, 11, 30, 0, 0, 0, DateTimeKind.Utc);
        // Worked for i = 5 (Smooth FPS): version 1.1.2, downloads 2,000,000 / 6 = 333,333, rating
        // 400 − 85 = 315, updated 45 days before the fixed day; a dependency becomes the needed
        // mod's id with "-1.0.0" appended.
        return [.. Mods.Select((m, i) => new ModInfo
        {
            Id = $"{owner}-{m.Name.Replace(" ", "_")}", Name = m.Name, Author = owner, Description = m.About,
            Version = $"1.{i % 4}.{i % 3}", Source = "demo", Url = null, Icon = null,
            Downloads = 2_000_000 / (i + 1), Rating = 400 - i * 17, UpdatedAt = day.AddDays(-i * 9),
            Categories = m.Tags, Dependencies = m.Needs < 0 ? [] : [$"{owner}-{Mods[m.Needs].Name.Replace(" ", "_")}-1.0.0"],
            Deprecated = false, Adult = false,
        })];
    }

    /// <summary>Made-up market listings: every kind, paid and free, from a few authors.</summary>
    public static List<Creator.Listing> Listings()
    {
        (string Title, string Kind, string Game, long Price, string Author)[] items =
        [
            ("Arena Waves", "script", "valheim", 19900, "Mira"), ("Night Market", "script", "stardew-valley", 9900, "Nox"),
            ("Viking Longhouse", "model", "valheim", 49900, "Bjorn"), ("Autumn Farm Textures", "texture", "stardew-valley", 0, "Leafy"),
            ("Tavern Songs", "sound", "valheim", 14900, "Mira"), ("Island Map", "map", "", 29900, "Nox"),
            ("Gold Boost", "script", "", 0, "Leafy"), ("Crystal Swords", "model", "", 9900, "Bjorn"),
        ];
        // The same fixed day as All, so listing dates do not move between runs.
        var day = new DateTime(2026, 11, 30, 0, 0, 0, DateTimeKind.Utc);
        // For index i, every third listing (i = 2, 5) is "open" and the rest "personal", the
        // version is 1.i.0, the file is the title without spaces ending in .modx for scripts and
        // .zip otherwise, and the counts fall as 120 / (i + 1); Viking Longhouse (i = 2) is open,
        // 1.2.0 and VikingLonghouse.zip.
        return [.. items.Select((x, i) => new Creator.Listing($"demo-{i}", "demo" + x.Author, x.Author, x.Title,
            $"{x.Title}: a {x.Kind} by {x.Author}.", $"{x.Title}, made by {x.Author} for players who want more.", x.Kind, x.Game,
            x.Price, i % 3 == 2 ? "open" : "personal", $"1.{i}.0", "", ["qol"], [], 40_000 + i * 91_000, "", 1,
            x.Title.Replace(" ", "") + (x.Kind == "script" ? ".modx" : ".zip"), "active", 120 / (i + 1), day.AddDays(-i * 3), day.AddDays(-i)))];
    }

    /// <summary>The hub member the market shots are signed in as (the setting "account"): Mira, who sells some of the listings.</summary>
    public static System.Text.Json.Nodes.JsonObject Hub() => new()
    {
        ["uid"] = "demoMira", ["name"] = "Mira", ["email"] = "mira@example.com", ["idToken"] = "demo", ["refreshToken"] = "demo",
        ["expires"] = DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds(),
    };

    /// <summary>Four catalogue games in folders of the data folder, each with its loader, six mods and play sessions: the
    /// found games the shots show.</summary>
    public static void Games()
    {
        // Play sessions count back from today's UTC date, unlike the mods' fixed day.
        var today = DateTime.UtcNow.Date;
        // Hours is each game's total play time, spread over the sessions below.
        foreach (var (id, hours) in new[] { ("subnautica", 46), ("valheim", 31), ("stardew-valley", 120), ("lethal-company", 9) })
        {
            // Throws KeyNotFoundException for an id not in the catalogue.
            var g = AppState.Game(id);
            var dir = Path.Combine(Paths.DataDir, "demo-games", id);
            // Dropping '*' turns the loader pattern into a concrete file that still matches it,
            // for example "BepInEx/core/BepInEx.dll" for "BepInEx*.dll", so the game shows its
            // loader as installed.
            var loader = Path.Combine(dir, g.Def.LoaderFile.Replace("*", ""));
            // Creating the loader's parent folder also creates the game folder itself.
            Directory.CreateDirectory(Path.GetDirectoryName(loader)!);
            File.WriteAllText(loader, "");
            // SetPath saves the folder under "gamePaths" and refreshes, so the game has a Registry
            // from here on and keeps this folder on later runs.
            g.SetPath(dir);
            // The first six mods in table order.
            foreach (var m in All(g.Def).Take(6))
            {
                Directory.CreateDirectory(Path.Combine(g.Registry!.ModsDir, m.Id));
                // Each entry is enabled, and its rel matches the folder just made for it.
                g.Registry.Put(new System.Text.Json.Nodes.JsonObject
                {
                    ["id"] = m.Id, ["rel"] = m.Id, ["name"] = m.Name, ["version"] = m.Version, ["source"] = "demo", ["enabled"] = true,
                });
            }
            // Five sessions three days apart at 18:00, shifted back by hours % 5 days, each a
            // fifth of the total in milliseconds; Valheim's 31 gives sessions 1, 4, 7, 10 and 13
            // days back, each 22,320,000 ms.
            for (int i = 0; i < 5; i++) Features.PlayTime.Add(id, today.AddDays(-i * 3 - hours % 5).AddHours(18), hours * 3_600_000L / 5);
            // The Registry is kept because its mods folder has not changed, and the loader check
            // runs again.
            g.Refresh();
        }
        // One Notify after all four games, so the window recomposes once.
        AppState.Notify();
    }
}
