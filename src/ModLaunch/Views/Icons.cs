/*
 * Holds reusable outline shapes as constant strings of path commands and nothing else: no state,
 * no methods. A caller hands one of these strings, with a size and often a brush, to
 * UiHelpers.Icon to draw it. Because the helper takes any string, other views also pass inline
 * paths written in the same syntax, so a shape only needs a name here when several places share
 * it.
 */
namespace ModLaunch.Views;

/// <summary>Named line icons: SVG path data on a 24×24 grid (UiHelpers.Icon draws them). The achievement and
/// widget catalogues name them, so pages also look them up by name.</summary>
public static class Icons
{
    /// <summary>
    /// Being const, each value is copied into every assembly that reads it at compile time, so
    /// changing a path here only reaches callers in other assemblies once they are rebuilt. A new M
    /// command starts a separate stroke, so one constant can hold several pieces that are not
    /// joined to each other.
    /// </summary>
    public const string Bag = "M5 7h14l-1 14H6z M9 7a3 3 0 0 1 6 0";
    public const string Bell = "M6 16v-5a6 6 0 0 1 12 0v5l2 2H4z M10 21h4";
    public const string Bricks = "M3 5h18v6H3z M3 11h18v6H3z M12 5v6 M7 11v6 M17 11v6 M3 17v2h18v-2";
    public const string Chart = "M4 20V10 M10 20V4 M16 20v-7 M22 20H2";
    public const string Check = "M5 12l5 5 9-10";
    public const string Clock = "M12 21a9 9 0 1 0 0-18 9 9 0 0 0 0 18z M12 7v5l3 2";
    public const string Download = "M12 3v12 M7 10l5 5 5-5 M4 20h16";
    public const string Edit = "M4 20h4L19 9l-4-4L4 16z M13 7l4 4";
    public const string Flame = "M12 22a7 7 0 0 0 7-7c0-4-3-6-4-10-2 2-3 4-3 6-1-1-2-2-2-4-3 3-5 5-5 8a7 7 0 0 0 7 7z";
    /// <summary>
    /// The "h.01" pieces are segments a hundredth of a unit long. They add almost nothing by their
    /// length, so what shows of them depends on the stroke width and line cap that UiHelpers.Icon
    /// draws with.
    /// </summary>
    public const string Gamepad = "M6 8h12a4 4 0 0 1 4 4v2a3 3 0 0 1-5.2 2L15 14H9l-1.8 2A3 3 0 0 1 2 14v-2a4 4 0 0 1 4-4z M7 10v4 M5 12h4 M16 11h.01 M18 13h.01";
    public const string Grid = "M4 4h7v7H4z M13 4h7v7h-7z M4 13h7v7H4z M13 13h7v7h-7z";
    public const string Heart = "M12 20s-8-5-8-11a4.5 4.5 0 0 1 8-2.8A4.5 4.5 0 0 1 20 9c0 6-8 11-8 11z";
    public const string Hourglass = "M6 3h12 M6 21h12 M7 3c0 5 10 5 10 9s-10 4-10 9 M17 3c0 5-10 5-10 9s10 4 10 9";
    public const string Journey = "M4 20c4 0 4-6 8-6s4-6 8-6 M4 20h.01 M12 14h.01 M20 8h.01";
    public const string Layers = "M12 3l9 5-9 5-9-5z M3 13l9 5 9-5";
    public const string Lock = "M6 11h12v10H6z M8 11V8a4 4 0 0 1 8 0v3";
    public const string Package = "M12 2l9 5v10l-9 5-9-5V7z M3 7l9 5 9-5 M12 12v10";
    public const string Play = "M7 4l13 8-13 8z";
    public const string Plus = "M12 5v14 M5 12h14";
    public const string Save = "M5 3h11l5 5v13H3V3z M7 3v5h8V3 M7 21v-7h10v7";
    public const string Shield = "M12 3l8 3v6c0 5-3.5 8-8 9-4.5-1-8-4-8-9V6z";
    public const string Shuffle = "M3 7h4l10 10h4 M3 17h4l3-3 M14 10l3-3h4 M18 4l3 3-3 3 M18 14l3 3-3 3";
    public const string Sparkles = "M12 3l2 5 5 2-5 2-2 5-2-5-5-2 5-2z M19 16l.8 2 2 .8-2 .8-.8 2-.8-2-2-.8 2-.8z";
    public const string Star = "M12 3l2.7 5.6 6.1.9-4.4 4.3 1 6.1-5.4-2.9-5.4 2.9 1-6.1-4.4-4.3 6.1-.9z";
    public const string Trophy = "M8 4h8v5a4 4 0 0 1-8 0z M8 6H5a3 3 0 0 0 3 4 M16 6h3a3 3 0 0 1-3 4 M12 13v4 M8 20h8 M10 17h4v3h-4z";
    public const string Users = "M9 11a4 4 0 1 0 0-8 4 4 0 0 0 0 8z M2 21v-1a5 5 0 0 1 5-5h4a5 5 0 0 1 5 5v1 M16 3.5a4 4 0 0 1 0 7 M22 21v-1a5 5 0 0 0-3-4.6";
    public const string Wand = "M4 20L15 9 M17 3v4 M15 5h4 M19 11v2 M18 12h2";
}
