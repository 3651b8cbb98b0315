/*
 * Models one editable block of script for the visual editor, with fields in `F` and nested `Body`,
 * elif and else lists for container kinds. `Build` returns the stored original text until a field
 * changes. After that it regenerates the block's header line from the fields, using a default for
 * any blank value.
 */
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Layout;
using Avalonia.Media;
using ModLaunch.Core;
using ModLaunch.Creator;
using ModScriptX;

namespace ModLaunch.Creator;

/// <summary>One code block, kept whole and byte-identical unless the editor changed it.</summary>
public sealed class XBlock
{
    /// <summary>
    /// The default kind "raw" falls to the last case of `Build`, which emits the "text" field.
    /// </summary>
    public string Kind = "raw";
    public readonly Dictionary<string, string> F = new(StringComparer.Ordinal);

    /// <summary>
    /// A missing field reads as "". Writing through the indexer marks the block dirty, while
    /// writing `F` directly, as `New` and `Clone` do, does not.
    /// </summary>
    public string this[string field]
    {
        get => F.GetValueOrDefault(field) ?? "";
        set
        {
            F[field] = value;
            Dirty = true;
        }
    }

    public string Orig = "";
    public string Comment = "";
    public bool Dirty;
    public List<XBlock> Body = [];
    public List<XBranch> Elifs = [];
    public List<XBlock>? Else;
    public int Line, ElseLine;
    /// <summary>
    /// For these kinds `Build` yields only the header line; the nested blocks are not part of its
    /// result.
    /// </summary>
    public bool Container => Kind is "if" or "while" or "for" or "hook" or "fn";

    /// <summary>
    /// Marked dirty so `Build` generates text from the fields rather than using `Orig`.
    /// </summary>
    public static XBlock New(string kind, params (string K, string V)[] fields)
    {
        var block = new XBlock { Kind = kind, Dirty = true };
        foreach (var (k, v) in fields) block.F[k] = v;
        return block;
    }

    /// <summary>
    /// A deep copy: nested bodies and branches are cloned recursively, and the dirty flag is kept.
    /// </summary>
    public XBlock Clone()
    {
        var copy = new XBlock
        {
            Kind = Kind, Orig = Orig, Comment = Comment, Dirty = Dirty, Line = Line, ElseLine = ElseLine,
            Body = Body.Select(x => x.Clone()).ToList(),
            Elifs = Elifs.Select(e => new XBranch { Cond = e.Cond, Line = e.Line, Body = e.Body.Select(x => x.Clone()).ToList() }).ToList(),
            Else = Else?.Select(x => x.Clone()).ToList(),
        };
        foreach (var (k, v) in F) copy.F[k] = v;
        return copy;
    }

    /// <summary>
    /// `say` and `log` emit "text" as a quoted string, but "expr" verbatim.
    /// </summary>
    public bool PlainText => Kind is "say" or "log" && F.ContainsKey("text");

    public string Build()
    {
        // The original text is reused only when nothing changed and some original exists.
        if (!Dirty && Orig != "") return Orig;
        // Example: a `let` named "2 apples" with a blank value becomes "let _2_apples = 0". A
        // `for` takes the range form whenever a "from" key exists, even if it is empty, in which
        // case the range defaults to 1..3.
        return Kind switch
        {
            "hook" => "hook " + this["event"],
            "fn" => $"fn {Name(this["name"], "my_command")}({this["params"].Trim()})",
            "let" => "let " + Name(this["name"], "value") + " = " + Or(this["value"], "0"),
            "set" => "set " + Name(this["target"], "value") + " = " + Or(this["value"], "0"),
            "add" => "add " + Name(this["target"], "value") + " " + Or(this["value"], "1"),
            "op" => $"{Name(this["target"], "value")} {Or(this["op"], "+=")} {Or(this["value"], "1")}",
            "say" or "log" => Kind + " " + (PlainText ? Quote(this["text"]) : Or(this["expr"], "\"\"")),
            "call" => CallLike(this["expr"]) ? this["expr"].Trim() : "call " + Or(this["expr"], "nothing()"),
            "return" => this["value"].Trim() == "" ? "return" : "return " + this["value"].Trim(),
            "break" or "continue" => Kind,
            "if" or "while" => Kind + " " + Or(this["cond"], "true"),
            "for" => F.ContainsKey("from")
                ? $"for {Name(this["var"], "i")} in {Or(this["from"], "1")}..{Or(this["to"], "3")}"
                : "for " + Name(this["var"], "item") + " in " + Or(this["source"], "[]"),
            "use" => Pieces.Line(this["name"], ParseSettings(this["settings"])),
            "note" => "# " + this["text"].Replace("\n", " "),
            _ => this["text"],
        };
    }

    static string Or(string v, string fallback) => v.Trim() == "" ? fallback : v.Trim();
    /// <summary>
    /// Each run of characters other than letters, digits, underscore, dot and brackets becomes "_",
    /// and a leading digit gets a "_" prefix. Blank input returns the fallback, but "!!!" becomes
    /// "_".
    /// </summary>
    static string Name(string v, string fallback) => Regex.Replace(v.Trim(), @"[^\p{L}\w.\[\]]+", "_") is { Length: > 0 } x
        ? char.IsDigit(x[0]) ? "_" + x : x : fallback;

    /// <summary>
    /// Backslashes are escaped first so the escapes added for quotes are not doubled. Newlines
    /// become spaces, keeping the string on one line.
    /// </summary>
    public static string Quote(string text)
        => "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", " ") + "\"";

    /// <summary>A call the compiler accepts as-is: a dotted name followed by an argument list.</summary>
    public static bool CallLike(string s) => Regex.IsMatch(s.Trim(), @"^[\p{L}_][\p{L}\w.]*\s*\(.*\)$");

    /// <summary>use's settings region read back into key-value pairs through the compiler's own parser.</summary>
    public static List<(string Key, string Value)> ParseSettings(string text)
        => ModxDoc.ReadUse("use \"x\" (" + text + ")", 1)?.Settings ?? [];
}

/// <summary>
/// One elif branch of an if block, holding its condition and nested blocks.
/// </summary>
public sealed class XBranch
{
    public int Line;
    public string Cond = "";
    public List<XBlock> Body = [];
}
