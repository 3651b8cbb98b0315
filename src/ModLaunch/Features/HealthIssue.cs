/*
 * Bundles a kind, level, title, text and list of mod names into one value.
 */
namespace ModLaunch.Features;

/// <summary>
/// Record equality compares Mods by list reference, not by its contents.
/// </summary>
public sealed record HealthIssue(
    string Kind,
    HealthLevel Level,
    string Title,
    string Text,
    List<string> Mods
);
