namespace ModScriptX;

/// <summary>What an inject did: the parsed mod, the target it was written for, the target's message and the
/// files written (relative to the game folder).</summary>
public sealed class InjectResult(ModxDoc doc, Target? target)
{
    public ModxDoc Doc { get; } = doc;
    public Target? Target { get; } = target;
    public string? Note { get; set; }
    public List<string> Files { get; } = [];
}
