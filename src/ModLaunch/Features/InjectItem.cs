using ModLaunch.Creator;

namespace ModLaunch.Features;

/// <summary>A script or file in the inject library. A sealed one is a protected copy kept by ModLaunch; an
/// unsealed one is the user's own file at LocalPath.</summary>
public sealed record InjectItem(string Id, string Title, string Game, string Kind, string Source, string? Listing, string Seller,
    string FileName, string Sha256, bool Enabled, string? LocalPath, string Changes, DateTime? Added, ScriptGuard.Report? Guard)
{
    public bool Sealed => LocalPath is null;
}
