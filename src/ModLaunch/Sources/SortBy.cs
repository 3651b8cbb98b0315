namespace ModLaunch.Sources;

/// <summary>How a catalogue page is ordered: most downloaded, best rated, or last updated first.</summary>
public enum SortBy { Popular, Rating, Updated }
