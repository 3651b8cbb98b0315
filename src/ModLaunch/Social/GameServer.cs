/*
 * Immutable records describe a hosted game server, an editable draft of one, and a set of yes/no
 * join steps.
 */
namespace ModLaunch.Social;

public sealed record GameServer(
    string Id,
    string Owner,
    string OwnerName,
    string Name,
    string Game,
    string Address,
    string Build,
    int Mods,
    string Visibility,
    int Players,
    int Max,
    string Version,
    System.DateTime? Created,
    System.DateTime? Updated)
{
    /// <summary>
    /// The comparison is exact and case-sensitive, so "Public" or "friends" gives false.
    /// </summary>
    public bool Public { get { return Visibility == "public"; } }
}

/// <summary>
/// Unless overridden, a new draft is friends-only, allows 10 players and has no mods.
/// </summary>
public sealed record ServerDraft(
    string Id,
    string Name,
    string Game,
    string Address,
    string Build = "",
    int Mods = 0,
    string Visibility = "friends",
    int Players = 0,
    int Max = 10,
    string Version = "");

public sealed record JoinPlan(
    bool GameHere,
    bool Minecraft,
    bool InstallBuild,
    bool AddToList,
    bool CopyAddress);
