namespace ModLaunch.Features;

/// <summary>A place a one-click backup can go. Kind: local, service (a sync app's folder), custom or cloud (the
/// signed-in account's documents, no folder). Available: it can take a backup now.</summary>
public sealed record BackupTarget(string Id, string Kind, string Title, bool Available, string? Folder);
