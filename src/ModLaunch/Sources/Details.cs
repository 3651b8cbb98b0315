using System.Text.RegularExpressions;
using ModLaunch.Core;
using ModLaunch.Features;

namespace ModLaunch.Sources;

/// <summary>A mod's page from its readme (Thunderstore's /api/experimental/package/…/readme/): headings, list
/// items and paragraphs, the pictures in it, and the catalogue's entries for the mods it needs.</summary>
public static partial class Details
{
    public static async Task<ModDetails> Load(GameDef game, string id, string source)
    {
        var mod = await Catalog.Get(game, id, default) ?? throw new KeyNotFoundException(I18n.T("mods.notFound", ("id", id)));
        if (Program.Demo) return Demo.Details(game, mod);
        var owner = mod.Author;
        var name = mod.Id[(owner.Length + 1)..];
        var readme = (await Http.GetJson($"https://thunderstore.io/api/experimental/package/{owner}/{name}/{mod.Version}/readme/")).Str("markdown") ?? "";
        var needs = await Catalog.Many(game, [.. mod.Dependencies.Select(Recommend.Bare)]);
        return new ModDetails(mod, Blocks(readme), [.. Image().Matches(readme).Select(m => m.Groups[1].Value)], needs);
    }

    /// <summary>"# " lines are headings, "- " lines list items, the rest paragraphs (lines run together); pictures drop out.</summary>
    internal static List<DetailBlock> Blocks(string markdown)
    {
        var blocks = new List<DetailBlock>();
        var para = new List<string>();
        void End() { if (para.Count > 0) blocks.Add(new("p", string.Join(' ', para))); para.Clear(); }
        foreach (var raw in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            var line = Image().Replace(raw, "").Trim();
            if (line.StartsWith('#')) { End(); blocks.Add(new("h", line.TrimStart('#').Trim())); }
            else if (line.StartsWith("- ") || line.StartsWith("* ")) { End(); blocks.Add(new("li", line[2..].Trim())); }
            else if (line == "") End();
            else para.Add(line);
        }
        End();
        return blocks;
    }

    [GeneratedRegex(@"!\[[^\]]*\]\(([^)\s]+)[^)]*\)")]
    private static partial Regex Image();
}
