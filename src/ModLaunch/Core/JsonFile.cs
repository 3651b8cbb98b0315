using System.Text.Json;
using System.Text.Json.Nodes;

namespace ModLaunch.Core;

/// <summary>One JSON object kept in a file: read on first use (or <c>empty()</c> when missing or broken), written whole by Save.</summary>
public sealed class JsonFile(string path, Func<JsonObject> empty)
{
    static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    JsonObject? data;

    public JsonObject Data => data ??= Load();

    JsonObject Load()
    {
        try { return JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? empty(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return empty(); }
    }

    /// <summary>Writes beside the file first, then swaps it in: a crash mid-write leaves the old file.</summary>
    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, Data.ToJsonString(Indented));
        File.Move(tmp, path, true);
    }
}
