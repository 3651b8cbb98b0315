namespace ModScriptX;

/// <summary>
/// Little emitter for generated code: one indent unit (e.g. 4 spaces or a tab), explicit indent level.
/// </summary>
public sealed class Code(string unit)
{
    private readonly System.Text.StringBuilder sb = new();
    private int depth;

    public void In() => depth++;
    public void Out() => depth = Math.Max(0, depth - 1);

    /// <summary>One line, prefixed with the current indent. Empty strings stay empty.</summary>
    public void Line(string s) => sb.Append(s == "" ? "" : string.Concat(Enumerable.Repeat(unit, depth)) + s).Append('\n');

    /// <summary>No indent, no newline.</summary>
    public void Raw(string s) => sb.Append(s);

    /// <summary>Multi-line blocks: each line re-indented at the current depth.</summary>
    public void Block(string code)
    {
        foreach (var c in code.Split('\n')) Line(c);
    }

    public override string ToString() => sb.ToString();
}
