namespace ModLaunch.Social;

/// <summary>A friend as the list shows them: state is online / playing / offline, with the game they are in.</summary>
public sealed record Friend(string Uid, string Name, string State, string Game, string GameName, DateTime? Since, DateTime Seen);
