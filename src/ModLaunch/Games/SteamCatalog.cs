using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace ModLaunch.Games;

/// <summary>every Steam game, not just popular: search autocompletes from ~150k names with no
/// requests, so searching never needs more steam-rate-limit http. shipped compressed in the binary;
/// steam-gamedir.yml regenerates it weekly from the api. search and popular ranking are pure so
/// they run on the headless linux slice.</summary>
public static partial class SteamCatalog
{
    public const string ResourceName = "steamgames.tsv.gz";
    // below this the file was truncated: keep the last good snapshot instead
    private const int MinGames = 60000;

    private static readonly object Gate = new();
    /// <summary>
    /// Readers never lock. A Data is fully built before it is published and is not changed
    /// afterwards, so the volatile reference is all a reader needs.
    /// </summary>
    private static volatile Data? _data;
    private static Task? _loading;

    public static event Action? Loaded;       // fires once, off the ui thread

    public static bool Ready => _data is not null;
    public static int Count => _data?.Ids.Length ?? 0;

    /// <summary>parse the shipped snapshot once; decompress + split + fold is about a tenth of a
    /// second, so it never blocks the first search keystroke.</summary>
    public static Task EnsureLoaded()
    {
        // The lock and ??= make every caller share one load task, so the file is parsed once and
        // Loaded fires once even when several callers race.
        lock (Gate)
            return _loading ??= Task.Run(() =>
            {
                // _data is set before Loaded is raised, so handlers already see Ready and Count.
                _data = Read();
                Loaded?.Invoke();
            });
    }

    private sealed class Data
    {
        public int[] Ids = [];
        public string[] Names = [];
        public string[] Folded = [];
        public Dictionary<int, int> At = new();
    }

    private static Data Read()
    {
        try
        {
            using var stream = typeof(SteamCatalog).Assembly.GetManifestResourceStream(ResourceName);
            // With no resource the catalog is empty but loaded: Ready is true and Count is 0.
            if (stream is null)
                return new Data();
            using var gz = new GZipStream(stream, CompressionMode.Decompress);
            return Parse(gz);
        }
        catch
        {
            return new Data();                 // a missing or corrupt snapshot must not kill startup
        }
    }

    /// <summary>one "appid<TAB>name" per line; the first line of an id wins</summary>
    private static Data Parse(Stream s)
    {
        using var r = new StreamReader(s, Encoding.UTF8);
        var ids = new List<int>(180_000);
        var names = new List<string>(180_000);
        var seen = new HashSet<int>();
        for (string? line; (line = r.ReadLine()) is not null;)
        {
            if (line.Length == 0 || line[0] == '#')
                continue;
            var tab = line.IndexOf('\t');
            if (tab <= 0)
                continue;
            // Non-numeric and non-positive ids are dropped. seen.Add fails for a repeated id, so
            // its later lines are ignored.
            if (!int.TryParse(line.AsSpan(0, tab), out var id) || id <= 0 || !seen.Add(id))
                continue;
            var name = line[(tab + 1)..].Trim();
            if (name.Length == 0)
                continue;
            ids.Add(id);
            names.Add(name);
        }
        // per keystroke: lowercase and strip punctuation for every game. thats
        // about a hundred milliseconds over a hundred and fifty thousand games, paid once off
        // the ui thread, instead of on every letter.
        var d = new Data { Ids = ids.ToArray(), Names = names.ToArray(), Folded = new string[ids.Count] };
        d.At.EnsureCapacity(ids.Count);
        for (var i = 0; i < d.Ids.Length; i++)
        {
            d.Folded[i] = Fold(d.Names[i]);
            // Ids are unique after Parse filters them, so no entry here is ever overwritten.
            d.At[d.Ids[i]] = i;
        }
        return d;
    }

    /// <summary>"The Witcher® 3: Wild Hunt" → "the witcher 3 wild hunt"; lowercase, letters and
    /// digits kept, apostrophes and trademark signs dropped without splitting the word, other
    /// punctuation and whitespace collapsed to one space.</summary>
    public static string Fold(string s)
    {
        var sb = new StringBuilder(s.Length);
        var space = false;
        foreach (var c0 in s)
        {
            // Ё is mapped to е before lowercasing, so both spellings of a Russian name fold to the
            // same text.
            var c = char.ToLowerInvariant(c0 is 'Ё' or 'ё' ? 'е' : c0);
            if (char.IsLetterOrDigit(c))
            {
                // A space is emitted only before the next kept character. Leading and trailing
                // punctuation therefore add nothing: "  Doom: 2!" gives "doom 2".
                if (space && sb.Length > 0)
                    sb.Append(' ');
                sb.Append(c);
                space = false;
                continue;
            }
            switch (c)
            {
                case '®' or '™':
                    continue;
                case '\'' or '’':                      // "baldurs" and "baldur’s" must be one word
                    continue;
                default:
                    space = true;
                    break;
            }
        }
        return sb.ToString();
    }

    private static DirGame Make(Data d, int i) =>
        new("steam-" + d.Ids[i], d.Names[i], d.Ids[i], null, null, null, null, null, [], null, 0, 0);

    public static DirGame? Get(int appId) =>
        _data is { } d && d.At.TryGetValue(appId, out var i) ? Make(d, i) : null;

    /// <summary>every game whose name contains every word of the query, whole-word matches first,
    /// then names that start with it, then the rest by id, which is release order:
    /// the first Doom before Doom 2. 150k short strings; cheap.</summary>
    public static List<DirGame> Search(string query, int take, ISet<int>? skip = null)
    {
        if (_data is not { } d || take <= 0)
            return new();
        var q = Fold(query);
        if (q.Length == 0)
            return new();
        var words = q.Split(' ');
        var exact = new List<int>();   // whole-name matches, so "doom" is above "doom 2" and "doom 64"
        var prefix = new List<int>();
        var rest = new List<int>();
        for (var i = 0; i < d.Folded.Length; i++)
        {
            var f = d.Folded[i];
            if (f.Length < q.Length)
                continue;                // a name shorter than the query cannot hold all of it
            if (skip is not null && skip.Contains(d.Ids[i]))
                continue;                // skipped before the lists fill, so take is still reached
            if (f == q)
            {
                if (exact.Count < take) exact.Add(i);
                continue;
            }
            // Once prefix holds take entries, exact plus prefix already fill the output. Later
            // prefix matches that fall through into rest can never be shown.
            if (prefix.Count < take && f.StartsWith(q, System.StringComparison.Ordinal))
            {
                prefix.Add(i);
                continue;
            }
            // rest fills in snapshot order and stops checking words once full.
            if (rest.Count >= take)
                continue;
            var all = true;
            foreach (var w in words)
                if (!f.Contains(w, System.StringComparison.Ordinal))
                {
                    all = false;
                    break;
                }
            if (all)
                rest.Add(i);
        }
        var hits = new List<DirGame>(take);
        foreach (var i in exact.Concat(prefix).Concat(rest))
        {
            if (hits.Count >= take) break;
            if (skip is null || !skip.Contains(d.Ids[i]))
                hits.Add(Make(d, i));
        }
        return hits;
    }

    /// <summary>a page of the catalog, in the snapshot's order. skip takes the games already
    /// shown on top, so the Steam section is the rest rather than the same list again.</summary>
    public static List<DirGame> Popular(int from, int take, ISet<int>? skip = null)
    {
        if (_data is not { } d || take <= 0)
            return new();
        var hits = new List<DirGame>(take);
        var rank = 0;
        for (var i = 0; i < d.Ids.Length && hits.Count < take; i++)
        {
            if (skip is not null && skip.Contains(d.Ids[i]))
                continue;
            // rank counts only games that were not skipped, so from is an offset into the filtered
            // list. With from 2 and the first game skipped, the first hit is the fourth game.
            if (rank++ < from) continue;
            hits.Add(Make(d, i));
        }
        return hits;
    }

    /// <summary>games Steam lists that nothing else knows: how far past the popular top the
    /// all-games sections have to reach to show them all.</summary>
    public static int ExtraOver(IEnumerable<int> known)
    {
        if (_data is not { } d)
            return 0;
        // Distinct keeps a repeated id from being subtracted twice, and ids outside the catalog
        // are ignored. 150000 games with 350 known ones gives 149650.
        var seen = known.Distinct().Count(id => d.At.ContainsKey(id));
        return d.Ids.Length - seen;
    }
}
