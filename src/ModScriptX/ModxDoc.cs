#nullable enable
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ModLaunch.Creator;

namespace ModScriptX;

/// <summary>Source-based scripting language for mods (*.modx).</summary>
public sealed partial class ModxDoc
{
    public const string Extension = ".modx";

    public string Name = "", Version = "1.0.0", Author = "", About = "", Game = "";
    public readonly List<(string key, JsonNode value)> Shared = [];
    public readonly List<Hook> Hooks = [];
    public readonly List<Function> Functions = [];
    public readonly List<Native> Natives = [];
    public readonly List<Use> Uses = [];
    public readonly List<Diag> Diags = [];
    /// True if there are no errors (warnings may remain)
    public bool Ok => Diags.All(d => d.Warning);

    /// Engine named by an 'engine NAME' line, lowercased; null if there is none.
    public string? Engine;

    public string Id
    {
        get
        {
            string id = Regex.Replace(Name, @"[^\p{L}\p{Nd}]+", "_").Trim('_');
            // A name that is empty or all symbols falls back to "mod", which also keeps id[0] in
            // range.
            if (id == "") id = "mod";
            // Identifiers must not begin with a digit, so "3D Pack!" becomes "3D_Pack" and then
            // "m3D_Pack".
            return char.IsDigit(id[0]) ? "m" + id : id;
        }
    }

    // ------------------------------------------------------------------ parser

    // hook NAME {   ...body...   }      Native blocks: native LANG { ... }
    [GeneratedRegex(@"^(\s*)(hook|native)\s+([\p{L}\w]+)\s*\{\s*$")]
    private static partial Regex BlockStart();

    // Named function: fn name(p1, p2) {   ...statements...   }
    [GeneratedRegex(@"^(\s*)fn\s+([\p{L}_][\p{L}\w]*)\s*\(([^)]*)\)\s*\{\s*$")]
    private static partial Regex FnStart();

    // engine NAME
    [GeneratedRegex(@"^\s*engine\s+([\p{L}\w-]+)\s*(#.*)?$")]
    private static partial Regex EngineLine();

    // let NAME = value (also var and const)
    [GeneratedRegex(@"^\s*(?:let|var|const)\s+([\p{L}_][\p{L}\w]*)\s*=")]
    private static partial Regex LetLine();

    // use "piece" (name = value, ...)
    [GeneratedRegex(@"^use\s+""([^""]+)""\s*(?:\((.*)\))?\s*(?:#.*)?$")]
    private static partial Regex UseLine();

    /// <summary>
    /// A value is either a quoted string with backslash escapes, which may hold commas, or the text
    /// up to the next comma.
    /// </summary>
    [GeneratedRegex(@"([\p{L}_][\p{L}\w]*)\s*=\s*(""(?:\\.|[^""\\])*""|[^,]+)")]
    private static partial Regex UseSetting();

    /// A 'use "piece" (settings)' line
    public static Use? ReadUse(string line, int no)
    {
        // Only the end is trimmed, so 'use' must start the line.
        var m = UseLine().Match(line.TrimEnd());
        if (!m.Success) return null;
        var settings = new List<(string name, string value)>();
        // Without parentheses group 2 is empty, giving no settings.
        foreach (Match p in UseSetting().Matches(m.Groups[2].Value))
            settings.Add((p.Groups[1].Value, p.Groups[2].Value.Trim()));
        return new Use(m.Groups[1].Value, settings, no);
    }
}
