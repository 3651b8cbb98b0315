using System.Text.RegularExpressions;

namespace ModLaunch.Features;

/// <summary>Mod ids as recommendations compare them.</summary>
public static partial class Recommend
{
    /// <summary>An id without its version: "Owner-Name-1.2.3" → "Owner-Name".</summary>
    public static string Bare(string id) => Version().Replace(id, "");

    [GeneratedRegex(@"-\d+(\.\d+)*$")]
    private static partial Regex Version();
}
