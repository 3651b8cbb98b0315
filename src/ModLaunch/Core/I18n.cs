using System.Globalization;
using System.Text.Json.Nodes;

namespace ModLaunch.Core;

/// <summary>
/// Interface strings: Assets/i18n/&lt;lang&gt;.json (embedded), flat <c>{"key": "text"}</c>. ru is the default, en the other.
/// T fills <c>{name}</c> placeholders; a key with no text comes back as itself.
/// </summary>
public static class I18n
{
    static readonly Dictionary<string, Dictionary<string, string>> Tables = [];
    static Dictionary<string, string> current = Table("ru");

    public static string Lang { get; private set; } = "ru";

    public static CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("ru-RU");

    public static void Set(string lang)
    {
        Lang = lang == "en" ? "en" : "ru";
        Culture = CultureInfo.GetCultureInfo(Lang == "en" ? "en-US" : "ru-RU");
        current = Table(Lang);
    }

    public static string T(string key, params (string Key, object? Value)[] args)
    {
        var s = current.GetValueOrDefault(key, key);
        foreach (var (name, value) in args)
            s = s.Replace("{" + name + "}", value is IFormattable f ? f.ToString(null, Culture) : value?.ToString());
        return s;
    }

    public static bool Has(string key) => current.ContainsKey(key);

    /// <summary>The text of <paramref name="key"/> in <paramref name="lang"/>, or null.</summary>
    public static string? Raw(string lang, string key) => Table(lang).GetValueOrDefault(key);

    /// <summary>Picks the plural form for <paramref name="n"/>: Russian rules in ru, one / many in en.</summary>
    public static string Plural(int n, string one, string few, string many)
    {
        n = Math.Abs(n);
        if (Lang == "en") return n == 1 ? one : many;
        if (n % 10 == 1 && n % 100 != 11) return one;
        return n % 10 is >= 2 and <= 4 && n % 100 is < 12 or > 14 ? few : many;
    }

    static Dictionary<string, string> Table(string lang)
    {
        lock (Tables)
        {
            if (Tables.TryGetValue(lang, out var t)) return t;
            t = [];
            using var s = typeof(I18n).Assembly.GetManifestResourceStream($"i18n.{lang}.json");
            if (s is not null && JsonNode.Parse(s) is JsonObject o)
                foreach (var (k, v) in o) if (v is JsonValue) t[k] = v.ToString();
            return Tables[lang] = t;
        }
    }
}
