/*
 * Reads JSON fields with fallbacks: each reader returns its fallback unless the node is a
 * JsonObject whose key holds a JsonValue. Obj and Arr share Child, which returns the existing
 * container or a new one.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace ModLaunch.Core;

/// <summary>Forgiving reads of JSON fields: a missing or mistyped field gives the fallback.
/// Obj and Arr attach a new empty container to an object that lacks the key, so it can be filled in place.</summary>
public static class JsonExt
{
    public static string? Str(this JsonNode? n, string key) => n is JsonObject o && o[key] is JsonValue v ? v.ToString() : null;

    public static bool Bool(this JsonNode? n, string key, bool fallback = false) =>
        n is JsonObject o && o[key] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : fallback;

    /// <summary>
    /// Tries long, then int, then double truncated toward zero (2.9 gives 2), then a string parsed
    /// with the invariant culture ("42" gives 42).
    /// </summary>
    public static long Long(this JsonNode? n, string key, long fallback = 0) =>
        n is JsonObject o && o[key] is JsonValue v
            ? v.TryGetValue<long>(out var l) ? l
            : v.TryGetValue<int>(out var i) ? i
            : v.TryGetValue<double>(out var d) ? (long)d
            : v.TryGetValue<string>(out var s) && long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out l) ? l
            : fallback
            : fallback;

    public static double Double(this JsonNode? n, string key, double fallback = 0) =>
        n is JsonObject o && o[key] is JsonValue v
            ? v.TryGetValue<double>(out var d) ? d
            : v.TryGetValue<string>(out var s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d
            : fallback
            : fallback;

    public static JsonArray Arr(this JsonNode? n, string key) => Child(n, key, () => new JsonArray());

    public static JsonObject Obj(this JsonNode? n, string key) => Child(n, key, () => new JsonObject());

    static T Child<T>(JsonNode? n, string key, Func<T> make) where T : JsonNode
    {
        if (n is not JsonObject o) return make();
        if (o[key] is T t) return t;
        var fresh = make();
        // Only a missing or null key gets the new container attached; a key holding another type
        // is left untouched, and the returned container stays detached, so anything written to it
        // is not saved in n.
        if (o[key] is null) o[key] = fresh;
        return fresh;
    }
}
