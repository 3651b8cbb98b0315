/*
 * Turns a player's plain-words wish into a scored set of catalog mods for one game, and keeps up
 * to forty such builds in a JSON file so they can be listed, liked, exported, refined, swapped or
 * removed. Generate and Refine first parse the wish with Understand into wanted and avoided words,
 * then gather a candidate pool through Pool and Candidates. Claude picks from the top-scored slice
 * when a key is set; otherwise, or when that call fails, the greedy Local picker does. Both paths
 * end in AddDependencies. The last pool per game is kept in Pools so Alternatives can answer
 * without new catalog queries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using ModLaunch.Core;
using ModLaunch.Sources;

namespace ModLaunch.Features;

/// <summary>Simple AI builds: player writes a wish in plain words, we pick a set of mods (and add their
/// hard dependencies), then show “why this mod” for every line — so you can see it is not a random list.
/// If <c>aiKey</c> is set — the user’s own key — Claude chooses from the real catalog and writes the
/// reasons; no key — we build the set ourselves from categories, downloads, metadata. We never generate mod files.</summary>
public static class AiBuilds
{
    /// <summary>
    /// Backing store for saved builds; the factory yields an object with an empty items array, the
    /// shape every reader below expects.
    /// </summary>
    static readonly JsonFile File = new(Path.Combine(Paths.DataDir, "ai-builds.json"), () => new JsonObject { ["items"] = new JsonArray() });

    /// <summary>
    /// Model id sent in every request body.
    /// </summary>
    const string Model = "claude-sonnet-5-5";
    /// <summary>
    /// Caps the number of stored builds, and is also reused as the character limit for a
    /// model-supplied build name.
    /// </summary>
    const int Max = 40;

    /// <summary>
    /// A setting of ten characters or fewer counts as no key, which also turns HasClaude off and
    /// routes every build to the local picker.
    /// </summary>
    public static string? Key => JsonExt.Str(Settings.Data, "aiKey") is { Length: > 10 } k ? k : null;
    public static bool HasClaude => Key != null;

    public static List<AiBuild> All()
    {
        // Entries that Read rejects (no id or no game) are dropped, and the result is sorted
        // newest first whatever order the file holds.
        return JsonExt.Arr(File.Data, "items").OfType<JsonObject>().Select(Read).OfType<AiBuild>().OrderByDescending(b => b.CreatedAt).ToList();
    }

    public static void Save(AiBuild build)
    {
        // Nodes are deep-cloned because a JsonNode can belong to only one parent and the old array
        // still owns them. Saving an existing id removes its old entry, so that build moves to the
        // top.
        var all = JsonExt.Arr(File.Data, "items").OfType<JsonObject>().Where(o => JsonExt.Str(o, "id") != build.Id).Select(o => o.DeepClone()).ToList();
        all.Insert(0, Write(build));
        // After inserting at the front, only the first forty survive, so the oldest builds fall
        // off.
        File.Data["items"] = new JsonArray(all.Take(Max).ToArray());
        File.Save();
    }

    public static void Remove(string id)
    {
        // Clones for the same single-parent reason as Save; an unknown id just rewrites the list
        // unchanged.
        File.Data["items"] = new JsonArray(JsonExt.Arr(File.Data, "items")
            .OfType<JsonObject>().Where(o => JsonExt.Str(o, "id") != id).Select(o => o.DeepClone()).ToArray());
        File.Save();
    }

    public static AiBuild Like(AiBuild b)
    {
        // A toggle rather than a counter: any positive count becomes 0 and zero becomes 1. Saving
        // also moves the build to the front of the stored list.
        var liked = b with { Likes = b.Likes > 0 ? 0 : 1 };
        Save(liked);
        return liked;
    }

    /// <summary>JSON string with the build's mods.</summary>
    public static string Export(AiBuild b) => new JsonObject
    {
        ["format"] = "modhub-pack", ["version"] = 1, ["app"] = Http.Version,
        ["game"] = b.Game, ["gameName"] = Core.AppState.Games.FirstOrDefault(g => g.Def.Id == b.Game)?.Def.Name ?? b.Game,
        ["name"] = b.Name, ["createdAt"] = b.CreatedAt.ToString("o"), ["ai"] = b.Prompt,
        ["mods"] = new JsonArray(b.Picks.Select(p => (JsonNode)new JsonObject
        {
            // Every exported mod is marked enabled; only identity and source fields go out, not
            // the why text or the match score.
            ["id"] = p.Mod.Id, ["name"] = p.Mod.Name, ["version"] = p.Mod.Version,
            ["source"] = p.Mod.Source, ["url"] = p.Mod.Url, ["enabled"] = true
        }).ToArray()),
    }.ToJsonString(new JsonSerializerOptions { WriteIndented = true });

    /// <summary>A new build from the wish: Claude when a key is set, otherwise (or when Claude fails) the local picker.</summary>
    public static async Task<AiBuild> Generate(GameState g, string prompt, string style, int size, bool noCheats, CancellationToken ct = default)
    {
        prompt = prompt.Trim();
        // The trimmed wish is cut to 600 characters before parsing and before it is sent to the
        // model.
        if (prompt.Length > 600) prompt = prompt[..600];
        var intent = Understand(prompt, style);
        // Pool throws when nothing usable remains, so an empty catalog surfaces as an error before
        // any model call is made.
        var pool = await Pool(g, intent, noCheats, ct);
        // Demo mode always uses the local picker, even with a key set.
        if (HasClaude && !Program.Demo)
        {
            // Any failure except cancellation falls through to the local picker: network errors, a
            // reply without JSON, or a reply with no valid picks. Cancellation still propagates to
            // the caller.
            try
            {
                return await AskClaude(g, prompt, style, size, intent, pool, null, ct);
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                // fall back to the local picker
            }
        }
        // A new build keeps nothing, so the local picker fills all slots from the ranked pool.
        return Local(g, prompt, style, size, intent, pool, []);
    }

    /// <summary>Changes an existing build by a follow-up instruction (“fewer”, “more mods”, “without …”), keeping its id, name and likes.</summary>
    public static async Task<AiBuild> Refine(GameState g, AiBuild b, string instruction, int size, bool noCheats, CancellationToken ct)
    {
        instruction = instruction.Trim();
        // The follow-up instruction is capped at 300 characters.
        if (instruction.Length > 300) instruction = instruction[..300];
        var lower = instruction.ToLowerInvariant();
        // Size rule, checked in this order. "Fewer" or "less" means the current count minus three,
        // but at least three: 10 picks give 7, 4 give 3. "More mods" means the current count plus
        // five. Anything else uses the requested size, never below the current count.
        if (lower.Contains("меньше") || lower.Contains("fewer") || lower.Contains("less")) size = Math.Max(3, b.Picks.Count - 3);
        else if (lower.Contains("больше мод") || lower.Contains("more mods") || lower.Contains("ещё") || lower.Contains("еще")) size = b.Picks.Count + 5;
        else size = Math.Max(size, b.Picks.Count);
        var was = Understand(b.Prompt, b.Style);
        // Style "-" matches no preset, so only the instruction's own words count; the old build's
        // style words already come in through was.
        var extra = Understand(instruction, "-");
        var want = new List<string>();
        want.AddRange(extra.Want);
        want.AddRange(was.Want.Where(w => !extra.Avoid.Contains(w)));
        var avoid = new List<string>();
        avoid.AddRange(was.Avoid.Where(w => !extra.Want.Contains(w)));
        avoid.AddRange(extra.Avoid);
        var intent = new Intent(want, avoid);
        var pool = await Pool(g, intent, noCheats, ct);
        // Current picks are added back so they stay eligible and their dependencies can be
        // resolved, even if the new queries missed them. This also grows the list cached in Pools,
        // because it is the same list object.
        foreach (var p in b.Picks) if (pool.All(m => m.Id != p.Mod.Id)) pool.Add(p.Mod);
        // The build's prompt accumulates every instruction, separated by a middle dot.
        var prompt = b.Prompt == "" ? instruction : b.Prompt + " · " + instruction;
        if (HasClaude && !Program.Demo)
        {
            try
            {
                // Id, name and likes are restored so Save replaces the existing entry. Any name
                // the model proposed is discarded, while CreatedAt becomes now.
                return (await AskClaude(g, prompt, b.Style, size, intent, pool, b, ct)) with { Id = b.Id, Name = b.Name, Likes = b.Likes };
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                // fall back to the local picker
            }
        }
        // Current picks survive unless they now contain an avoided word; Local places them first,
        // up to the size limit.
        var keep = b.Picks.Where(p => !Avoided(p.Mod, intent)).ToList();
        return Local(g, prompt, b.Style, size, intent, pool, keep) with { Id = b.Id, Name = b.Name, Likes = b.Likes };
    }

    /// <summary>Catalog candidates for the wish, without cheats if asked; remembered per game for alternatives.</summary>
    static async Task<List<ModInfo>> Pool(GameState g, Intent intent, bool noCheats, CancellationToken ct)
    {
        var pool = await Candidates(g, intent.Want, ct);
        // The cheat check is a case-insensitive substring test on name and description only, not
        // on categories.
        if (noCheats) pool = pool.Where(m => !Cheats.Any(c => (m.Name + " " + m.Description).Contains(c, StringComparison.OrdinalIgnoreCase))).ToList();
        if (pool.Count == 0) throw new InvalidOperationException(I18n.T("v98.ai.err.empty"));
        // Pools is shared with Alternatives, so every access goes through its lock.
        lock (Pools) Pools[g.Def.Id] = pool;
        return pool;
    }

    /// <summary>What the player asked for: words that attract a mod and words that must not appear in it.
    /// Pure — no network.</summary>
    public static Intent Understand(string prompt, string style)
    {
        var want = new List<string>(); var avoid = new List<string>();
        // A comma/clause starts a new topic: in "с реализмом и выживанием, без хардмода" the negation
        // attaches to the last clause only, not to everything before it.
        foreach (var clause in prompt.ToLowerInvariant().Split(ClauseEnds, StringSplitOptions.RemoveEmptyEntries))
        {
            // Negation resets at each clause and then covers every following word in that clause.
            // In "better graphics, no cheats", want becomes better and graphics, and avoid becomes
            // cheats.
            var negated = false;
            foreach (var raw in clause.Split(Separators, StringSplitOptions.RemoveEmptyEntries))
            {
                // Negators must match a whole token exactly, so a word that only starts with "no"
                // does not negate.
                if (Negators.Contains(raw)) { negated = true; continue; }
                // Filler words are skipped without clearing negation, so "without and" still
                // negates what follows.
                if (raw is "and" or "или" or "мне" or "or" or "with" or "хочу" or "нужн" or "нужно" or "нужны" or "нужен" or "чтобы" or "и" or "с") continue;
                var words = Expand(raw);
                if (words.Count > 0) (negated ? avoid : want).AddRange(words);
            }
        }
        // The presets are value tuples, so an unknown style gives a default tuple whose Id is
        // null; that is what this check detects. Preset words the player avoided are not added.
        var preset = Styles.FirstOrDefault(s => s.Id == style);
        if (preset.Id != null) want.AddRange(preset.Words.Where(w => !avoid.Contains(w)));
        // Prompt words come before style words, so the caps of 24 wanted and 16 avoided keep the
        // player's own words first. Candidates searches only the first six.
        return new(want.Distinct().Take(24).ToList(), avoid.Distinct().Take(16).ToList());
    }

    /// <summary>One wish word can stand for several search words and synonyms — “чит” is <c>cheat</c>+<c>trainer</c>,
    /// not the term “чит”: nobody names a mod that way. Words shorter than three letters are dropped, bar a few abbreviations.</summary>
    static List<string> Expand(string raw)
    {
        // This runs before the length rule, so any token starting with the cheat stem becomes both
        // English search words.
        if (raw.StartsWith("чит")) return ["cheat", "trainer"];
        // Tokens of one or two characters are dropped, except ui, hd and ai.
        if (raw.Length < 3 && raw is not ("ui" or "hd" or "ai")) return [];
        // Keys are stems matched as prefixes, and every key that matches contributes. A word
        // starting with "строит" matches both "строит" and "стро", giving building, build,
        // building; Understand's Distinct removes the repeat.
        var hits = Synonyms.Where(kv => raw.StartsWith(kv.Key, StringComparison.OrdinalIgnoreCase)).SelectMany(kv => kv.Value).ToList();
        if (hits.Count > 0) return hits;
        // An unmatched word is kept as-is only when it is all ASCII; an unmatched Cyrillic word
        // yields nothing.
        return raw.All(c => c < 128) ? [raw] : [];
    }

    static async Task<List<ModInfo>> Candidates(GameState g, List<string> words, CancellationToken ct)
    {
        // Demo mode returns the first popular page of the demo catalog, without the adult and
        // deprecated filter below.
        if (Program.Demo) return Demo.Catalog(g.Def, new Query("", 1, SortBy.Popular, "all", 0, false)).Mods;
        var found = new Dictionary<string, ModInfo>();
        // Four general listings (two popular pages, top rated, recently updated) plus one popular
        // search for each of up to six wish words: at most ten queries, run four at a time.
        var terms = new List<Query>
        {
            new("", 1, SortBy.Popular, "all", 0, false), new("", 2, SortBy.Popular, "all", 0, false),
            new("", 1, SortBy.Rating, "all", 0, false), new("", 1, SortBy.Updated, "all", 0, false),
        };
        terms.AddRange(words.Take(6).Select(w => new Query(w, 1, SortBy.Popular, "all", 0, false)));
        foreach (var chunk in terms.Chunk(4))
        {
            await Task.WhenAll(chunk.Select(async q =>
            {
                try
                {
                    // The lambdas can run at the same time, hence the lock. TryAdd keeps the first
                    // copy of each id, so mods found by several queries are counted once.
                    foreach (var m in (await Catalog.Browse(g.Def, q, ct)).Mods.Where(m => !m.Adult && !m.Deprecated))
                        lock (found) found.TryAdd(m.Id, m);
                }
                catch (Exception) when (!ct.IsCancellationRequested)
                {
                }
            }));
        }
        // A failed query is simply skipped, but cancellation escapes through WhenAll.
        return found.Values.ToList();
    }

    /// <summary>
    /// All word matching below runs on this lowercased text with plain substring search, so a word
    /// also hits inside longer words: map matches minimap.
    /// </summary>
    static string Text(ModInfo m) => (m.Name + " " + m.Description + " " + string.Join(' ', m.Categories)).ToLowerInvariant();

    /// <summary>Forbidden words anywhere in the mod text.</summary>
    static bool Avoided(ModInfo m, Intent intent)
    {
        var t = Text(m);
        // A single avoided word anywhere in name, description or categories rules the mod out.
        return intent.Avoid.Any(w => t.Contains(w, StringComparison.Ordinal));
    }

    /// <summary>How well a mod fits the wish: topic words (in name or tags) beat popularity and freshness,
    /// and excluded words sink the mod down so it can never make the build.</summary>
    internal static double Score(ModInfo m, Intent intent)
    {
        var t = Text(m); var name = m.Name.ToLowerInvariant();
        var hits = intent.Want.Count(w => t.Contains(w, StringComparison.Ordinal));
        var inName = intent.Want.Count(w => name.Contains(w, StringComparison.Ordinal));
        // Mods last updated more than about three years ago lose 1.2; a mod with no update date is
        // not penalized.
        var stale = m.UpdatedAt is { } u && DateTime.UtcNow - u > TimeSpan.FromDays(365 * 3) ? 1.2 : 0;
        var banned = intent.Avoid.Any(w => t.Contains(w, StringComparison.Ordinal)) ? 100 : 0;
        // A name hit also counts in hits, so it is worth 5. Example: 2 hits, 1 in the name,
        // 100,000 downloads, rating 90 gives 6 + 2 + about 5.0 + 2 × 0.6 = about 14.2. Adding 10
        // inside each logarithm keeps it defined at zero and gives a floor of 1. An avoided word
        // subtracts 100.
        return hits * 3 + inName * 2 + Math.Log10(m.Downloads + 10) + Math.Log10(m.Rating + 10) * 0.6 - stale - banned;
    }

    /// <summary>0..99 — how strongly a mod matches the wish (topic words, not popularity).</summary>
    internal static int Match(ModInfo m, Intent intent)
    {
        var t = Text(m);
        var hits = intent.Want.Count(w => t.Contains(w, StringComparison.Ordinal));
        var pop = Math.Min(15, (int)(Math.Log10(m.Downloads + 10) * 2.5));
        // No hits gives a base of 34; hits give 58 plus 9 each, capped at three, so at most 85.
        // Popularity adds at least 2: 100,000 downloads give floor(12.5) = 12. So any hit scores
        // at least 60 and no hit at most 49; Local's note uses 58 to separate the two.
        return Math.Clamp((hits > 0 ? 58 + Math.Min(hits, 3) * 9 : 34) + pop, 0, 99);
    }

    /// <summary>Mods for the same object/bonus — only the strongest one by topic and popularity is kept.</summary>
    static readonly string[][] Families = { ["minimap", "mini map", "mini-map"], ["morecompany", "more company", "more players", "biggerlobby", "bigger lobby", "lobby size", "max players"], ["skin", "suit", "outfit"], ["reshade", "enb", "preset"], ["hd texture", "texture pack", "retexture"], ["fps unlock", "unlock fps", "framerate"] };
    /// <summary>
    /// Returns the index of the first family whose word appears, so the order of Families decides
    /// ties; -1 means no family.
    /// </summary>
    static int Family(ModInfo m) { var t = Text(m); for (var i = 0; i < Families.Length; i++) if (Families[i].Any(w => t.Contains(w, StringComparison.Ordinal))) return i; return -1; }
    /// <summary>
    /// Keeps only lowercased letters and digits: "More-Company" becomes "morecompany".
    /// </summary>
    static string Norm(string name) => new(name.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>Picker pools from the last build per game — alternatives stay instant.</summary>
    static readonly Dictionary<string, List<ModInfo>> Pools = [];

    static AiBuild Local(GameState g, string prompt, string style, int size, Intent intent, List<ModInfo> pool, List<AiPick> keep)
    {
        // Avoided mods are removed outright rather than only scored low.
        var ranked = pool.Where(m => !Avoided(m, intent)).Select(m => (m, s: Score(m, intent))).OrderByDescending(x => x.s).ToList();
        var picks = keep.Take(size).ToList();
        // Family, name and category counts start from the kept picks, so new picks are checked
        // against them. Kept picks are not checked against each other.
        var fams = picks.Select(p => Family(p.Mod)).Where(f => f >= 0).ToHashSet();
        var names = picks.Select(p => Norm(p.Mod.Name)).ToList();
        var cat = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // For size 10 the cap is ceil(3.33) = 4 per main category; for size 3, ceil(1) = 1 is
        // raised to 2.
        var perCat = Math.Max(2, (int)Math.Ceiling(size / 3.0)); // variety: no more than a third of a build from one theme
        foreach (var p in picks) { var c0 = p.Mod.Categories.FirstOrDefault(); if (c0 != null) cat[c0] = cat.GetValueOrDefault(c0) + 1; }
        foreach (var (m, _) in ranked)
        {
            if (picks.Count >= size) break;
            if (picks.Any(p => p.Mod.Id == m.Id)) continue;
            var fam = Family(m);
            if (fam >= 0 && fams.Contains(fam)) continue;
            // Keep only completely different mods — a build full of copies of one mod is a useless build.
            var n = Norm(m.Name);
            // Names normalized to five or more characters clash when either contains the other:
            // "bettermap" is inside "bettermapplus", so the second mod is skipped. Shorter names
            // never clash.
            if (n.Length >= 5 && names.Any(x => x.Length >= 5 && (x.Contains(n) || n.Contains(x)))) continue;
            var mainCat = m.Categories.FirstOrDefault();
            // Only a mod's first category counts toward the cap; a mod with no categories is never
            // capped.
            if (mainCat != null && cat.GetValueOrDefault(mainCat) >= perCat) continue;
            // The reason names up to two matching wish words. With no match it falls back to the
            // download count, or to a rating text when there are no downloads.
            var reason = I18n.T("v98.ai.why.match", ("word", string.Join(", ", intent.Want.Where(w => Text(m).Contains(w, StringComparison.Ordinal)).Take(2))));
            if (!intent.Want.Any(w => Text(m).Contains(w, StringComparison.Ordinal)))
                reason = m.Downloads > 0 ? I18n.T("v98.ai.why.popular", ("n", Short(m.Downloads))) : I18n.T("v98.ai.why.rated");
            picks.Add(new(m, reason, Match(m, intent)));
            if (fam >= 0) fams.Add(fam);
            names.Add(n);
            if (mainCat != null) cat[mainCat] = cat.GetValueOrDefault(mainCat) + 1;
        }
        // Dependencies are added after the size limit, so a build can end up larger than size.
        AddDependencies(picks, pool, intent);
        var title = Title(prompt, style, g);
        // The note reports the pool size, how many picks matched a wish word (Match of 58 or
        // more), and up to four avoided words, or a dash when there are none.
        var note = I18n.T("v16.ai.note", ("n", pool.Count), ("hit", picks.Count(p => p.Match >= 58)), ("avoid", intent.Avoid.Count == 0 ? "—" : string.Join(", ", intent.Avoid.Take(4))));
        // The id is the first ten hex digits of a new GUID; the build starts with engine "local"
        // and zero likes.
        return new AiBuild(Guid.NewGuid().ToString("N")[..10], g.Def.Id, title, prompt, style, "local", note, DateTime.UtcNow, picks, 0);
    }

    /// <summary>Other mods of the same kind that fit this game and are not already in the build.</summary>
    public static async Task<List<ModInfo>> Alternatives(GameState g, AiBuild b, ModInfo mod, int count = 3, CancellationToken ct = default)
    {
        List<ModInfo>? cached;
        lock (Pools) Pools.TryGetValue(g.Def.Id, out cached);
        var intent = Understand(b.Prompt, b.Style);
        // the pool of the last build keeps replacing instant
        var pool = cached ?? await Candidates(g, intent.Want, ct);
        lock (Pools) Pools[g.Def.Id] = pool;
        var fam = Family(mod);
        var cats = mod.Categories.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Reference words are tokens longer than four characters from the mod's text, at most
        // thirty.
        var words = Text(mod).Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(w => w.Length > 4).Take(30).ToHashSet();
        // Excludes the mod itself, anything already in the build, and avoided mods. Score: 6 for
        // the same family, 3 per shared category, 0.4 per candidate token found among the
        // reference words (repeats count again), plus log10(downloads + 10). Example: same family,
        // one shared category, five shared tokens, 1,000 downloads gives 6 + 3 + 2 + 3.0 = 14.0.
        return pool.Where(m => m.Id != mod.Id && b.Picks.All(p => p.Mod.Id != m.Id) && !Avoided(m, intent))
            .Select(m => (m, s: (fam >= 0 && Family(m) == fam ? 6 : 0) + m.Categories.Count(cats.Contains) * 3 + Text(m).Split(' ').Count(words.Contains) * 0.4 + Math.Log10(m.Downloads + 10)))
            .OrderByDescending(x => x.s).Take(count).Select(x => x.m).ToList();
    }

    /// <summary>Replaces one mod without re-running the model.</summary>
    public static AiBuild Replace(AiBuild b, string oldId, ModInfo with)
    {
        var intent = Understand(b.Prompt, b.Style);
        // The new pick gets a swap reason naming the old mod and a fresh Match against the build's
        // wish. An unknown oldId leaves the picks as they are, and the build is still saved.
        var picks = b.Picks.Select(p => p.Mod.Id == oldId ? new AiPick(with, I18n.T("v16.ai.why.swap", ("mod", p.Mod.Name)), Match(with, intent)) : p).ToList();
        var build = b with { Picks = picks };
        Save(build);
        return build;
    }

    static string Short(long n)
    {
        // 1,500,000 gives "1.5M", 12,340 gives "12.3K", and 999 stays "999".
        if (n >= 1_000_000) return $"{n / 1e6:0.#}M";
        return n >= 1000 ? $"{n / 1000.0:0.#}K" : n.ToString();
    }

    static string Title(string prompt, string style, GameState g)
    {
        // A prompt of 1 to 32 characters becomes the title with its first letter capitalized:
        // "cozy farm" gives "Cozy farm". An empty or longer prompt gives the game name plus the
        // localized style label.
        if (prompt.Length is > 0 and <= 32) return char.ToUpper(prompt[0]) + prompt[1..];
        return g.Def.Name + " · " + I18n.T("v98.ai.style." + style);
    }

    // ---------- Claude ----------

    static async Task<AiBuild> AskClaude(GameState g, string prompt, string style, int size, Intent intent, List<ModInfo> pool, AiBuild? previous, CancellationToken ct)
    {
        // The best mods by topic and popularity go to the model. When refining, mods already in the build stay in.
        var top = pool.OrderByDescending(m => Score(m, intent)).Take(140).ToList();
        // The model answers with row numbers into top, so previous picks are appended after the
        // first 140 and each keeps a valid index.
        if (previous != null) foreach (var p in previous.Picks) if (top.All(m => m.Id != p.Mod.Id)) top.Add(p.Mod);
        // Clip turns '|' into '/', so a description cannot break the column separators of a
        // catalog line.
        var catalog = string.Join('\n', top.Select((m, i) => $"{i}. {m.Name} | {Clip(m.Description, 140)} | tags: {string.Join(',', m.Categories.Take(4))} | downloads: {m.Downloads}{(m.UpdatedAt is { } u ? $" | updated: {u:yyyy-MM}" : "")}"));
        // Only mods in top are checked against the registry, at most twenty names; with no
        // registry the list is empty.
        List<string> installed = g.Registry is { } reg ? top.Where(m => reg.Has(m.Id)).Select(m => m.Name).Take(20).ToList() : [];
        var user = $"Game: {g.Def.Name}\nStyle: {style}\nPlayer request: {prompt}\n"
                   + (intent.Avoid.Count > 0 ? "Must avoid: " + string.Join(", ", intent.Avoid) + "\n" : "")
                   + (installed.Count > 0 ? "Already installed: " + string.Join(", ", installed) + "\n" : "")
                   + (previous != null ? "Current build: " + string.Join(", ", previous.Picks.Select(p => p.Mod.Name)) + "\nChange it as the player asks; keep mods that still fit.\n" : "")
                   + $"Pick up to {size} mods that work well together: no two mods doing the same job, prefer recently updated ones.\n\nCatalog:\n{catalog}\n\n"
                   + "Answer with JSON only: {\"name\": \"short build name in the player's language\", \"note\": \"one sentence about the build in the player's language\", \"mods\": [{\"i\": catalog number, \"why\": \"short reason in the player's language\", \"fit\": 0-100 how well it fits the request}]}";
        var req = new JsonObject
        {
            ["model"] = Model, ["max_tokens"] = 1800,
            ["system"] = "You build mod lists for a game mod launcher. Only choose mods from the given catalog. Avoid cheats, conflicting duplicates and adult content. Reply with JSON only.",
            ["messages"] = new JsonArray(new JsonObject { ["role"] = "user", ["content"] = user })
        };
        var res = await Http.PostJson("https://api.anthropic.com/v1/messages", req, new() { ["x-api-key"] = Key!, ["anthropic-version"] = "2023-06-01" }, ct, 90);
        // Text from all content blocks is joined; a null or odd response gives "", which fails at
        // the next check and triggers the caller's fallback.
        var text = res?["content"] is JsonArray content ? string.Concat(content.Select(p => JsonExt.Str(p, "text"))) : "";
        // Taking the first '{' through the last '}' ignores any prose or code fence around the
        // JSON.
        var a = text.IndexOf('{'); var z = text.LastIndexOf('}');
        if (a < 0 || z <= a) throw new InvalidDataException("no json");
        var js = JsonNode.Parse(text[a..(z + 1)]);
        var picks = new List<AiPick>();
        foreach (var row in JsonExt.Arr(js, "mods"))
        {
            // Rows with a missing or out-of-range index are skipped, and duplicates are skipped on
            // the next line, so the model cannot add mods outside top.
            if (row?["i"]?.GetValue<int>() is not { } i || i < 0 || i >= top.Count) continue;
            if (picks.Any(p => p.Mod.Id == top[i].Id)) continue;
            // The reason is clipped to 120 characters. An integer fit is clamped to 0..99;
            // otherwise the locally computed Match is used.
            picks.Add(new(top[i], Clip(JsonExt.Str(row, "why") ?? "", 120), row?["fit"] is JsonValue v && v.TryGetValue<int>(out var f) ? Math.Clamp(f, 0, 99) : Match(top[i], intent)));
        }
        // A reply with no usable rows counts as a failure, so the caller falls back to the local
        // picker.
        if (picks.Count == 0) throw new InvalidDataException("empty");
        picks = picks.Take(size).ToList();
        AddDependencies(picks, pool, intent);   // as the local picker does
        // The model's name is clipped to Max characters; an empty name falls back to the local
        // title.
        var name = Clip(JsonExt.Str(js, "name") ?? "", Max);
        return new AiBuild(Guid.NewGuid().ToString("N")[..10], g.Def.Id, name == "" ? Title(prompt, style, g) : name, prompt, style, "claude", Clip(JsonExt.Str(js, "note") ?? "", 200), DateTime.UtcNow, picks, 0);
    }

    /// <summary>Pulls in the picks' dependencies from the pool — otherwise the mod will not start.</summary>
    static void AddDependencies(List<AiPick> picks, List<ModInfo> pool, Intent intent)
    {
        // ToList materializes the dependency list first, because the loop adds to picks and a lazy
        // SelectMany over it would throw. Only one pass is made, so dependencies of added
        // dependencies are not followed.
        foreach (var dep in picks.SelectMany(p => p.Mod.Dependencies).Select(Recommend.Bare).Distinct().ToList())
        {
            var m = pool.FirstOrDefault(m => Recommend.Bare(m.Id) == dep);
            // Only dependencies present in the pool are added, each matched by comparing both ids
            // through Recommend.Bare.
            if (m != null && picks.All(p => p.Mod.Id != m.Id)) picks.Add(new(m, I18n.T("v98.ai.why.dep"), Match(m, intent)));
        }
    }

    static string Clip(string s, int max)
    {
        s = s.Replace('\n', ' ').Replace('|', '/').Trim();
        // Newlines become spaces before cutting, and the ellipsis makes the result one character
        // longer than max: "abcdef" with max 4 gives "abcd…".
        return s.Length <= max ? s : s[..max] + "…";
    }

    static JsonObject Write(AiBuild b) => new()
    {
        ["id"] = b.Id, ["game"] = b.Game, ["name"] = b.Name, ["prompt"] = b.Prompt, ["style"] = b.Style, ["engine"] = b.Engine, ["note"] = b.Note,
        ["at"] = b.CreatedAt.ToString("o"), ["likes"] = b.Likes,
        ["mods"] = new JsonArray(b.Picks.Select(p => (JsonNode)new JsonObject
        {
            // Description is cut to 400 characters and categories to four. A reloaded pick
            // therefore carries less text, and later matching and avoid checks on saved builds see
            // only that.
            ["source"] = p.Mod.Source, ["id"] = p.Mod.Id, ["name"] = p.Mod.Name, ["author"] = p.Mod.Author, ["version"] = p.Mod.Version,
            ["icon"] = p.Mod.Icon, ["url"] = p.Mod.Url, ["downloads"] = p.Mod.Downloads, ["why"] = p.Why, ["match"] = p.Match,
            ["description"] = p.Mod.Description.Length > 400 ? p.Mod.Description[..400] : p.Mod.Description,
            ["categories"] = new JsonArray(p.Mod.Categories.Take(4).Select(c => (JsonNode)c).ToArray()),
        }).ToArray()),
    };

    static AiBuild? Read(JsonObject o)
    {
        // Entries without an id or a game are discarded, which is how All filters broken records.
        if (JsonExt.Str(o, "id") is not { } id || JsonExt.Str(o, "game") is not { } game) return null;
        // Mods without an id are skipped; a missing source defaults to thunderstore and a missing
        // name to the id. Rating, update date and dependencies are not stored, so those fields
        // keep ModInfo's defaults.
        var picks = JsonExt.Arr(o, "mods").OfType<JsonObject>().Where(m => JsonExt.Str(m, "id") != null).Select(m => new AiPick(new ModInfo
        {
            Source = JsonExt.Str(m, "source") ?? "thunderstore", Id = JsonExt.Str(m, "id")!, Name = JsonExt.Str(m, "name") ?? JsonExt.Str(m, "id")!, Author = JsonExt.Str(m, "author") ?? "",
            Version = JsonExt.Str(m, "version") ?? "", Icon = JsonExt.Str(m, "icon"), Url = JsonExt.Str(m, "url"), Downloads = JsonExt.Long(m, "downloads"),
            Description = JsonExt.Str(m, "description") ?? "", Categories = JsonExt.Arr(m, "categories").Select(c => c?.GetValue<string>() ?? "").Where(c => c != "").ToArray()
        }, JsonExt.Str(m, "why") ?? "", (int)JsonExt.Long(m, "match"))).ToList();
        // A missing style reads as vanilla and a missing engine as local; an unparsable date
        // becomes now.
        return new AiBuild(id, game, JsonExt.Str(o, "name") ?? "", JsonExt.Str(o, "prompt") ?? "", JsonExt.Str(o, "style") ?? "vanilla", JsonExt.Str(o, "engine") ?? "local", JsonExt.Str(o, "note") ?? "",
            DateTime.TryParse(JsonExt.Str(o, "at"), out var at) ? at.ToUniversalTime() : DateTime.UtcNow, picks, (int)JsonExt.Long(o, "likes"));
    }

    /// <summary>
    /// '-' splits words, so "co-op" in a wish becomes "co" and "op", and both are dropped as too
    /// short.
    /// </summary>
    static readonly char[] Separators = [' ', '\n', '\r', '\t', '/', '-', '!', '?', '"', '«', '»', '(', ')'];
    /// <summary>
    /// Each of these characters starts a new clause, which clears any negation in effect.
    /// </summary>
    static readonly char[] ClauseEnds = [',', '.', ';', ':', '+'];
    /// <summary>
    /// Compared against whole lowercased tokens only.
    /// </summary>
    static readonly string[] Negators = ["без", "не", "нет", "убери", "убрать", "кроме", "no", "not", "without", "remove", "except"];

    /// <summary>
    /// Keys are stems matched as case-insensitive prefixes of a wish word, and values are the
    /// English search words they stand for.
    /// </summary>
    static readonly Dictionary<string, string[]> Synonyms = new(StringComparer.OrdinalIgnoreCase)
    {
        ["графика"] = ["graphics", "visual", "texture"], ["красив"] = ["graphics", "visual", "hd"], ["свет"] = ["lighting"],
        ["текстур"] = ["texture", "hd"], ["интерфейс"] = ["ui", "hud"], ["удобн"] = ["qol", "quality", "utility"],
        ["карт"] = ["map", "minimap"], ["инвентар"] = ["inventory", "storage"], ["хардкор"] = ["hard", "difficulty", "survival"],
        ["сложн"] = ["difficulty", "hard"], ["реализм"] = ["realism", "realistic"], ["выживан"] = ["survival"],
        ["кооп"] = ["coop", "multiplayer"], ["друз"] = ["multiplayer", "coop"], ["сетев"] = ["multiplayer", "server"],
        ["мультиплеер"] = ["multiplayer"],
        ["оруж"] = ["weapon", "gun"], ["предмет"] = ["items"], ["монстр"] = ["creature", "enemy", "monster"], ["враг"] = ["enemy"],
        ["квест"] = ["quest"], ["оптимиз"] = ["performance", "fps", "optimization"], ["fps"] = ["performance", "fps"], ["лаг"] = ["performance", "lag"],
        ["быстр"] = ["fast", "performance"],
        ["звук"] = ["sound", "audio", "music"], ["музык"] = ["music"], ["смешн"] = ["funny", "meme"], ["мем"] = ["meme", "funny"],
        ["строит"] = ["building", "build"], ["стро"] = ["building"], ["баз"] = ["base", "building"], ["транспорт"] = ["vehicle"], ["машин"] = ["vehicle", "car"],
        ["косметик"] = ["cosmetic", "skin", "suit"], ["скин"] = ["skin", "cosmetic", "suit"], ["одежд"] = ["clothes", "outfit", "cosmetic"],
        ["брон"] = ["armor", "armour"], ["маг"] = ["magic", "spell"], ["заклин"] = ["spell", "magic"],
        ["животн"] = ["animal", "creature", "pet"], ["питом"] = ["pet", "companion"], ["спутник"] = ["companion", "follower"], ["рыб"] = ["fishing", "fish"],
        ["ферм"] = ["farm", "farming", "crop"], ["крафт"] = ["crafting", "craft", "recipe"], ["рецепт"] = ["recipe", "crafting"],
        ["торг"] = ["trade", "shop", "economy"], ["магазин"] = ["shop", "store"], ["экономик"] = ["economy", "money"], ["деньг"] = ["money", "economy"],
        ["сюжет"] = ["story", "quest"], ["истор"] = ["story", "lore"], ["диалог"] = ["dialogue", "dialog"], ["персонаж"] = ["character", "npc"],
        ["нпс"] = ["npc"], ["бот"] = ["ai", "bot", "npc"], ["камер"] = ["camera"], ["ноч"] = ["night", "darkness"], ["погод"] = ["weather"],
        ["перевод"] = ["translation", "russian", "localization"], ["русск"] = ["russian", "translation"], ["голос"] = ["voice"], ["атмосфер"] = ["atmosphere", "ambient", "lighting"],
        ["страш"] = ["horror", "scary"], ["хоррор"] = ["horror"], ["весел"] = ["fun", "funny"], ["мир"] = ["world", "biome"], ["локац"] = ["location", "map", "biome"],
        ["хардмод"] = ["hard", "difficulty"], ["легк"] = ["easy", "casual"], ["прост"] = ["easy", "simple", "qol"],
        ["автомат"] = ["auto", "automation"], ["сохран"] = ["save", "autosave"], ["меню"] = ["menu", "ui"], ["худ"] = ["hud", "ui"],
        ["миникарт"] = ["minimap", "map"], ["стабил"] = ["fix", "stability", "bugfix"], ["баг"] = ["fix", "bugfix", "patch"],
        ["фикс"] = ["fix", "bugfix", "patch"],
        ["лут"] = ["loot", "items"], ["сундук"] = ["chest", "storage"],
        ["инструм"] = ["tool", "tools"], ["эмоц"] = ["emote", "emotes"], ["танц"] = ["emote", "dance"],
        ["игрок"] = ["player", "multiplayer"], ["лобби"] = ["lobby", "player"],
    };

    /// <summary>Words that mark a cheat mod; such mods leave the pool when cheats are off.</summary>
    static readonly string[] Cheats = ["cheat", "god mode", "infinite", "unlock all", "trainer", "чит"];

    /// <summary>Style preset = implied wishes without asking.</summary>
    public static readonly (string Id, string[] Words)[] Styles =
    [
        ("vanilla", ["qol", "quality", "fix", "tweak", "ui", "utility", "map", "inventory"]),
        ("beauty", ["graphics", "texture", "lighting", "visual", "hd", "shader", "weather", "model"]),
        ("hardcore", ["difficulty", "hard", "survival", "realism", "enemy", "combat", "challenge"]),
        ("coop", ["multiplayer", "coop", "co-op", "player", "lobby", "server", "friends"]),
        ("content", ["content", "items", "weapon", "biome", "creature", "new", "expansion", "quest"]),
        ("speed", ["performance", "fps", "optimization", "fast", "lag", "load"]),
    ];

    /// <summary>Words that attract a mod and words that must not appear in it.</summary>
    public sealed record Intent(List<string> Want, List<string> Avoid);
}
