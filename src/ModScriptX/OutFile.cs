namespace ModScriptX;

/// <summary>A file a target writes: the path relative to the game folder, its text, or its bytes (Godot's zip).</summary>
public sealed record OutFile(string Path, string Text, byte[]? Bytes = null);
