/*
 * Holds four built-in ModScript templates and turns one into a new script by filling its marks
 * with the project's name, game and author. Apply escapes the name and author with Text so each
 * stays one quoted string, and reduces the game to a bare id with Word.
 */
using System.Text.RegularExpressions;
using ModLaunch.Core;
using ModLaunch.Social;

namespace ModLaunch.Creator;

/// <summary>Project templates: ModScript with the marks %name%, %game% and %author% that Apply fills.</summary>
public static class Templates
{
    /// <summary>
    /// Raw strings drop the closing quote's indentation from every line, so each script starts at
    /// column zero. Only the three marks are replaced, so other percent signs, such as those in the
    /// fish template's mail text, pass through unchanged.
    /// </summary>
    static readonly Template[] All =
    [
        new("sdv-seeds", "stardew-valley", """
            # %name%: spring seeds grow in summer and fall too
            mod "%name%"
            version 1.0.0
            author "%author%"
            game %game%
            about "Spring crops grow all year round, winter too if you want"
            tags farming

            option Winter = false true false
            let seeds = ["472", "473", "474", "475", "476", "477", "478", "479", "480"]
            for s in $seeds {
              edit "Data/Crops" $s Seasons = ["Spring", "Summer", "Fall"]
            }
            when Winter = true {
              for s in $seeds {
                edit "Data/Crops" $s Seasons = ["Spring", "Summer", "Fall", "Winter"]
              }
            }

            """),
        new("sdv-fish", "stardew-valley", """
            # %name%: calmer fish and a weekly bait gift from Willy
            mod "%name%"
            version 1.0.0
            author "%author%"
            game %game%
            about "Fish fight less, and Willy sends bait"
            tags fishing

            # field 1 of Data/Fish is how hard a fish fights
            let fish = ["128", "129", "130", "131", "132", "136", "137", "138"]
            for f in $fish {
              edit "Data/Fish" $f 1 = 25
            }
            mail "{{ModId}}_Bait" = "Some bait for you!^   -Willy %item object 685 20 %%[#]Bait from Willy"
            trigger "{{ModId}}_Bait" "DayStarted" = "AddMail Current {{ModId}}_Bait"
            shop "FishShop" sells "(O)685" price 1

            """),
        new("valheim-builder", "valheim", """
            # %name%: building mods in one package, with their settings
            mod "%name%"
            version 1.0.0
            author "%author%"
            game %game%
            about "Plant and build anywhere: the mods and a ready config"
            tags building
            needs ValheimModding-Jotunn-2.20.0 Advize-PlantEverything-1.18.2

            config "config/BuildKit.cfg" "Building" max_height = 40
            config "config/BuildKit.cfg" "Building" free_build = true
            readme "ModLaunch installs the mods it needs with it."
            changelog "1.0.0" "First release"

            """),
        new("blank", "stardew-valley", """
            mod "%name%"
            version 1.0.0
            author "%author%"
            game %game%

            """),
    ];

    /// <summary>
    /// An unknown id throws instead of returning null.
    /// </summary>
    public static Template ById(string id) => All.FirstOrDefault(t => t.Id == id) ?? throw new KeyNotFoundException(id);

    /// <summary>
    /// Text turns any run of whitespace or control characters into one space, then escapes
    /// backslash, quote and dollar: 'My "Best"' followed by a newline and 'Mod' becomes 'My
    /// \"Best\" Mod'. A game that is not a bare id becomes empty, leaving "game" with no value.
    /// </summary>
    public static string Apply(Template t, string name, string game, string author) =>
        t.Raw.Replace("%name%", Text(name)).Replace("%game%", Word(game)).Replace("%author%", Text(author));

    /// <summary>
    /// The default name comes from the translation table, so it follows the interface language.
    /// </summary>
    public static string DefaultName() => I18n.T("cr.defaultName");

    /// <summary>The account's name, else the computer's user.</summary>
    public static string DefaultAuthor() => Account.Get().Name is { Length: > 0 } name ? name : Environment.UserName;

    /// <summary>One line that is safe inside a quoted ModScript string.</summary>
    public static string Text(string s) =>
        Regex.Replace(s, @"[\s\p{C}]+", " ").Trim().Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$");

    /// <summary>A bare id (letters, digits, _ . -), or "" when s is none.</summary>
    public static string Word(string s) => Regex.IsMatch(s.Trim(), @"^[\w.\-]+$") ? s.Trim() : "";
}
