/*
 * Immutable value record bundling a zip string, format, file list and warnings.
 */
using System.Text.Json;

namespace ModLaunch.Creator;

public sealed record Packed(string Zip, string Format, List<string> Files, List<string> Warnings);
