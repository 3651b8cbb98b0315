using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ModLaunch.Creator;

/// <summary>The blocks view: a mod as a nested tree of easy pieces. It reads the same grammar as ModScript X and
/// writes it back, so every mod in this project has a block form. This is a different way of
/// editing, not a different language, so a mod made in it plays everywhere the code does.</summary>
public sealed partial class XBlockDoc
{
    /// <summary>
    /// Targets may be dotted or indexed, as in player.gold or items[0].
    /// </summary>
    private const string Name = @"[\p{L}_][\p{L}\w.\[\]]*";

    /// <summary>
    /// A block opens only when its brace ends the same line as the header.
    /// </summary>
    [GeneratedRegex(@"^(hook|native)\s+([\p{L}\w]+)\s*\{$")] private static partial Regex BlockStart();
    [GeneratedRegex(@"^fn\s+([\p{L}_][\p{L}\w]*)\s*\(([^)]*)\)\s*\{$")] private static partial Regex FnStart();

    static readonly HashSet<string> Headers = new(["mod", "version", "author", "about", "game", "engine"], StringComparer.Ordinal);

    /// <summary>The header and nothing else, in order: those stay the source of truth for the identity fields.</summary>
    public readonly List<string> Head = [];
    public readonly List<XBlock> Items = [];
    public string? Error;
    public int ErrorLine;

    // Reading.

    static int Indent(string line) => line.Length - line.TrimStart().Length;

    /// <summary>
    /// Splits code from a trailing # comment, ignoring # inside string literals. Inside a string a
    /// backslash skips the next character, so an escaped quote does not end it.
    /// </summary>
    static (string, string) Split(string line)
    {
        var inString = false;
        for (var i = 0; i < line.Length; i++)
        {
            if (line[i] == '\\' && inString) { i++; continue; }
            if (line[i] == '"') inString = !inString;
            else if (line[i] == '#' && !inString) return (line[..i].Trim(), line[i..].Trim());
        }
        return (line.Trim(), "");
    }

    /// <summary>
    /// A header keyword followed by "=" is an assignment to a variable with that name, not a
    /// header.
    /// </summary>
    static bool IsHeader(string t) =>
        Headers.Contains(Regex.Match(t, "^[a-z]+").Value) && !Regex.IsMatch(t, @"^\w+\s*=");

    /// <summary>Comments stay attached: a comment on its own line is a note, one after code is that block's tail.</summary>
    public static XBlockDoc Parse(string text)
    {
        var d = new XBlockDoc();
        // Line numbers count "\n" only, so CRLF files give the same numbers.
        var lines = text.Replace("\r\n", "\n").Split('\n');
        var head = true;
        for (var n = 0; n < lines.Length; n++)
        {
            var t = lines[n].Trim();
            if (t == "") continue;
            var (code, comment) = Split(t);
            // Comment-only lines before the first statement belong to the head, so a file's
            // opening comments stay with the header.
            if (head && (code == "" || IsHeader(code))) { d.Head.Add(t); continue; }
            head = false;
            // After code has started, a header line joins Head only at column 0. An indented one
            // falls through and is read as a statement.
            if (IsHeader(code) && Indent(lines[n]) == 0) { d.Head.Add(t); continue; }

            var fn = FnStart().Match(code);
            var block = BlockStart().Match(code);
            if (fn.Success || block.Success)
            {
                // The block ends at the first lone "}" at this line's indent or shallower. If no
                // such line exists, the block never closed.
                var indent = Indent(lines[n]);
                var end = n + 1;
                while (end < lines.Length && (lines[end].Trim() != "}" || Indent(lines[end]) > indent)) end++;
                if (end >= lines.Length) return d.Fail(n + 1, "err.openBrace");
                // Orig drops the trailing "{" because Code writes " {" and the tail comment back
                // itself. A native block keeps every line, braces included.
                var b = fn.Success
                    ? new XBlock { Kind = "fn", Orig = code[..^1].TrimEnd(), Comment = comment, Line = n + 1 }
                    : block.Groups[1].Value == "native"
                        ? new XBlock
                        {
                            Kind = "native",
                            Orig = string.Join('\n', lines[n..(end + 1)]).TrimEnd(),
                            Line = n + 1,
                        }
                        : new XBlock { Kind = "hook", Orig = code[..^1].TrimEnd(), Comment = comment, Line = n + 1 };
                if (fn.Success)
                {
                    b.F["name"] = fn.Groups[1].Value;
                    b.F["params"] = fn.Groups[2].Value.Trim();
                }
                else if (block.Groups[1].Value == "native")
                {
                    b.F["lang"] = block.Groups[2].Value;
                    // The body stays the code it is written as: indenting it for display for a dozen backslash
                    // lines would change it, and native code is the place a mod rule has to mean what it says.
                    b.F["text"] = b.Orig;
                }
                else b.F["event"] = block.Groups[2].Value.ToLowerInvariant();
                if (b.Kind != "native")
                {
                    var k = 0;
                    // Body lines are numbered from n + 2: n is zero-based and the header itself is
                    // line n + 1.
                    b.Body = d.Seq(lines[(n + 1)..end], ref k, n + 2, out var strayer);
                    if (d.Error != null) return d;
                    // A closer coming back means a "}" inside closed a level that was never
                    // opened. k is already past that line, hence the - 1.
                    if (strayer != null)
                        return d.Fail(n + 2 + k - 1, "err.extraBrace");
                }
                d.Items.Add(b);
                // Skips the body and the closing brace, which the loop's n++ then steps over.
                n = end;
                continue;
            }

            if (code.StartsWith("use ", StringComparison.Ordinal))
            {
                var use = ModScriptX.ModxDoc.ReadUse(code, n + 1);
                // Only a top-level use that the compiler can read becomes a use block. Anything
                // else is handled as an ordinary statement.
                if (use != null && Indent(lines[n]) == 0)
                {
                    var b = new XBlock { Kind = "use", Orig = code, Comment = comment, Line = n + 1 };
                    b.F["name"] = use.Name;
                    b.F["settings"] = string.Join(", ", use.Settings.Select(s => s.Item1 + " = " + s.Item2));
                    d.Items.Add(b);
                    continue;
                }
            }
            // At top level, Statement takes apart only let; every other line stays raw.
            d.Items.Add(Statement(code, comment, n + 1, top: true));
        }
        return d;
    }

    XBlockDoc Fail(int line, string error) { Error = error; ErrorLine = line; return this; }

    /// <summary>Records the problem and ends this level at it: the recursion underneath must see the stop, or it
    /// would keep walking through lines that are no longer part of this mod.</summary>
    List<XBlock> Stop(List<XBlock> list, int line, string error)
    { Fail(line, error); return list; }

    /// <summary>
    /// Reads statements from lines[k] until a line starting with "}", the end of the lines, or an
    /// error. k is left just past the closer, so first + k - 1 is the closer's line number.
    /// </summary>
    List<XBlock> Seq(string[] lines, ref int k, int first, out string? closer)
    {
        var list = new List<XBlock>();
        closer = null;
        while (k < lines.Length && Error == null)
        {
            var line = first + k;
            var (code, comment) = Split(lines[k]);
            k++;
            // Blank lines are dropped here, and Code does not put them back inside blocks.
            if (code == "" && comment == "") continue;
            if (code == "") { list.Add(Note(comment, line)); continue; }
            // The whole closer is handed up so the caller can see an "else" or "else if" that sits
            // on it.
            if (code.StartsWith('}')) { closer = code; return list; }

            Match m;
            if ((m = Regex.Match(code, @"^if\s+(.+?)\s*\{$")).Success)
            {
                var b = new XBlock { Kind = "if", Orig = code[..^1].TrimEnd(), Comment = comment, Line = line };
                b.F["cond"] = m.Groups[1].Value;
                b.Body = Seq(lines, ref k, first, out var closer2);
                // Each else or else-if body returns its own closer, so the chain continues until a
                // bare "}" ends it.
                while (Error == null && closer2 != null)
                {
                    if ((m = Regex.Match(closer2, @"^\}\s*else\s+if\s+(.+?)\s*\{$")).Success)
                    {
                        if (b.Else != null) return Stop(list, first + k - 1, "else if after else");
                        var branch = new XBranch { Cond = m.Groups[1].Value, Line = first + k - 1 };
                        branch.Body = Seq(lines, ref k, first, out closer2);
                        b.Elifs.Add(branch);
                    }
                    else if (Regex.IsMatch(closer2, @"^\}\s*else\s*\{$"))
                    {
                        // A second else is a mod that will not load: say so here, not when you try to run it.
                        if (b.Else != null) return Stop(list, first + k - 1, "else after else");
                        b.ElseLine = first + k - 1;
                        b.Else = Seq(lines, ref k, first, out closer2);
                    }
                    else if (closer2 == "}") break;
                    else return Stop(list, first + k - 1, "unexpected '" + closer2 + "'");
                }
                if (Error != null) return list;
                // A null closer means the lines ran out before this if was closed.
                if (closer2 == null) return Stop(list, line, "err.openBrace");
                list.Add(b);
                continue;
            }
            if ((m = Regex.Match(code, @"^(while)\s+(.+?)\s*\{$")).Success ||
                (m = Regex.Match(code, @"^(for)\s+([\p{L}_][\p{L}\w]*)\s+in\s+(.+?)\s*\{$")).Success)
            {
                var b = new XBlock { Kind = m.Groups[1].Value, Orig = code[..^1].TrimEnd(), Comment = comment, Line = line };
                if (b.Kind == "while") b.F["cond"] = m.Groups[2].Value;
                else
                {
                    b.F["var"] = m.Groups[2].Value;
                    // `for i in 1..n`: the range stays two fields, so a number can become anything.
                    var and = Regex.Match(m.Groups[3].Value, @"^([^.""]+?)\s*\.\.\s*([^""]+)$");
                    if (and.Success) { b.F["from"] = and.Groups[1].Value.Trim(); b.F["to"] = and.Groups[2].Value.Trim(); }
                    else b.F["source"] = m.Groups[3].Value;
                }
                b.Body = Seq(lines, ref k, first, out var closer2);
                if (Error != null) return list;
                // Anything else here means a block left open: taking the next lines for ours would hide it.
                if (closer2 != "}") return Stop(list, closer2 == null ? line : first + k - 1,
                    closer2 == null ? "err.openBrace" : "unexpected '" + closer2 + "'");
                list.Add(b);
                continue;
            }
            list.Add(Statement(code, comment, line, top: false));
        }
        return list;
    }

    /// <summary>
    /// Orig keeps the "#" for writing back. The text field has it stripped for editing.
    /// </summary>
    static XBlock Note(string comment, int line) =>
        new() { Kind = "note", Orig = comment, Line = line, F = { ["text"] = comment.TrimStart('#').Trim() } };

    /// <summary>One statement, and only one: what cannot be taken apart stays exactly as written, so opening a
    /// mod over this view can never quietly rewrite a line into a different one.</summary>
    static XBlock Statement(string code, string comment, int line, bool top)
    {
        if (code == "") return Note(comment, line);
        var b = new XBlock { Orig = code, Comment = comment, Line = line };

        Match m;
        // var is read as let. It is written back as var only while the block stays unedited.
        if ((m = Regex.Match(code, @"^(?:let|var)\s+([\p{L}_][\p{L}\w]*)\s*=\s*(.+)$")).Success) Fields(b, "let", ("name", m.Groups[1].Value), ("value", m.Groups[2].Value));
        else if (top) Fields(b, "raw", ("text", code));
        else if ((m = Regex.Match(code, @"^set\s+(" + Name + @")\s*=\s*(.+)$")).Success) Fields(b, "set", ("target", m.Groups[1].Value), ("value", m.Groups[2].Value));
        else if ((m = Regex.Match(code, @"^add\s+(" + Name + @")\s+(.+)$")).Success) Fields(b, "add", ("target", m.Groups[1].Value), ("value", m.Groups[2].Value));
        else if ((m = Regex.Match(code, @"^(" + Name + @")\s*\+=\s*(.+)$")).Success) Fields(b, "add", ("target", m.Groups[1].Value), ("value", m.Groups[2].Value));
        else if ((m = Regex.Match(code, @"^(" + Name + @")\s*(-=|\*=|/=)\s*(.+)$")).Success) Fields(b, "op", ("target", m.Groups[1].Value), ("op", m.Groups[2].Value), ("value", m.Groups[3].Value));
        else if ((m = Regex.Match(code, @"^(say|log)\s+(.+)$")).Success)
        {
            var text = m.Groups[2].Value.Trim();
            // Only one complete string literal becomes editable text. Its escapes are removed here
            // and Quote adds them back: "Poor \"me\"" is stored as Poor "me".
            if (Regex.IsMatch(text, @"^""(?:\\.|[^""\\])*""$"))
                Fields(b, m.Groups[1].Value, ("text", Regex.Replace(text[1..^1], @"\\(.)", "$1")));
            else Fields(b, m.Groups[1].Value, ("expr", text));
        }
        else if ((m = Regex.Match(code, @"^call\s+(.+)$")).Success) Fields(b, "call", ("expr", m.Groups[1].Value));
        else if ((m = Regex.Match(code, @"^return(?:\s+(.+))?$")).Success) Fields(b, "return", ("value", m.Groups[1].Value));
        else if (code == "break" || code == "continue") b.Kind = code;
        else if ((m = Regex.Match(code, @"^(" + Name + @")\s*=\s*(.+)$")) is { Success: true } bare
                 && !ModScriptX.ModxDoc.Keywords.Contains(bare.Groups[1].Value))
            Fields(b, "set", ("target", bare.Groups[1].Value), ("value", bare.Groups[2].Value));
        else if (XBlock.CallLike(code)) Fields(b, "call", ("expr", code));
        else Fields(b, "raw", ("text", code));
        return b;
    }

    static void Fields(XBlock b, string kind, params (string, string)[] fields)
    {
        b.Kind = kind;
        // Values are trimmed here, so regex captures with spaces do not reach Build.
        foreach (var (key, value) in fields) b.F[key] = value.Trim();
    }

    // Writing.

    /// <summary>Back to mod code: blank line between the things at the top, left alone everywhere else, so a
    /// comment that sat above a block still sits above it.</summary>
    public string Code()
    {
        var w = new StringBuilder();
        var line = 0;
        // line counts the lines written so far, so line + 1 is the number of the next one.
        void Put(string text) { w.Append(text).Append('\n'); line++; }
        void Write(XBlock b, int depth)
        {
            var p = new string(' ', depth * 4);
            // The numbers are written down, so the next reopen can flag a script risk on the block it hit —
            // a block records nothing of itself, and edits would otherwise leave a stale line in there.
            b.Line = line + 1;
            switch (b.Kind)
            {
                case "native":
                    // Old text here is backslash continuations in the middle: put flat back to the left margin it
                    // stops being a mod. A hand-made native block with its own depth survives unchanged.
                    foreach (var l in (b.Dirty ? b["text"] : b.Orig).Split('\n')) Put(p + l);
                    break;
                case "hook": case "fn": case "if": case "while": case "for":
                    // A container's tail comment goes after its opening brace, where Parse found
                    // it.
                    Put(p + b.Build() + " {" + Tail(b));
                    foreach (var c in b.Body) Write(c, depth + 1);
                    foreach (var e in b.Elifs)
                    {
                        e.Line = line + 1;
                        // An emptied else-if condition is written as true so the line still
                        // parses.
                        Put(p + "} else if " + (e.Cond.Trim() == "" ? "true" : e.Cond.Trim()) + " {");
                        foreach (var c in e.Body) Write(c, depth + 1);
                    }
                    if (b.Else != null)
                    {
                        b.ElseLine = line + 1;
                        Put(p + "} else {");
                        foreach (var c in b.Else) Write(c, depth + 1);
                    }
                    Put(p + "}");
                    break;
                case "note":
                    // An unedited note writes its original comment exactly.
                    Put(p + (b.Dirty ? b.Build() : b.Orig));
                    break;
                default:
                    Put(p + b.Build() + Tail(b));
                    break;
            }
        }

        foreach (var h in Head) Put(h);
        XBlock? prev = null;
        foreach (var b in Items)
        {
            // A blank line goes before the first item only after a header. It also goes around
            // every hook, fn and native, and where the kind changes, except after a note, so a
            // note stays against what follows it.
            if (line > 0 && (prev == null ? Head.Count > 0
                    : b.Kind is "hook" or "fn" or "native" || prev.Kind is "hook" or "fn" or "native"
                      || prev.Kind != b.Kind && prev.Kind != "note")) Put("");
            Write(b, 0);
            prev = b;
        }
        // Trailing blank lines collapse so the file ends with exactly one newline.
        return w.ToString().TrimEnd() + "\n";
    }

    /// <summary>
    /// Two spaces separate code from its tail comment.
    /// </summary>
    static string Tail(XBlock b) => b.Comment == "" ? "" : "  " + b.Comment;

    // The tree.

    /// <summary>The list a block is in right now: top level, a hook, or one of a nested block's parts.</summary>
    public List<XBlock>? Owner(XBlock b) => Owner(Items, b);

    /// <summary>
    /// XBlock does not override Equals, so Contains matches this exact instance. Null means the
    /// block is not in the tree.
    /// </summary>
    static List<XBlock>? Owner(List<XBlock> list, XBlock b)
    {
        if (list.Contains(b)) return list;
        foreach (var c in list)
        {
            if (Owner(c.Body, b) is { } body) return body;
            foreach (var e in c.Elifs) if (Owner(e.Body, b) is { } part) return part;
            if (c.Else != null && Owner(c.Else, b) is { } els) return els;
        }
        return null;
    }

    public IEnumerable<XBlock> All() => Walk(Items);

    /// <summary>
    /// Pre-order in the same order Code writes them: the block, then its body, its else-ifs, and
    /// its else.
    /// </summary>
    static IEnumerable<XBlock> Walk(List<XBlock> list)
    {
        foreach (var b in list)
        {
            yield return b;
            foreach (var c in Walk(b.Body)) yield return c;
            foreach (var e in b.Elifs) foreach (var c in Walk(e.Body)) yield return c;
            if (b.Else != null) foreach (var c in Walk(b.Else)) yield return c;
        }
    }

    /// <summary>The block a line of the written code now begins. That turns a reopen's problems into markers on
    /// the little block that owns the line, which a line number in a list never could. A nested block answers for
    /// all of its parts: the brace that matters most is the one a risk points at first.</summary>
    public XBlock? At(int line) => All().LastOrDefault(b =>
        b.Line == line || b.ElseLine == line || b.Elifs.Any(e => e.Line == line));

    /// <summary>
    /// The first top-level hook for that event. Events are stored lowercased.
    /// </summary>
    public XBlock? Hook(string ev) => Items.FirstOrDefault(b => b.Kind == "hook" && b["event"] == ev);

    public XBlock AddHook(string ev)
    {
        var h = XBlock.New("hook", ("event", ev));
        // The new hook goes after the last hook, fn or native, or at the end when there is none,
        // so top-level lets and uses stay above it.
        var last = Items.FindLastIndex(b => b.Kind is "hook" or "fn" or "native");
        Items.Insert(last < 0 ? Items.Count : last + 1, h);
        return h;
    }

    // Round trip: everything a viewer can leave behind has to come back as the code it was.

    [SelfTest]
    static string BlocksRoundTrip()
    {
        var files = new List<string>
        {
            """
            # Probe — ModScript X
            mod "Probe"
            version 1.0.0
            engine renpy

            let bonus = 5  # change me
            use "Double gold" (gold_bonus = 3)

            fn pay(w) {
                return w * bonus
            }

            hook start {
                # first
                gold += pay(2)
                if gold > 10 {
                    say "Rich: {gold}"
                } else if gold > 5 {
                    log "mid"
                } else {
                    say "Poor \"me\""
                }
                for i in 1..3 {
                    add score i
                    if i == 2 {
                        break
                    }
                }
                while health < 20 {
                    health = health + 5
                }
                speed *= 2
                notify("x")
            }

            native csharp {
                // raw
                int x = 1;
            }

            """,
        };

        // Every project template must also survive a round trip.
        foreach (var kind in XProjects.Kinds) files.Add(XProjects.Template(new XProject
        {
            Name = "Kid " + kind, Kind = kind, Target = "renpy", Events = ModScriptX.ModxDoc.Events.ToList(), Version = "1.0.0",
        }));

        foreach (var text in files)
        {
            var doc = Parse(text);
            if (doc.Error != null) throw new Exception($"parse error {doc.Error} at {doc.ErrorLine}");
            var back = doc.Code();
            // Texts are compared by meaning, because blank lines and range spelling may
            // legitimately change.
            if (Shape(back) != Shape(text)) throw new Exception("round trip changed the mod:\n" + back);

            // Edits the bags underneath make must still leave a mod the game reads.
            foreach (var b in doc.All().Where(b => b.Kind == "say")) b["text"] = "Hi \"kid\"";
            var again = ModScriptX.ModxDoc.Parse(doc.Code());
            if (again != null && !again.Ok) throw new Exception("edited code broken: " + again.Diags[0].Message);
        }

        // Structure as well as text: what the viewers are built on.
        var probe = Parse(files[0]);
        var start = probe.Hook("start")!;
        // In the start hook, gold += counts as one statement, so the if is at index 2 and the for
        // at index 3.
        if (start.Body.Count != 7 || start.Body[2] is not { Kind: "if" } i ||
            i.Elifs.Count != 1 || i.Else?.Count != 1 || start.Body[3] is not { Kind: "for" } loop || loop["to"] != "3")
            throw new Exception("tree: " + string.Join(", ", start.Body.Select(b => b.Kind)));
        if (start.Body[4].Body[0].Kind != "set" || start.Body[5].Kind != "op" || start.Body[6].Kind != "call")
            throw new Exception("statements");
        var say = start.Body[2].Else![0];
        if (say["text"] != "Poor \"me\"" || say.Build() != "say \"Poor \\\"me\\\"\"")
            throw new Exception("text escape: " + say.Build());

        // Moving a for loop into a new hook must still give a loadable mod and a correct line map.
        var moved = start.Body[3];
        start.Body.Remove(moved);
        probe.AddHook("tick").Body.Add(moved);
        var back2 = probe.Code();
        var reread = ModScriptX.ModxDoc.Parse(back2);
        if (!reread.Ok || reread.Hooks.All(h => h.Event != "tick")) throw new Exception("move broke the code:\n" + back2);
        // The moved block's Line was just rewritten by Code, so At must find the block at that
        // line.
        if (ReferenceEquals(probe.At(probe.Hook("tick")!.Body[0].Line), moved) == false) throw new Exception("line map");

        // The closing "}" at column 0 closes the hook, which leaves the if open.
        if (Parse("hook start {\n    if x {\n        say \"a\"\n}\n").Error == null) throw new Exception("open brace not caught");
        if (Parse("hook start {\n    if x {\n    } else {\n    } else if y {\n    }\n}\n").Error != "else if after else") throw new Exception("else if after else not caught");

        return $"{files.Count} files round-trip through blocks, edits, moves and new hooks stay valid";
    }

    /// <summary>What a mod means, which is what round trips promise to preserve: layout, comments, and the way a
    /// for range is written may differ; a value or the order of steps may not.</summary>
    static string Shape(string text)
    {
        var d = ModScriptX.ModxDoc.Parse(text);
        // The diagnostic count is part of the signature, so a round trip that adds or removes a
        // diagnostic counts as a change.
        var sig = new StringBuilder($"{d.Name}|{d.Version}|{d.Engine}|{d.Diags.Count}\n");
        foreach (var (name, value) in d.Shared) sig.Append($"let {name}={value?.ToJsonString()}\n");
        foreach (var u in d.Uses) sig.Append($"use {u.Name} {string.Join(",", u.Settings)}\n");
        foreach (var f in d.Functions) sig.Append($"fn {f.Name}({string.Join(",", f.Params)}) {string.Join(";", f.Body.Select(s => $"{s.Kind}:{s.Target}:{s.Expr}"))}\n");
        foreach (var h in d.Hooks) sig.Append($"hook {h.Event} {string.Join(";", h.Body.Select(s => $"{s.Kind}:{s.Target}:{s.Expr}"))}\n");
        foreach (var n in d.Natives) sig.Append($"native {n.Lang} {n.Code}\n");
        return sig.ToString();
    }
}
