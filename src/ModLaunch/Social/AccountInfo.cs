namespace ModLaunch.Social;

/// <summary>The signed-in account as pages show it.</summary>
public sealed record AccountInfo(string? Uid, string? Name, string? Email, bool SignedIn);
