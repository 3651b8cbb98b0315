using System;
using System.Collections.Generic;
using System.Linq;

namespace ModLaunch.Games;

/// <summary>
/// Strict, precomputed resolver from a discovered game to its directory entry.
/// Readers emit <see cref="FoundGame"/>s one at a time; this lets each reader hand
/// over the right directory entry as it goes, instead of pairing the two lists at
/// the end.
///
/// Tiers, best first:
///  1. Steam app id. A discovered game can carry the same id under its own name
///     (IndyCar shipped as <c>IndyCar-SteamLaunch</c>); tried first, ignoring name and folder.
///  2. Strict name: exact <see cref="GameDirectory.StrictName"/>.
///     Where both sides carry an app id, they must agree for a name match.
///  3. Normed name
///  4. Exact folder name
///  5. Heaviest whole-word prefix/suffix pair
///
/// Only whole words take part: "IndyCar" and "Teardown" share the letter "T" and nothing
/// else, so no letter tier can weld them together.
/// The best pair must also be unique; two candidates of the same weight mean the
/// discovery cannot tell the games apart, and no match is returned.
/// </summary>
public sealed class DirMatcher
{
    /// <summary>Roman numerals, read as numbers by their index (Electrocoma II, Commandos 3).</summary>
    private static readonly string[] Roman =
        { "", "i", "ii", "iii", "iv", "v", "vi", "vii", "viii", "ix", "x" };

    /// <summary>
    /// TryAdd throughout means the first game of a given id, name or folder wins, and later
    /// duplicates are dropped. Folders compare ignoring case; names compare exactly.
    /// </summary>
    private readonly Dictionary<int, DirGame> _steam = new();
    private readonly Dictionary<string, DirGame> _strict = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DirGame> _name = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DirGame> _folder = new(StringComparer.OrdinalIgnoreCase);

    // Every word list of the directory's names, bucketed by its first and by its
    // last word, so a lookup reads the few lists that could contain the found name instead
    // of the whole directory.
    private readonly Dictionary<string, List<(string[] Pair, DirGame Game)>> _first = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<(string[] Pair, DirGame Game)>> _last = new(StringComparer.Ordinal);

    public DirMatcher(IEnumerable<DirGame> games)
    {
        foreach (DirGame g in games)
        {
            if (g.SteamAppId > 0) { _steam.TryAdd(g.SteamAppId, g); }

            string strict = GameDirectory.StrictName(g.Name);
            if (strict is { Length: > 0 }) { _strict.TryAdd(strict, g); }

            string normed = GameDirectory.Norm(g.Name);
            if (normed is { Length: > 0 }) { _name.TryAdd(normed, g); }

            if (!string.IsNullOrWhiteSpace(g.Folder)) { _folder.TryAdd(g.Folder.Trim(), g); }

            string[] words = Words(g.Name);
            // A name of a single word pairs too, at six letters or more ("POSTAL Brain Damaged"),
            // so it still pairs with its modded or numbered form.
            if (words.Length < 2 && (words.Length != 1 || words[0].Length < Pairing))
            {
                continue;                                            // too little to pair on
            }

            // A single-word name goes into both buckets under the same word, so it can match as a
            // prefix or as a suffix.
            Bucket(_first, words[0]).Add((words, g));
            Bucket(_last, words[^1]).Add((words, g));
        }
    }

    /// <summary>
    /// Shortest single-word name that still pairs a game with one sharing its first or last
    /// word.
    /// </summary>
    private const int Pairing = 6;

    private static List<(string[] Pair, DirGame Game)> Bucket(
        Dictionary<string, List<(string[] Pair, DirGame Game)>> map, string key)
        => map.TryGetValue(key, out List<(string[] Pair, DirGame Game)>? l) ? l : map[key] = new();

    private static string[] Words(string name) => GameDirectory.NameWords(name)
        .Select(w =>
        {
            // Index 0 is the empty string, so only indexes 2 to 10 become numbers: "iv" gives "4",
            // "x" gives "10".
            int num = Array.IndexOf(Roman, w);
            // Roman numerals from "ii" up become numbers. The word "i" stays a word:
            // read as a number it would weld unrelated names together.
            return num > 1 ? num.ToString() : w;
        })
        .ToArray();

    /// <summary>
    /// Finds the directory entry for a discovered game, trying the tiers in order.
    /// </summary>
    public DirGame? Match(int appId, string name, string folder)
    {
        // Where both carry an app id, they must be equal.
        bool IdsAgree(DirGame g) => appId <= 0 || g.SteamAppId <= 0 || g.SteamAppId == appId;

        // A known id ends the search here, even when name and folder point elsewhere.
        if (appId > 0 && _steam.TryGetValue(appId, out DirGame? bySteam)) { return bySteam; }

        if (_strict.TryGetValue(GameDirectory.StrictName(name), out DirGame? byStrict) && IdsAgree(byStrict))
        {
            return byStrict;
        }

        if (_name.TryGetValue(GameDirectory.Norm(name), out DirGame? byName) && IdsAgree(byName))
        {
            return byName;
        }

        // Before the affix tier, so a folder that is someone else's name ends the search
        // rather than making it guess.
        if (!string.IsNullOrWhiteSpace(folder) && _folder.TryGetValue(folder.Trim(), out DirGame? byFolder)
            && IdsAgree(byFolder))
        {
            return byFolder;
        }

        return Affix(Words(name), IdsAgree);
    }

    /// <summary>
    /// Tier 5, the prefix/suffix tier. A directory name matched as a prefix may not be
    /// followed by a number in the found name, so "Killing Floor" does not lend its words
    /// to "Killing Floor 2".
    /// </summary>
    private DirGame? Affix(string[] words, Func<DirGame, bool> fits)
    {
        // A lone word is a name on its own and never pairs here.
        if (words.Length < 2) { return null; }

        DirGame? best = null;                                  // heaviest shared run of words
        int bestLength = 0;
        bool tie = false;

        void Consider((string[] Pair, DirGame Game) entry)
        {
            string[] pair = entry.Pair;
            // An entry whose app id disagrees with the found one never weighs in.
            if (!fits(entry.Game))
            {
                return;
            }

            // Weight is the length of the shared run, a word counting as its length
            // plus the space that joins it, because the characters (not the count of
            // words) are what uniqueness rests on.
            int weight = pair.Sum(w => w.Length + 1);
            if (weight > bestLength)
            {
                // A heavier pair clears any earlier tie, so a tie only stands at the top weight.
                best = entry.Game; bestLength = weight; tie = false;
            }
            else if (weight == bestLength && !ReferenceEquals(best, entry.Game))
            {
                tie = true;
            }
        }

        if (_first.TryGetValue(words[0], out List<(string[] Pair, DirGame Game)>? starting))
        {
            foreach ((string[] pair, DirGame game) in starting)
            {
                // The directory name must be strictly shorter than the found name, so it is a true
                // prefix. The word right after it may not start with a digit. Roman numerals were
                // already turned into digits, so "Killing Floor II" is refused as well.
                if (pair.Length < words.Length && words.AsSpan(0, pair.Length).SequenceEqual(pair)
                    && !char.IsDigit(words[pair.Length][0]))
                {
                    Consider((pair, game));
                }
            }
        }
        if (_last.TryGetValue(words[^1], out List<(string[] Pair, DirGame Game)>? ending))
        {
            foreach ((string[] pair, DirGame game) in ending)
            {
                // The suffix side has no digit rule, since a number ending the found name would
                // have to end the directory name too.
                if (pair.Length < words.Length
                    && words.AsSpan(words.Length - pair.Length).SequenceEqual(pair))
                {
                    Consider((pair, game));
                }
            }
        }

        // A tie at the best weight returns nothing, even if a lighter pair was unique.
        return tie ? null : best;
    }
}
