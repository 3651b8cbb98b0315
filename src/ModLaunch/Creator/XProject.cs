using System.Text.Json;
using System.Text.Json.Nodes;
using ModLaunch.Core;

namespace ModLaunch.Creator;

/// <summary>
/// A mod project: a directory holding an <b>editable .modx</b> plus its <b>modscript.json</b>.
/// The .modx is the authoring source, while the separate modscript.json records what the mod *is*
/// (game, about, engine, target) in a structured file.
/// </summary>
public sealed class XProject
{
    public string Dir = "";
    public string Name = "";
    public string About = "";
    public string Game = "";
    /// <summary>Where the game is installed — optional.</summary>
    public string? GamePath;
    /// <summary>The project's kind; "gameplay" by default.</summary>
    public string Kind = "gameplay";
    /// <summary>Engine id; "generic" by default.</summary>
    public string Engine = "generic";
    public string? Target;
    /// <summary>Event steps this mod hooks.</summary>
    public List<string> Events = [];
    /// <summary>The mod's author; empty when not set.</summary>
    public string Author = "";
    /// <summary>The mod's own version.</summary>
    public string Version = "1.0.0";
    /// <summary>Project accent colour.</summary>
    public string Color = "violet";
    public DateTime Created = DateTime.UtcNow;

    public string Main => Path.Combine(Dir, "main.modx");
    /// <summary>
    /// With a trailing separator on Dir, Path.GetFileName gives an empty Id.
    /// </summary>
    public string Id => Path.GetFileName(Dir);

    /// <summary>
    /// "version" is the file format number, while the mod's own version is written as "modVersion".
    /// A null GamePath or Target is written as JSON null.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["format"] = "modscript-project", ["version"] = 1,
        ["name"] = Name, ["about"] = About, ["game"] = Game, ["gamePath"] = GamePath,
        ["kind"] = Kind, ["engine"] = Engine, ["target"] = Target, ["modVersion"] = Version, ["author"] = Author, ["color"] = Color, ["events"] = new JsonArray(Events.Select(e => (JsonNode)e).ToArray()),
        ["created"] = Created.ToString("o"),
    };

    public static XProject? Load(string dir)
    {
        // Only I/O, access and JSON parse errors become null; any other exception still
        // propagates.
        try
        {
            var path = Path.Combine(dir, FileName);
            if (!File.Exists(path) || JsonNode.Parse(File.ReadAllText(path)) is not JsonObject o) return null;
            // Missing keys fall back to the same defaults as the field initialisers, and a missing
            // name to the directory name. Null or empty event entries are dropped. A missing or
            // unparsable "created" falls back to the directory's creation time, kept in UTC.
            return new XProject
            {
                Dir = dir,
                Name = o.Str("name") ?? Path.GetFileName(dir),
                About = o.Str("about") ?? "", Game = o.Str("game") ?? "",
                GamePath = o.Str("gamePath"),
                Kind = o.Str("kind") ?? "gameplay", Engine = o.Str("engine") ?? "generic", Target = o.Str("target"),
                Version = o.Str("modVersion") ?? "1.0.0", Author = o.Str("author") ?? "", Color = o.Str("color") ?? "violet",
                Events = o.Arr("events").Select(n => n?.ToString() ?? "").Where(e => e != "").ToList(),
                Created = DateTime.TryParse(o.Str("created"), out var c) ? c.ToUniversalTime() : Directory.GetCreationTimeUtc(dir),
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>Last save, roughly — the .modx modification time (the authoring source of truth).</summary>
    public DateTime Updated => File.Exists(Main) ? File.GetLastWriteTimeUtc(Main) : Created;

    /// <summary>
    /// Replaces modscript.json whole. Unlike Load, I/O errors are not caught here.
    /// </summary>
    public void Save() => File.WriteAllText(Path.Combine(Dir, FileName), ToJson().ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

    public const string FileName = "modscript.json";
}

/// <summary>
/// The project's attributes as an immutable record.
/// </summary>
public sealed record XForm(string Name, string About, string Game, string? GamePath,
    string Kind, string Engine, string? Target, List<string> Events, string Author, string Version, string Color);
