namespace ModLaunch.Sources;

/// <summary>A block of a mod's description: "h" a heading, "li" a list item, "p" a paragraph.</summary>
public sealed record DetailBlock(string Kind, string Text);
