using System.Text.Json.Nodes;
using ModLaunch.Core;

namespace ModLaunch.Features;

/// <summary>The user's own groups of games, and the games hidden from the lists, in DataDir/collections.json:
/// {"collections": {"name": ["game id", ...]}, "hidden": ["game id", ...]}.</summary>
public static class GameCollections
{
    static readonly JsonFile File = new(Path.Combine(Paths.DataDir, "collections.json"), () => []);

    public static List<string> Names()
    {
        lock (File) return [.. File.Data.Obj("collections").Select(kv => kv.Key).Order(StringComparer.CurrentCultureIgnoreCase)];
    }

    public static bool IsHidden(string gameId)
    {
        lock (File) return File.Data.Arr("hidden").Any(n => n is JsonValue v && v.ToString() == gameId);
    }
}
