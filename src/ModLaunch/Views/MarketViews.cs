/*
 * Maps a listing kind to the SVG path data that MarketTiles hands to UiHelpers.Icon.
 */
namespace ModLaunch.Views;

/// <summary>What the market pages draw a listing's kind with.</summary>
public static class MarketViews
{
    /// <summary>
    /// Four kinds have their own path; any other string, including an unknown kind, gets the
    /// default path.
    /// </summary>
    public static string KindIcon(string kind) => kind switch
    {
        "model" => "M21 16V8a2 2 0 0 0-1-1.73l-7-4a2 2 0 0 0-2 0l-7 4A2 2 0 0 0 3 8v8a2 2 0 0 0 1 1.73l7 4a2 2 0 0 0 2 0l7-4A2 2 0 0 0 21 16z M3.27 6.96L12 12.01l8.73-5.05 M12 22.08V12",
        "texture" => "M3 3h18v18H3z M8.5 10a1.5 1.5 0 1 0 0-3 1.5 1.5 0 0 0 0 3z M21 15l-5-5L5 21",
        "sound" => "M9 18V5l12-2v13 M6 21a3 3 0 1 0 0-6 3 3 0 0 0 0 6z M18 19a3 3 0 1 0 0-6 3 3 0 0 0 0 6z",
        "map" => "M1 6v16l7-4 8 4 7-4V2l-7 4-8-4-7 4z M8 2v16 M16 6v16",
        _ => "M16 18l6-6-6-6 M8 6l-6 6 6 6",
    };
}
