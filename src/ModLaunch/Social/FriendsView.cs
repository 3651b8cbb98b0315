/*
 * Holds one snapshot of social state: flags, code, mode, friends, requests and error.
 */
using System.Collections.Generic;

namespace ModLaunch.Social;

/// <summary>
/// Record equality compares the three lists by reference, not by contents.
/// </summary>
public sealed record FriendsView(
    bool Configured,
    bool SignedIn,
    string Code,
    string Mode,
    List<Friend> Friends,
    List<Request> Incoming,
    List<Request> Outgoing,
    string Error);
