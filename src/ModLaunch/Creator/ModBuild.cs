using System.Text.Json.Nodes;
using ModScriptX;

namespace ModLaunch.Creator;

/// <summary>What a ModScript run made of a script: the mod's head, its notes and values, and the changes and files
/// that its package gets.</summary>
public sealed class ModBuild
{
    public string Name = "", Author = "", Version = "1.0.0", Game = "", About = "";
    public string UniqueIdOverride = "", License = "", MinApi = "", Icon = "", Website = "", Readme = "", Credits = "";
    public List<string> Needs = [], Optional = [], Tags = [], UpdateKeys = [], Log = [], Tokens = [];
    public List<(string Version, string Text)> Changelog = [];
    public List<Diag> Diags = [];
    /// <summary>Values as text; lists and objects as compact JSON.</summary>
    public Dictionary<string, string> Vars = [];
    /// <summary>Content Patcher changes, in order.</summary>
    public List<JsonObject> Changes = [];
    /// <summary>Config options: the name and its ConfigSchema entry (AllowValues, Default).</summary>
    public List<(string Name, JsonObject Option)> Options = [];
    /// <summary>Files the script writes into the package; a null Data is a folder.</summary>
    public List<(string Rel, string? Data)> Writes = [];
    /// <summary>Files taken from the project's files/ folder into the package.</summary>
    public List<(string From, string To)> Copies = [];

    /// <summary>No error: warnings don't count.</summary>
    public bool Ok => Diags.All(d => d.Warning);
}
