namespace ModLaunch.Creator;

/// <summary>The wizard's result and the build it was asked for.</summary>
public sealed class ImportedMod
{
    /// <summary>files: assets only. modscriptx: real scripts that work anywhere.</summary>
    public string Kind = "files";
    public string Name = "";
    public string Version = "1.0.0";
    public string Author = "", About = "", Website = "";
    public readonly List<string> Needs = new();
    public readonly List<string> Files = new();       //relative to the new mod
    public readonly List<string> Skipped = new();     //engine code we did not touch
    public readonly List<string> Warnings = new();
    /// <summary>
    /// Declared non-null but starts as null, so it must be set before anything reads it.
    /// </summary>
    public string Game = null!;
    public long Bytes;
    internal string Prefix = "";
    //a mod being refreshed keeps its identity: who it is, and what its own
    //manifest already says, instead of a guess made from a folder
    public bool KeepManifest;
}
