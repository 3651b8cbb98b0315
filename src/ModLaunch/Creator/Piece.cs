using System.Collections.Generic;

namespace ModLaunch.Creator;

/// <summary>
/// Record equality compares Settings and Events by reference, not contents; Settings keeps order
/// and allows repeated names.
/// </summary>
public sealed record Piece(
    string Name,
    string Title,
    string About,
    string Icon,
    string Color,
    string Seller,
    bool Free,
    string Listing,
    IReadOnlyList<(string Name, string Value)> Settings,
    IReadOnlyList<string> Events);
