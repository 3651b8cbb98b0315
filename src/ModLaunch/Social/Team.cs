using System;
using System.Collections.Generic;
using System.Text.Json;

namespace ModLaunch.Social;

// Team: a named group of members. `Names` maps each member uid to display text.
public sealed record Team(
    string Id = "",
    string Name = "",
    string Tag = "",
    string Color = "",
    string About = "",
    string Owner = "",
    List<string>? Members = null,
    Dictionary<string, string>? Names = null,
    List<string>? Invites = null,
    string Code = "",
    DateTime? Created = null,
    DateTime? Updated = null)
{
    // A member's display name; a blank/unknown entry falls back to the app name.
    public string NameOf(string uid) => Names?.TryGetValue(uid, out var name) == true && name != ""
        ? name
        : "ModLaunch";
}

// A shared team project. `script` stays raw JSON text.
public sealed record TeamProject(
    string Id = "",
    string Name = "",
    string Game = "bb",
    string Version = "1.2.x",
    string By = "",
    string ByName = "",
    string Script = "{}",
    DateTime? Updated = null);

// The create/update form shape.
public sealed record TeamDraft(
    string Name = "",
    string Tag = "",
    string Color = "",
    string About = "");
