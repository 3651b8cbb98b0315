#nullable enable
namespace ModScriptX;

/// Pieces: parts that scripts use with 'use "name" (...)'. Their code is inlined when the script is parsed.
public sealed partial class ModxDoc
{
    /// Looks up a piece's .modx source by name; null if it is unknown.
    public static System.Func<string, string?>? Pieces;
}
