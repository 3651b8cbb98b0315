namespace ModLaunch.Social;

/// <summary>A friend request, incoming or outgoing.</summary>
public sealed record Request(string Uid, string Name, DateTime? At);
