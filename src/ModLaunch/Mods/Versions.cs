namespace ModLaunch.Mods;

/// <summary>Mod versions as people write them.</summary>
public static class Versions
{
    /// <summary>The same version, whatever a leading "v" or trailing ".0" parts say: v1.2 is 1.2.0.</summary>
    public static bool Same(string? a, string b) => a is not null && Plain(a) == Plain(b);

    static string Plain(string v)
    {
        var parts = v.Trim().TrimStart('v', 'V').Split('.').ToList();
        while (parts.Count > 1 && parts[^1] == "0") parts.RemoveAt(parts.Count - 1);
        return string.Join('.', parts);
    }
}
