/*
 * Builds a line-by-line semantic model of a mod script and answers editor queries from it:
 * go-to-definition, hover, references, rename, signature help, completion, lint, folding and
 * formatting. Read walks the lines top-down and finds fn, hook and native blocks by the
 * indentation of their closing brace. Body collects locals, loop variables and every identifier
 * inside those blocks, while unindented top-level let lines become shared variables. Resolve,
 * References and Lint depend on two dictionaries that Model builds lazily on first use and never
 * rebuilds, so a Model should not be changed after querying. Rename and Format re-parse their
 * output with ModxDoc.Parse and return the input unchanged when the result parses worse or
 * differs.
 */
using System.Text.RegularExpressions;
using ModLaunch.Core;
using ModScriptX;

namespace ModLaunch.Creator;

/// <summary>Семантика скрипта мода поверх построчного разбора: вниз по тексту, без полного AST.</summary>
public static partial class ModxInsight
{
    /// <summary>
    /// The declaration order matters. Rename treats Kind values up to Function (Shared, Function)
    /// as file-wide names, and Lint counts reads only for kinds up to Local, so reordering members
    /// changes both checks.
    /// </summary>
    public enum Kind { Shared, Function, Param, Local, Loop, Game, Builtin, Keyword, Event }

    public sealed record Symbol(string Name, Kind Kind, int Line, int Col, string Scope, string Detail)
    {
        /// <summary>Ключ имени: для своих переменных блока — область и имя, иначе вид и имя.</summary>
        public string Key => Kind is Kind.Local or Kind.Param or Kind.Loop
            ? Scope + ":" + Name : Kind + ":" + Name;
        /// <summary>Можно ли переименовать из окна: только свои имена, не события и не игра.</summary>
        public bool Renamable => Kind is Kind.Shared or Kind.Function or Kind.Param or Kind.Local or Kind.Loop;
    }

    /// <summary>Одно вхождение неключевого идентификатора.</summary>
    public sealed record Ref(int Line, int Col, string Name, string Scope, bool Write, bool Call);

    /// <summary>
    /// Any word in this set is never recorded as a Ref and cannot be a rename target.
    /// </summary>
    static readonly HashSet<string> Keywords = new(ModxDoc.Keywords.Concat(["var", "const", "elif"]), StringComparer.Ordinal);
    static readonly HashSet<string> Builtins = new(ModxDoc.Builtins, StringComparer.Ordinal);
    /// <summary>
    /// Header words start top-level directive lines. Read skips those lines, At reports these words
    /// as keywords, and Rename refuses them as new names.
    /// </summary>
    static readonly HashSet<string> Headers = new(["mod", "version", "author", "about", "game", "engine", "use"], StringComparer.Ordinal);

    /// <summary>Разобранный файл.</summary>
    public sealed class Model
    {
        /// <summary>Объявления, в порядке появления.</summary>
        public readonly List<Symbol> Symbols = [];
        /// <summary>Вхождения всех идентификаторов.</summary>
        public readonly List<Ref> Refs = [];
        /// <summary>Область каждой строки.</summary>
        public string[] Scope = [];
        /// <summary>Строки с return/break/continue.</summary>
        public readonly List<int> Exits = [];
        /// <summary>
        /// Text after CRLF is normalised to LF and split on '\n'. Index k holds line k+1, which is
        /// how every 1-based Line in Symbol, Ref and Issue is mapped back.
        /// </summary>
        public string[] Lines = [];
        /// <summary>Есть ли native-блоки: тогда неиспользуемые fn не трогаем.</summary>
        public bool HasNatives;

        // объявление ищется по имени за каждый идентификатор -- на 2000 строках уходят секунды
        Dictionary<string, Symbol>? _index;
        /// <summary>
        /// Both caches are filled on first access and never cleared, so Symbols or Refs added
        /// afterwards are not seen by Resolve or References.
        /// </summary>
        Dictionary<string, List<Ref>>? _uses;
        /// <summary>
        /// Keys are "S:name" for shared variables, "F:name" for functions and "L:scope:name" for
        /// block members. This lets Resolve look each candidate up directly instead of scanning
        /// Symbols for every reference.
        /// </summary>
        internal Dictionary<string, Symbol> Index
        {
            get
            {
                if (_index != null) return _index;
                Dictionary<string, Symbol> index = new(StringComparer.Ordinal);
                foreach (var s in Symbols)
                {
                    // Param, Local and Loop all share the "L:" prefix, so within one scope a
                    // parameter and a loop variable with the same name map to the same entry.
                    string key = s.Kind switch
                    {
                        Kind.Shared => "S:" + s.Name,
                        Kind.Function => "F:" + s.Name,
                        _ => "L:" + s.Scope + ":" + s.Name,
                    };
                    // TryAdd keeps the first declaration. For example, with two "fn award" blocks
                    // every call resolves to the earlier one.
                    index.TryAdd(key, s);
                }
                return _index = index;
            }
        }
        /// <summary>
        /// Groups every Ref under the Key of the symbol it resolves to. References for any symbol
        /// is then a single dictionary lookup. Unknown names share keys such as "Game:wave", so all
        /// their uses group together.
        /// </summary>
        internal Dictionary<string, List<Ref>> Uses
        {
            get
            {
                if (_uses != null) return _uses;
                Dictionary<string, List<Ref>> uses = new(StringComparer.Ordinal);
                foreach (var r in Refs)
                {
                    string key = Resolve(this, r).Key;
                    if (!uses.TryGetValue(key, out var list)) uses[key] = list = [];
                    list.Add(r);
                }
                return _uses = uses;
            }
        }
    }

    /// <summary>
    /// The whole line must be "fn name(params) {" with nothing after the brace. A trailing comment
    /// or a brace on the next line stops the line being read as a function. Group 1 is the indent,
    /// group 2 the name and group 3 the raw parameter text.
    /// </summary>
    [GeneratedRegex(@"^(\s*)fn\s+([\p{L}_][\p{L}\w]*)\s*\(([^)]*)\)\s*\{\s*$")] private static partial Regex FnStart();
    /// <summary>
    /// Group 2 selects hook or native, and group 3 is the event name or language name.
    /// </summary>
    [GeneratedRegex(@"^(\s*)(hook|native)\s+([\p{L}\w]+)\s*\{\s*$")] private static partial Regex BlockStart();
    /// <summary>
    /// Only the start of the line is checked, up to the '='. Group 1 is the declared name, and its
    /// Index is used as the declaration column.
    /// </summary>
    [GeneratedRegex(@"^\s*(?:let|var|const)\s+([\p{L}_][\p{L}\w]*)\s*=")] private static partial Regex LetLine();
    [GeneratedRegex(@"^\s*for\s+([\p{L}_][\p{L}\w]*)\s+in\s")] private static partial Regex ForLine();
    /// <summary>
    /// Group 1 is the first identifier of a statement that assigns to it or to a member or index of
    /// it. The final "\s+\S" alternative also matches any "word something" line, such as a say
    /// statement, which is why Body filters keywords and statement words out. "(?!=)" keeps
    /// comparisons like "a == b" from counting.
    /// </summary>
    [GeneratedRegex(@"^\s*(?:set\s+|add\s+)?([\p{L}_][\p{L}\w]*)[\p{L}\w.\[\]]*\s*(?:=(?!=)|\+=|-=|\*=|/=|\s+\S)")] private static partial Regex Assign();
    [GeneratedRegex(@"^[\p{L}_][\p{L}\w]*$")] private static partial Regex Ident();
    /// <summary>
    /// Counts leading whitespace characters, so a tab counts as one, the same as a space.
    /// </summary>
    static int Indent(string line) => line.Length - line.TrimStart().Length;

    /// <summary>Разобрать по строкам.</summary>
    public static Model Read(string text)
    {
        // The model keeps the normalised lines, so all columns refer to LF text without carriage
        // returns.
        Model m = new() { Lines = text.Replace("\r\n", "\n").Split('\n') };
        var lines = m.Lines;
        m.Scope = new string[lines.Length];
        for (int i = 0; i < lines.Length; i++)
        {
            // Lines outside any block, including block header lines themselves, keep the empty
            // scope.
            m.Scope[i] = "";
            var fn = FnStart().Match(lines[i]);
            // BlockStart is only tried when the line is not a function header, so only one of fn
            // and blk can succeed.
            var blk = fn.Success ? Match.Empty : BlockStart().Match(lines[i]);
            if (fn.Success || blk.Success)
            {
                // The block ends at the first later line that trims to "}" and is indented no
                // deeper than the header. With a header at indent 0, a nested "    }" is skipped
                // and a bare "}" closes the block. If no such line exists, end equals lines.Length
                // and the block runs to the end of the file.
                int indent = (fn.Success ? fn : blk).Groups[1].Value.Length;
                int end = i + 1;
                while (end < lines.Length && (lines[end].Trim() != "}" || Indent(lines[end]) > indent)) end++;
                string scope;
                if (fn.Success)
                {
                    string name = fn.Groups[2].Value;
                    scope = "fn:" + name;
                    string pars = fn.Groups[3].Value;
                    // Col is the name's index in the line, and Detail is rebuilt with ", "
                    // separators. For example, "fn award(n,unused)" becomes "fn award(n, unused)".
                    m.Symbols.Add(new(name, Kind.Function, i + 1, fn.Groups[2].Index, "", $"fn {name}({string.Join(", ", Split(pars))})"));
                    // Words reports columns relative to the parameter text, so adding the group's
                    // start index gives the column in the full line.
                    int at = fn.Groups[3].Index;
                    foreach (var (col, word, member, _, _) in Words(pars))
                        if (!member)
                            m.Symbols.Add(new(word, Kind.Param, i + 1, at + col, scope, $"{name}({string.Join(", ", Split(pars))})"));
                }
                else if (blk.Groups[2].Value == "native") { scope = "native"; m.HasNatives = true; }
                else scope = $"hook:{blk.Groups[3].Value}:{i + 1}";
                // Body lines and the closing-brace line get the block's scope. Min keeps an
                // unterminated block from indexing past the array.
                for (int k = i + 1; k < Math.Min(end + 1, lines.Length); k++) m.Scope[k] = scope;
                // Native bodies are never scanned, so they contribute no symbols or refs. Body
                // receives an exclusive end, which excludes the closing brace.
                if (scope != "native") Body(m, i + 1, Math.Min(end, lines.Length), scope);
                // The loop's i++ then continues after the closing brace, so a block header nested
                // inside a block is never treated as a new top-level block.
                i = end;
                continue;
            }
            string trimmed = lines[i].TrimStart();
            // The lowercase letters at the start of the line, such as "mod" in mod "X". Header
            // lines contribute neither symbols nor refs.
            string head = Regex.Match(trimmed, "^[a-z]+").Value;
            if (Headers.Contains(head) && !LetLine().IsMatch(trimmed)) continue;
            // общие переменные вне блоков: let score = 0
            var let = LetLine().Match(lines[i]);
            // Only unindented let/var/const lines outside blocks become shared variables. All
            // other top-level statements are ignored entirely.
            if (let.Success && Indent(lines[i]) == 0)
            {
                string name = let.Groups[1].Value;
                // A repeated top-level let keeps the first Symbol, but every such line still
                // records its refs and a write.
                if (!m.Symbols.Any(s => s.Kind == Kind.Shared && s.Name == name))
                    m.Symbols.Add(new(name, Kind.Shared, i + 1, let.Groups[1].Index, "", Code(lines[i]).Trim()));
                // Every other non-member, non-keyword word on the line becomes a read with the
                // empty scope, for example "base" in "let x = base * 2".
                foreach (var (col, word, member, call, _) in Words(lines[i]))
                    if (!member && !Keywords.Contains(word) && col != let.Groups[1].Index)
                        m.Refs.Add(new(i + 1, col, word, "", false, call));
                // The declared name is recorded as a write. For the first declaration it sits at
                // the symbol's own position, and References drops it there.
                m.Refs.Add(new(i + 1, let.Groups[1].Index, name, "", true, false));
            }
        }
        return m;
    }

    /// <summary>Тело блока: переменные, циклы и все идентификаторы.</summary>
    static void Body(Model m, int from, int to, string scope)
    {
        // from is the first body line index and to is exclusive, so the closing-brace line is not
        // scanned.
        for (int i = from; i < to; i++)
        {
            string raw = m.Lines[i];
            // Statement shapes are matched on the line without its trailing comment. Code only
            // cuts the end of the line, so columns found here match the columns Words reports on
            // the raw line.
            string line = Code(raw);
            string t = line.Trim();
            if (t == "") continue;
            // return counts only as a whole word: "return", "return x" and "return(x)" are exits,
            // but "returned = 1" is not. Exits stores 1-based lines, which Lint uses to find the
            // next statement.
            if (t == "break" || t == "continue" || (t.StartsWith("return", StringComparison.Ordinal)
                && (t.Length == 6 || (!char.IsLetterOrDigit(t[6]) && t[6] != '_')))) m.Exits.Add(i + 1);
            int? declared = null;               // позиция объявленного имени: это запись
            int? firstUse = null;               // x = 1 без объявления: тоже запись
            // The first declaration of a name in a scope wins. A let that reuses a parameter's
            // name adds no Local, so its uses resolve to the Param.
            if (LetLine().Match(line) is { Success: true } let)
            {
                declared = let.Groups[1].Index;
                if (!m.Symbols.Any(s => s.Kind == Kind.Local && s.Scope == scope && s.Name == let.Groups[1].Value)
                    && !m.Symbols.Any(s => s.Kind == Kind.Param && s.Scope == scope && s.Name == let.Groups[1].Value))
                    m.Symbols.Add(new(let.Groups[1].Value, Kind.Local, i + 1, let.Groups[1].Index, scope, t));
            }
            else if (ForLine().Match(line) is { Success: true } fl)
            {
                // Detail strips the trailing brace, so "for i in 1..3 {" is shown as "for i in
                // 1..3".
                declared = fl.Groups[1].Index;
                if (!m.Symbols.Any(s => s.Kind == Kind.Loop && s.Scope == scope && s.Name == fl.Groups[1].Value))
                    m.Symbols.Add(new(fl.Groups[1].Value, Kind.Loop, i + 1, fl.Groups[1].Index, scope, t.TrimEnd('{', ' ')));
            }
            else if (!t.StartsWith('}') && Assign().Match(line) is { Success: true } assign && !Keywords.Contains(assign.Groups[1].Value)
                && assign.Groups[1].Value is not ("say" or "log" or "call" or "if" or "while" or "return"))
                firstUse = assign.Groups[1].Index;
            // The Assign branch, applied only to lines not starting with '}', marks the target of
            // an undeclared assignment such as "gold = awrd(1, 2)" as a write. Lint relies on this
            // to skip typo checks for game names the script assigns.
            foreach (var (col, word, member, call, inStr) in Words(raw))
            {
                if (member || Keywords.Contains(word)) continue;
                // Write is true only for the word at the declared or assigned column. Names inside
                // string interpolation, such as {total}, are included here, which is how Rename
                // reaches them.
                m.Refs.Add(new(i + 1, col, word, scope, col == declared || col == firstUse, call));
            }
        }
    }

    /// <summary>
    /// An empty parameter list gives an empty array, so a zero-parameter function expects 0
    /// arguments.
    /// </summary>
    static string[] Split(string pars) => pars.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>Строка без комментария в конце: # в строке внутри кавычек оставляем.</summary>
    public static string Code(string line)
    {
        // Inside quotes a backslash skips the next character, so an escaped quote does not end the
        // string. For example, say "#1" # note is cut to say "#1" followed by a space.
        bool inStr = false;
        for (int i = 0; i < line.Length; i++)
        {
            if (line[i] == '\\' && inStr) { i++; continue; }
            if (line[i] == '"') inStr = !inStr;
            else if (line[i] == '#' && !inStr) return line[..i];
        }
        return line;
    }

    /// <summary>Идентификаторы строки с позицией; имена внутри строк и комментариев не считаются.</summary>
    public static IEnumerable<(int Col, string Name, bool Member, bool Call, bool InString)> Words(string line)
    {
        // inStr with interp 0 means plain string text. interp 1 means inside a {expression} hole,
        // where identifiers are reported again.
        bool inStr = false;
        int interp = 0;                          // глубина {выражения} внутри строки
        for (int i = 0; i < line.Length;)
        {
            char c = line[i];
            // Plain string text is skipped character by character. The only things looked for are
            // the closing quote and a '{' that opens an interpolation.
            if (inStr && interp == 0)
            {
                if (c == '\\') { i += 2; continue; }
                if (c == '"') inStr = false;
                else if (c == '{')
                {
                    // "{{" is an escaped brace and does not open an interpolation.
                    if (i + 1 < line.Length && line[i + 1] == '{') { i += 2; continue; }
                    interp = 1;
                }
                i++;
                continue;
            }
            // Depth is only 0 or 1, so the first '}' inside a hole always returns to plain string
            // text.
            if (inStr && c == '}') { interp = 0; i++; continue; }   // закрылась интерполяция
            // A '#' outside strings starts a comment and ends the scan. Inside an interpolation
            // hole inStr is still true, so the scan continues.
            if (!inStr && c == '#') yield break;
            if (c == '"' && !inStr) { inStr = true; i++; continue; }
            // A number is consumed together with any letters, underscores and ".digit" parts. Thus
            // 1280x720 and 0.25 produce no identifiers. In "1..3" the scan stops at the first dot
            // because the next character is not a digit.
            if (char.IsDigit(c))                 // так 1280x720 целиком и только
            {
                while (i < line.Length && (char.IsLetterOrDigit(line[i]) || line[i] == '_'
                    || (line[i] == '.' && i + 1 < line.Length && char.IsDigit(line[i + 1])))) i++;
                continue;
            }
            if (!char.IsLetter(c) && c != '_') { i++; continue; }
            int start = i;
            while (i < line.Length && (char.IsLetterOrDigit(line[i]) || line[i] == '_')) i++;
            // Looks back past spaces for a single '.'. In "a.b" the b is a member, but in "1..n"
            // the n is not, because the dot is part of the range "..".
            int p = start - 1;
            while (p >= 0 && line[p] == ' ') p--;
            // Member words are dropped by all callers, so property names after a dot never become
            // refs or symbols.
            bool member = p >= 0 && line[p] == '.' && (p <= 0 || line[p - 1] != '.');
            int q = i;
            while (q < line.Length && line[q] == ' ') q++;
            // The word counts as a call when the next non-space character is '('. InString reports
            // whether it sat inside an interpolation hole.
            yield return (start, line[start..i], member, q < line.Length && line[q] == '(', inStr);
        }
    }

    /// <summary>Куда это указывает: своя переменная, общая, игровое имя или встроенная функция.</summary>
    public static Symbol Resolve(Model m, Ref r)
    {
        // Lookup order: a local of the ref's own scope, a function if the ref is a call, a shared
        // variable, a builtin, any function, and otherwise a game name. A local therefore hides a
        // function even when called, and a shared variable hides a builtin of the same name.
        var idx = m.Index;
        if (r.Scope != "" && idx.TryGetValue("L:" + r.Scope + ":" + r.Name, out var local)) return local;
        if (r.Call && idx.TryGetValue("F:" + r.Name, out var fn)) return fn;
        if (idx.TryGetValue("S:" + r.Name, out var shared)) return shared;
        // Builtin and Game symbols are created fresh on each call, so callers compare them by Key,
        // never by reference.
        if (Builtins.Contains(r.Name)) return new(r.Name, Kind.Builtin, 0, 0, "", r.Name);
        if (idx.TryGetValue("F:" + r.Name, out var any)) return any;
        return new(r.Name, Kind.Game, 0, 0, "", r.Name);
    }

    /// <summary>Имя под курсором: ключевое слово и событие тоже считаем.</summary>
    public static Symbol? At(Model m, int line, int col)
    {
        // Declarations are checked first. The end bound is inclusive, so a cursor just after the
        // name still hits it. line is 1-based and col is 0-based.
        var hit = m.Symbols.FirstOrDefault(s => s.Line == line && col >= s.Col && col <= s.Col + s.Name.Length);
        if (hit != null) return hit;
        var use = m.Refs.FirstOrDefault(r => r.Line == line && col >= r.Col && col <= r.Col + r.Name.Length);
        if (use != null) return Resolve(m, use);
        // Keywords, headers and hook event names are never stored as refs because header lines are
        // not scanned, so they are found by rescanning the raw line.
        if (line < 1 || line > m.Lines.Length) return null;
        string raw = m.Lines[line - 1];
        foreach (var (c, word, _, _, _) in Words(raw))
        {
            if (col < c || col > c + word.Length) continue;
            // An event is reported only when the line starts with "hook <word>" and the word is a
            // known event.
            if (Regex.IsMatch(raw, @"^\s*hook\s+" + Regex.Escape(word) + @"\b") && ModxDoc.Events.Contains(word))
                return new(word, Kind.Event, 0, 0, "", word);
            if (Keywords.Contains(word) || Headers.Contains(word)) return new(word, Kind.Keyword, 0, 0, "", word);
        }
        return null;
    }

    /// <summary>Все вхождения: объявление и каждая ссылка.</summary>
    public static List<(int Line, int Col, int Length, bool Write)> References(Model m, Symbol s)
    {
        List<(int, int, int, bool)> all = [];
        if (s.Line > 0) all.Add((s.Line, s.Col, s.Name.Length, true));
        foreach (var r in m.Uses.GetValueOrDefault(s.Key) ?? [])
            if (r.Line != s.Line || r.Col != s.Col) all.Add((r.Line, r.Col, r.Name.Length, r.Write));
        return all.OrderBy(x => x.Item1).ThenBy(x => x.Item2).ToList();
    }

    /// <summary>Переименование с проверкой коллизий; Text = null — нельзя, причина в Error.</summary>
    public static (string? Text, string? Error) Rename(string text, Symbol s, string name)
    {
        name = name.Trim();
        // Errors are returned as key strings, and Text stays null whenever Error is set.
        if (!s.Renamable) return (null, "v19.rename.fixed");
        if (!Ident().IsMatch(name)) return (null, "v19.rename.bad");
        // Renaming to the same name returns the text unchanged with no error.
        if (name == s.Name) return (text, null);
        if (Keywords.Contains(name) || Builtins.Contains(name) || Headers.Contains(name) || ModxDoc.Events.Contains(name))
            return (null, "v19.rename.reserved");
        // The text is re-read, so the Symbol only needs to come from a model of the same text.
        // References finds its uses through Key, Line and Col, not through object identity.
        var m = Read(text);
        // у функций и общих переменных имя одно на всю игру, а у своих -- внутри блока
        bool global = s.Kind is Kind.Function or Kind.Shared;
        // Functions and shared variables conflict with any occurrence or declaration of the new
        // name anywhere. A block member conflicts with occurrences in its own scope, occurrences
        // resolving to a shared variable or function, and declarations in its scope or at top
        // level. For example, renaming total to reward is refused because reward is shared.
        bool taken = global
            ? m.Refs.Any(r => r.Name == name) || m.Symbols.Any(x => x.Name == name)
            : m.Refs.Any(r => r.Name == name && (r.Scope == s.Scope || Resolve(m, r).Kind <= Kind.Function))
              || m.Symbols.Any(x => x.Name == name && (x.Scope == s.Scope || x.Scope == ""));
        if (taken) return (null, "v19.rename.taken");
        var refs = References(m, s);
        // The copy keeps the model's Lines untouched while edited lines are built.
        var lines = (string[])m.Lines.Clone();
        foreach (var ln in refs.GroupBy(x => x.Line))
        {
            string line = lines[ln.Key - 1];
            // Occurrences on a line are replaced from right to left, so earlier columns stay valid
            // when the name's length changes. For "total + total" to "amount", column 8 is
            // replaced before column 0.
            foreach (var (_, col, len, _) in ln.OrderByDescending(x => x.Col))
                line = line[..col] + name + line[(col + len)..];
            lines[ln.Key - 1] = line;
        }
        // Lines are joined with '\n', so CRLF input comes back with LF line endings.
        string result = string.Join('\n', lines);
        // переименование не должно добавлять ошибок и терять hook или fn
        var before = ModxDoc.Parse(text);
        var after = ModxDoc.Parse(result);
        // The rename is refused if it adds a non-warning diagnostic or changes the number of hooks
        // or functions that ModxDoc.Parse finds.
        if (after.Diags.Count(d => !d.Warning) > before.Diags.Count(d => !d.Warning)
            || after.Hooks.Count != before.Hooks.Count || after.Functions.Count != before.Functions.Count)
            return (null, "v19.rename.broke");
        return (result, null);
    }

    /// <summary>Описание встроенной функции: подпись, кратко, что делает.</summary>
    public static (string Sig, string Doc) BuiltinDoc(string name)
    {
        // Uses the localized text under "v15.ms.fn.<name>" when it exists, otherwise "name()".
        string key = "v15.ms.fn." + name;
        string s = I18n.Has(key) ? I18n.T(key) : name + "()";
        // Splits at the first " — ", or failing that at the first ": ". The +2 skips the
        // separator's first two characters, and Trim and TrimStart remove what remains. With no
        // separator, or one at position 0, the signature is name() and the whole text becomes the
        // doc.
        int cut = s.IndexOf(" — ", StringComparison.Ordinal);
        if (cut < 0) cut = s.IndexOf(": ", StringComparison.Ordinal);
        return cut > 0 ? (s[..cut].Trim(), s[(cut + 2)..].Trim().TrimStart('—', ' ')) : (name + "()", s);
    }

    /// <summary>Комментарий-документация над строкой: подряд идущие строки начиная с #.</summary>
    static string DocAbove(Model m, int line)
    {
        // line is the 1-based declaration line, so line - 2 is the index of the line directly
        // above. Rows are collected upward while they start with '#', and a blank line stops the
        // search.
        List<string> rows = [];
        for (int k = line - 2; k >= 0; k--)
        {
            string t = m.Lines[k].Trim();
            if (!t.StartsWith('#')) break;
            rows.Insert(0, t.TrimStart('#').Trim());
        }
        return string.Join(" ", rows).Trim();
    }

    /// <summary>
    /// Returns a title and body for the symbol under the cursor, or null. Functions and shared
    /// variables also show their doc comment, and the counts exclude the declaration.
    /// </summary>
    public static (string Title, string Doc)? Hover(Model m, int line, int col)
    {
        var s = At(m, line, col);
        if (s == null) return null;
        switch (s.Kind)
        {
            case Kind.Builtin:
                // The builtin's own description is followed by a fixed note on a second line.
                var (sig, doc) = BuiltinDoc(s.Name);
                return (sig, doc + "\n" + I18n.T("v19.hover.builtin"));
            case Kind.Keyword:
                // A keyword shows its own text when one exists, otherwise a generic keyword text.
                return (s.Name, I18n.Has("v15.ms.kw." + s.Name) ? I18n.T("v15.ms.kw." + s.Name) : I18n.T("v19.hover.keyword"));
            case Kind.Event:
                return ("hook " + s.Name, I18n.T("v19.event." + s.Name));
            case Kind.Function:
            {
                string d = DocAbove(m, s.Line);
                // The named values line and n fill placeholders in the localized text. n is the
                // number of uses besides the declaration.
                return (s.Detail, (d == "" ? "" : d + "\n") + I18n.T("v19.hover.fn", ("line", s.Line), ("n", Count(m, s))));
            }
            case Kind.Shared:
            {
                string d = DocAbove(m, s.Line);
                return (s.Detail, (d == "" ? "" : d + "\n") + I18n.T("v19.hover.shared", ("line", s.Line), ("n", Count(m, s))));
            }
            case Kind.Param:
                // For a parameter Detail holds the owning signature, such as "award(n, unused)",
                // shown as the function it belongs to.
                return (s.Name, I18n.T("v19.hover.param", ("fn", s.Detail)));
            case Kind.Local:
                return (s.Detail, I18n.T("v19.hover.local", ("where", Where(s.Scope)), ("line", s.Line), ("n", Count(m, s))));
            case Kind.Loop:
                return (s.Detail, I18n.T("v19.hover.loop", ("where", Where(s.Scope))));
            default:
                return (s.Name, I18n.T("v19.hover.game", ("n", Count(m, s))));
        }
    }

    /// <summary>
    /// Every entry of References except the declaration itself.
    /// </summary>
    static int Count(Model m, Symbol s) => References(m, s).Count(x => x.Line != s.Line || x.Col != s.Col);
    /// <summary>
    /// "fn:award" becomes "fn award" and "hook:tick:16" becomes "hook tick". Other scopes, such as
    /// "native", are returned unchanged.
    /// </summary>
    public static string Where(string scope)
        => scope.Split(':') is ["fn", var f] ? "fn " + f : scope.Split(':') is ["hook", var h, _] ? "hook " + h : scope;

    /// <summary>Какой параметр сейчас вводится: функция + индекс, если курсор внутри скобок вызова.</summary>
    public static (string Name, string[] Params, int Index, string Doc)? Signature(Model m, string line, int col)
    {
        // col is clamped to the line length. A cursor inside a string, detected by an odd number
        // of quotes before it, gives no help.
        col = Math.Min(col, line.Length);
        int close = 0, comma = 0;
        if (line[..col].Count(c => c == '"') % 2 == 1) return null;
        // Scans backward, counting unmatched closing brackets and skipping string literals. Commas
        // count only at depth 0. In "f(g(a, b), |" the comma inside g is ignored, so the index is
        // 1.
        for (int i = col - 1; i >= 0; i--)
        {
            char c = line[i];
            if (c == '"') { do i--; while (i >= 0 && line[i] != '"'); continue; }
            if (c == ')' || c == ']') close++;
            else if (c == '[') { if (close == 0) return null; close--; }
            else if (c == '(')
            {
                // A '(' matched by a later ')' belongs to a nested call and is skipped.
                if (close > 0) { close--; continue; }
                int end = i;
                while (end > 0 && line[end - 1] == ' ') end--;
                // The function name is the identifier right before the unmatched '(', ignoring
                // spaces between them. If there is no identifier, it is not a call.
                int start = end;
                while (start > 0 && (char.IsLetterOrDigit(line[start - 1]) || line[start - 1] == '_')) start--;
                if (start == end) return null;
                string name = line[start..end];
                var fn = m.Symbols.FirstOrDefault(s => s.Kind == Kind.Function && s.Name == name);
                if (fn != null)
                {
                    // The parameter list is taken from between the parentheses of the Detail
                    // signature, for example "n, unused" from "fn award(n, unused)".
                    string pars = Regex.Match(fn.Detail, @"\((.*)\)").Groups[1].Value;
                    return (name, Split(pars), comma, DocAbove(m, fn.Line));
                }
                if (Builtins.Contains(name))
                {
                    var (sig, doc) = BuiltinDoc(name);
                    // Builtin parameters come from the signature part of BuiltinDoc.
                    return (name, Split(Regex.Match(sig, @"\((.*)\)").Groups[1].Value), comma, doc);
                }
                return null;
            }
            else if (c == ',' && close == 0) comma++;
        }
        return null;
    }

    /// <summary>Подсказки по смыслу строки: только то, что подставится в хоть одну игру.</summary>
    public static List<Item> Complete(Model m, int line, int col)
    {
        // A line number out of range gives an empty line, and pre is the text before the cursor.
        string raw = line >= 1 && line <= m.Lines.Length ? m.Lines[line - 1] : "";
        string pre = raw[..Math.Min(col, raw.Length)];
        List<Item> items = [];
        if (pre.TrimStart().StartsWith('#')) return items;   // в комментарии подсказывать нечего
        // Escaped characters are removed before counting quotes, so \" does not toggle the string
        // state.
        int quotes = Regex.Replace(Code(pre), @"\\.", "").Count(c => c == '"');   // внутри строки ли курсор (\" — не кавычка)
        // Text cut short by a '#' comment is also treated as inside a string, so only an open
        // interpolation hole can allow suggestions there.
        bool inStr = Code(pre).Length < pre.Length || quotes % 2 == 1;
        string scope = line >= 1 && line <= m.Scope.Length ? m.Scope[line - 1] : "";
        // native-блоки редактором не разбираются: тут никакие подсказки не нужны
        if (scope == "native") return items;
        // The following context-specific lists replace all other suggestions: events after "hook",
        // languages after "native", pieces inside use "…", and targets after "engine".
        if (Regex.IsMatch(pre, @"^\s*hook\s+\w*$"))
            return ModxDoc.Events.Select(e => new Item(e, e, I18n.T("v19.event." + e), Kind.Event, 5)).ToList();
        if (Regex.IsMatch(pre, @"^\s*native\s+\w*$"))
            return ModxDoc.Languages.Select(l => new Item(l, l, I18n.T("v19.native.lang"), Kind.Keyword, 5)).ToList();
        // Piece items insert the title plus the closing quote.
        if (Regex.IsMatch(pre, @"^use\s+""[^""]*$"))
            return Pieces.All().Select(p => new Item(p.Title, p.Title + "\"",
                p.Free ? I18n.T("v21.piece.free") + " · " + p.About : I18n.T("v21.piece.bought", ("seller", p.Seller)),
                Kind.Function, 6)).ToList();
        if (Regex.IsMatch(pre, @"^\s*engine\s+[\w-]*$"))
            return ModScriptX.Target.All.Select(t => new Item(t.Id, t.Id, t.Title + " · " + t.Language, Kind.Keyword, 5)).ToList();
        if (inStr)
        {
            // Inside a string, names are offered only in an open {…} hole, meaning the last '{'
            // comes after the last '}' and the last quote.
            int hole = pre.LastIndexOf('{');
            if (hole < 0 || pre.LastIndexOf('}') > hole || pre.LastIndexOf('"') > hole) return items;
        }
        else if (Regex.IsMatch(pre, @"\.\s*[\p{L}\w]*$") && !Regex.IsMatch(pre, @"\.\.\s*[\p{L}\w]*$")) return items;
        // head means the cursor is still on the first word of a statement, where snippets and
        // statement keywords fit.
        bool head = !inStr && Regex.IsMatch(pre, @"^\s*[\p{L}\w]*$");
        bool top = scope == "";
        // Members of the current block come first with priority 6. Shared variables get 5,
        // functions 4, game names already used in the file 3, builtins 2, and plain keywords 1.
        foreach (var s in m.Symbols.Where(s => s.Kind is Kind.Param or Kind.Loop or Kind.Local && s.Scope == scope && scope != ""))
            items.Add(new(s.Name, s.Name, s.Kind == Kind.Param ? I18n.T("v19.kind.param") : s.Detail, s.Kind, 6));
        foreach (var s in m.Symbols.Where(s => s.Kind == Kind.Shared))
            items.Add(new(s.Name, s.Name, s.Detail, Kind.Shared, 5));
        // игровые имена, которые уже встречаются в файле
        foreach (string b in m.Refs.Where(r => !r.Call).Select(r => Resolve(m, r))
            .Where(s => s.Kind == Kind.Game).Select(s => s.Name).Distinct())
            items.Add(new(b, b, I18n.T("v19.kind.game"), Kind.Game, 3));
        if (!inStr)
        {
            // Functions and builtins insert their name followed by "($0)".
            foreach (var f in m.Symbols.Where(s => s.Kind == Kind.Function))
                items.Add(new(f.Name, f.Name + "($0)", f.Detail, Kind.Function, 4));
            foreach (string b in ModxDoc.Builtins)
            {
                var (sig, doc) = BuiltinDoc(b);
                items.Add(new(b, b + "($0)", sig + " — " + doc, Kind.Builtin, 2));
            }
            if (head)
            {
                // At top level only the hook, fn and native snippets are offered. Inside a block
                // only the other snippets are offered.
                foreach (var (label, snippet, key) in Snippets)
                    if (top ? label is "hook" or "fn" or "native" : label is not ("hook" or "fn" or "native"))
                        items.Add(new(label, snippet, I18n.T(key), Kind.Keyword, top ? 7 : 3, true));
                foreach (string s in top ? ["let", "mod", "version", "author", "about", "engine"] : Statements)
                    items.Add(new(s, s + " ", I18n.Has("v15.ms.kw." + s) ? I18n.T("v15.ms.kw." + s) : "", Kind.Keyword, 1));
            }
            else
                foreach (string s in new[] { "and", "or", "not", "true", "false", "null", "in" })
                    items.Add(new(s, s + " ", I18n.Has("v15.ms.kw." + s) ? I18n.T("v15.ms.kw." + s) : "", Kind.Keyword, 1));
        }
        // Items with the same label and snippet flag are collapsed, keeping the first added. A
        // local gold and a shared gold therefore show once, as the local.
        return items.DistinctBy(i => (i.Label, i.Snippet)).ToList();
    }

    /// <summary>
    /// Each entry holds a label, insert text with ${placeholder} fields, and the localization key
    /// of its description.
    /// </summary>
    static readonly (string, string, string)[] Snippets =
    [
        ("hook", "hook ${start} {\n    \n}", "v19.snip.hook"),
        ("fn", "fn ${name}() {\n    \n}", "v19.snip.fn"),
        ("if", "if ${condition} {\n    \n}", "v19.snip.if"),
        ("ifelse", "if ${condition} {\n    \n} else {\n    \n}", "v19.snip.ifelse"),
        ("for", "for ${i} in 1..10 {\n    \n}", "v19.snip.for"),
        ("foreach", "for ${item} in items {\n    \n}", "v19.snip.foreach"),
        ("while", "while ${condition} {\n    \n}", "v19.snip.while"),
        ("native", "native ${csharp} {\n    \n}", "v19.snip.native"),
        ("say", "say \"${text}\"", "v19.snip.say"),
    ];
    /// <summary>
    /// Keywords offered at the start of a statement inside a block.
    /// </summary>
    static readonly string[] Statements = ["let", "set", "add", "say", "log", "call", "if", "while", "for", "return", "break", "continue"];

    /// <summary>
    /// Edit distance between two strings. Strings whose lengths differ by more than 2 get 99 at
    /// once, since Closest never accepts a distance above 2.
    /// </summary>
    static int Distance(string a, string b)
    {
        if (Math.Abs(a.Length - b.Length) > 2) return 99;
        var d = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) d[j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            // d holds the previous row. prev carries the diagonal value before d[j] is
            // overwritten, so one array is enough. For example, "awrd" to "award" is 1.
            int prev = d[0]; d[0] = i;
            for (int j = 1; j <= b.Length; j++)
            {
                int cur = d[j];
                d[j] = Math.Min(Math.Min(d[j] + 1, d[j - 1] + 1), prev + (a[i - 1] == b[j - 1] ? 0 : 1));
                prev = cur;
            }
        }
        return d[b.Length];
    }

    /// <summary>
    /// Names longer than 5 characters accept distance 2, shorter ones 1, and the comparison ignores
    /// case. Ties are broken by the longer shared prefix. An exact match of the name itself is
    /// never suggested.
    /// </summary>
    static string? Closest(string name, IEnumerable<string> known)
    {
        int limit = name.Length > 5 ? 2 : 1;
        return known.Where(k => k != name).Select(k => (k, d: Distance(name.ToLowerInvariant(), k.ToLowerInvariant())))
            .Where(x => x.d <= limit).OrderBy(x => x.d).ThenByDescending(x => Prefix(name, x.k)).Select(x => x.k).FirstOrDefault();
    }

    /// <summary>
    /// Number of leading characters the two strings share, ignoring case.
    /// </summary>
    static int Prefix(string a, string b)
    {
        int n = 0;
        while (n < a.Length && n < b.Length && char.ToLowerInvariant(a[n]) == char.ToLowerInvariant(b[n])) n++;
        return n;
    }

    /// <summary>Число аргументов в скобках (0 — пустые, -1 — скобки не закрыты). Скобки и кавычки внутри не считаются.</summary>
    static int Args(string line, int open)
    {
        // open is the index of '('. Any closing bracket lowers depth, and reaching depth 0 ends
        // the count. Examples: "awrd(1, 2)" gives 2, "f( )" gives 0, and an unclosed "f(1," gives
        // -1.
        int depth = 0, args = 0;
        bool any = false;
        for (int i = open; i < line.Length; i++)
        {
            char c = line[i];
            // A string literal is skipped whole and counts as argument content.
            if (c == '"') { do i++; while (i < line.Length && line[i] != '"'); any = true; continue; }
            // Nested brackets of any kind, and any opener other than the outer '(', count as
            // content.
            if (c == '(' || c == '[' || c == '{') { if (depth++ > 0 || c != '(') any = true; continue; }
            if (c == ')' || c == ']' || c == '}') { if (--depth == 0) return any ? args + 1 : 0; continue; }
            if (c == ',' && depth == 1) args++;
            else if (!char.IsWhiteSpace(c)) any = true;
        }
        return -1;
    }

    /// <summary>Ошибки по смыслу: опечатка в имени, неверное число аргументов, недостижимые операторы.</summary>
    public static List<Issue> Lint(Model m)
    {
        // Returns warnings and errors with 1-based lines and 0-based columns. written holds every
        // name assigned anywhere, so a game name the script sets is never reported as a typo.
        List<Issue> issues = [];
        var funcs = m.Symbols.Where(s => s.Kind == Kind.Function).ToList();
        var written = m.Refs.Where(r => r.Write).Select(r => r.Name).ToHashSet();
        foreach (var r in m.Refs)
        {
            var sym = Resolve(m, r);
            // A call that resolves to neither a function nor a builtin is reported only when a
            // close enough function or builtin name exists. Other unknown calls stay silent.
            if (r.Call && sym.Kind is not (Kind.Function or Kind.Builtin))
            {
                if (Closest(r.Name, funcs.Select(f => f.Name).Concat(ModxDoc.Builtins)) is { } fix)
                    issues.Add(new(r.Line, r.Col, r.Name.Length, I18n.T("v19.lint.unknownFn", ("name", r.Name), ("fix", fix)), true, fix));
            }
            else if (r.Call && sym.Kind == Kind.Function)
            {
                // Arity check: the arguments in the first '(' after the name are compared with the
                // declared parameter count. Too many arguments is reported as an error and too few
                // as a warning.
                string raw = m.Lines[r.Line - 1];
                int open = raw.IndexOf('(', r.Col + r.Name.Length);
                int want = Split(Regex.Match(sym.Detail, @"\((.*)\)").Groups[1].Value).Length;
                if (open >= 0 && Args(raw, open) is var got && got >= 0 && got != want)
                    issues.Add(new(r.Line, r.Col, r.Name.Length, I18n.T(got > want ? "v19.lint.tooMany" : "v19.lint.tooFew",
                        ("name", r.Name), ("want", want), ("got", got)), got < want));
            }
            else if (sym.Kind == Kind.Game && !r.Write && !written.Contains(r.Name) && r.Name.Length >= 4)
            {
                // Reads of unknown names with at least 4 characters that are never written are
                // checked against variables of the same block and shared variables. For example,
                // rewrd in the hook matches reward.
                var vars = m.Symbols.Where(x => x.Kind is Kind.Shared or Kind.Param or Kind.Local or Kind.Loop && (x.Scope == r.Scope && r.Scope != "" || x.Kind == Kind.Shared))
                    .Select(x => x.Name);
                if (Closest(r.Name, vars) is { } fix)
                    issues.Add(new(r.Line, r.Col, r.Name.Length, I18n.T("v19.lint.typo", ("name", r.Name), ("fix", fix)), true, fix));
            }
        }
        foreach (var s in m.Symbols)
        {
            // uses counts reads only, since declarations and assignments are writes. Kinds after
            // Local, including loop variables, get 1 and are never reported as unused.
            int uses = s.Kind <= Kind.Local ? References(m, s).Count(x => !x.Item4) : 1;
            if (s.Kind == Kind.Local && uses == 0) issues.Add(new(s.Line, s.Col, s.Name.Length, I18n.T("v19.lint.unused", ("name", s.Name)), true));
            else if (s.Kind == Kind.Param && uses == 0) issues.Add(new(s.Line, s.Col, s.Name.Length, I18n.T("v19.lint.unusedParam", ("name", s.Name)), true));
            else if (s.Kind == Kind.Function && uses == 0 && !m.HasNatives)
                issues.Add(new(s.Line, s.Col, s.Name.Length, I18n.T("v19.lint.uncalled", ("name", s.Name)), true));
            // Also reports a local that has the same name as a shared variable.
            if (s.Kind == Kind.Local && m.Symbols.Any(x => x.Kind == Kind.Shared && x.Name == s.Name))
                issues.Add(new(s.Line, s.Col, s.Name.Length, I18n.T("v19.lint.shadow", ("name", s.Name)), true));
        }
        // For each exit line, the first following non-empty statement is reported as unreachable,
        // unless it closes the block. Exits hold 1-based lines, so index l is the line right after
        // the exit.
        foreach (int l in m.Exits)
            for (int k = l; k < m.Lines.Length; k++)
            {
                string t = Code(m.Lines[k]).Trim();
                if (t == "") continue;
                if (t.StartsWith('}')) break;
                issues.Add(new(k + 1, Indent(m.Lines[k]), t.Length, I18n.T("v19.lint.unreachable"), true));
                break;
            }
        // Issues with the same line, column and message are merged, then sorted by position.
        return issues.DistinctBy(x => (x.Line, x.Col, x.Message)).OrderBy(x => x.Line).ThenBy(x => x.Col).ToList();
    }

    /// <summary>Где сворачивать: тела блоков, функций и native.</summary>
    public static List<(int First, int Last)> Folds(string text)
    {
        // Native blocks are found by indentation, as in Read, because their bodies may contain
        // unbalanced braces. An unterminated native block gets no fold and hides the rest of the
        // file from folding.
        string[] lines = text.Replace("\r\n", "\n").Split('\n');
        List<(int, int)> folds = [];
        Stack<int> open = [];
        for (int i = 0; i < lines.Length; i++)
        {
            var native = BlockStart().Match(lines[i]);
            if (native.Success && native.Groups[2].Value == "native")
            {
                int indent = native.Groups[1].Value.Length;
                int end = i + 1;
                while (end < lines.Length && (lines[end].Trim() != "}" || Indent(lines[end]) > indent)) end++;
                if (end < lines.Length) folds.Add((i + 1, end + 1));
                i = end;
                continue;
            }
            string t = Code(lines[i]).Trim();
            // Other blocks use a stack of lines ending in '{'. A line such as "} else {" closes
            // one fold and opens the next. Blocks whose brace closes on the same line are not
            // folded.
            if (t.StartsWith('}') && open.Count > 0)
            {
                int start = open.Pop();
                if (i > start) folds.Add((start + 1, i + 1));
            }
            if (t.EndsWith('{')) open.Push(i);
        }
        // Folds are 1-based line pairs, ordered by their first line.
        return folds.OrderBy(f => f.Item1).ToList();
    }

    /// <summary>Отступы по блокам, без хвостов и лишних пустых строк. Native-блок сохраняет свои относительные отступы.</summary>
    public static (string Text, bool Ok) Format(string text)
    {
        string unified = text.Replace("\r\n", "\n");
        string[] lines = unified.Split('\n');
        List<string> output = [];
        // Adds at most one blank line and never right after a line opening a block, so runs of
        // blank lines collapse.
        void Blank() { if (output.Count > 0 && output[^1] != "" && !Code(output[^1]).TrimEnd().EndsWith('{')) output.Add(""); }
        string Pad(int level) => new(' ', level * 4);
        int depth = 0;
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i].Trim();
            if (line == "") { Blank(); continue; }
            var native = BlockStart().Match(lines[i]);
            if (native.Success && native.Groups[2].Value == "native")
            {
                // native-блок идёт до закрывающей скобки на своей строке с тем же отступом
                int indent = native.Groups[1].Value.Length;
                int end = i + 1;
                while (end < lines.Length && (lines[end].Trim() != "}" || Indent(lines[end]) > indent)) end++;
                output.Add(Pad(depth) + line);
                var body = lines[(i + 1)..Math.Min(end, lines.Length)];
                // The smallest indent among non-blank native lines is removed, and the rest is
                // re-padded one level deeper. For example, a body at indent 4 and 8 keeps its
                // 4-space step.
                int strip = body.Where(l => l.Trim() != "").Select(Indent).DefaultIfEmpty(0).Min();
                foreach (string l in body) output.Add(l.Trim() == "" ? "" : Pad(depth + 1) + l[Math.Min(strip, l.Length)..].TrimEnd());
                // The closing brace is written only when it was found. Otherwise the rest of the
                // file has already been copied as the native body.
                if (end < lines.Length) output.Add(Pad(depth) + "}");
                i = end;
                continue;
            }
            string t = Code(line).TrimEnd();
            if (t.StartsWith('}'))
            {
                // A closing line is dedented before it is written, and blank lines just before it
                // are dropped.
                depth = Math.Max(0, depth - 1);
                while (output.Count > 0 && output[^1] == "") output.RemoveAt(output.Count - 1);
            }
            output.Add(Pad(depth) + line);
            // A line ending in '{' indents the lines that follow. A line like "} else {" dedents
            // and then indents again, so its net effect is zero.
            if (t.EndsWith('{')) depth++;
        }
        while (output.Count > 0 && output[^1] == "") output.RemoveAt(output.Count - 1);
        // The result always ends with one '\n' and uses LF line endings.
        string result = string.Join('\n', output) + "\n";
        // When nothing changes, the original string is returned, including its own line endings.
        if (result == unified) return (text, true);
        // форматирование не трогает код: если результат не разбирается или меняет скрипт, возвращаем как было
        var before = ModxDoc.Parse(unified);
        // A script that ModxDoc.Parse cannot parse is left untouched and reported as not Ok.
        if (!before.Ok) return (text, false);
        var after = ModxDoc.Parse(result);
        // The result is accepted only if it also parses and ScriptGuard.Same reports the two
        // parses as equal.
        return after.Ok && ScriptGuard.Same(before, after) ? (result, true) : (text, false);
    }

    /// <summary>
    /// The self-test expects Lint to find issues on the lines containing unused, spare, awrd, rewrd
    /// and never. It also expects a doc comment above reward for hover and three folds.
    /// </summary>
    internal const string Sample = "mod \"Insight\"\r\nversion 1.0.0\r\n\r\n# Сколько золота за волну\r\nlet reward = 50\r\n\r\n# Награда за волну n\r\nfn award(n, unused) {\r\n    let total = reward * n\r\n    let spare = 1\r\n    say \"+{total} gold\"\r\n    return total\r\n    log \"never\"\r\n}\r\n\r\nhook tick {\r\n    let gold = award(wave)\r\n    gold = awrd(1, 2)\r\n    for i in 1..3 {\r\n        log \"{i} {rewrd}\"\r\n    }\r\n    clamp(gold, 0, 10)\r\n}";

    [SelfTest]
    static string ModxInsightUnderstandsCode()
    {
        var m = Read(Sample);
        var lines = m.Lines;
        // Gives the 1-based number of the first line containing the text, or 0 when no line does.
        int Line(string needle) => Array.FindIndex(lines, l => l.Contains(needle)) + 1;
        // общая переменная: объявление и одно использование в award
        var reward = m.Symbols.Single(s => s.Name == "reward");
        if (reward.Kind != Kind.Shared) throw new("reward is not shared");
        if (References(m, reward) is not { Count: 2 } refs) throw new("reward refs: " + References(m, reward).Count);
        // переход к объявлению: из тела fn имя находит свою строку
        if (At(m, Line("let total"), lines[Line("let total")-1].IndexOf("reward", StringComparison.Ordinal) + 1)?.Line != Line("let reward"))
            throw new("definition of reward not found");
        var total = m.Symbols.Single(s => s.Name == "total");
        // total appears in its declaration, the "{total}" interpolation and the return, which
        // makes 3.
        if (References(m, total).Count != 3) throw new("total refs: " + References(m, total).Count);
        // переименование: затрагивает своё имя, в том числе в интерполяции
        var (text, error) = Rename(Sample, total, "amount");
        // The rename must reach the name inside interpolation and leave no "total" behind.
        if (error != null || text == null || !text.Contains("\"+{amount} gold\"") || text.Contains("total"))
            throw new("rename failed: " + error);
        if (Rename(Sample, total, "reward").Error != "v19.rename.taken") throw new("rename into a taken name was allowed");
        if (Rename(Sample, total, "if").Error != "v19.rename.reserved") throw new("rename into a keyword was allowed");
        // живые проверки
        var issues = Lint(m);
        foreach (string word in new[] { "unused", "spare", "awrd", "rewrd", "never" })
            if (!issues.Any(i => lines[i.Line - 1].Contains(word)))
                throw new("lint missed " + word + ": " + string.Join("; ", issues.Select(i => i.Message)));
        // The wrong-function warning on awrd must carry award as its fix.
        if (issues.FirstOrDefault(i => lines[i.Line - 1].Contains("awrd"))?.Fix != "award") throw new("no fix for awrd");
        if (issues.Any(i => lines[i.Line - 1].Contains("clamp"))) throw new("clamp flagged");
        // Column 5 leaves "hook " before the cursor, which triggers the event list.
        if (Complete(m, Line("hook tick"), 5) is not { } hook || !hook.Any(i => i.Label == "tick")) throw new("no events after hook");
        var comp = Complete(m, Line("let gold"), 4);
        if (!comp.Any(i => i.Label == "gold") || !comp.Any(i => i.Label == "clamp") || !comp.Any(i => i.Label == "award"))
            throw new("completion misses names");
        // подпись
        string call = lines[Line("clamp(") - 1];
        // The cursor sits before "0," in clamp(gold, 0, 10), one comma past the opening
        // parenthesis, so the index must be 1.
        if (Signature(m, call, call.IndexOf("0,", StringComparison.Ordinal)) is not { Name: "clamp", Index: 1 }) throw new("signature help is wrong");
        // The second, looser check runs only when the first substring check fails.
        if (Hover(m, Line("let total"), lines[Line("let total")-1].IndexOf("reward", StringComparison.Ordinal)) is not { Doc: var doc } || !doc.Contains("Сколько золота"))
            if (Hover(m, Line("let total"), lines[Line("let total")-1].IndexOf("reward", StringComparison.Ordinal)) is not { Doc: var doc2 } || !doc2.Contains("золота"))
                throw new("hover has no doc comment");
        // сворачивание: у fn, у hook и у цикла for
        if (Folds(Sample).Count != 3) throw new("folds: " + Folds(Sample).Count);
        // форматирование
        var (f, ok) = Format("mod \"F\"\nhook start {\nlet a = 1\n      if a > 0 {\n say \"{a}\"   \n  }\n\n\n\n}\nnative python {\n    def f():\n        return 1\n}\n");
        // The expected output has 4-space levels, collapsed blank lines and native lines that keep
        // their relative indent.
        if (!ok || !f.Contains("\n    let a = 1\n    if a > 0 {\n        say \"{a}\"\n    }\n}") || !f.Contains("    def f():\n        return 1"))
            throw new("format:\n" + f);
        // Formatting its own output must give the same text.
        if (Format(f).Text != f) throw new("format is not stable");
        // пример арены должен форматироваться без потерь
        var (arena, ok0) = Format("mod \"Arena Insight\"\r\nversion 1.0.0\r\nengine unity\r\n\r\n# Сколько золота за одну волну\r\nlet reward = 50\r\nlet bonus_rate = 0.25\r\n\r\n# Награда за волну n: базовая плюс бонус за серию побед\r\nfn award(n, streak) {\r\n    let total = reward * n\r\n    if streak > 2 {\r\n        total += round(total * bonus_rate)\r\n    }\r\n    return clamp(total, 0, 1000)\r\n}\r\n\r\nhook start {\r\n    say \"Arena: +{reward} gold per wave\"\r\n    log rond(bonus_rate * 100)\r\n}\r\n\r\nhook tick {\r\n    let gained = award(wave, streak)\r\n    gold += gained\r\n    let unused = 3\r\n    if gold > 500 {\r\n        say \"Rich! {gold} gold\"\r\n    }\r\n    log \"wave {wave}: +{gainde}\"\r\n}\r\n");
        if (!ok0) throw new("studio example cannot be formatted safely");
        // 2000 строк должны разбираться быстро
        var big = new System.Text.StringBuilder("mod \"Big\"\nlet base = 1\n");
        // 250 functions of 8 lines each make the 2000-line input, and each function calls the one
        // before it.
        for (int n = 0; n < 250; n++)
            big.Append($"fn f{n}(a, b) {{\n    let x = a * base + b\n    if x > {n} {{\n        x += f{Math.Max(0, n - 1)}(x, 1)\n    }}\n    return x\n}}\n\n");
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var big2 = Lint(Read(big.ToString()));
        long ms = sw.ElapsedMilliseconds;
        // Reading plus linting must finish within 1500 ms.
        if (ms > 1500) throw new($"2000 lines took {ms} ms");
        return $"{m.Symbols.Count} symbols, {m.Refs.Count} refs, {issues.Count} issues, rename/format verified ({arena.Length} chars); 2000 lines in {ms} ms ({big2.Count} issues)";
    }

    /// <summary>
    /// Line is 1-based and Col is 0-based. Warning is false for errors, and Fix is a replacement
    /// name when one was found.
    /// </summary>
    public sealed record Issue(int Line, int Col, int Length, string Message, bool Warning, string? Fix = null);
    /// <summary>
    /// Insert is the text placed in the editor. Priority ranks the items as described in Complete,
    /// and Snippet marks template inserts with ${…} fields.
    /// </summary>
    public sealed record Item(string Label, string Insert, string Detail, Kind Kind, double Priority, bool Snippet = false);
}
