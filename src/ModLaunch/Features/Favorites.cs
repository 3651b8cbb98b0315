using ModLaunch.Core;

namespace ModLaunch.Features;

/// <summary>The mods the user marked as favourites, by id, in DataDir/favorites.json: {"items": [...]}.</summary>
public static class Favorites
{
    static readonly JsonFile File = new(Path.Combine(Paths.DataDir, "favorites.json"), () => []);

    public static List<string> All()
    {
        lock (File) return [.. File.Data.Arr("items").Select(n => n?.ToString()).OfType<string>()];
    }
}
