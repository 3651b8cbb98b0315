/*
 * Holds a file id, version and file name as one immutable value.
 */
namespace ModLaunch.Views;

/// <summary>
/// Equal only when all three fields match.
/// </summary>
public sealed record Pin(long FileId, string Version, string FileName);
