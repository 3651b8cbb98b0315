namespace ModScriptX;

/// <summary>A detected engine, whichever source produced it.</summary>
public sealed record BridgeReport(
    string Engine, string Title, int Confidence,
    List<string> Evidence,                  // files / dirs / api calls behind the verdict
    string? TargetId,                       // which loader handles it; null = no modifiable code
    string? Loader,                         // how the loader gets installed
    bool LoaderReady,
    string? Path,                           // deep inspection: "engine" | "code"
    string? AntiCheat,                      // EasyAntiCheat / BattlEye / …, null if none
    string? Hint)                           // what to do when there's code but no loader
{
    /// <summary>Engine can't be mod-loaded, but the game ships plain script files.</summary>
    public bool Code => Path == "code" && TargetId is not null && AntiCheat is null;
}
