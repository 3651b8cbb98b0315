using System.IO;
using System.Globalization;
using ModLaunch.Core;

namespace ModLaunch.Creator;

/// <summary>
/// Local history for a project file such as <c>main.modx</c> — a snapshot of the text every time it is
/// saved. The newest snapshot is the same text as the file when nothing else wrote it.
///
/// Snapshots live in <c>&lt;dir&gt;/.history/&lt;file name&gt;/</c>, named by UTC timestamp. Pruned to <see cref="Keep"/>.
/// </summary>
public static class XHistory
{
    public sealed record Entry(string Path, DateTime At);

    /// <summary>How many snapshots survive pruning.</summary>
    private const int Keep = 60;

    /// <summary>Sortable to the millisecond, so two saves in the same second still get distinct names.</summary>
    private const string Stamp = "yyyyMMdd-HHmmss-fff";

    /// <summary>
    /// The snapshots of <paramref name="file"/> newest-first, with their times; missing or unreadable
    /// history reads as empty.
    /// </summary>
    public static List<Entry> List(string file)
    {
        var dir = Dir(file);
        if (!Directory.Exists(dir)) return [];
        try
        {
            // Files whose names do not parse as a stamp are skipped. Times are read as UTC, not
            // local time.
            return [.. Directory.EnumerateFiles(dir)
                .Select(p => DateTime.TryParseExact(Path.GetFileNameWithoutExtension(p), Stamp,
                    CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t)
                    ? new Entry(p, t) : null)
                .OfType<Entry>().OrderByDescending(e => e.At)];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>
    /// Keep a snapshot of <paramref name="text"/> for <paramref name="file"/> — unless it is what the
    /// newest one already holds (re-saving must not stack up copies).
    /// </summary>
    public static void Snap(string file, string text, DateTime? at = null)
    {
        try
        {
            var all = List(file);
            // Only the newest snapshot is compared, so going back to an older text still makes a
            // new snapshot.
            if (all.Count > 0 && File.ReadAllText(all[0].Path) == text) return;                       // newest already holds it
            var dir = Directory.CreateDirectory(Dir(file)).FullName;
            var when = (at ?? DateTime.UtcNow).ToUniversalTime();
            when = when.AddTicks(-(when.Ticks % TimeSpan.TicksPerMillisecond));                   // as precise as its name
            // If the newest snapshot is 12:00:00.500 and the clock also reads .500 or earlier,
            // this one is named .501, so names stay unique and in order.
            if (all.Count > 0 && when <= all[0].At) when = all[0].At.AddMilliseconds(1);             // two quick saves, one name
            File.WriteAllText(Path.Combine(dir, when.ToString(Stamp, CultureInfo.InvariantCulture) + Path.GetExtension(file)), text);
            // The list is read again after the write, so the new snapshot counts toward Keep: with
            // 61 snapshots the oldest one is deleted.
            foreach (var old in List(file).Skip(Keep)) File.Delete(old.Path);                         // only the oldest go
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }               // a skipped snapshot is not a failed save
    }

    /// <summary>A snapshot's text; empty when it is gone or unreadable.</summary>
    public static string Read(Entry e)
    {
        try { return File.ReadAllText(e.Path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ""; }
    }

    /// <summary>
    /// What changed between <paramref name="a"/> and <paramref name="b"/>, line by line, as tags:
    /// space untouched, <c>-</c> only in <paramref name="a"/>, <c>+</c> only in <paramref name="b"/>.
    /// Trimmed to the changed part first, so the table stays about the places the two texts differ and
    /// not about their sizes.
    /// </summary>
    public static List<(char Tag, string Line)> Diff(string a, string b)
    {
        var x = a.Replace("\r\n", "\n").Split('\n');
        var y = b.Replace("\r\n", "\n").Split('\n');
        // Common leading lines are counted first and kept as unchanged.
        var pre = 0;
        while (pre < x.Length && pre < y.Length && x[pre] == y[pre]) pre++;
        var suf = 0;
        while (suf < x.Length - pre && suf < y.Length - pre && x[x.Length - 1 - suf] == y[y.Length - 1 - suf]) suf++;
        var tags = new List<(char, string)>();
        for (var i = 0; i < pre; i++) tags.Add((' ', x[i]));
        var mid = x[pre..(x.Length - suf)];
        var new_ = y[pre..(y.Length - suf)];
        // The long cast keeps the product from overflowing. 2000 lines by 2000 lines is exactly
        // 4,000,000 and still gets the table.
        if ((long)mid.Length * new_.Length > 4_000_000)                                               // huge edit: all - then all + rather than build an N*M table
        {
            tags.AddRange(mid.Select(l => ('-', l)));
            tags.AddRange(new_.Select(l => ('+', l)));
        }
        else
        {
            // t[i, j] is the longest common subsequence length of mid[i..] and new_[j..], with a
            // zero row and column past the ends.
            var t = new int[mid.Length + 1, new_.Length + 1];                                         // LCS lengths by suffix
            for (var i = mid.Length - 1; i >= 0; i--)
                for (var j = new_.Length - 1; j >= 0; j--)
                    t[i, j] = mid[i] == new_[j] ? t[i + 1, j + 1] + 1 : Math.Max(t[i + 1, j], t[i, j + 1]);
            // On a tie a deletion is taken first, so a replaced line shows its "-" before its "+",
            // as in " a|-b|+B| c|+d|".
            for (int i = 0, j = 0; i < mid.Length || j < new_.Length;)
                if (i < mid.Length && j < new_.Length && mid[i] == new_[j]) { tags.Add((' ', mid[i])); i++; j++; }
                else if (i < mid.Length && (j == new_.Length || t[i + 1, j] >= t[i, j + 1])) tags.Add(('-', mid[i++]));
                else tags.Add(('+', new_[j++]));
        }
        for (var i = x.Length - suf; i < x.Length; i++) tags.Add((' ', x[i]));
        return tags;
    }

    [SelfTest]
    static string XHistoryKeepsVersions()
    {
        // A unique temporary directory keeps test runs from seeing each other's snapshots.
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "modlaunch-hist-" + Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            var f = Path.Combine(dir, "main.modx");
            Snap(f, "a\nb\nc");
            Snap(f, "a\nb\nc");                                                                       // unchanged — not a second snapshot
            Snap(f, "a\nB\nc\nd");
            var all = List(f);
            if (all.Count != 2) throw new Exception($"snapshots: {all.Count}");
            if (Read(all[0]) != "a\nB\nc\nd" || Read(all[1]) != "a\nb\nc") throw new Exception("wrong order");
            var diff = Diff("a\nb\nc", "a\nB\nc\nd");
            var shown = string.Concat(diff.Select(d => d.Tag + d.Line + "|"));
            if (shown != " a|-b|+B| c|+d|") throw new Exception("diff: " + shown);
            return $"{all.Count} snapshots, diff {diff.Count(d => d.Tag != ' ')} changes";
        }
        finally { try { Directory.Delete(dir, true); } catch { } }
    }

    /// <summary>
    /// History sits beside the file, in a folder per file name: /p/main.modx keeps its snapshots in
    /// /p/.history/main.modx/.
    /// </summary>
    static string Dir(string file) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file)) ?? ".", ".history", Path.GetFileName(file));
}
