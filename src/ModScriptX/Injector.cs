using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ModLaunch.Core;
using ModLaunch.Creator;

namespace ModScriptX;

/// <summary>
/// Puts a .modx mod into a game folder and takes it out again. The target is the one the `engine` line names,
/// else the one the folder's engine calls for; a mod with errors, or no target, writes nothing. What went in is
/// recorded in &lt;game&gt;/.modscript/&lt;id&gt;.json, so Eject deletes exactly that.
/// </summary>
public static class Injector
{
    static string Record(string root, string id) => Path.Combine(root, ".modscript", id + ".json");

    public static InjectResult Inject(string modx, string root)
    {
        var doc = ModxDoc.Parse(modx);
        var target = doc.Engine is { } engine ? Target.Find(engine) : Engines.Detect(root);
        var result = new InjectResult(doc, target);
        if (target is null)
        {
            result.Note = doc.Engine is { } e ? "unknown engine '" + e + "'" : "no engine that ModScript X can write for was found in this folder";
            return result;
        }
        if (!doc.Ok) return result;
        List<OutFile> files = [];
        try { files = target.Emit(doc, root); }
        catch (FormatException e) { doc.Diags.Add(new Diag(0, e.Message)); }
        if (!doc.Ok) return result;

        Eject(doc.Id, root);                          // an earlier copy of this mod goes first
        foreach (var f in files)
        {
            var path = ProjectImport.Target(root, f.Path) ?? throw new InvalidOperationException("unsafe path " + f.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            if (f.Bytes is { } bytes) File.WriteAllBytes(path, bytes);
            else File.WriteAllText(path, f.Text);
            result.Files.Add(f.Path);
        }
        Directory.CreateDirectory(Path.Combine(root, ".modscript"));
        File.WriteAllText(Record(root, doc.Id), new JsonObject
        {
            ["target"] = target.Id,
            ["files"] = new JsonArray(result.Files.Select(f => (JsonNode?)f).ToArray()),
        }.ToJsonString());
        result.Note = target.AfterInstall(doc, root);
        return result;
    }

    /// <summary>Deletes the files the record names (inside the game folder only) and the folders they leave empty,
    /// lets the target clean up, and drops the record.</summary>
    public static void Eject(string docId, string root)
    {
        if (!Regex.IsMatch(docId, @"^[\p{L}\p{Nd}_]+$") || !File.Exists(Record(root, docId))) return;
        var record = JsonNode.Parse(File.ReadAllText(Record(root, docId)));
        var full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        foreach (var rel in record.Arr("files").Select(f => f?.ToString() ?? ""))
        {
            if (ProjectImport.Target(root, rel) is not { } path) continue;
            if (File.Exists(path)) File.Delete(path);
            for (var dir = Path.GetDirectoryName(path); dir is not null && dir.Length > full.Length
                 && Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any(); dir = Path.GetDirectoryName(dir))
                Directory.Delete(dir);
        }
        if (record.Str("target") is { } id) Target.Find(id)?.AfterEject(docId, root);
        File.Delete(Record(root, docId));
        if (!Directory.EnumerateFileSystemEntries(Path.Combine(root, ".modscript")).Any()) Directory.Delete(Path.Combine(root, ".modscript"));
    }
}
