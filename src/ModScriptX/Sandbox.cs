using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;

namespace ModScriptX;

/// <summary>Runs a mod on test values, so it can be tried without the game.<para/>
/// It changes nothing: game variables are given as values, and game functions only say what they would do.<para/>
/// The language is weakly typed, like the JSON results game functions give: numbers are all doubles,
/// a text is read as a number where one is needed (`"5" * 2` is 10), and `+` with a text joins texts.<br/>
/// `and`, `or` and `if` go no further once the answer is known.<para/>
/// An endless loop, a loop too long or a program nested too deep stops early.<para/>
/// <see cref="Trace"/> also records, per source line, what ran and what the variables were.</summary>
public sealed class Sandbox
{
    private const int MaxNest = 200, MaxSize = 1_000_000, MaxShow = 100_000, MaxLines = 1000, MaxLine = 2000;
    private static readonly TimeSpan MaxTime = TimeSpan.FromSeconds(3);

    public sealed record Result(List<string> Output, Dictionary<string, object?> Vars, List<Diag> Errors, int Steps)
    {
        /// <summary>
        /// Warnings alone still count as a good run.
        /// </summary>
        public bool Ok => Errors.All(e => e.Warning);
    }

    public sealed record Frame(int Line, string Where, IReadOnlyList<string> Stack,
        IReadOnlyList<(string Name, string Value, bool Fresh)> Vars, int Output);

    /// <summary>Records what ran, line by line: where, the calls above it, what every variable was
    /// and how many output lines there were by then.<br/>
    /// A line that runs over and over in a loop gets a frame each time.<br/>
    /// <see cref="Limit"/> frames are kept and the rest dropped, so an endless loop cannot fill the memory with it.</summary>
    public sealed class Trace(int limit = MaxLines * 5)
    {
        public readonly int Limit = limit;
        public readonly List<Frame> Frames = [];
        public readonly Dictionary<int, int> Hits = [];
        public bool Cut;
    }

    private sealed class StepLimit(string message = "too many steps: an endless loop?") : Exception(message);
    private sealed class RunError(string message) : Exception(message);

    /// <summary>A statement, the statements of its block, and the elseif/else branches that follow an if.</summary>
    private sealed class Node
    {
        public required Stmt S;
        public List<Node> Body = [];
        public List<(string Expr, List<Node> Body)> Branches = [];
    }

    private enum Flow { Normal, Break, Continue, Return }

    private readonly ModxDoc _doc;
    private readonly Dictionary<string, Function> _fns;
    private readonly Dictionary<string, object?> _globals = new(StringComparer.Ordinal);
    private readonly List<string> _out = [];
    private readonly List<Diag> _errors = [];
    private readonly HashSet<string> _guessed = [];
    private readonly Random _random;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly int _maxSteps;
    private int _steps;
    private int _depth;
    private int _nest; // blocks, brackets and calls open right now
    private int _line;
    private string _where = "";
    private readonly List<string> _calls = [];
    private Trace? _trace;
    private object? _returned;

    private Sandbox(ModxDoc doc, int maxSteps, int seed)
    {
        _doc = doc;
        _maxSteps = maxSteps;
        _random = new Random(seed);
        // A function name given twice keeps its first function.
        _fns = doc.Functions.GroupBy(f => f.Name).ToDictionary(g => g.Key, g => g.First());
    }

    /// <summary>Runs every hook, event by event; a "tick" hook runs <c>ticks</c> times.<br/>
    /// Game variables given in <c>game</c> are set over the shared ones; a variable never set reads as 0.<br/>
    /// The same seed gives the same random numbers.</summary>
    public static Result Run(ModxDoc doc, IDictionary<string, object?>? game = null,
        int ticks = 3, int maxSteps = 200_000, int seed = 1, Trace? trace = null)
    {
        Sandbox box = new(doc, maxSteps, seed) { _trace = trace };
        foreach ((string name, JsonNode? value) in doc.Shared) box._globals[name] = FromJson(value);
        if (game is not null) foreach ((string name, object? value) in game) box._globals[name] = value;
        if (doc.Natives.Count > 0)
        {
            box._out.Add("(native " +
                         string.Join(", ", doc.Natives.Select(n => n.Lang).Distinct()) + ": runs only inside the game)");
        }
        try
        {
            foreach (string ev in ModxDoc.Events)
            {
                // A tick count below 0 counts as 0.
                int n = ev == "tick" ? Math.Max(0, ticks) : 1;
                foreach (Hook hook in doc.Hooks.Where(h => h.Event == ev))
                    for (int i = 0; i < n; i++)
                    {
                        box._where = ev == "tick" ? "tick " + (i + 1) : ev;
                        box.Exec(Tree(hook.Body), []);
                    }
            }
        }
        catch (StepLimit s) { box._errors.Add(new Diag(box._line, s.Message)); }
        catch (RunError e) { box._errors.Add(new Diag(box._line, e.Message)); }
        catch (Exception e) { box._errors.Add(new Diag(box._line, "sandbox error: " + e.Message)); }
        // Vars is the globals dictionary itself, so it also holds every name that was read unset
        // and given 0.
        return new Result(box._out, box._globals, box._errors, box._steps);
    }

    /// <summary>Reads game variables from text, one <c>name = expression</c> per line;
    /// empty lines and lines starting with # are skipped. A line that cannot be read is added to <c>errors</c>.</summary>
    public static Dictionary<string, object?> ParseVars(string text, List<Diag>? errors = null)
    {
        Dictionary<string, object?> vars = new(StringComparer.Ordinal);
        // An empty mod: a value can use the built-in functions, but no function of a mod.
        Sandbox empty = new(new ModxDoc(), 10_000, 1);
        int number = 0;
        foreach (string raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            number++;
            string line = raw.Trim();
            if (line == "" || line.StartsWith('#')) continue;
            int at = line.IndexOf('=');
            if (at <= 0) { errors?.Add(new Diag(number, "use name = value")); continue; }
            string name = line[..at].Trim();
            // An error thrown between Enter and the matching `_nest--` leaves the count raised, so
            // it starts again from zero for each line.
            empty._nest = 0;
            // Each value is read on its own: a name in it reads from this empty sandbox, not from
            // the lines above, so an unset name gives 0.
            try { vars[name] = empty.Eval(line[(at + 1)..].Trim(), [], false); }
            catch (Exception e) { errors?.Add(new Diag(number, e.Message)); }
        }
        return vars;
    }

    /// <summary>Turns the flat statement list into a tree: if, while and for open a block,
    /// elseif and else start a branch of the open block, and end closes it.</summary>
    private static List<Node> Tree(List<Stmt> list)
    {
        List<Node> root = [];
        Stack<(Node? Head, List<Node> Add)> blocks = new();
        blocks.Push((null, root));
        foreach (Stmt statement in list)
            switch (statement.Kind)
            {
                case "if" or "while" or "for":
                    Node added = new() { S = statement };
                    blocks.Peek().Add.Add(added);
                    blocks.Push((added, added.Body));
                    continue;
                case "elseif" or "else":
                    // elseif or else with no open if, while or for is ignored.
                    if (blocks.Count < 2 || blocks.Peek().Head is not { } node) continue;
                    List<Node> branch = [];
                    // else is kept as a branch with an empty condition, which Exec treats as
                    // always true.
                    node.Branches.Add((statement.Kind == "else" ? "" : statement.Expr, branch));
                    // The branch takes the place of the body it follows, so the next statements go
                    // into it and one end closes the whole if.
                    blocks.Pop();
                    blocks.Push((node, branch));
                    continue;
                case "end":
                    // An extra end is ignored. A block never closed runs to the end of the list.
                    if (blocks.Count > 1) blocks.Pop();
                    continue;
                default:
                    blocks.Peek().Add.Add(new Node { S = statement });
                    continue;
            }
        return root;
    }

    private Flow Exec(List<Node> nodes, Dictionary<string, object?> locals)
    {
        foreach (Node node in nodes)
        {
            Step();
            _line = node.S.Line;
            // The frame is taken before the statement runs, so it shows the variables as they were
            // going into this line.
            if (_trace is not null) Record(locals);
            Stmt s = node.S;
            switch (s.Kind)
            {
                case "let": locals[s.Target] = Eval(s.Expr, locals); break;
                case "set": Assign(s.Target, Eval(s.Expr, locals), locals); break;
                // The target is read as an expression, so `list[0]` works, and an unset name
                // counts from 0 with a warning.
                case "add": Assign(s.Target, Add(Eval(s.Target, locals), Eval(s.Expr, locals)), locals); break;
                case "say": Print($"[{_where}] 💬 {Text(Eval(s.Expr, locals))}"); break;
                case "log": Print($"[{_where}] {Text(Eval(s.Expr, locals))}"); break;
                case "call": Eval(s.Expr, locals); break;
                case "return":
                    _returned = s.Expr == "" ? null : Eval(s.Expr, locals);
                    return Flow.Return;
                // break or continue outside a loop ends the hook or function. In a function, only
                // return gives a value; anything else gives null.
                case "break": return Flow.Break;
                case "continue": return Flow.Continue;
                case "if":
                    // The first branch whose condition holds runs, and the rest are not evaluated.
                    List<Node>? body = Truthy(Eval(s.Expr, locals)) ? node.Body : null;
                    if (body is null)
                        foreach ((string cond, List<Node> alt) in node.Branches)
                            if (cond == "" || Truthy(Eval(cond, locals))) { body = alt; break; }
                    if (body is not null)
                    {
                        Flow f = Block(body, locals);
                        if (f != Flow.Normal) return f;
                    }
                    break;
                case "while":
                    while (true)
                    {
                        // Every turn costs a step, so a loop with an empty body still reaches the
                        // limit.
                        if (!Truthy(Eval(s.Expr, locals))) break;
                        Step();
                        Flow f = Block(node.Body, locals);
                        if (f == Flow.Break) break;
                        if (f == Flow.Return) return f;
                    }
                    break;
                case "for":
                    object? src = Eval(s.Expr, locals);
                    // The list is copied, so adding to or removing from it in the body does not
                    // change how many turns are taken. A text gives one-character texts, an object
                    // gives its keys, and null gives no turns.
                    List<object?> items = src switch
                    {
                        List<object?> l => [.. l],
                        string t => [.. t.Select(c => (object?)c.ToString())],
                        Dictionary<string, object?> o => [.. o.Keys.Select(k => (object?)k)],
                        null => [],
                        _ => throw new RunError("for … in needs a list, got " + TypeName(src)),
                    };
                    Cost(items.Count); // the list itself was built, and so was a key for each of an object
                    foreach (object? item in items)
                    {
                        Step();
                        // The loop variable and every let in the body go into the same locals, so
                        // blocks make no scope of their own and these stay set after the loop.
                        locals[s.Target] = item;
                        Flow f = Block(node.Body, locals);
                        if (f == Flow.Break) break;
                        if (f == Flow.Return) return f;
                    }
                    break;
            }
        }
        return Flow.Normal;
    }

    private void Record(Dictionary<string, object?> locals)
    {
        Trace t = _trace!;
        // Hits go on counting after frames are cut, so they stay right for every line.
        t.Hits[_line] = t.Hits.GetValueOrDefault(_line) + 1;
        if (t.Frames.Count >= t.Limit) { t.Cut = true; return; }
        List<(string, string, bool)> vars = new(locals.Count + _globals.Count);
        foreach ((string name, object? v) in locals) vars.Add((name, Brief(v), true));
        // Every local is shown, but only the first 80 globals in the dictionary's order.
        foreach ((string name, object? v) in _globals.Take(80))
            if (!locals.ContainsKey(name)) vars.Add((name, Brief(v), false));
        t.Frames.Add(new Frame(_line, _where, [.. _calls], vars, _out.Count));
    }

    /// <summary>A short form of a value for the trace: long texts, lists and objects are cut.</summary>
    public static string Brief(object? v) => Brief(v, 0);

    /// <summary>
    /// Past three levels a list or object is shown as […] or {…}, which also stops a list that
    /// holds itself.
    /// </summary>
    private static string Brief(object? v, int depth) => v switch
    {
        string s => "\"" + (s.Length > 60 ? s[..60] + "…" : s) + "\"",
        List<object?> l => depth > 2 ? "[…]" : "[" + string.Join(", ", l.Take(8).Select(x => Brief(x, depth + 1)))
                           + (l.Count > 8 ? $", … {l.Count}]" : "]"),
        Dictionary<string, object?> o => depth > 2 ? "{…}" : "{" + string.Join(", ",
                           o.Take(8).Select(kv => kv.Key + ": " + Brief(kv.Value, depth + 1)))
                           + (o.Count > 8 ? $", … {o.Count}}}" : "}"),
        _ => Text(v),
    };

    /// <summary>Runs a block one level deeper.</summary>
    private Flow Block(List<Node> body, Dictionary<string, object?> locals)
    {
        Enter();
        Flow f = Exec(body, locals);
        _nest--;
        return f;
    }

    // Every block, bracket and call opened counts toward the nesting limit, and the stack is checked too.
    private void Enter()
    {
        // The count is raised before the check, so a throw here leaves it one too high. Only
        // ParseVars goes on after an error, and it resets it.
        if (++_nest > MaxNest || !RuntimeHelpers.TryEnsureSufficientExecutionStack())
            throw new RunError($"nested too deep: over {MaxNest} brackets, blocks or calls inside each other");
    }

    private void Step(int n = 1)
    {
        _steps += n;
        if (_steps > _maxSteps) throw new StepLimit();
        // The clock starts when the sandbox is made, so the three seconds cover every hook of a
        // run together, and every line of ParseVars together.
        if (_clock.Elapsed > MaxTime) throw new StepLimit("runs too long: an endless loop?");
    }

    /// <summary>Work on something large costs one step for every thousand of its size,
    /// capped just above the steps allowed.</summary>
    private void Cost(long size)
    {
        // E.g. 250,000 characters cost 250 steps and anything under 1,000 costs none. The cap
        // keeps the int cast from overflowing but still always goes past the limit.
        if (size >= 1000) Step((int)Math.Min(size / 1000, _maxSteps + 1L));
    }

    private void Print(string line)
    {
        Cost(line.Length); // a long line is what gets past the limit on how many there are of them, so its own cost is kept too
        // At most MaxLines lines are kept, plus one marker line. Later prints are still charged.
        if (_out.Count > MaxLines) return;
        _out.Add(_out.Count == MaxLines ? "… (output is cut)"
            : line.Length > MaxLine ? line[..MaxLine] + "…" : line);
    }

    // ---- variables -------------------------------------------------------------------

    private void Assign(string target, object? value, Dictionary<string, object?> locals)
    {
        int at = target.IndexOf('[');
        if (at > 0 && target.EndsWith(']')) // by a number or a key: list[0], scores[name]
        {
            object? v = Get(target[..at], locals);
            object? i = Eval(target[(at + 1)..^1], locals);
            // The index is truncated (1.7 sets item 1), and it must already be inside the list:
            // setting cannot make a list longer.
            if (v is List<object?> list && i is double n && (int)n >= 0 && (int)n < list.Count)
            { list[(int)n] = value; return; }
            // A key is the index as text, so `scores[1]` sets the key "1".
            if (v is Dictionary<string, object?> map) { map[Text(i)] = value; return; }
            throw new RunError("cannot set " + target);
        }
        // For a dotted target with no variable of that full name, a record found before the last
        // dot gets the field, e.g. `player.hp` sets player["hp"]. Otherwise the dotted name
        // becomes a global.
        if (locals.ContainsKey(target)) locals[target] = value;
        else if (!_globals.ContainsKey(target) && target.LastIndexOf('.') is > 0 and var dot
                 && Get(target[..dot], locals, probe: true) is Dictionary<string, object?> record)
            record[target[(dot + 1)..]] = value; // a record the mod made is changed by what the mod puts into it
        else _globals[target] = value;
    }

    /// <summary>With <c>probe</c>, a name that is not set reads as null, with no warning and no global made for it.</summary>
    private object? Get(string name, Dictionary<string, object?> locals, bool probe = false)
    {
        if (locals.TryGetValue(name, out object? v)) return v;
        if (_globals.TryGetValue(name, out v)) return v;
        bool field = false; // a record's missing field reads 0 but stays out of the globals, so setting it fills the record
        // A dotted name reads a field of the record named before the last dot, however deep it goes.
        if (name.LastIndexOf('.') is > 0 and var dot)
        {
            if (!RuntimeHelpers.TryEnsureSufficientExecutionStack())
                throw new RunError("name is too long: " + name[..Math.Min(name.Length, 40)] + "…");
            if (Get(name[..dot], locals, probe) is Dictionary<string, object?> inner)
            {
                if (inner.TryGetValue(name[(dot + 1)..], out v)) return v;
                field = true;
            }
        }
        if (probe) return null;
        if (_guessed.Add(name)) _errors.Add(new Diag(_line, "'" + name + "' is not set: using 0 (add it to the game variables)", true));
        // The name is now set, so it is warned about once and later reads give the same 0 quietly.
        if (!field) _globals[name] = 0.0;
        return 0.0;
    }

    // ---- expressions: weakly typed, so strings, decimals and lists travel through -----

    /// <summary>Evaluates an expression; with <c>skip</c> it is only checked, and nothing it asks for is done.</summary>
    private object? Eval(string src, Dictionary<string, object?> locals, bool skip = false)
    {
        Parser p = new(src, this, locals, skip);
        object? r = p.Expr();
        p.End();
        return r;
    }

    private object? Call(string name, List<object?> Args)
    {
        object? ArgAt(int i) => i < Args.Count ? Args[i] : throw new RunError($"{name}() needs {i + 1} arguments");
        Step();
        // Mod functions are looked up first, so a mod function named like a built-in, such as len,
        // replaces it.
        if (_fns.TryGetValue(name, out Function? f))
        {
            // Fewer arguments are allowed, and the missing parameters are null.
            if (Args.Count > f.Params.Count) throw new RunError($"{name}() takes {f.Params.Count} arguments, got {Args.Count}");
            // This counts mod calls within each other, apart from `_nest`; the brackets of the
            // arguments are closed again before the body runs.
            if (++_depth > MaxNest || !RuntimeHelpers.TryEnsureSufficientExecutionStack())
                throw new RunError(name + "() calls itself too deep");
            Dictionary<string, object?> mine = new(StringComparer.Ordinal);
            for (int p = 0; p < f.Params.Count; p++) mine[f.Params[p]] = p < Args.Count ? Args[p] : null;
            int was = _line;
            _calls.Add(name);
            try
            {
                _returned = null;
                object? result = Exec(Tree(f.Body), mine) == Flow.Return ? _returned : null;
                _line = was; // back at the call; an error keeps the line in the function that failed
                return result;
            }
            finally { _depth--; _calls.RemoveAt(_calls.Count - 1); }
        }
        switch (name)
        {
            case "len":
                return ArgAt(0) switch
                {
                    string s => (double)s.Length,
                    List<object?> l => (double)l.Count,
                    Dictionary<string, object?> o => (double)o.Count,
                    null => 0.0,
                    var v => throw new RunError("len() of " + TypeName(v)),
                };
            case "str":
                string t = Text(ArgAt(0));
                Cost(t.Length); // a mod's own put together is not one step, whatever its size
                return t;
            // A text is parsed first and then truncated toward zero: int("-2.7") is -2.
            case "int": return Math.Truncate(Num(ArgAt(0) is string str && double.TryParse(str,
                NumberStyles.Float, CultureInfo.InvariantCulture, out double va) ? va : ArgAt(0)));
            case "num":
                if (ArgAt(0) is not string digits) return Num(ArgAt(0));
                if (!double.TryParse(digits, NumberStyles.Float, CultureInfo.InvariantCulture, out double vb))
                    throw new RunError("num(\"" + digits + "\"): not a number");
                return vb;
            case "rand":
            {
                double low = Num(ArgAt(0)), high = Num(ArgAt(1));
                // Both ends are included and truncated, so rand(1, 6) gives 1 to 6 and rand(1.5,
                // 3.9) gives 1 to 3. NaN fails this test too.
                if (!(low <= high)) throw new RunError($"rand({Text(low)}, {Text(high)}): the first number must not be bigger than the second");
                // Clamped to ±1e15, so both ends fit a long and the result is a whole number.
                return (double)_random.NextInt64((long)Math.Clamp(low, -1e15, 1e15), (long)Math.Clamp(high, -1e15, 1e15) + 1);
            }
            // NextDouble is below 1, so chance(0) is never true and chance(100) always is.
            case "chance": return _random.NextDouble() * 100 < Num(ArgAt(0));
            case "min": return Math.Min(Num(ArgAt(0)), Num(ArgAt(1)));
            case "max": return Math.Max(Num(ArgAt(0)), Num(ArgAt(1)));
            case "abs": return Math.Abs(Num(ArgAt(0)));
            // Halves go away from zero: round(2.5) is 3 and round(-2.5) is -3.
            case "round": return Math.Round(Num(ArgAt(0)), MidpointRounding.AwayFromZero);
            // A high end below the low one is raised to it, so clamp(5, 10, 3) is 10 and
            // Math.Clamp never gets min above max.
            case "clamp": return Math.Clamp(Num(ArgAt(0)), Num(ArgAt(1)), Math.Max(Num(ArgAt(1)), Num(ArgAt(2))));
            case "range":
                // One argument counts from 0: range(3) is 0, 1, 2. The count is rounded up, so
                // range(0, 2.5) is 0, 1, 2, and an end not above the start gives an empty list.
                double from = Args.Count > 1 ? Num(ArgAt(0)) : 0, to = Args.Count > 1 ? Num(ArgAt(1)) : Num(ArgAt(0));
                if (to - from > 100_000) throw new RunError("range() is too long");
                double count = Math.Ceiling(to - from);
                List<object?> r = [];
                for (int i = 0; i < count; i++) r.Add(from + i);
                Cost(r.Count); // every value in it is a step too, or ten of these hundred thousand long take a tenth of a second apiece
                return r;
            case "contains": // text: a part of it; list: an equal item; object: a key
                Cost(ArgAt(0) switch { string rs => rs.Length, List<object?> rl => rl.Count, _ => 0 });
                return ArgAt(0) switch
                {
                    string s => s.Contains(Text(ArgAt(1)), StringComparison.Ordinal),
                    List<object?> list => list.Any(x => Same(x, ArgAt(1))),
                    Dictionary<string, object?> map => map.ContainsKey(Text(ArgAt(1))),
                    _ => false,
                };
            case "upper": { string s = Text(ArgAt(0)); Cost(s.Length); return s.ToUpperInvariant(); }
            case "lower": { string s = Text(ArgAt(0)); Cost(s.Length); return s.ToLowerInvariant(); }
            case "floor": return Math.Floor(Num(ArgAt(0)));
            case "ceil": return Math.Ceiling(Num(ArgAt(0)));
            case "sqrt":
                double number = Num(ArgAt(0));
                return number < 0 ? throw new RunError("sqrt(" + Text(number) + "): negative number") : Math.Sqrt(number);
            case "pow": return Math.Pow(Num(ArgAt(0)), Num(ArgAt(1)));
            case "sign": return (double)Math.Sign(Num(ArgAt(0)));
            case "lerp":
                double a0 = Num(ArgAt(0)), a1 = Num(ArgAt(1));
                // The third argument is not clamped: lerp(0, 10, 1.5) is 15.
                return a0 + (a1 - a0) * Num(ArgAt(2));
            case "pick":
                return ArgAt(0) is List<object?> list2 && list2.Count > 0 ? list2[_random.Next(list2.Count)]
                    : throw new RunError("pick() needs a non-empty list");
            case "sum":
                if (ArgAt(0) is not List<object?> list3) throw new RunError("sum() of " + TypeName(ArgAt(0)));
                Cost(list3.Count);
                return list3.Sum(Num);
            case "join":
                if (ArgAt(0) is not List<object?> list4) throw new RunError("join() of " + TypeName(ArgAt(0)));
                List<string> parts = list4.Select(Text).ToList();
                // E.g. parts of 2, 3 and 4 characters joined by ", " make 9 + 2 × 2 = 13. The size
                // is known before the text is built, so a join that is too long is refused without
                // being made.
                long size = parts.Sum(p => (long)p.Length) + (long)Text(ArgAt(1)).Length * Math.Max(0, parts.Count - 1);
                Cost(size); // the same work as adding two texts, so it is kept to what that allows too
                return size <= MaxSize ? string.Join(Text(ArgAt(1)), parts) : throw new RunError("join(): the text is too long");
            case "split":
            {
                string s = Text(ArgAt(0)), sep = Text(ArgAt(1));
                Cost(s.Length);
                // An empty separator splits into characters. Empty parts are kept: "a,,b" by ","
                // gives "a", "", "b".
                return sep == "" ? s.Select(c => (object?)c.ToString()).ToList<object?>()
                    : s.Split(sep, StringSplitOptions.None).Select(x => (object?)x).ToList<object?>();
            }
            case "trim": { string s = Text(ArgAt(0)); Cost(s.Length); return s.Trim(); }
            case "replace":
                string src = Text(ArgAt(0)), from2 = Text(ArgAt(1));
                Cost(src.Length);
                // An empty search text leaves the text as it is, since String.Replace does not
                // take an empty one.
                string replaced = from2 == "" ? src : src.Replace(from2, Text(ArgAt(2)), StringComparison.Ordinal);
                return replaced.Length <= MaxSize ? replaced
                    : throw new RunError("replace(): the text is too long");
            case "startswith": return Text(ArgAt(0)).StartsWith(Text(ArgAt(1)), StringComparison.Ordinal);
            case "endswith": return Text(ArgAt(0)).EndsWith(Text(ArgAt(1)), StringComparison.Ordinal);
            // Any name that is not a built-in or a mod function counts as a game function, so a
            // misspelt built-in prints a game call and gives null instead of an error.
            default:
                Print($"[{_where}] → {name}({string.Join(", ", Args.Select(Show))})  (game function)");
                return null;
        }
    }

    private static object? FromJson(JsonNode? v) => v switch
    {
        null => null,
        JsonArray a => a.Select(FromJson).ToList<object?>(),
        JsonObject o => o.ToDictionary(kv => kv.Key, kv => FromJson(kv.Value)),
        JsonValue jv when jv.TryGetValue(out bool b) => b,
        JsonValue jv when jv.TryGetValue(out double d) => d,
        JsonValue jv when jv.TryGetValue(out long l) => (double)l,
        JsonValue jv when jv.TryGetValue(out string? str) => str,
        _ => v.ToJsonString(),
    };

    /// <summary>
    /// Only the empty text is false, so "0" is true while the number 0 is false.
    /// </summary>
    private static bool Truthy(object? v) => v switch
    {
        null => false,
        bool b => b,
        double d => d != 0,
        string s => s != "",
        List<object?> l => l.Count > 0,
        Dictionary<string, object?> o => o.Count > 0,
        _ => true,
    };

    /// <summary>
    /// An empty text is not a number and fails, and so do lists and objects.
    /// </summary>
    private static double Num(object? v) => v switch
    {
        double d => d,
        bool b => b ? 1 : 0,
        null => 0,
        string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) => d,
        _ => throw new RunError("expected a number, got " + TypeName(v) + " " + Show(v)),
    };

    private object Add(object? a, object? b)
    {
        object? r = a switch
        {
            string => Text(a) + Text(b),
            List<object?> l1 when b is List<object?> l2 => l1.Concat(l2).ToList(),
            _ when a is string || b is string => Text(a) + Text(b),
            _ => Num(a) + Num(b),
        };
        int size = r is string t ? t.Length : r is List<object?> l ? l.Count : 0;
        if (size > MaxSize)
            throw new RunError(r is string ? $"text is too long: more than {MaxSize} characters" : $"list is too long: more than {MaxSize} items");
        Cost(size); // joining two lists or two texts into a new one is not one step no matter how short they are
        return r!;
    }

    /// <summary>
    /// There is no conversion: `1 == "1"` is false, and a list or object is never equal to
    /// anything, even itself.
    /// </summary>
    private static bool Same(object? a, object? b) => (a, b) switch
    {
        (null, null) => true,
        (double x, double y) => x == y,
        (string x, string y) => x == y,
        (bool x, bool y) => x == y,
        _ => false,
    };

    /// <summary>
    /// Two texts compare by character codes, anything else as numbers: "10" &lt; "9" is true, but
    /// "10" &lt; 9 is false.
    /// </summary>
    private static int Order(object? a, object? b) => a is string x && b is string y
        ? string.CompareOrdinal(x, y) : Num(a).CompareTo(Num(b));

    private static string TypeName(object? v) => v switch
    {
        null => "null", double => "number", string => "text",
        bool => "true/false", List<object?> => "list", _ => "object",
    };

    public static string Text(object? v) => v switch
    {
        null => "null",
        bool b => b ? "true" : "false",
        double d when d == Math.Floor(d) && Math.Abs(d) < 1e15 => ((long)d).ToString(CultureInfo.InvariantCulture),
        double d => d.ToString("0.######", CultureInfo.InvariantCulture),
        string s => s,
        List<object?> or Dictionary<string, object?> => Nested(v),
        _ => v.ToString() ?? "",
    };

    /// <summary>Writes a list or an object as text, cut after <see cref="MaxShow"/> characters.<br/>
    /// A list that holds itself, or one nested too deep, is shown as […] or {…}, so it does not run forever.</summary>
    private static string Nested(object? v)
    {
        StringBuilder Builder = new();
        // Only lists still open above count, so the same list twice side by side is written twice
        // and only a list inside itself is cut.
        HashSet<object> open = new(ReferenceEqualityComparer.Instance);
        Render(v);
        return Builder.Length <= MaxShow ? Builder.ToString() : Builder.ToString(0, MaxShow) + "…";

        void Render(object? x)
        {
            if (Builder.Length > MaxShow) return;
            if (x is not (List<object?> or Dictionary<string, object?>)) { Builder.Append(Show(x)); return; }
            if (open.Count >= MaxNest || !open.Add(x)) { Builder.Append(x is List<object?> ? "[…]" : "{…}"); return; }
            if (x is List<object?> list)
            {
                Builder.Append('[');
                for (int i = 0; i < list.Count && Builder.Length <= MaxShow; i++) { if (i > 0) Builder.Append(", "); Render(list[i]); }
                Builder.Append(']');
            }
            else
            {
                Builder.Append('{');
                bool first = true;
                foreach ((string name, object? value) in (Dictionary<string, object?>)x)
                {
                    if (Builder.Length > MaxShow) break;
                    if (!first) Builder.Append(", ");
                    first = false;
                    Builder.Append('"').Append(name).Append("\": ");
                    Render(value);
                }
                Builder.Append('}');
            }
            open.Remove(x);
        }
    }

    public static string Show(object? v) => v is string s ? "\"" + s + "\"" : Text(v);

    // ---- a tiny languaged reader ------------------------------------------------------
    private sealed class Parser
    {
        private readonly string _src;
        private readonly Sandbox _box;
        private readonly Dictionary<string, object?> _locals;
        private int _i, _skip;
        // A right-hand side the truth is already known past is still checked so its mistakes are found, but what it asks
        // for is not done and a loop it mentions is not turned.

        public Parser(string src, Sandbox box, Dictionary<string, object?> locals, bool skip = false)
        { _src = src; _box = box; _locals = locals; _skip = skip ? 1 : 0; }
        private bool Off => _skip > 0;

        private void Ws() { while (_i < _src.Length && char.IsWhiteSpace(_src[_i])) _i++; }

        private bool Peek(string s)
        {
            Ws();
            return string.CompareOrdinal(_src, _i, s, 0, s.Length) == 0;
        }

        private bool Word(string w)
        {
            Ws();
            if (string.CompareOrdinal(_src, _i, w, 0, w.Length) != 0) return false;
            int j = _i + w.Length;
            // The word must end there, so `orange` is a name, not `or ange`.
            if (j < _src.Length && (char.IsLetterOrDigit(_src[j]) || _src[j] == '_')) return false;
            _i = j;
            return true;
        }

        private bool Take(string s)
        {
            if (!Peek(s)) return false;
            _i += s.Length;
            return true;
        }

        private void Need(string s)
        {
            if (!Take(s)) throw new RunError("expected '" + s + "' in: " + _src);
        }

        public void End()
        {
            Ws();
            if (_i < _src.Length) throw new RunError("unexpected '" + _src[_i..] + "' in: " + _src);
        }

        public object? Expr() => Or();

        private object? Or()
        {
            object? a = And();
            // With an `or`, the result is true or false, not the operand: `x or 5` gives true, not
            // x's value.
            while (Word("or"))
            {
                // The skipped side is still parsed so its mistakes surface, but with `_skip`
                // raised it reads no variable and calls nothing.
                if (Truthy(a)) { _skip++; And(); _skip--; a = true; }
                else a = Truthy(And());
            }
            return a;
        }

        private object? And()
        {
            object? a = Not();
            while (Word("and"))
            {
                if (!Truthy(a)) { _skip++; Not(); _skip--; a = false; }
                else a = Truthy(Not());
            }
            return a;
        }

        // Each 'not' counts toward the nesting limit.
        private object? Not()
        {
            if (!Word("not")) return Compare();
            _box.Enter();
            bool v = !Truthy(Not());
            _box._nest--;
            return v;
        }

        private object? Compare()
        {
            object? a = Sum();
            // Comparisons chain left to right on the previous result, so `3 > 2 > 1` is `true >
            // 1`, which is 1 > 1, which is false.
            while (true)
            {
                // Two-character operators are tried before their one-character prefixes; otherwise
                // `a <= b` would read as `<` followed by a stray `= b`.
                if (Take("==")) a = Same(a, Sum());
                else if (Take("!=")) a = !Same(a, Sum());
                else if (Take("<=")) a = Order(a, Sum()) <= 0;
                else if (Take(">=")) a = Order(a, Sum()) >= 0;
                else if (Take("<")) a = Order(a, Sum()) < 0;
                else if (Take(">")) a = Order(a, Sum()) > 0;
                else break;
            }
            return a;
        }

        private object? Sum()
        {
            object? a = Product();
            while (true)
            {
                if (Peek("+=") || Peek("-=")) break; // `n += 1`: the variable's own, not `n + (= 1)`
                if (Take("+")) a = _box.Add(a, Product());
                else if (Take("-")) a = Num(a) - Num(Product());
                else break;
            }
            return a;
        }

        private object? Product()
        {
            object? a = Unary();
            while (true)
            {
                if (Take("*")) a = Num(a) * Num(Unary());
                else if (Take("/"))
                {
                    double d = Num(Unary());
                    // While skipping, names and calls give null, which reads as 0, so a divisor is
                    // often 0 there; the error is raised only when the value is really used.
                    if (d == 0 && !Off) throw new RunError("division by zero");
                    a = Num(a) / d;
                }
                else if (Take("%"))
                {
                    double d = Num(Unary());
                    if (d == 0 && !Off) throw new RunError("division by zero");
                    // A remainder keeps the sign of the left side: -7 % 3 is -1.
                    a = Num(a) % d;
                }
                else break;
            }
            return a;
        }

        // A sign before a value; each one counts toward the nesting limit.
        private object? Unary()
        {
            bool neg = Take("-");
            // A sign turns a text into a number: -"5" is -5.
            if (!neg && !Take("+")) return Postfix(Primary());
            _box.Enter();
            double n = Num(Unary());
            _box._nest--;
            return neg ? -n : n;
        }

        // name[0], scores[name] and lists[0][1] alike: an index is the expression between its own brackets.
        private object? Postfix(object? v)
        {
            while (Peek("["))
            {
                _i++;
                _box.Enter();
                object? i = Expr();
                _box._nest--;
                Need("]");
                if (Off) { v = null; continue; }
                v = (v, i) switch
                {
                    (List<object?> list, double n) when (int)n >= 0 && (int)n < list.Count => list[(int)n],
                    (List<object?> list, double n) => throw new RunError($"index {Text(n)} is outside the list ({list.Count} items)"),
                    (Dictionary<string, object?> map, _) => map.GetValueOrDefault(Text(i)),
                    (string s, double n) when (int)n >= 0 && (int)n < s.Length => s[(int)n].ToString(),
                    (string s, double n) => throw new RunError("index " + Text(n) + " is outside the text"),
                    _ => throw new RunError("cannot index " + TypeName(v)),
                };
            }
            return v;
        }

        private object? Primary()
        {
            Ws();
            if (_i >= _src.Length) throw new RunError("missing value in: " + _src);
            char c = _src[_i];
            if (c == '(')
            {
                _i++; // a bracket counts toward the nesting limit like a block
                _box.Enter();
                object? inner = Expr();
                _box._nest--;
                Need(")");
                return inner;
            }
            if (c == '[')
            {
                _i++;
                List<object?> list = [];
                _box.Enter();
                if (!Take("]"))
                {
                    do { list.Add(Expr()); } while (Take(","));
                    Need("]");
                }
                _box._nest--;
                return Off ? null : list; // the elements were done as they were checked for
            }
            if (c == '"') return StringLit();
            if (char.IsDigit(c) || (c == '.' && _i + 1 < _src.Length && char.IsDigit(_src[_i + 1])))
            {
                int start = _i;
                bool dot = false;
                // Only digits and at most one dot with a digit after it: a sign is a separate
                // operator, and an exponent is not read.
                while (_i < _src.Length && (char.IsDigit(_src[_i]) || _src[_i] == '.'
                    && !dot && _i + 1 < _src.Length && char.IsDigit(_src[_i + 1])))
                    if (_src[_i++] == '.') dot = true;
                return double.TryParse(_src.AsSpan(start, _i - start), NumberStyles.AllowDecimalPoint,
                        CultureInfo.InvariantCulture, out double d) ? d
                    : throw new RunError("bad number '" + _src[start.._i] + "'");
            }
            if (char.IsLetter(c) || c == '_')
            {
                int start = _i;
                while (_i < _src.Length && (char.IsLetterOrDigit(_src[_i]) || _src[_i] == '.' || _src[_i] == '_')) _i++;
                string name = _src[start.._i].TrimEnd('.');
                _i = start + name.Length;
                switch (name)
                {
                    case "true": return true;
                    case "false": return false;
                    case "null": return null;
                }
                // A dotted name can be called too, so `player.heal(5)` is shown as a game function
                // named player.heal.
                if (Peek("("))
                {
                    _i++;
                    List<object?> args = [];
                    _box.Enter();
                    if (!Take(")"))
                    {
                        do { args.Add(Expr()); } while (Take(","));
                        Need(")");
                    }
                    _box._nest--;
                    return Off ? null : _box.Call(name, args);
                }
                return Off ? null : _box.Get(name, _locals);
            }
            throw new RunError($"unexpected '{c}' in: {_src}");
        }

        /// <summary>A quoted text: \n and \t are escapes, {expression} puts in its value, and {{ and }} are braces.<br/>
        /// When skipping, nothing is built, but the text is still read so a mistake in it shows.</summary>
        private string StringLit()
        {
            _i++;
            StringBuilder sb = new();
            while (_i < _src.Length && _src[_i] != '"')
            {
                if (sb.Length > MaxSize) throw new RunError($"text is too long: more than {MaxSize} characters");
                char c = _src[_i];
                if (c == '\\' && _i + 1 < _src.Length)
                { sb.Append(_src[_i + 1] switch { 'n' => '\n', 't' => '\t', char d => d }); _i += 2; }
                else if (c == '{' && _i + 1 < _src.Length && _src[_i + 1] == '{')
                { sb.Append('{'); _i += 2; }
                else if (c == '}' && _i + 1 < _src.Length && _src[_i + 1] == '}')
                { sb.Append('}'); _i += 2; }
                else if (c == '{')
                {
                    // The expression ends at the first }, so it cannot hold a } of its own.
                    int close = _src.IndexOf('}', _i + 1);
                    if (close < 0) throw new RunError("'{' without '}' in a string");
                    _box.Enter();
                    object? v = _box.Eval(_src[(_i + 1)..close], _locals, Off);
                    _box._nest--;
                    if (!Off) sb.Append(Text(v));
                    _i = close + 1;
                }
                else { sb.Append(c); _i++; }
            }
            if (_i >= _src.Length) throw new RunError("string is not closed with \"");
            _i++;
            if (Off) return null!;
            _box.Cost(sb.Length); // the same work as joining two texts
            return sb.ToString();
        }
    }
}
