using ModLaunch.Core;

namespace ModLaunch.Games;

/// <summary>The game directory: the catalogue's own games, then every game of the Steam catalogue, and the
/// name forms that found games are matched by (see <see cref="DirMatcher"/>).</summary>
public static class GameDirectory
{
    /// <summary>The catalogue's games as directory entries, in catalogue order.</summary>
    public static List<DirGame> Builtin { get; } = [.. GameCatalog.All.Select((d, i) => new DirGame(d.Id, d.Name, d.SteamAppId, d.Folder,
        d.Community, d.NexusDomain, d.LoaderName, d.LoaderFile, [.. d.Exes], d.ModsPath, i + 1, d.Picks.Length))];

    public static DirGame? BySteam(int appId)
    {
        if (appId <= 0) return null;
        return Builtin.FirstOrDefault(g => g.SteamAppId == appId) ?? Catalog(() => SteamCatalog.Get(appId));
    }

    /// <summary>The entry whose name is this one: a catalogue game by its normed name, else a Steam game by its
    /// strict name.</summary>
    public static DirGame? ByName(string name)
    {
        var norm = Norm(name);
        if (norm == "") return null;
        return Builtin.FirstOrDefault(g => Norm(g.Name) == norm)
            ?? Catalog(() => SteamCatalog.Search(name, 1).FirstOrDefault(g => StrictName(g.Name) == StrictName(name)));
    }

    public static bool IsBuiltin(DirGame g) => Builtin.Any(b => b.Key == g.Key);

    /// <summary>"Baldur's Gate™ 3" → "baldurs gate 3": lowercase letters and digits, words single-spaced.</summary>
    public static string StrictName(string name) => SteamCatalog.Fold(name);

    /// <summary>Looser: no leading "the" and no spaces at all, so "StardewValley" and "Hollow_Knight" meet
    /// "Stardew Valley" and "Hollow Knight".</summary>
    public static string Norm(string name)
    {
        var s = SteamCatalog.Fold(name);
        if (s.StartsWith("the ", StringComparison.Ordinal)) s = s[4..];
        return s.Replace(" ", "");
    }

    public static IEnumerable<string> NameWords(string name) => SteamCatalog.Fold(name).Split(' ', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Looks in the Steam catalogue, loading it first (a fraction of a second, once).</summary>
    static DirGame? Catalog(Func<DirGame?> find)
    {
        SteamCatalog.EnsureLoaded().Wait();
        return find();
    }
}
