/*
 * Turns Valve's text key-value format into nested dictionaries whose keys ignore case, with each
 * value either a string or another dictionary. Parse starts one cursor at zero, and ParseObject
 * and Next move it forward by reference as they read. ParseObject reads key-value token pairs and
 * recurses when a value is an opening brace. Get then walks the result by a path of keys.
 */
namespace ModLaunch.Games;

/// <summary>
/// The small part of Valve's text format that Steam's own files use: nested "key" "value" blocks. The
/// binary variant is not handled.
/// </summary>
public static class Vdf
{
    public static Dictionary<string, object> Parse(string text)
    {
        int pos = 0;
        return ParseObject(text, ref pos);
    }

    private static Dictionary<string, object> ParseObject(string s, ref int pos)
    {
        var d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        while (true)
        {
            string key = Next(s, ref pos);
            // A closing brace or the end of the text ends the block. The top level ends only there
            // or at a stray brace.
            if (key == null || key == "}") return d;
            string val = Next(s, ref pos);
            // A key with no value before the end of the text is dropped.
            if (val == null) return d;
            // A repeated key keeps its last value.
            d[key] = val == "{" ? ParseObject(s, ref pos) : val;
        }
    }

    private static string Next(string s, ref int pos)
    {
        while (pos < s.Length)
        {
            char c = s[pos];
            if (char.IsWhiteSpace(c)) { pos++; continue; }
            // Skips to the newline, which the whitespace branch then consumes.
            if (c == '/' && pos + 1 < s.Length && s[pos + 1] == '/')
            {
                while (pos < s.Length && s[pos] != '\n') pos++;
                continue;
            }
            if (c == '{' || c == '}') { pos++; return c.ToString(); }
            if (c == '"')
            {
                pos++;
                var b = new System.Text.StringBuilder();
                while (pos < s.Length && s[pos] != '"')
                {
                    // An escaped n or t becomes a control character, and any other escaped
                    // character is kept as is, so an escaped quote does not end the string.
                    if (s[pos] == '\\' && pos + 1 < s.Length) { pos++; b.Append(s[pos] == 'n' ? '\n' : s[pos] == 't' ? '\t' : s[pos]); }
                    else b.Append(s[pos]);
                    pos++;
                }
                // Steps past the closing quote. Unterminated text leaves pos one past the end,
                // which the loop conditions accept.
                pos++;
                return b.ToString();
            }
            int start = pos;
            while (pos < s.Length && !char.IsWhiteSpace(s[pos]) && s[pos] != '"' && s[pos] != '{' && s[pos] != '}') pos++;
            return s[start..pos];
        }
        return null;
    }

    /// <summary>Case-insensitive path lookup through nested blocks.</summary>
    public static object Get(Dictionary<string, object> root, params string[] path)
    {
        object cur = root;
        foreach (var p in path)
        {
            // Null if a key is missing or a string is reached before the path ends.
            if (cur is not Dictionary<string, object> d || !d.TryGetValue(p, out cur)) return null;
        }
        return cur;
    }
}
