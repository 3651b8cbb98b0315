/*
 * Records for a shared AI-built mod stack: AiBuild carries the stack's metadata plus its AiPick
 * list, each pick pairing a mod with its reason.
 */
using System;
using System.Collections.Generic;
using ModLaunch.Sources;

namespace ModLaunch.Features;

/// <summary>
/// Match defaults to 0 when the caller supplies no score.
/// </summary>
public sealed record AiPick(ModInfo Mod, string Why, int Match = 0);

/// <summary>One shared, publishable AI-built stack.</summary>
public sealed record AiBuild(string Id, string Game, string Name, string Prompt, string Style, string Engine,
                             string Note, DateTime CreatedAt, List<AiPick> Picks, int Likes = 0);
