using System.Text.Json.Nodes;
using ModLaunch.Core;
using ModLaunch.Features;

namespace ModLaunch.Sources;

/// <summary>
/// A game's Thunderstore catalogue: the community's package list (thunderstore.io/c/&lt;community&gt;/api/v1/package/),
/// read once and kept for half an hour, then searched, sorted and cut into pages of 30 here. Adult mods stay out
/// unless asked for; a game with no community has an empty catalogue. In the demo it is Demo's made-up mods.
/// </summary>
public static class Catalog
{
    /// <summary>
    /// Catalogue pages always hold at most 30 mods; Query documents the same size.
    /// </summary>
    public const int PageSize = 30;
    static readonly TimeSpan Keep = TimeSpan.FromMinutes(30);
    /// <summary>
    /// One entry per community, not per game, so games sharing a community share one download.
    /// </summary>
    static readonly Dictionary<string, (DateTime At, Task<List<ModInfo>> List)> Lists = [];

    public static async Task<CatalogPage> Browse(GameDef game, Query q, CancellationToken ct = default)
    {
        if (Program.Demo) return Demo.Catalog(game, q);
        if (game.Community is null) return new([], 0);
        var words = q.Text.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Every word of the query must appear somewhere in name, id, author, description or
        // categories, in any order. An empty query matches everything, and a category of "all" or
        // "" applies no filter.
        var found = (await All(game, ct)).Where(m => (q.Adult || !m.Adult)
            && (q.Category is "all" or "" || m.Categories.Contains(q.Category, StringComparer.OrdinalIgnoreCase))
            && words.All(w => $"{m.Name} {m.Id} {m.Author} {m.Description} {string.Join(' ', m.Categories)}".Contains(w, StringComparison.OrdinalIgnoreCase)));
        // Rating ties fall back to downloads. Any other sort value orders by downloads.
        var sorted = q.SortBy switch
        {
            SortBy.Rating => found.OrderByDescending(m => m.Rating).ThenByDescending(m => m.Downloads),
            SortBy.Updated => found.OrderByDescending(m => m.UpdatedAt),
            _ => found.OrderByDescending(m => m.Downloads),
        };
        var all = sorted.ToList();
        // A page below 1 counts as page 1. Page 2 with offset 3 skips 30 + 3 = 33 mods and takes
        // the next 30. Total counts every match, not just this page.
        return new([.. all.Skip((Math.Max(1, q.Page) - 1) * PageSize + q.Offset).Take(PageSize)], all.Count);
    }

    /// <summary>The mods of these ids that the catalogue has, in that order.</summary>
    public static async Task<List<ModInfo>> Many(GameDef game, List<string> ids)
    {
        if (Program.Demo) return Demo.Many(game, ids);
        var all = await All(game, default);
        // Ids the catalogue lacks are dropped, so the list can come back shorter than ids.
        return [.. ids.Select(id => all.FirstOrDefault(m => m.Id == id)).OfType<ModInfo>()];
    }

    /// <summary>The mod with this id (a version after it is ignored), or else this name; null if there is none.</summary>
    public static async Task<ModInfo?> Get(GameDef game, string id, CancellationToken ct)
    {
        var all = Program.Demo ? Demo.Catalog(game, new Query()).Mods : await All(game, ct);
        var bare = Recommend.Bare(id);
        // The id match ignores case and any version suffix. Only if no id matches is the raw id
        // tried as a name, with underscores read as spaces.
        return all.FirstOrDefault(m => m.Id.Equals(bare, StringComparison.OrdinalIgnoreCase))
               ?? all.FirstOrDefault(m => m.Name.Equals(id.Replace('_', ' '), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The whole list, from the half-hour copy when there is one. The download is shared, so one caller's
    /// token stops only that caller's wait, not the download the others wait for.</summary>
    static Task<List<ModInfo>> All(GameDef game, CancellationToken ct)
    {
        if (game.Community is not { } community) return Task.FromResult(new List<ModInfo>());
        lock (Lists)
        {
            // A faulted or cancelled download is never reused, so the next caller starts a new one
            // instead of getting the old failure for half an hour.
            if (Lists.TryGetValue(community, out var kept) && DateTime.UtcNow - kept.At < Keep && !kept.List.IsFaulted && !kept.List.IsCanceled)
                return kept.List.WaitAsync(ct);
            // The download gets no caller's token. Cancelling one waiter must not cancel the
            // shared task the others wait on.
            var list = Fetch(community, CancellationToken.None);
            Lists[community] = (DateTime.UtcNow, list);
            return list.WaitAsync(ct);
        }
    }

    static async Task<List<ModInfo>> Fetch(string community, CancellationToken ct)
    {
        // An answer that is not a JSON array gives an empty catalogue rather than an error.
        var list = await Http.GetJson($"https://thunderstore.io/c/{community}/api/v1/package/", ct, 180) as JsonArray ?? [];
        return [.. list.OfType<JsonObject>().Select(Read).OfType<ModInfo>()];
    }

    /// <summary>A package of the list as a mod: its newest version's fields, downloads of every version.</summary>
    static ModInfo? Read(JsonObject p)
    {
        // A package with no full name, or with no versions, is left out rather than shown
        // half-filled.
        if (p.Str("full_name") is not { } id || p["versions"] is not JsonArray { Count: > 0 } versions) return null;
        var v = versions[0];
        return new ModInfo
        {
            Id = id, Name = (p.Str("name") ?? id).Replace('_', ' '), Author = p.Str("owner") ?? "",
            Description = v.Str("description") ?? "", Version = v.Str("version_number") ?? "", Url = p.Str("package_url"),
            Icon = v.Str("icon"), Downloads = versions.Sum(x => x.Long("downloads")), Rating = p.Long("rating_score"),
            UpdatedAt = DateTime.TryParse(p.Str("date_updated"), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var at) ? at : null,
            Categories = [.. p.Arr("categories").Select(c => c?.ToString() ?? "").Where(c => c != "")],
            Dependencies = [.. v.Arr("dependencies").Select(d => d?.ToString() ?? "").Where(d => d != "")],
            Adult = p.Bool("has_nsfw_content"), Deprecated = p.Bool("is_deprecated"),
        };
    }
}
