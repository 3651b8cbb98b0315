using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using ModLaunch.Core;
using ModScriptX;

namespace ModLaunch.Creator;

/// <summary>
/// The gate every market file and inject passes: a .modx must parse without errors, a zip may not write outside
/// its own folder. What it found is noted in DataDir/moderation.json with the strikes a crashing item has taken.
/// </summary>
public static class Moderation
{
    /// <summary>Crashed sessions after which an inject is suspended.</summary>
    const int Strikes = 2;

    static readonly JsonFile Log = new(Path.Combine(Paths.DataDir, "moderation.json"), () => new JsonObject { ["items"] = new JsonObject() });

    static JsonObject Items => Log.Data.Obj("items");

    public static Verdict Check(string fileName, byte[] data)
    {
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        if (ext == ModxDoc.Extension) return CheckModx(Encoding.UTF8.GetString(data));
        if (ext != ".zip") return new Verdict(true, [], I18n.T("mk.mod.file", ("size", Views.GamePage.Size(data.Length))));
        var findings = new List<Finding>();
        try
        {
            using var zip = new ZipArchive(new MemoryStream(data));
            var root = Path.GetFullPath("/zip") + Path.DirectorySeparatorChar;
            foreach (var e in zip.Entries)
                if (!Path.GetFullPath(Path.Combine(root, e.FullName)).StartsWith(root, StringComparison.Ordinal))
                    findings.Add(new Finding("block", I18n.T("mk.mod.slip", ("name", e.FullName))));
            var ok = findings.Count == 0;
            return new Verdict(ok, findings, I18n.T("mk.mod.zip", ("n", zip.Entries.Count(e => !e.FullName.EndsWith('/')))));
        }
        catch (InvalidDataException) { return new Verdict(false, [new Finding("block", I18n.T("mk.mod.badZip"))], ""); }
    }

    public static Verdict CheckModx(string text)
    {
        var doc = ModxDoc.Parse(text);
        var findings = doc.Diags.Select(d => new Finding(d.Warning ? "warn" : "block", I18n.T("mk.mod.line", ("n", d.Line), ("text", Views.CreatorPage.LxMsg(d))))).ToList();
        var hooks = string.Join(", ", doc.Hooks.Select(h => h.Event).Distinct());
        return new Verdict(doc.Ok, findings, I18n.T("mk.mod.modx", ("hooks", hooks == "" ? "—" : hooks), ("fns", doc.Functions.Count)));
    }

    /// <summary>Keeps what the check found for an item and where it was run (publish, buy, import, launch).</summary>
    public static void Note(string id, string title, Verdict verdict, string where)
    {
        var o = Items[id] as JsonObject ?? new JsonObject();
        o["title"] = title;
        o["ok"] = verdict.Ok;
        o["where"] = where;
        o["at"] = DateTime.UtcNow.ToString("o");
        o["findings"] = new JsonArray([.. verdict.Findings.Select(f => (JsonNode?)$"{f.Level}: {f.Text}")]);
        Items[id] = o;
        Log.Save();
    }

    /// <summary>A session went well: the item's strikes are forgiven.</summary>
    public static void Clear(string id)
    {
        if (Items[id] is not JsonObject o || o["strikes"] is null) return;
        o.Remove("strikes");
        Log.Save();
    }

    /// <summary>The item was in a game that crashed; true once that has happened often enough to suspend it.</summary>
    public static bool Strike(string id, string gameId)
    {
        var o = Items[id] as JsonObject ?? new JsonObject();
        var n = o.Long("strikes") + 1;
        o["strikes"] = n;
        o["game"] = gameId;
        Items[id] = o;
        Log.Save();
        return n >= Strikes;
    }

    /// <summary>A listing whose code the buyer never sees: a script under a closed licence.</summary>
    public static bool Sealed(string kind, string license) => kind == "script" && license != "open";
}
