using System.Text;
using System.Text.RegularExpressions;
using ModLaunch.Core;

namespace ModLaunch.Features;

/// <summary>The loaders' logs: where each game's is, its last lines, and the mods it says it skipped.</summary>
public static class Logs
{
    const int TailBytes = 256 * 1024, TailLines = 500;

    static readonly Regex Skip = new(@"^\s*(?:\[[^\]]*\]\s*)?-\s+(.+?)\s+because\b");

    /// <summary>SMAPI's "Skipped mods": each "- &lt;mod&gt; because …" below it.</summary>
    public static List<LogIssue> Parse(GameDef game, string text)
    {
        var issues = new List<LogIssue>();
        if (game.LoaderName != "SMAPI") return issues;
        bool skipped = false;
        foreach (var line in text.Split('\n'))
            if (line.Contains("Skipped mods")) skipped = true;
            else if (skipped && Skip.Match(line) is { Success: true } m) issues.Add(new LogIssue(m.Groups[1].Value));
        return issues;
    }

    /// <summary>SMAPI-latest.txt, BepInEx/LogOutput.log, Minecraft's logs/latest.log; null for another loader.</summary>
    public static string? PathFor(GameDef game, string? gamePath) =>
        game.IsMinecraft ? gamePath is null ? null : Path.Combine(gamePath, "logs", "latest.log")
        : game.LoaderName == "SMAPI" ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "StardewValley", "ErrorLogs", "SMAPI-latest.txt")
        : game.LoaderName == "BepInEx" && gamePath is not null ? Path.Combine(gamePath, "BepInEx", "LogOutput.log")
        : null;

    /// <summary>The last lines of a log, read while the game may still be writing it.</summary>
    public static IList<string> Tail(string path)
    {
        using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var from = Math.Max(0, s.Length - TailBytes);
        s.Seek(from, SeekOrigin.Begin);
        using var r = new StreamReader(s, Encoding.UTF8);
        var lines = r.ReadToEnd().Replace("\r\n", "\n").Split('\n').ToList();
        if (from > 0) lines.RemoveAt(0);                     // cut in the middle
        if (lines.Count > 0 && lines[^1] == "") lines.RemoveAt(lines.Count - 1);
        return lines.Count > TailLines ? lines[^TailLines..] : lines;
    }
}
