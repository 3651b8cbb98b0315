/*
 * Turns .modx source into a ModxDoc by scanning the top level for fn, hook and native blocks,
 * engine lines, use lines and top-level lets. Block bodies are cut out and turned by ParseHook
 * into flat statement lists, with if/else/end markers standing in for braces. The lines left over
 * keep their positions and are compiled by ModScript.Compile, which supplies the header fields and
 * the values of shared lets. Expand then fetches each used piece through the Pieces delegate,
 * parses it recursively one depth deeper, and splices in its hooks, functions, natives and
 * settings. Diagnostics are deduplicated and sorted by line at the end.
 */
#nullable enable
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ModLaunch.Creator;

namespace ModScriptX;

/// Parsing of .modx source into hooks, functions, native blocks and piece uses.
public sealed partial class ModxDoc
{
    /// <summary>
    /// Events are the only names 'hook NAME' accepts. Together with Builtins, they are also
    /// rejected as function names.
    /// </summary>
    public static readonly string[] Events = ["ready", "start", "load", "tick"];
    public static readonly string[] Languages = ["python", "javascript", "lua", "csharp", "gdscript"];
    public static readonly string[] Builtins = ["len", "str", "int", "num", "rand", "chance", "min", "max", "abs", "round", "clamp",
        "range", "contains", "upper", "lower", "floor", "ceil", "sqrt", "pow", "sign", "lerp", "pick", "sum", "join", "split", "trim", "replace", "startswith", "endswith"];
    /// <summary>
    /// Only used to stop 'NAME = value' from being read as an assignment when NAME is one of these
    /// words.
    /// </summary>
    public static readonly string[] Keywords = ["set", "add", "say", "log", "call", "if", "elif", "else", "while", "for", "in", "let", "return", "break", "continue", "fn", "hook", "native", "and", "or", "not", "true", "false", "null", "use"];

    /// <summary>
    /// Depth counts how deeply pieces are nested. Expand stops fetching pieces once it reaches 4.
    /// </summary>
    public static ModxDoc Parse(string source) => Parse(source, 0);

    private static ModxDoc Parse(string source, int depth)
    {
        var doc = new ModxDoc();
        // CRLF is normalized so each entry is one source line, and index + 1 is the 1-based line
        // number used in every Diag.
        var lines = source.Replace("\r\n", "\n").Split('\n');
        // Has the same length as lines, so the compiled header reports the same line numbers as
        // the source.
        var masked = new string[lines.Length];          // blocks removed, for the header
        var shared = new List<string>();                // top-level let names that are saved as shared mod data

        for (int i = 0; i < lines.Length; i++)
        {
            // Lines inside a block are skipped by the i = end jump and stay null. string.Join
            // writes null as empty, so the line count still matches.
            masked[i] = "";
            if (FnStart().Match(lines[i]) is { Success: true } f)
            {
                // Only a line that is just "}" at this indentation or less closes the block. For a
                // fn at column 0, an inner "  }" is passed over and a "}" at column 0 ends it.
                int ind = f.Groups[1].Value.Length;
                int end = i + 1;
                while (end < lines.Length && !(lines[end].Trim() == "}" && Indent(lines[end]) <= ind)) end++;
                // With no closing brace, end equals lines.Length, so the body runs to the end of
                // the file and the outer loop stops.
                if (end >= lines.Length) doc.Diags.Add(new Diag(i + 1, "err.openBrace"));
                string name = f.Groups[2].Value;
                var ps = f.Groups[3].Value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();
                // Each parameter must be an identifier. For example, "fn f(a, 2b)" is reported,
                // but the function is still added below.
                if (ps.Any(p => !Regex.IsMatch(p, @"^[\p{L}_][\p{L}\w]*$")))
                    doc.Diags.Add(new Diag(i + 1, $"bad parameters in fn {name}: use fn {name}(a, b)"));
                if (Builtins.Contains(name) || Events.Contains(name))
                    doc.Diags.Add(new Diag(i + 1, "'" + name + "' is a built-in name: pick another function name"));
                else if (doc.Functions.Any(x => x.Name == name))
                    doc.Diags.Add(new Diag(i + 1, "fn " + name + " is defined twice"));
                // The body is the lines between the header and its "}". i + 2 is the 1-based
                // number of the first body line.
                doc.Functions.Add(new Function(name, ps, ParseHook(lines[(i + 1)..Math.Min(end, lines.Length)], i + 2, doc.Diags), i + 1));
                // The loop's i++ then resumes scanning on the line after the closing brace.
                i = end;
                continue;
            }
            if (BlockStart().Match(lines[i]) is { Success: true } h)
            {
                int ind = h.Groups[1].Value.Length;
                int end = i + 1;
                while (end < lines.Length && !(lines[end].Trim() == "}" && Indent(lines[end]) <= ind)) end++;
                if (end >= lines.Length) doc.Diags.Add(new Diag(i + 1, "err.openBrace"));
                var body = lines[(i + 1)..Math.Min(end, lines.Length)];
                // Lowercased, so "hook Tick" and "native JS" match the lowercase tables and
                // aliases.
                string word = h.Groups[3].Value.ToLowerInvariant();
                if (h.Groups[2].Value == "native")
                {
                    string? lang = NormalizeLang(word);
                    if (lang == null) doc.Diags.Add(new Diag(i + 1, $"unknown language '{word}' (use {string.Join(", ", Languages)})"));
                    else doc.Natives.Add(new Native(lang, Dedent(body), i + 1));
                }
                else if (!Events.Contains(word)) doc.Diags.Add(new Diag(i + 1, $"unknown hook '{word}' (use {string.Join(", ", Events)})"));
                else if (doc.Hooks.FirstOrDefault(x => x.Event == word) is { } last) last.Body.AddRange(ParseHook(body, i + 2, doc.Diags));
                else doc.Hooks.Add(new Hook(word, ParseHook(body, i + 2, doc.Diags), i + 1));
                i = end;
                continue;
            }
            // If there are several engine lines, the last one wins. The line stays blank in
            // masked, so the header compiler never sees it.
            if (EngineLine().Match(lines[i]) is { Success: true } em) { doc.Engine = em.Groups[1].Value.ToLowerInvariant(); continue; }
            // Only unindented use lines count. A use line that ReadUse rejects falls through to
            // masked and reaches the compiler.
            if (Indent(lines[i]) == 0 && lines[i].StartsWith("use", StringComparison.Ordinal)
                && ReadUse(lines[i], i + 1) is { } u) { doc.Uses.Add(u); continue; }
            // Only the name is recorded, once, in first-seen order. The line itself still goes to
            // masked so that the compiler evaluates its value.
            if (LetLine().Match(lines[i]) is { Success: true } v && Indent(lines[i]) == 0 && !shared.Contains(v.Groups[1].Value))
                shared.Add(v.Groups[1].Value);
            masked[i] = lines[i];
        }

        // the remaining lines give the header and top-level values: hooks and functions are not part of it
        var head = ModScript.Compile(string.Join('\n', masked));
        doc.Name = head.Name; doc.Version = head.Version; doc.Author = head.Author; doc.About = head.About; doc.Game = head.Game;
        // A missing game line is not reported for .modx documents.
        doc.Diags.AddRange(head.Diags.Where(d => d.Message != "err.noGame"));
        // Only names for which the header compile produced a value are stored. Each value is
        // converted by ToJson.
        foreach (var key in shared)
            if (head.Vars.TryGetValue(key, out var sv)) doc.Shared.Add((key, ToJson(sv)));

        // pieces: 'use "name" (...)'
        Expand(doc, depth);
        // Keeps the first of any identical (line, message) pair. OrderBy is stable, so diagnostics
        // on the same line keep their insertion order.
        var sorted = doc.Diags.DistinctBy(d => (d.Line, d.Message)).OrderBy(d => d.Line).ToList();
        doc.Diags.Clear();
        doc.Diags.AddRange(sorted);
        return doc;
    }

    /// Inlines each piece's code at its own place. Pieces are .modx too.
    private static void Expand(ModxDoc doc, int depth)
    {
        // Piece code goes in front of the script's own hook code, with each piece after the ones
        // before it. If piece A puts 2 statements into tick at index 0, gap becomes 2 and piece B
        // inserts at index 2.
        var gap = new Dictionary<string, int>();        // statements inserted per hook so far
        foreach (var use in doc.Uses)
        {
            // With no Pieces delegate, or at depth 4, src is null and the use is reported as not
            // found.
            string? src = depth < 4 ? Pieces?.Invoke(use.Name) : null;
            if (src == null) { doc.Diags.Add(new Diag(use.Line, "piece \"" + use.Name + "\" not found: get it on the Market or remove this line")); continue; }
            // The piece's own uses are expanded inside this call, so nested pieces arrive already
            // inlined.
            var piece = Parse(src, depth + 1);
            // The first error other than a missing name rejects the whole piece. Warnings never
            // do.
            if (piece.Diags.FirstOrDefault(d => !d.Warning && d.Message != "err.noName") is { } bad) { doc.Diags.Add(new Diag(use.Line, "piece \"" + use.Name + "\" has errors: " + bad.Message)); continue; }
            foreach (var h in piece.Hooks)
            {
                var code = h.Body.Select(s => s with { Line = use.Line }).ToList();   // errors point at your 'use' line
                int idx = doc.Hooks.FindIndex(x => x.Event == h.Event);
                int off = gap.GetValueOrDefault(h.Event);
                if (idx < 0) doc.Hooks.Add(new Hook(h.Event, code, use.Line));
                else doc.Hooks[idx].Body.InsertRange(Math.Min(off, doc.Hooks[idx].Body.Count), code);
                gap[h.Event] = off + code.Count;
            }
            // A function whose name the document already has is skipped, so the script's own
            // definition, or an earlier piece's, is kept.
            foreach (var f in piece.Functions.Where(f => doc.Functions.All(x => x.Name != f.Name)))
                doc.Functions.Add(f with { Body = f.Body.Select(s => s with { Line = use.Line }).ToList(), Line = use.Line });
            foreach (var n in piece.Natives) doc.Natives.Add(n with { Line = use.Line });
            // pieces declare their defaults: top-level let values become the piece's settings
            foreach (var (name, def) in piece.Shared)
                if (doc.Shared.All(x => x.key != name))
                    doc.Shared.Add((name, use.Settings.FirstOrDefault(s => s.name == name) is var o && o.value != null
                        ? o.value.StartsWith('"') && o.value.EndsWith('"') && o.value.Length >= 2
                            ? JsonValue.Create(Unquote(o.value[1..^1], use, doc.Diags))     // quoted: a string
                            : ToJson(o.value) : def));
            // settings you pass must exist in the piece: catches typos at compile time instead of silently using the default
            foreach (var s in use.Settings.Where(s => piece.Shared.All(x => x.key != s.name)))
                doc.Diags.Add(new Diag(use.Line, $"piece \"{use.Name}\" has no setting '{s.name}'", true));
        }
    }

    /// Language aliases accepted on native blocks
    public static string? NormalizeLang(string word) => word switch
    {
        "python" or "py" or "renpy" => "python",
        "js" or "javascript" => "javascript", "lua" => "lua", "csharp" or "cs" or "c#" => "csharp", "gd" or "gdscript" => "gdscript", _ => null
    };

    /// Parses a block's body into statements; blocks still open at the end are closed there.
    private static List<Stmt> ParseHook(string[] body, int firstLine, List<Diag> diags)
    {
        // Statements are flat: each block is an opening statement followed later by an "end"
        // statement.
        var code = new List<Stmt>();
        // Holds "if", "else" or "loop" for each open brace. It is used to check else placement and
        // break/continue.
        var blocks = new Stack<string>();
        // Assignment targets may contain dots and brackets, for example player.hp or items[0].
        const string t = @"[\p{L}_][\p{L}\w.\[\]]*";

        for (int i = 0; i < body.Length; i++)
        {
            int no = firstLine + i;
            // Comments are removed before any pattern is tried, so a trailing '# note' never
            // breaks a match.
            string x = StripComment(body[i]).Trim();
            if (x == "") continue;

            // a line starting with '}' ends a block or continues it as "} else {" / "} else if COND {"
            if (x.StartsWith('}'))
            {
                string rest = x[1..].Trim();
                if (Regex.IsMatch(rest, @"^else\s*\{$"))
                {
                    // Turning "if" into "else" lets a second else on the same block be reported.
                    // The else statement is emitted even when it is misplaced.
                    if (blocks.Count > 0 && blocks.Peek() == "else") diags.Add(new Diag(no, "else after else"));
                    else if (blocks.Count == 0 || blocks.Peek() != "if") diags.Add(new Diag(no, "else without if"));
                    else { blocks.Pop(); blocks.Push("else"); }
                    code.Add(new Stmt("else", "", "", no));
                    continue;
                }
                // The stack is left as "if", so further else-ifs and a final else stay allowed.
                if (Regex.Match(rest, @"^else\s+if\s+(.+?)\s*\{$") is { Success: true } eiBrace)
                {
                    if (blocks.Count > 0 && blocks.Peek() == "else") diags.Add(new Diag(no, "else if after else"));
                    else if (blocks.Count == 0 || blocks.Peek() != "if") diags.Add(new Diag(no, "else if without if"));
                    code.Add(new Stmt("elseif", "", eiBrace.Groups[1].Value, no));
                    continue;
                }
                // A plain "}" closes the innermost block. Text after it is reported, but the brace
                // still counts.
                if (blocks.Count == 0) diags.Add(new Diag(no, "err.extraBrace"));
                else { blocks.Pop(); code.Add(new Stmt("end", "", "", no)); }
                if (rest != "") diags.Add(new Diag(no, "unexpected '" + rest + "' after '}'"));
                continue;
            }

            // 'if COND { ... }' / 'while COND { ... }' / 'for NAME in A..B { ... }'
            if (Regex.Match(x, @"^if\s+(.+?)\s*\{$") is { Success: true } ifBrace) { blocks.Push("if"); code.Add(new Stmt("if", "", ifBrace.Groups[1].Value, no)); continue; }
            // Both while and for push "loop". Since break and continue search the whole stack,
            // they are still accepted inside an if nested in a loop.
            if (Regex.Match(x, @"^while\s+(.+?)\s*\{$") is { Success: true } whBrace) { blocks.Push("loop"); code.Add(new Stmt("while", "", whBrace.Groups[1].Value, no)); continue; }
            if (Regex.Match(x, @"^for\s+([\p{L}_][\p{L}\w]*)\s+in\s+(.+?)\s*\{$") is { Success: true } foBrace)
            {
                blocks.Push("loop");
                string seq = foBrace.Groups[2].Value;
                // "1..3" becomes "range(1, (3) + 1)", so 3 is included. A sequence containing a
                // quote is left as written.
                if (Regex.Match(seq, @"^(.+?)\.\.(.+)$") is { Success: true } r0 && !seq.Contains('"'))
                    seq = $"range({r0.Groups[1].Value.Trim()}, ({r0.Groups[2].Value.Trim()}) + 1)";   // 1..3: 3 included
                code.Add(new Stmt("for", foBrace.Groups[1].Value, seq, no));
                continue;
            }
            if (Regex.Match(x, @"^(?:let|var)\s+([\p{L}_][\p{L}\w]*)\s*=\s*(.+)$") is { Success: true } lt)
            { code.Add(new Stmt("let", lt.Groups[1].Value, lt.Groups[2].Value, no)); continue; }
            if (Regex.Match(x, @"^set\s+(" + t + @")\s*=\s*(.+)$") is { Success: true } s) { code.Add(new Stmt("set", s.Groups[1].Value, s.Groups[2].Value, no)); continue; }
            if (Regex.Match(x, @"^add\s+(" + t + @")\s+(.+)$") is { Success: true } a) { code.Add(new Stmt("add", a.Groups[1].Value, a.Groups[2].Value, no)); continue; }
            if (Regex.Match(x, @"^(say|log|call)\s+(.+)$") is { Success: true } o) { code.Add(new Stmt(o.Groups[1].Value, "", o.Groups[2].Value, no)); continue; }
            // A bare 'return' gets an empty expression.
            if (Regex.Match(x, @"^return(?:\s+(.+))?$") is { Success: true } ret) { code.Add(new Stmt("return", "", ret.Groups[1].Success ? ret.Groups[1].Value : "", no)); continue; }
            if (x == "break" || x == "continue") { if (!blocks.Contains("loop")) diags.Add(new Diag(no, "'" + x + "' outside of a loop")); code.Add(new Stmt(x, "", "", no)); continue; }

            // compound assignment: name += value, -=, *=, /=
            if (Regex.Match(x, @"^(" + t + @")\s*(\+=|-=|\*=|/=)\s*(.+)$") is { Success: true } c)
            {
                string op = c.Groups[2].Value;
                // "hp -= 2" becomes set hp = "hp - (2)". The parentheses keep "x *= a + b" as x *
                // (a + b).
                code.Add(op == "+=" ? new Stmt("add", c.Groups[1].Value, c.Groups[3].Value, no)
                    : new Stmt("set", c.Groups[1].Value, $"{c.Groups[1].Value} {op[0]} ({c.Groups[3].Value})", no));
                continue;
            }
            if (Regex.Match(x, @"^(" + t + @")\s*=\s*(.+)$") is { Success: true } plain && !Keywords.Contains(plain.Groups[1].Value))
            { code.Add(new Stmt("set", plain.Groups[1].Value, plain.Groups[2].Value, no)); continue; }       // name = value: no 'set' keyword needed
            // The whole line is kept as the call expression.
            if (Regex.IsMatch(x, @"^[\p{L}_][\p{L}\w.]*\s*\(.*\)$")) { code.Add(new Stmt("call", "", x, no)); continue; }   // bare function call
            diags.Add(new Diag(no, "unknown statement '" + x + "' (use let, set, add, say, log, if, while, for, return or a function call)"));
        }
        // One "end" is added per unclosed block, numbered as the line just after the body.
        while (blocks.Count > 0) { code.Add(new Stmt("end", "", "", firstLine + body.Length)); blocks.Pop(); }   // open block at the end of the hook
        return code;
    }

    /// <summary>
    /// A # inside double quotes is text. A backslash inside a string skips the next character, so
    /// \" does not close the string. For example, say "a#b" # note becomes say "a#b".
    /// </summary>
    private static string StripComment(string line)
    {
        bool str = false;
        for (int i = 0; i < line.Length; i++)
        {
            if (line[i] == '\\' && str) i++;
            else if (line[i] == '"') str = !str;
            else if (line[i] == '#' && !str) return line[..i];
        }
        return line;
    }

    /// <summary>
    /// Counts leading whitespace characters, so a tab counts as one.
    /// </summary>
    private static int Indent(string line) => line.Length - line.TrimStart().Length;

    /// Removes the common indentation (so you can indent your code inside the block).
    private static string Dedent(string[] body)
    {
        // cut is the smallest indentation among non-blank lines, or 0 when all lines are blank.
        // Lines "    x" and "      y" give cut 4, producing "x" and "  y".
        int cut = body.Where(l => l.Trim() != "").Select(Indent).DefaultIfEmpty(0).Min();
        // Lines shorter than cut, which are whitespace only, are trimmed instead of sliced.
        return string.Join('\n', body.Select(l => l.Length >= cut ? l[cut..] : l.TrimStart())).TrimEnd();
    }

    /// A value as JSON: numbers and true/false stay typed; lists and objects stay typed; everything else is text.
    private static JsonNode? ToJson(string v)
    {
        // Examples: "-12" becomes long -12, "1.5" becomes a double, and "99999999999999999999"
        // fails long.TryParse and becomes a double. "[1,2]" becomes a JSON array, and text that
        // does not parse as JSON stays a string.
        if (v == "true" || v == "false") return JsonValue.Create(v == "true");
        if (v == "null") return null;
        if (Regex.IsMatch(v, @"^-?\d+(\.\d+)?$")) return !v.Contains('.') && long.TryParse(v, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long n)
            ? JsonValue.Create(n) : JsonValue.Create(double.Parse(v, System.Globalization.CultureInfo.InvariantCulture))!;   // too big for a long: a double
        if ((v.StartsWith('[') || v.StartsWith('{')) && TryJson(v) is { } j) return j;
        return JsonValue.Create(v);
    }
    /// <summary>
    /// Any parse exception gives null, so the caller falls back to plain text.
    /// </summary>
    private static JsonNode? TryJson(string v) { try { return JsonNode.Parse(v); } catch { return null; } }

    /// A quoted setting's text; a \ that starts no escape is reported at the use line and the text kept as written.
    private static string Unquote(string v, Use use, List<Diag> diags)
    {
        // Escapes such as \n and \" are turned into their characters.
        try { return Regex.Unescape(v); }
        catch (ArgumentException) { diags.Add(new Diag(use.Line, $"piece \"{use.Name}\": a \\ in a setting's text starts no escape (write \\\\)")); return v; }
    }
}
