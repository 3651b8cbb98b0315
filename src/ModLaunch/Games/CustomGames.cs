using System.Text;
using System.Text.RegularExpressions;

namespace ModLaunch.Games;

/// <summary>Names of games the user brings: which are Steam's tools rather than games, and the id a name gives.</summary>
public static partial class CustomGames
{
    [GeneratedRegex(@"^(Proton\b|Steam Linux Runtime|Steamworks\b|SteamVR\b|Steam Controller|Source SDK|Source Filmmaker)|Redistributable|Dedicated Server|\bSDK\b", RegexOptions.IgnoreCase)]
    private static partial Regex Tool();

    /// <summary>A runtime, redistributable, SDK or server that Steam installs like a game.</summary>
    public static bool IsTool(string name) => Tool().IsMatch(name);

    /// <summary>"My Cool Mod!" → "my-cool-mod": lowercase Latin letters and digits joined by single dashes,
    /// at most 48 characters; "" when nothing of that is left.</summary>
    public static string Slug(string name)
    {
        var sb = new StringBuilder();
        foreach (var c in name.Normalize(NormalizationForm.FormD).ToLowerInvariant())
        {
            if (c is >= 'a' and <= 'z' or >= '0' and <= '9') sb.Append(c);
            else if (char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.NonSpacingMark) continue;   // é → e
            else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
            if (sb.Length >= 48) break;
        }
        return sb.ToString().Trim('-');
    }
}
