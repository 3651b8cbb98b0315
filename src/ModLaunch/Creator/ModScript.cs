/*
 * Compiles a ModScript text into a ModBuild by parsing its lines into a brace-delimited tree and
 * then interpreting that tree once, top to bottom. Compile hands Parse's tree to a Run, whose
 * Block loop calls Exec for each statement. Exec dispatches on the first word; it evaluates
 * expressions through the nested Expr recursive-descent parser and reads values through Val, Fill
 * and Get. Everything a script can touch lives in the one ModBuild: variables in Vars, Content
 * Patcher changes in Changes, package files in Writes and notes in Diags. Script errors travel as
 * Fault exceptions and are caught per statement, while Stop, Break and Return exceptions unwind
 * control flow.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ModLaunch.Core;
using ModScriptX;

namespace ModLaunch.Creator;

/// <summary>
/// ModScript 1.x. A script runs top to bottom at build time: the head commands describe the mod, logic and
/// variables work on values, the Stardew commands become Content Patcher changes and the file commands files of
/// the package. An error is noted on its line and the run goes on; `stop` ends it; inside `try` an error goes to
/// `catch` as $error. Values are text; lists and objects are compact JSON.
/// </summary>
public static class ModScript
{
    /// <summary>The commands that came with 1.3.</summary>
    public static readonly string[] Commands13 =
    [
        "id", "tags", "license", "update_key", "min_api", "changelog", "readme", "credits", "optional",
        "repeat", "switch", "try",
        "inc", "dec", "push", "pop", "put", "del", "swap", "debug", "assert", "warn", "error", "stop",
        "remove", "recipe", "craft", "gift", "quest", "event", "schedule", "trigger", "item", "shop", "option", "token",
        "map", "patch_image", "patch_map", "warp", "sound", "include",
        "append", "mkdir", "jsonset",
    ];

    /// <summary>
    /// UnsafeRelaxedJsonEscaping leaves non-ASCII letters and characters such as &lt; &gt; &amp;
    /// unescaped, and there is no indentation, so a whole list or object fits in one variable's
    /// text and reads back the same.
    /// </summary>
    internal static readonly JsonSerializerOptions Compact = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    /// <summary>
    /// Used only where JSON becomes a package file (json and jsonset), so those files come out
    /// indented.
    /// </summary>
    internal static readonly JsonSerializerOptions Pretty = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, WriteIndented = true };

    /// <summary>
    /// MaxLoop caps the turns of one loop and the length of a range. MaxSteps caps the statements
    /// run across the whole build, counting imports and function bodies, after which the run ends.
    /// MaxDepth caps nested function calls and MaxImports caps nested imports.
    /// </summary>
    const int MaxLoop = 10_000, MaxSteps = 200_000, MaxDepth = 50, MaxImports = 8;

    /// <summary>
    /// A line that starts with one of these words must open a block, and no other command may open
    /// one; Exec checks both directions. else, case, default and catch are listed so their blocks
    /// parse, but they fault when reached on their own, because if, switch and try consume them.
    /// </summary>
    static readonly string[] BlockWords = ["if", "else", "for", "while", "when", "def", "repeat", "switch", "case", "default", "try", "catch"];
    /// <summary>
    /// A name, then an '=' that is not followed by another '=', so "x == 1" is not an assignment,
    /// then the value expression. For example, "total = $a + 1" gives the name "total" and the
    /// expression "$a + 1".
    /// </summary>
    static readonly Regex Assign = new(@"^([\p{L}_][\p{L}\w]*)\s*=(?!=)\s*(.+)$");
    /// <summary>
    /// Matches a bare name followed by parentheses that run to the end of the line, such as
    /// "greet($who)"; Exec treats it as a call only when that name is a defined function.
    /// </summary>
    static readonly Regex CallForm = new(@"^([\p{L}_][\p{L}\w]*)\s*\(.*\)$");
    /// <summary>
    /// \G anchors the match at the start index passed to Match, so Fill can read a name right after
    /// a '$' in the middle of a string. Where a whole word must be a name, callers also compare the
    /// match length with the word's length.
    /// </summary>
    static readonly Regex VarName = new(@"\G[\p{L}_][\p{L}\w]*");
    static readonly Regex ElseIf = new(@"^else(?:\s+if\s+(.+))?$");
    static readonly Regex Range = new(@"^(.+?)\.\.(.+)$");
    /// <summary>
    /// The groups are the target name, the expression, the loop variable, the source and an
    /// optional filter. For example, "sq = $x * $x for x in 1..3 if $x != 2" gives "sq", "$x * $x",
    /// "x", "1..3" and "$x != 2".
    /// </summary>
    static readonly Regex ListComp = new(@"^([\p{L}_][\p{L}\w]*)\s*=\s*(.+?)\s+for\s+([\p{L}_][\p{L}\w]*)\s+in\s+(.+?)(?:\s+if\s+(.+))?$");
    /// <summary>
    /// An optional minus, digits and an optional fraction; there is no exponent and no leading '+',
    /// so "1e3" and "+5" stay text.
    /// </summary>
    static readonly Regex Number = new(@"^-?\d+(\.\d+)?$");
    /// <summary>
    /// The alternatives are tried in order at the current position: a quoted string with backslash
    /// escapes, a $variable, a number not followed by a letter, digit or dot, an operator with the
    /// two-character ones first, and then a word. A word may join parts with hyphens only when a
    /// letter follows each hyphen, so "a-b" is one word while "a-1" lexes as a, -, 1.
    /// </summary>
    static readonly Regex Lexeme = new(@"\G(?:(?<s>""(?:\\.|[^""\\])*"")|(?<v>\$[\p{L}_][\p{L}\w]*)|(?<n>\d+(?:\.\d+)?(?![\p{L}\w.]))|(?<o>==|!=|<=|>=|[-+*/%<>(),])|(?<w>[\p{L}\w.:]+(?:-[\p{L}][\p{L}\w.:]*)*))");

    /// <summary>
    /// Runs the whole script against a fresh build. A Stop, from the stop command or from too many
    /// steps, ends the run quietly and keeps everything made so far.
    /// </summary>
    public static ModBuild Compile(string code, string? file = null)
    {
        var b = new ModBuild();
        try { new Run(b, file).Block(Parse(code, b.Diags, 0)); }
        catch (Stop) { }
        if (b.Name.Trim() == "") b.Diags.Add(new Diag(1, "err.noName"));
        if (b.Game.Trim() == "") b.Diags.Add(new Diag(1, "err.noGame"));
        return b;
    }

    /// <summary>A note's text in the current language ("key|argument" fills {arg}).</summary>
    internal static string Say(string note)
    {
        // Only the first '|' splits the note, so the argument may itself contain '|'.
        // "err.args|mod" looks up "err.args" with arg "mod", and a note without '|' is looked up
        // whole.
        var bar = note.IndexOf('|');
        return bar < 0 ? I18n.T(note) : I18n.T(note[..bar], ("arg", note[(bar + 1)..]));
    }

    /// <summary>
    /// No is the source line, Text is the line without its comment and braces, and Body holds the
    /// lines inside its block, or null when it opens none. In imported text every Line carries the
    /// line number of the import statement.
    /// </summary>
    sealed record Line(int No, string Text, List<Line>? Body);

    /// <summary>
    /// End is the index in the line just past the word, and for quoted text past the closing quote;
    /// commands use it to cut out the raw text that follows a word.
    /// </summary>
    sealed record Tok(string Text, bool Quoted, int End);

    /// <summary>
    /// The message is a note key, optionally "key|argument". Block records it for its statement, or
    /// an enclosing try catches it.
    /// </summary>
    sealed class Fault(string note) : Exception(note);

    /// <summary>
    /// Ends the whole run; only Compile catches it.
    /// </summary>
    sealed class Stop : Exception;

    /// <summary>
    /// Thrown by break; Turn catches it to end the innermost loop.
    /// </summary>
    sealed class Break : Exception;

    /// <summary>
    /// Carries the returned text out through any number of nested blocks to Call.
    /// </summary>
    sealed class Return(string value) : Exception
    {
        public string Value { get; } = value;
    }

    /// <summary>The lines as a tree: a line that ends with '{' opens a block, a line that starts with '}' closes one
    /// and may go on ("} else {", "} catch {").</summary>
    static List<Line> Parse(string code, List<Diag> diags, int at)
    {
        // here is the list that new lines go into. For each unclosed block, open remembers the
        // list to go back to and the line that opened the block.
        var root = new List<Line>();
        var here = root;
        var open = new Stack<(List<Line> Parent, int No)>();
        // Turning CRLF into LF before splitting on '\n' gives one entry per line, whichever line
        // ending the text uses.
        var src = code.Replace("\r\n", "\n").Split('\n');
        for (int i = 0; i < src.Length; i++)
        {
            // at is nonzero only for imported text, where every line reports the import's line, so
            // notes point into the file that did the importing.
            int no = at > 0 ? at : i + 1;
            var text = StripComment(src[i]).Trim();
            // Leading '}' characters close blocks one at a time, so "} } else {" closes two blocks
            // and then opens else. A '}' with nothing open is noted and dropped, and the rest of
            // the line still counts.
            while (text.StartsWith('}'))
            {
                if (open.Count == 0) diags.Add(new Diag(no, "err.extraBrace"));
                else here = open.Pop().Parent;
                text = text[1..].TrimStart();
            }
            if (text == "") continue;
            // Only a trailing '{' opens a block; a '{' anywhere else, as in a {JSON} literal,
            // stays in the text.
            if (!text.EndsWith('{')) { here.Add(new Line(no, text, null)); continue; }
            var body = new List<Line>();
            // The opening line keeps its text without the '{'. Its body list is filled by the
            // following lines until the matching '}'.
            here.Add(new Line(no, text[..^1].TrimEnd(), body));
            open.Push((here, no));
            here = body;
        }
        // Only the innermost unclosed block is reported, at the line that opened it; the tree is
        // still returned and run.
        if (open.Count > 0) diags.Add(new Diag(open.Peek().No, "err.openBrace"));
        return root;
    }

    /// <summary>
    /// '#' starts a comment only outside double quotes, and inside quotes a backslash skips the
    /// next character, so an escaped quote does not end the string. For example, 'say "a # b" #
    /// note' keeps 'say "a # b" '.
    /// </summary>
    static string StripComment(string s)
    {
        bool str = false;
        for (int i = 0; i < s.Length; i++)
            if (s[i] == '\\' && str) i++;
            else if (s[i] == '"') str = !str;
            else if (s[i] == '#' && !str) return s[..i];
        return s;
    }

    /// <summary>A line's words: "quoted text" (escapes kept for Fill), a [JSON] or {JSON} literal, or a bare word.</summary>
    static List<Tok> Words(string s)
    {
        var list = new List<Tok>();
        for (int i = 0; i < s.Length;)
        {
            if (char.IsWhiteSpace(s[i])) { i++; continue; }
            int start = i;
            // Quoted text ends at the first unescaped '"'. The token drops the quotes but keeps
            // the backslashes for Fill to read later. An unclosed quote fails the whole line as
            // err.quote.
            if (s[i] == '"')
            {
                for (i++; i < s.Length && s[i] != '"'; i++) if (s[i] == '\\') i++;
                if (i >= s.Length) throw new Fault("err.quote");
                list.Add(new Tok(s[(start + 1)..i], true, ++i));
                continue;
            }
            // A word that starts with '[' or '{' runs to its matching bracket, spaces included, so
            // [1, 2, 3] is one token; any other bare word ends at whitespace.
            if (s[i] is '[' or '{') i = Closing(s, i);
            else while (i < s.Length && !char.IsWhiteSpace(s[i])) i++;
            list.Add(new Tok(s[start..i], false, i));
        }
        return list;
    }

    /// <summary>The index after the bracket that closes the one at i.</summary>
    static int Closing(string s, int i)
    {
        // Both bracket kinds are counted together, and brackets inside JSON strings are ignored.
        // With no matching bracket the result is the string's length, so the token takes the rest
        // of the line.
        int depth = 0;
        bool str = false;
        for (; i < s.Length; i++)
        {
            char c = s[i];
            if (str) { if (c == '\\') i++; else if (c == '"') str = false; }
            else if (c == '"') str = true;
            else if (c is '[' or '{') depth++;
            else if (c is ']' or '}' && --depth == 0) return i + 1;
        }
        return s.Length;
    }

    /// <summary>
    /// Only a double or text that matches Number counts as a number; a bool does not, although Num
    /// accepts one.
    /// </summary>
    static bool IsNum(object v) => v is double || v is string s && Number.IsMatch(s);

    /// <summary>
    /// true reads as 1 and false as 0. Text is parsed with the invariant culture, so "1.5" reads
    /// the same on every system; any other value is an err.number fault that names it.
    /// </summary>
    static double Num(object v) => v switch
    {
        double d => d,
        bool x => x ? 1 : 0,
        string s when Number.IsMatch(s) => double.Parse(s, CultureInfo.InvariantCulture),
        _ => throw new Fault("err.number|" + Text(v)),
    };

    /// <summary>
    /// Whole doubles below 1e15 print without a fraction, so 3.0 gives "3" and counters and indices
    /// look like integers. Other doubles use round-trip format, so 0.1 + 0.2 gives
    /// "0.30000000000000004".
    /// </summary>
    static string Text(object v) => v switch
    {
        bool x => x ? "true" : "false",
        double d when d == Math.Floor(d) && Math.Abs(d) < 1e15 => ((long)d).ToString(CultureInfo.InvariantCulture),
        double d => d.ToString("R", CultureInfo.InvariantCulture),
        _ => v.ToString() ?? "",
    };

    /// <summary>
    /// Text is false only when it is empty, "false", "no" or "0"; anything else, including "0.0"
    /// and "[]", is true.
    /// </summary>
    static bool Truthy(object v) => v switch
    {
        bool x => x,
        double d => d != 0,
        _ => Text(v) is not ("" or "false" or "no" or "0"),
    };

    /// <summary>
    /// Two values that both read as numbers are compared as numbers, so "1.0" == 1 is true; any
    /// other pair is compared as exact, case-sensitive text.
    /// </summary>
    static bool Same(object a, object b) => IsNum(a) && IsNum(b) ? Num(a) == Num(b) : Text(a) == Text(b);

    /// <summary>A text as the JSON it reads as: a number, true/false, a list or object, else a string.</summary>
    static JsonNode? Auto(string s)
    {
        // Turns a variable's text back into a typed node for lists, maps and Content Patcher
        // fields. "5" becomes the number 5, "2.5" a double, "true" a bool and "[1,2]" a parsed
        // array; text that looks like JSON but fails to parse stays a string.
        if (s is "true" or "false") return s == "true";
        if (Number.IsMatch(s))
            return s.Contains('.') ? double.Parse(s, CultureInfo.InvariantCulture)
                : long.TryParse(s, out var n) && n is >= int.MinValue and <= int.MaxValue ? (int)n : JsonValue.Create(n);
        if (s.StartsWith('[') || s.StartsWith('{'))
            try { return JsonNode.Parse(s); } catch (JsonException) { }
        return s;
    }

    /// <summary>A list or object element as a variable's text.</summary>
    static string ElementText(JsonNode? n) =>
        n is null ? "" : n is JsonValue v && v.TryGetValue<string>(out var s) ? s : n.ToJsonString(Compact);

    /// <summary>
    /// A value counts as a list only when it starts with '[' and parses as a JSON array. Anything
    /// else, including malformed brackets, gives null, and callers then treat the value as plain
    /// text.
    /// </summary>
    static JsonArray? AsList(string v)
    {
        if (!v.StartsWith('[')) return null;
        try { return JsonNode.Parse(v) as JsonArray; } catch (JsonException) { return null; }
    }

    /// <summary>One run of a script and what it imports.</summary>
    sealed class Run(ModBuild b, string? file)
    {
        /// <summary>
        /// Filled by def and keyed by name; a later def of the same name replaces the earlier one.
        /// Imports run in this same Run, so functions are shared with them.
        /// </summary>
        readonly Dictionary<string, (List<string> Params, List<Line> Body)> functions = [];
        /// <summary>
        /// steps counts every statement for MaxSteps. loops is the loop depth within the current
        /// function, checked by break, and calls is the function nesting, checked by return and
        /// MaxDepth. tries counts enclosing try blocks and imports counts nested imports. at is the
        /// line that imported text reports (0 outside imports), and line is the statement running
        /// now, used for warnings.
        /// </summary>
        int steps, loops, calls, tries, imports, at, line;
        /// <summary>
        /// Holds the merged conditions of the enclosing when blocks and is copied into every change
        /// made; it is null outside any when.
        /// </summary>
        JsonObject? when;

        public void Block(List<Line> list)
        {
            // i moves on to Exec's return value, so an if or try can consume the else or catch
            // lines that follow it.
            for (int i = 0; i < list.Count; i++)
            {
                int no = line = at > 0 ? at : list[i].No;
                // The count is checked before the statement runs, so the 200,001st statement ends
                // the run with err.tooLong.
                if (++steps > MaxSteps) { b.Diags.Add(new Diag(no, "err.tooLong")); throw new Stop(); }
                // A Fault is recorded here only when no try is active, and then only the failed
                // statement is skipped. Inside a try the Fault passes up to the try, which
                // abandons the rest of its block.
                try { i = Exec(list, i); }
                catch (Fault f) when (tries == 0) { b.Diags.Add(new Diag(no, f.Message)); }
            }
        }

        /// <summary>Runs the statement at i; returns the last index it used (an if takes its else with it).</summary>
        int Exec(List<Line> list, int i)
        {
            var l = list[i];
            // A plain "name = expr" line is checked before the words are split, so the expression
            // may contain anything; the value is stored as text.
            if (l.Body is null && Assign.Match(l.Text) is { Success: true } set)
            {
                Set(set.Groups[1].Value, Text(Eval(set.Groups[2].Value)));
                return i;
            }
            // A line like "name(args)" runs a defined function as an expression and drops its
            // result. A name that is not defined falls through to the command switch.
            if (l.Body is null && CallForm.Match(l.Text) is { Success: true } call && functions.ContainsKey(call.Groups[1].Value))
            {
                Eval(l.Text);
                return i;
            }
            var w = Words(l.Text);
            // Words finds nothing only in empty text, which is what a line holding just '{'
            // becomes after Parse strips it.
            if (w.Count == 0) throw new Fault("err.unknown|{");   // a '{' on a line of its own
            // A quoted first word matches no command; it falls to default and faults as an unknown
            // "".
            var cmd = w[0].Quoted ? "" : w[0].Text;
            var a = w.Skip(1).ToList();
            // rest is the raw text after the command word; commands that take a whole expression,
            // rather than separate words, read it.
            var rest = l.Text[w[0].End..].Trim();
            bool block = BlockWords.Contains(cmd);
            if (block && l.Body is null) throw new Fault("err.block|" + cmd);
            if (!block && l.Body is not null) throw new Fault("err.noBlock|" + cmd);
            // A plain command gets an empty body, so the loop commands need no separate null
            // check.
            var body = l.Body ?? [];

            Fault Usage() => new("err.args|" + cmd);
            // One needs exactly one argument, All joins any number of them with spaces, and AddAll
            // appends the values not already present, in order.
            string One() => a.Count == 1 ? Val(a[0]) : throw Usage();
            string All() => a.Count > 0 ? string.Join(' ', a.Select(Val)) : throw Usage();
            void AddAll(List<string> to) { if (a.Count == 0) throw Usage(); foreach (var t in a) if (!to.Contains(Val(t))) to.Add(Val(t)); }
            // Only a bare "=" separates; a quoted "=" is data.
            bool IsEq(int k) => a.Count > k && a[k] is { Quoted: false, Text: "=" };
            // "key" = value: an entry of a data asset
            void Entry(string target, int keys)
            {
                // keys is the position of the key: 1 for commands with a fixed target ("mail"
                // "key" = value), 2 when the first word names the target ("dialogue" Name "key" =
                // value). The value goes through Json, so quoted text stays a string while bare
                // words read as numbers, bools or JSON.
                if (a.Count != keys + 2 || !IsEq(keys)) throw Usage();
                var key = Val(a[keys - 1]);
                Change(new JsonObject { ["Action"] = "EditData", ["Target"] = target, ["Entries"] = new JsonObject { [key] = Json(a[keys + 1]) } });
            }
            // "target" = "file" [x y w h]: a file put over an asset
            JsonObject FromFile(string action, string target, bool area)
            {
                // Accepts "target" = "file" (three words) unless an area is required, or the same
                // plus x y w h (seven words) for any action but Load. So Load takes only three
                // words, patch_map only seven, and patch_image either. For example, '"Town" =
                // "x.tmx" 0 0 10 5' gives ToArea {X:0, Y:0, Width:10, Height:5}.
                if (!IsEq(1) || !(a.Count == 3 && !area || a.Count == 7 && action != "Load")) throw Usage();
                var c = new JsonObject { ["Action"] = action, ["Target"] = target, ["FromFile"] = Safe(Val(a[2])) };
                if (a.Count == 7)
                    c["ToArea"] = new JsonObject { ["X"] = Int(a[3]), ["Y"] = Int(a[4]), ["Width"] = Int(a[5]), ["Height"] = Int(a[6]) };
                return c;
            }
            // The raw text after the k-th word, skipping that word when it is the "=" separator,
            // so push and put can take a whole expression with spaces. "push items = $a + 1" gives
            // " $a + 1", and "push items $a + 1" gives the text after "items".
            string After(int k) => IsEq(k) ? l.Text[a[k].End..] : l.Text[a[k - 1].End..];

            switch (cmd)
            {
                // --- meta
                case "mod": b.Name = All(); break;
                case "version": b.Version = One(); break;
                case "author": b.Author = All(); break;
                case "about": b.About = All(); break;
                // game takes exactly one word; if it is still empty after the run, Compile adds
                // err.noGame.
                case "game": b.Game = One(); break;
                // The icon path must pass Safe and is stored with forward slashes.
                case "icon": b.Icon = Safe(One()); break;
                case "website": b.Website = One(); break;
                // needs and optional keep the first occurrence of each value and ignore repeats.
                case "needs": AddAll(b.Needs); break;
                case "optional": AddAll(b.Optional); break;
                case "id": b.UniqueIdOverride = One(); break;
                // Tags are lowercased before duplicates are checked, so "Farm" and "farm" count
                // once.
                case "tags":
                    if (a.Count == 0) throw Usage();
                    foreach (var t in a.Select(t => Val(t).ToLowerInvariant())) if (!b.Tags.Contains(t)) b.Tags.Add(t);
                    break;
                case "license": b.License = One(); break;
                case "update_key": AddAll(b.UpdateKeys); break;
                case "min_api": b.MinApi = One(); break;
                // Takes exactly a version and its text; the entries keep script order.
                case "changelog":
                    if (a.Count != 2) throw Usage();
                    b.Changelog.Add((Val(a[0]), Val(a[1])));
                    break;
                // readme and credits add one line for each command, so repeating the command
                // builds a longer text.
                case "readme": b.Readme += All() + "\n"; break;
                case "credits": b.Credits += All() + "\n"; break;

                // --- logic
                case "let":
                    // Works the same as a bare assignment, so "let x = 1" and "x = 1" both set x.
                    if (Assign.Match(rest) is not { Success: true } let) throw Usage();
                    Set(let.Groups[1].Value, Text(Eval(let.Groups[2].Value)));
                    break;
                // If returns the index of the last else it consumed.
                case "if": return If(list, i);
                // An else reached here has no if directly before it at the same level.
                case "else": throw new Fault("err.else");
                case "for":
                {
                    // The loop variable is the raw word, not its value, and the source is
                    // everything after "in". n counts turns for MaxLoop, and the variable keeps
                    // its last value after the loop.
                    if (a.Count < 3 || a[1].Text != "in") throw Usage();
                    int n = 0;
                    foreach (var x in Seq(l.Text[a[1].End..]))
                    {
                        Set(a[0].Text, x);
                        if (!Turn(body, ref n)) break;
                    }
                    break;
                }
                case "while":
                    // The condition is evaluated again before each turn; a loop that never ends
                    // stops at MaxLoop turns with err.loop.
                    for (int n = 0; Truthy(Eval(rest)) && Turn(body, ref n);) { }
                    break;
                case "repeat":
                    // The count is evaluated once and truncated to int; zero or a negative count
                    // runs nothing. "repeat 2.9" runs the body twice.
                    for (int k = 0, n = 0, times = (int)Num(Eval(rest)); k < times && Turn(body, ref n); k++) { }
                    break;
                case "when":
                {
                    // when Token = value [value…] { … }: the changes inside apply only then
                    if (a.Count < 3 || !IsEq(1)) throw Usage();
                    // The new conditions are a copy of the outer ones plus this token, so nested
                    // whens combine, and the finally restores the outer set even when the body
                    // faults. Several values are joined with ", ": "when Season = spring summer"
                    // gives {"Season": "spring, summer"}.
                    var outer = when;
                    when = outer?.DeepClone() as JsonObject ?? [];
                    when[Val(a[0])] = string.Join(", ", a.Skip(2).Select(Val));
                    try { Block(body); }
                    finally { when = outer; }
                    break;
                }
                case "def":
                {
                    // Accepts "def name(a, b)" or "def name a b": parentheses and commas become
                    // separators, the first part is the name and the rest are the parameters.
                    // Every part must be a whole valid name.
                    var parts = rest.Replace('(', ' ').Replace(')', ' ').Split([' ', ','], StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 0 || parts.Any(p => !VarName.Match(p).Success || VarName.Match(p).Length != p.Length)) throw Usage();
                    functions[parts[0]] = (parts.Skip(1).ToList(), body);
                    break;
                }
                case "return":
                    // return outside a function call is err.return; without an expression the
                    // function returns "".
                    if (calls == 0) throw new Fault("err.return");
                    throw new Return(rest == "" ? "" : Text(Eval(rest)));
                case "break":
                    // Call resets loops to 0, so a break inside a function needs a loop in that
                    // function and cannot end the caller's loop.
                    if (loops == 0) throw new Fault("err.break");
                    throw new Break();
                case "import":
                {
                    // The path is taken relative to the directory of the script file. Having no
                    // file, a path ProjectImport.Target gives null for, a file that does not
                    // exist, or MaxImports nested imports already open all fail as err.import.
                    var rel = One();
                    var dir = file is null ? null : Path.GetDirectoryName(Path.GetFullPath(file));
                    var path = dir is null ? null : ProjectImport.Target(dir, rel);
                    if (path is null || !File.Exists(path) || imports >= MaxImports) throw new Fault("err.import|" + rel);
                    int outer = at;
                    // The imported text runs in this same Run and shares its variables, functions
                    // and build. Every line in it reports this import's line, and the finally
                    // restores the outer line number and the import depth.
                    imports++; at = line;
                    try { Block(Parse(File.ReadAllText(path), b.Diags, at)); }
                    finally { imports--; at = outer; }
                    break;
                }
                case "expr": b.Log.Add(Text(Eval(rest))); break;
                case "listcomp":
                {
                    // listcomp name = expression for x in list [if condition]
                    if (ListComp.Match(rest) is not { Success: true } m) throw Usage();
                    // Elements are stored typed through Auto, so numbers stay numbers in the JSON,
                    // and the loop variable stays set afterwards. "sq = $x * $x for x in 1..3"
                    // sets sq to [1,4,9].
                    var made = new JsonArray();
                    foreach (var x in Seq(m.Groups[4].Value))
                    {
                        Set(m.Groups[3].Value, x);
                        if (!m.Groups[5].Success || Truthy(Eval(m.Groups[5].Value))) made.Add(Auto(Text(Eval(m.Groups[2].Value))));
                    }
                    Set(m.Groups[1].Value, made.ToJsonString(Compact));
                    break;
                }
                case "method": Method(a, Usage); break;
                case "switch":
                {
                    // The value is evaluated once, and every child must be a case or default
                    // block. The first case with any matching value wins, compared by Same, so
                    // "case 1 2" matches 2.0. The first default runs only when no case matches.
                    var v = Eval(rest);
                    List<Line>? pick = null, fallback = null;
                    foreach (var c in body)
                    {
                        var cw = Words(c.Text);
                        if (c.Body is null || cw.Count == 0 || cw[0].Text is not ("case" or "default")) throw new Fault("err.switch");
                        if (cw[0].Text == "default") fallback ??= c.Body;
                        else if (pick is null && cw.Skip(1).Any(x => Same(v, Val(x)))) pick = c.Body;
                    }
                    Block(pick ?? fallback ?? []);
                    break;
                }
                // Reached only when case or default stands outside a switch body.
                case "case" or "default": throw new Fault("err.case");
                case "try":
                {
                    // A catch block directly after the try is its handler. The body's first Fault
                    // ends the body. Without a catch the error is dropped without a note; with
                    // one, $error holds the note's text in the current language. Returning i + 1
                    // makes Block skip the catch line. Stop, Break and Return are not caught here.
                    var handler = i + 1 < list.Count && list[i + 1] is { Text: "catch", Body: not null } h ? h : null;
                    Fault? caught = null;
                    tries++;
                    try { Block(body); }
                    catch (Fault f) { caught = f; }
                    finally { tries--; }
                    if (caught is not null && handler is not null)
                    {
                        // This is written into Vars without Set's name check and stays set after
                        // the catch. The catch body runs after tries has gone back down, so its
                        // own faults are reported as usual.
                        b.Vars["error"] = Say(caught.Message);
                        Block(handler.Body!);
                    }
                    return handler is null ? i : i + 1;
                }
                case "catch": throw new Fault("err.catch");

                // --- variables
                case "print": b.Log.Add(string.Join(' ', a.Select(Val))); break;
                case "inc" or "dec":
                {
                    // A variable that does not exist counts as 0. "inc n 2" adds 2, and the result
                    // goes through Text, so whole numbers stay like "3".
                    if (a.Count is not (1 or 2)) throw Usage();
                    double by = a.Count == 2 ? Num(Val(a[1])) : 1;
                    Set(a[0].Text, Text(Num(b.Vars.GetValueOrDefault(a[0].Text, "0")) + (cmd == "inc" ? by : -by)));
                    break;
                }
                case "push":
                {
                    if (a.Count < 2) throw Usage();
                    // A variable that is not yet set starts as an empty list; a value that is not
                    // a JSON list is err.type.
                    var items = List(a[0].Text);
                    // The value is the expression after the name (or after '='), stored typed
                    // through Auto.
                    items.Add(Auto(Text(Eval(After(1)))));
                    Set(a[0].Text, items.ToJsonString(Compact));
                    break;
                }
                case "pop":
                {
                    // Accepts "pop list" or "pop list into name". Popping an empty list is
                    // err.empty, and the removed element reaches the target as ElementText, so a
                    // string comes back without quotes.
                    if (a.Count is not (1 or 3) || a.Count == 3 && a[1].Text != "into") throw Usage();
                    var items = List(a[0].Text);
                    if (items.Count == 0) throw new Fault("err.empty|" + a[0].Text);
                    var last = items[^1];
                    items.RemoveAt(items.Count - 1);
                    Set(a[0].Text, items.ToJsonString(Compact));
                    if (a.Count == 3) Set(a[2].Text, ElementText(last));
                    break;
                }
                case "put":
                {
                    // put map "key" = value
                    if (a.Count < 4 || !IsEq(2)) throw Usage();
                    var map = Map(a[0].Text);
                    map[Val(a[1])] = Auto(Text(Eval(After(2))));
                    Set(a[0].Text, map.ToJsonString(Compact));
                    break;
                }
                case "del":
                    // With one word, the variable is removed, or err.noVar is raised when there is
                    // no such variable. With two, an index is removed from a list, and it must be
                    // between 0 and count − 1; otherwise a key is removed from an object, where a
                    // missing key is not an error.
                    if (a.Count == 1 && b.Vars.Remove(a[0].Text)) break;
                    if (a.Count != 2) throw a.Count == 1 ? new Fault("err.noVar|" + a[0].Text) : Usage();
                    if (AsList(Get(a[0].Text)) is { } from)
                    {
                        int k = (int)Num(Val(a[1]));
                        if (k < 0 || k >= from.Count) throw Usage();
                        from.RemoveAt(k);
                        Set(a[0].Text, from.ToJsonString(Compact));
                    }
                    else
                    {
                        var map = Map(a[0].Text);
                        map.Remove(Val(a[1]));
                        Set(a[0].Text, map.ToJsonString(Compact));
                    }
                    break;
                case "swap":
                {
                    if (a.Count != 2) throw Usage();
                    // Both values are read before either is written, so a missing variable faults
                    // before anything changes.
                    var (x, y) = (Get(a[0].Text), Get(a[1].Text));
                    Set(a[0].Text, y);
                    Set(a[1].Text, x);
                    break;
                }
                // Takes the bare variable name: "debug x" logs "x = " followed by x's value, while
                // "debug $x" looks up a variable literally named "$x" and faults.
                case "debug": b.Log.Add($"{One()} = {Get(a[0].Text)}"); break;
                case "assert":
                {
                    // A quoted last argument, with at least one word before it, is the message.
                    // The condition is then the text from after the command to the end of the word
                    // before the message, so 'assert $n > 0 "n must be positive"' checks "$n > 0".
                    var message = a.Count > 1 && a[^1].Quoted ? Val(a[^1]) : null;
                    var condition = message is null ? rest : l.Text[w[0].End..w[^2].End];
                    if (condition.Trim() == "") throw Usage();
                    if (!Truthy(Eval(condition))) throw new Fault("err.assert|" + (message ?? condition.Trim()));
                    break;
                }
                // warn records the note at the current statement's line and goes on; error raises
                // it as a Fault, which a try can catch.
                case "warn": b.Diags.Add(new Diag(line, "err.user|" + All(), true)); break;
                case "error": throw new Fault("err.user|" + All());
                case "stop": throw new Stop();

                // --- Stardew Valley: Content Patcher changes
                case "edit":
                {
                    // edit "Target" "key" Field = value [Field = value…]
                    if (a.Count < 5 || (a.Count - 2) % 3 != 0) throw Usage();
                    // After the target and the key come triples of Field = value, so the word
                    // count is 2 plus a multiple of 3. 'edit "Data/Objects" "Id" Price = 50' gives
                    // Fields {"Id": {"Price": 50}}.
                    var fields = new JsonObject();
                    for (int k = 2; k < a.Count; k += 3)
                        if (IsEq(k + 1)) fields[Val(a[k])] = Json(a[k + 2]);
                        else throw Usage();
                    Change(new JsonObject { ["Action"] = "EditData", ["Target"] = Val(a[0]), ["Fields"] = new JsonObject { [Val(a[1])] = fields } });
                    break;
                }
                // The first word names the target, appended to a fixed folder for dialogue, event
                // and schedule; Entry then checks the word count.
                case "entry": Entry(a.Count > 0 ? Val(a[0]) : "", 2); break;
                case "dialogue": Entry("Characters/Dialogue/" + (a.Count > 0 ? Val(a[0]) : ""), 2); break;
                case "event": Entry("Data/Events/" + (a.Count > 0 ? Val(a[0]) : ""), 2); break;
                case "schedule": Entry("Characters/schedules/" + (a.Count > 0 ? Val(a[0]) : ""), 2); break;
                // These commands have fixed targets, so their key is the first word.
                case "mail": Entry("Data/mail", 1); break;
                case "recipe": Entry("Data/CookingRecipes", 1); break;
                case "craft": Entry("Data/CraftingRecipes", 1); break;
                case "gift": Entry("Data/NPCGiftTastes", 1); break;
                case "quest": Entry("Data/Quests", 1); break;
                case "remove":
                    if (a.Count != 2) throw Usage();
                    // A null entry for the key goes into the change's Entries.
                    Change(new JsonObject { ["Action"] = "EditData", ["Target"] = Val(a[0]), ["Entries"] = new JsonObject { [Val(a[1])] = null } });
                    break;
                // Loads a file as the whole asset, and only the three-word form is accepted.
                case "image": Change(FromFile("Load", a.Count > 0 ? Val(a[0]) : "", false)); break;
                case "trigger":
                {
                    // trigger "id" "Trigger" = "action" ["action"…]
                    if (a.Count < 4 || !IsEq(2)) throw Usage();
                    // The words after '=' become the action list in order, and the entry's Id
                    // repeats its key.
                    var id = Val(a[0]);
                    var actions = new JsonArray(a.Skip(3).Select(x => (JsonNode?)Val(x)).ToArray());
                    Change(new JsonObject { ["Action"] = "EditData", ["Target"] = "Data/TriggerActions",
                        ["Entries"] = new JsonObject { [id] = new JsonObject { ["Id"] = id, ["Trigger"] = Val(a[1]), ["Actions"] = actions } } });
                    break;
                }
                case "item":
                {
                    // item "id" name "Name" price N [category N] [description "text"] [type "Basic"]
                    if (a.Count < 5 || a.Count % 2 == 0) throw Usage();
                    // The id is followed by keyword and value pairs, so the word count is odd.
                    // name and price are required, unknown keywords fail, and a given pair
                    // replaces a default or an earlier pair with the same keyword.
                    var id = Val(a[0]);
                    var data = new JsonObject { ["Name"] = id, ["Description"] = "", ["Type"] = "Basic", ["Category"] = -2 };
                    for (int k = 1; k < a.Count; k += 2)
                        data[a[k].Text switch
                        {
                            "name" => "DisplayName", "price" => "Price", "category" => "Category", "description" => "Description",
                            "type" => "Type", "texture" => "Texture", "index" => "SpriteIndex", "edibility" => "Edibility",
                            _ => throw Usage(),
                        }] = Json(a[k + 1]);
                    if (!data.ContainsKey("DisplayName") || !data.ContainsKey("Price")) throw Usage();
                    Change(new JsonObject { ["Action"] = "EditData", ["Target"] = "Data/Objects", ["Entries"] = new JsonObject { [id] = data } });
                    break;
                }
                case "shop":
                {
                    // shop "ShopId" sells "(O)id" [price N]
                    if (a.Count is not (3 or 5) || a[1].Text != "sells" || a.Count == 5 && a[3].Text != "price") throw Usage();
                    // Takes three or five words. The item id is both the entry key and its Id, and
                    // TargetField points the change into the named shop's Items list.
                    var item = Val(a[2]);
                    var entry = new JsonObject { ["Id"] = item, ["ItemId"] = item };
                    if (a.Count == 5) entry["Price"] = Json(a[4]);
                    Change(new JsonObject { ["Action"] = "EditData", ["Target"] = "Data/Shops",
                        ["TargetField"] = new JsonArray(Val(a[0]), "Items"), ["Entries"] = new JsonObject { [item] = entry } });
                    break;
                }
                case "option":
                {
                    // option Name = default [value…]
                    if (a.Count < 3 || !IsEq(1)) throw Usage();
                    // The first value is the default, and repeated values appear once in
                    // AllowValues. "option Mode = easy hard easy" gives AllowValues "easy, hard"
                    // and Default "easy". A name already used by an option or token is err.twice.
                    var name = Val(a[0]);
                    if (b.Options.Any(o => o.Name == name) || b.Tokens.Contains(name)) throw new Fault("err.twice|" + name);
                    var values = a.Skip(2).Select(Val).ToList();
                    b.Options.Add((name, new JsonObject { ["AllowValues"] = string.Join(", ", values.Distinct()), ["Default"] = values[0] }));
                    break;
                }
                case "token":
                {
                    // The value is stored as a variable, but the name is also registered as a
                    // token, so from then on $name reads as "{{name}}" rather than the stored
                    // value.
                    if (a.Count != 3 || !IsEq(1)) throw Usage();
                    var name = Val(a[0]);
                    if (b.Options.Any(o => o.Name == name) || b.Tokens.Contains(name)) throw new Fault("err.twice|" + name);
                    Set(name, Val(a[2]));
                    b.Tokens.Add(name);
                    break;
                }

                // --- world
                case "map": Change(FromFile("Load", MapName(a), false)); break;
                case "patch_image": Change(FromFile("EditImage", a.Count > 0 ? Val(a[0]) : "", false)); break;
                case "patch_map": Change(FromFile("EditMap", MapName(a), true)); break;
                case "warp":
                    // warp "From" x y "To" x y
                    if (a.Count != 6) throw Usage();
                    // 'warp "Farm" 10 5 "Town" 20 30' gives AddWarps ["10 5 Town 20 30"] on
                    // Maps/Farm. Only the source map gets the "Maps/" prefix, and coordinates are
                    // truncated to int.
                    Change(new JsonObject { ["Action"] = "EditMap", ["Target"] = MapName(a),
                        ["AddWarps"] = new JsonArray((JsonNode)$"{Int(a[1])} {Int(a[2])} {Val(a[3])} {Int(a[4])} {Int(a[5])}") });
                    break;
                case "sound":
                {
                    if (a.Count != 3 || !IsEq(1)) throw Usage();
                    var id = Val(a[0]);
                    // The file path must pass Safe. The doubled braces in the interpolated string
                    // produce the literal text {{AbsoluteFilePath: path}}.
                    var ogg = Safe(Val(a[2]));
                    Change(new JsonObject { ["Action"] = "EditData", ["Target"] = "Data/AudioChanges", ["Entries"] = new JsonObject
                    {
                        [id] = new JsonObject { ["Id"] = id, ["Category"] = "Sound", ["FilePaths"] = new JsonArray((JsonNode)$"{{{{AbsoluteFilePath: {ogg}}}}}") },
                    } });
                    break;
                }
                case "include": Change(new JsonObject { ["Action"] = "Include", ["FromFile"] = Safe(One()) }); break;

                // --- files of the package
                case "config": Ini(a, " = ", Usage); break;
                case "ini": Ini(a, "=", Usage); break;
                case "copy":
                    // Accepts "copy file" or "copy from to dest". Both paths must pass Safe, and
                    // the copy is only recorded in Copies.
                    if (a.Count == 1) b.Copies.Add((Safe(Val(a[0])), Safe(Val(a[0]))));
                    else if (a.Count == 3 && a[1].Text == "to") b.Copies.Add((Safe(Val(a[0])), Safe(Val(a[2]))));
                    else throw Usage();
                    break;
                case "write":
                    if (a.Count != 3 || !IsEq(1)) throw Usage();
                    // Replaces the whole text recorded for that path.
                    Write(Safe(Val(a[0])), Val(a[2]));
                    break;
                case "append":
                {
                    if (a.Count != 3 || !IsEq(1)) throw Usage();
                    var rel = Safe(Val(a[0]));
                    // Adds the text and a newline after the existing content, or after nothing
                    // when the path has not been written. The content comes from earlier writes in
                    // this build, not from disk.
                    Write(rel, Read(rel) + Val(a[2]) + "\n");
                    break;
                }
                case "json":
                {
                    // The value must parse as JSON and is written indented; the text "null" parses
                    // to null and is written as "null".
                    if (a.Count != 3 || !IsEq(1)) throw Usage();
                    var text = Val(a[2]);
                    JsonNode? node;
                    try { node = JsonNode.Parse(text); } catch (JsonException) { throw new Fault("err.json|" + text); }
                    Write(Safe(Val(a[0])), node?.ToJsonString(Pretty) ?? "null");
                    break;
                }
                case "jsonset":
                {
                    // jsonset "file" "a.b" = value
                    if (a.Count != 4 || !IsEq(2)) throw Usage();
                    var rel = Safe(Val(a[0]));
                    JsonObject root;
                    // Reads the text earlier written to this path, or "{}", and it must be a JSON
                    // object. Each dotted part but the last walks into an object, making a new one
                    // where the key is missing or holds something else. 'jsonset "c.json" "a.b" =
                    // 1' on {} writes {"a": {"b": 1}}.
                    try { root = JsonNode.Parse(Read(rel) ?? "{}") as JsonObject ?? throw new Fault("err.json|" + rel); }
                    catch (JsonException) { throw new Fault("err.json|" + rel); }
                    var keys = Val(a[1]).Split('.');
                    var node = root;
                    foreach (var key in keys[..^1]) node = node[key] as JsonObject ?? (JsonObject)(node[key] = new JsonObject());
                    node[keys[^1]] = Json(a[3]);
                    Write(rel, root.ToJsonString(Pretty));
                    break;
                }
                // A folder is recorded as a write with null data and a trailing slash, so "mkdir
                // assets/" and "mkdir assets" give the same path.
                case "mkdir": Write(Safe(One()).TrimEnd('/') + "/", null); break;

                default:
                    // Any other first word must be a defined function. It is called with each
                    // word's value as an argument, and its result is dropped.
                    if (!functions.ContainsKey(cmd)) throw new Fault("err.unknown|" + cmd);
                    Call(cmd, [.. a.Select(Val)]);
                    break;
            }
            return i;
        }

        /// <summary>if, then each "else if" and "else" block that follows it.</summary>
        int If(List<Line> list, int i)
        {
            // [2..] drops "if" and the rest is the condition. Each following sibling that is an
            // else or else-if block joins the chain. The first true branch runs, later conditions
            // are not evaluated, a plain else ends the chain, and a line that is not an else is
            // left to Block.
            bool done = Truthy(Eval(list[i].Text[2..]));
            if (done) Block(list[i].Body!);
            int j = i;
            while (j + 1 < list.Count && list[j + 1].Body is not null && ElseIf.Match(list[j + 1].Text) is { Success: true } e)
            {
                j++;
                if (!done && (!e.Groups[1].Success || Truthy(Eval(e.Groups[1].Value)))) { Block(list[j].Body!); done = true; }
                if (!e.Groups[1].Success) break;
            }
            return j;
        }

        /// <summary>One turn of a loop; false when the body breaks out.</summary>
        bool Turn(List<Line> body, ref int n)
        {
            // n counts the turns of this loop, and turn 10,001 is err.loop. loops is raised only
            // while the body runs, so break is accepted there. A Fault or Return passes up after
            // loops is restored.
            if (++n > MaxLoop) throw new Fault("err.loop");
            loops++;
            try { Block(body); return true; }
            catch (Break) { return false; }
            finally { loops--; }
        }

        /// <summary>What a for goes over: a..b (both ends in), a list, or the words of a text.</summary>
        List<string> Seq(string text)
        {
            // A range is recognized only in text without quotes. Both ends are evaluated and
            // truncated, so "1..3" gives 1, 2, 3, and a range whose end is below its start gives
            // nothing. The list stops at MaxLoop + 1 items, one more than Turn allows, so a range
            // that is too long ends in err.loop.
            if (!text.Contains('"') && Range.Match(text.Trim()) is { Success: true } r)
            {
                long from = (long)Num(Eval(r.Groups[1].Value)), to = (long)Num(Eval(r.Groups[2].Value));
                var all = new List<string>();
                for (long k = from; k <= to && all.Count <= MaxLoop; k++) all.Add(k.ToString(CultureInfo.InvariantCulture));
                return all;
            }
            // Other values give a list's elements through ElementText, or else the words of the
            // text split on spaces.
            var v = Text(Eval(text));
            return AsList(v) is { } list ? [.. list.Select(ElementText)] : [.. v.Split(' ', StringSplitOptions.RemoveEmptyEntries)];
        }

        public string Call(string name, List<string> args)
        {
            // len with exactly one argument is built in: it gives a list's element count or the
            // text's length, and it takes precedence over any function named len.
            if (name == "len" && args.Count == 1) return (AsList(args[0])?.Count ?? args[0].Length).ToString(CultureInfo.InvariantCulture);
            if (!functions.TryGetValue(name, out var f)) throw new Fault("err.unknown|" + name);
            if (calls >= MaxDepth) throw new Fault("err.deep|" + name);
            // Parameters are written into Vars, so anything the body calls can see them. Their
            // previous values are saved and restored afterwards, and a parameter that did not
            // exist before is removed. Missing arguments become "", extra arguments are ignored,
            // and other variables set in the body stay set.
            var saved = f.Params.Select(p => b.Vars.GetValueOrDefault(p)).ToList();
            for (int k = 0; k < f.Params.Count; k++) b.Vars[f.Params[k]] = k < args.Count ? args[k] : "";
            // loops is saved and zeroed so that break needs a loop of its own inside the function.
            int outerLoops = loops;
            loops = 0;
            calls++;
            // A body that ends without return gives "".
            try { Block(f.Body); return ""; }
            catch (Return r) { return r.Value; }
            finally
            {
                calls--;
                loops = outerLoops;
                for (int k = 0; k < f.Params.Count; k++)
                    if (saved[k] is { } v) b.Vars[f.Params[k]] = v; else b.Vars.Remove(f.Params[k]);
            }
        }

        /// <summary>method name op [arg…]: upper, lower, trim, len, reverse, sort, split "sep", join "sep", replace "a" "b".</summary>
        void Method(List<Tok> a, Func<Fault> usage)
        {
            // a[0] names the variable, which is read through Get and receives the result.
            if (a.Count < 2) throw usage();
            var name = a[0].Text;
            var v = Get(name);
            var x = a.Skip(2).Select(Val).ToList();
            // list is null when the value is not a JSON list; reverse, len and sort then work on
            // the text, or fault where a list is required.
            var list = AsList(v)?.Select(ElementText).ToList();
            string Made(IEnumerable<string> items) => new JsonArray(items.Select(Auto).ToArray()).ToJsonString(Compact);
            // The case is chosen by the operation and the number of arguments. sort orders
            // numerically when every element reads as a number, and otherwise by ordinal text.
            // split gives typed elements, so "1,a" split "," gives [1,"a"]. join and sort need a
            // list, and replace needs a non-empty search text.
            Set(name, (a[1].Text, x.Count) switch
            {
                ("upper", 0) => v.ToUpperInvariant(),
                ("lower", 0) => v.ToLowerInvariant(),
                ("trim", 0) => v.Trim(),
                ("len", 0) => (list?.Count ?? v.Length).ToString(CultureInfo.InvariantCulture),
                ("reverse", 0) => list is null ? new string([.. v.Reverse()]) : Made(Enumerable.Reverse(list)),
                ("sort", 0) when list is not null => Made(list.All(s => Number.IsMatch(s))
                    ? list.OrderBy(s => double.Parse(s, CultureInfo.InvariantCulture)) : list.Order(StringComparer.Ordinal)),
                ("split", 1) => Made(v.Split(x[0])),
                ("join", 1) when list is not null => string.Join(x[0], list),
                ("replace", 2) when x[0] != "" => v.Replace(x[0], x[1]),
                _ => throw usage(),
            });
        }

        /// <summary>config/ini "file" ["Section"] key = value: sets the key, in its section, in that file.</summary>
        void Ini(List<Tok> a, string sep, Func<Fault> usage)
        {
            // Takes four words without a section or five with one, and the second-to-last must be
            // a bare "=". The file's text comes from earlier writes in this build.
            if (a.Count is not (4 or 5) || a[^2] is not { Quoted: false, Text: "=" }) throw usage();
            var rel = Safe(Val(a[0]));
            var section = a.Count == 5 ? Val(a[1]) : null;
            var key = Val(a[^3]);
            var lines = (Read(rel) ?? "").Split('\n').ToList();
            // Dropping the empty entry after a trailing newline keeps the file from gaining a
            // blank line on each rewrite; an unwritten file becomes an empty list.
            if (lines[^1] == "") lines.RemoveAt(lines.Count - 1);
            // Without a section, the key is searched from the top down to the first section
            // header. A missing section is added at the end, after a blank line when the file
            // already has text.
            int head = section is null ? -1 : lines.FindIndex(s => s.Trim() == $"[{section}]");
            if (section is not null && head < 0)
            {
                if (lines.Count > 0) lines.Add("");
                lines.Add($"[{section}]");
                head = lines.Count - 1;
            }
            // The section runs until the next line that starts with '['. An existing key there is
            // replaced; otherwise the line goes after the section's last non-blank line. Setting
            // y=2 in A in "[A]", "x=1", "", "[B]" inserts "y=2" right after "x=1".
            int from = head + 1, end = lines.FindIndex(from, s => s.TrimStart().StartsWith('['));
            if (end < 0) end = lines.Count;
            // A line's key is the text before its first '=', trimmed.
            int at = lines.FindIndex(from, end - from, s => s.Contains('=') && s.Split('=')[0].Trim() == key);
            var text = key + sep + Val(a[^1]);
            if (at >= 0) lines[at] = text;
            else
            {
                while (end > from && lines[end - 1].Trim() == "") end--;
                lines.Insert(end, text);
            }
            Write(rel, string.Join('\n', lines) + "\n");
        }

        /// <summary>
        /// Gives the latest text recorded for the path, or null when the script has not written it
        /// or wrote a folder there.
        /// </summary>
        string? Read(string rel) => b.Writes.FindLast(x => x.Rel == rel).Data;

        void Write(string rel, string? data)
        {
            // A path written before is replaced where it stands, so it keeps its first position in
            // Writes.
            int k = b.Writes.FindIndex(x => x.Rel == rel);
            if (k >= 0) b.Writes[k] = (rel, data);
            else b.Writes.Add((rel, data));
        }

        void Change(JsonObject c)
        {
            // Each change gets its own copy of the active conditions, so later changes to when do
            // not alter it.
            if (when is not null) c["When"] = when.DeepClone();
            b.Changes.Add(c);
        }

        string MapName(List<Tok> a) => a.Count == 0 ? "" : Val(a[0]) is var m && m.StartsWith("Maps/") ? m : "Maps/" + m;

        /// <summary>
        /// Truncates toward zero; a value that is not a number faults.
        /// </summary>
        int Int(Tok t) => (int)Num(Val(t));

        /// <summary>A path inside the package, or an error.</summary>
        static string Safe(string rel) =>
            ProjectImport.Target(Path.Combine(Path.GetTempPath(), "modscript-probe"), rel) is null
                ? throw new Fault("err.path|" + rel) : rel.Replace('\\', '/');

        /// <summary>
        /// A missing variable gives a new empty list; an existing value that is not a list is
        /// err.type.
        /// </summary>
        JsonArray List(string name) => b.Vars.TryGetValue(name, out var v) ? AsList(v) ?? throw new Fault("err.type|" + name) : [];

        JsonObject Map(string name)
        {
            // A missing variable starts as an empty object; a value that is not a JSON object is
            // err.type.
            if (!b.Vars.TryGetValue(name, out var v)) return [];
            try { return JsonNode.Parse(v) as JsonObject ?? throw new Fault("err.type|" + name); }
            catch (JsonException) { throw new Fault("err.type|" + name); }
        }

        void Set(string name, string value)
        {
            // Every write through Set must be a whole valid name, so "for 1x in …" or "pop list
            // into a.b" fails as err.name.
            if (VarName.Match(name) is not { Success: true } m || m.Length != name.Length) throw new Fault("err.name|" + name);
            b.Vars[name] = value;
        }

        /// <summary>$name: an option or token is Content Patcher's {{name}}, else the variable's value.</summary>
        string Get(string name) =>
            b.Options.Any(o => o.Name == name) || b.Tokens.Contains(name) ? "{{" + name + "}}"
            : b.Vars.TryGetValue(name, out var v) ? v : throw new Fault("err.noVar|" + name);

        /// <summary>A word's value: quoted text filled, $name looked up, a bare word as it is.</summary>
        string Val(Tok t) => t.Quoted ? Fill(t.Text) : t.Text.Length > 1 && t.Text[0] == '$' ? Get(t.Text[1..]) : t.Text;

        /// <summary>A word as JSON: quoted text stays a string, a bare word reads as what it looks like.</summary>
        JsonNode? Json(Tok t) => t.Quoted ? JsonValue.Create(Fill(t.Text)) : Auto(Val(t));

        /// <summary>Quoted text with its escapes (\n \t \" \\ \$) and $names filled; an unknown $name stays, with a warning.</summary>
        public string Fill(string raw)
        {
            // A backslash makes the next character literal, except that n and t become a newline
            // and a tab; a lone trailing backslash is kept.
            var sb = new StringBuilder();
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (c == '\\' && i + 1 < raw.Length)
                {
                    c = raw[++i];
                    sb.Append(c switch { 'n' => '\n', 't' => '\t', _ => c });
                }
                else if (c == '$' && VarName.Match(raw, i + 1) is { Success: true } m)
                {
                    // A $name that is a variable, token or option is replaced through Get. An
                    // unknown name stays as written and adds a note at the current line instead of
                    // faulting. "Hi $who!" with who set to friend gives "Hi friend!".
                    if (b.Vars.ContainsKey(m.Value) || b.Tokens.Contains(m.Value) || b.Options.Any(o => o.Name == m.Value)) sb.Append(Get(m.Value));
                    else
                    {
                        b.Diags.Add(new Diag(line, "err.noVar|" + m.Value, true));
                        sb.Append('$').Append(m.Value);
                    }
                    // Moves past the name; the loop's own i++ has already accounted for the '$'.
                    i += m.Length;
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        public object Eval(string text)
        {
            // The whole text must be used up, so leftover tokens such as the 2 in "1 2" give
            // err.expr. The result is a double, a bool or a string.
            var e = new Expr(this, Lex(text));
            var v = e.Or();
            return e.End ? v : throw new Fault("err.expr|" + text.Trim());
        }

        static List<(char Kind, string Text)> Lex(string s)
        {
            var list = new List<(char, string)>();
            for (int i = 0; i < s.Length;)
            {
                if (char.IsWhiteSpace(s[i])) { i++; continue; }
                // '[' or '{' starts a JSON literal that runs to its matching bracket and is kept
                // whole as kind 'j'.
                if (s[i] is '[' or '{')
                {
                    int end = Closing(s, i);
                    list.Add(('j', s[i..end]));
                    i = end;
                    continue;
                }
                var m = Lexeme.Match(s, i);
                if (!m.Success || m.Length == 0) throw new Fault("err.expr|" + s.Trim());
                // The kinds are s string, v variable, n number, o operator and w word.
                list.Add((m.Groups["s"].Success ? 's' : m.Groups["v"].Success ? 'v' : m.Groups["n"].Success ? 'n' : m.Groups["o"].Success ? 'o' : 'w', m.Value));
                i += m.Length;
            }
            return list;
        }

        /// <summary>An expression: or, and, not, comparisons, + - * / %, unary minus, (…), calls, $names, literals.</summary>
        sealed class Expr(Run run, List<(char Kind, string Text)> t)
        {
            int p;

            public bool End => p >= t.Count;

            /// <summary>
            /// Only operator and word tokens match, so a quoted "and" or a $var never acts as a
            /// keyword.
            /// </summary>
            bool Is(string s) => p < t.Count && t[p].Kind is 'o' or 'w' && t[p].Text == s;

            Fault Bad() => new("err.expr|" + string.Join(' ', t.Select(x => x.Text)));

            /// <summary>
            /// Precedence from low to high: or, and, not, comparisons, + and -, * / %, unary minus,
            /// then atoms. Both sides of or and and are always evaluated, and the result is a bool.
            /// </summary>
            public object Or()
            {
                var a = And();
                while (Is("or")) { p++; var b = And(); a = Truthy(a) || Truthy(b); }
                return a;
            }

            object And()
            {
                var a = Not();
                while (Is("and")) { p++; var b = Not(); a = Truthy(a) && Truthy(b); }
                return a;
            }

            /// <summary>
            /// not binds more loosely than comparisons, so "not $a == 1" negates the whole
            /// comparison.
            /// </summary>
            object Not()
            {
                if (!Is("not")) return Compare();
                p++;
                return !Truthy(Not());
            }

            /// <summary>
            /// Takes at most one comparison, so "1 &lt; 2 &lt; 3" leaves "&lt; 3" over, and Eval
            /// rejects it as err.expr.
            /// </summary>
            object Compare()
            {
                var a = Sum();
                foreach (var op in new[] { "==", "!=", "<=", ">=", "<", ">" })
                {
                    if (!Is(op)) continue;
                    p++;
                    var b = Sum();
                    if (op is "==" or "!=") return Same(a, b) == (op == "==");
                    // Orders by number when both sides read as numbers and by ordinal text
                    // otherwise, so "10" > "9" is true and "b" > "a" is true.
                    int c = IsNum(a) && IsNum(b) ? Num(a).CompareTo(Num(b)) : string.CompareOrdinal(Text(a), Text(b));
                    return op switch { "<" => c < 0, ">" => c > 0, "<=" => c <= 0, _ => c >= 0 };
                }
                return a;
            }

            object Sum()
            {
                var a = Product();
                while (Is("+") || Is("-"))
                {
                    var op = t[p++].Text;
                    var b = Product();
                    // '+' adds when both sides read as numbers and joins text otherwise, so "a" +
                    // 1 gives "a1"; '-' always needs numbers.
                    a = op == "-" ? Num(a) - Num(b) : IsNum(a) && IsNum(b) ? Num(a) + Num(b) : Text(a) + Text(b);
                }
                return a;
            }

            object Product()
            {
                var a = Unary();
                while (Is("*") || Is("/") || Is("%"))
                {
                    var op = t[p++].Text;
                    double x = Num(a), y = Num(Unary());
                    // '/' or '%' by zero faults as err.zero; '%' keeps the sign of the left side,
                    // as in C#.
                    if (op != "*" && y == 0) throw new Fault("err.zero");
                    a = op == "*" ? x * y : op == "/" ? x / y : x % y;
                }
                return a;
            }

            object Unary()
            {
                if (!Is("-")) return Atom();
                p++;
                // Unary minus can repeat, so "--3" gives 3.
                return -Num(Unary());
            }

            object Atom()
            {
                if (End) throw Bad();
                var (kind, text) = t[p++];
                switch (kind)
                {
                    case 'n': return double.Parse(text, CultureInfo.InvariantCulture);
                    // The quotes are removed before Fill reads the escapes and $names.
                    case 's': return run.Fill(text[1..^1]);
                    case 'v': return run.Get(text[1..]);
                    case 'j':
                        // JSON literals are rewritten compactly, so [1,  2] becomes [1,2].
                        try { return JsonNode.Parse(text)?.ToJsonString(Compact) ?? "null"; }
                        catch (JsonException) { throw new Fault("err.json|" + text); }
                    case 'o' when text == "(":
                    {
                        var v = Or();
                        if (!Is(")")) throw Bad();
                        p++;
                        return v;
                    }
                    // A word followed by '(' is a call. Its arguments are full expressions
                    // separated by commas, evaluated and passed to Call as text.
                    case 'w' when Is("("):
                    {
                        p++;
                        var args = new List<string>();
                        while (!Is(")"))
                        {
                            args.Add(Text(Or()));
                            if (Is(",")) p++;
                            else if (!Is(")")) throw Bad();
                        }
                        p++;
                        return run.Call(text, args);
                    }
                    // Any other bare word is literal text, except true and false, which become
                    // bools; "$season == spring" compares with the text spring.
                    case 'w': return text is "true" or "false" ? text == "true" : text;
                }
                // Any other operator in a place where a value is expected, such as ")" or ",", is
                // err.expr.
                throw Bad();
            }
        }
    }
}
