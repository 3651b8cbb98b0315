/*
 * Four immutable data records with value equality, each carrying a timestamp and a version string.
 */
using System;
using System.Collections.Generic;

namespace ModLaunch.Creator;

public sealed record BuildNote(DateTime Time, bool Ok, int Warnings, string Zip, string Version);

public sealed record InstallNote(DateTime Time, string Game, string Version);

/// <summary>
/// Exit may be null; FreshLog defaults to true and Errors to 0 when omitted.
/// </summary>
public sealed record TestNote(DateTime Time, bool Ok, int? Exit, double Seconds, bool ByUser, string Version,
    List<string> Lines, bool FreshLog = true, int Errors = 0);

public sealed record ReleaseNote(string Version, DateTime Time, string Where);
