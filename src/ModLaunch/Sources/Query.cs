namespace ModLaunch.Sources;

/// <summary>What a catalogue page asks for: words to find, the page (from 1) of 30, the order, a category or
/// "all", mods to skip before the page, and whether adult mods may show.</summary>
public sealed record Query(string Text = "", int Page = 1, SortBy SortBy = SortBy.Popular, string Category = "all", int Offset = 0, bool Adult = false);
