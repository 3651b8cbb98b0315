namespace ModScriptX;

/// <summary>A note on a script line: an error, or a warning that lets the build go on. Message is a string key,
/// "key|argument" when it carries a value, or plain text.</summary>
public sealed record Diag(int Line, string Message, bool Warning = false);
