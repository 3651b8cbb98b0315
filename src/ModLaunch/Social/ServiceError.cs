/*
 * Exception carrying a short error code, which also serves as the message when none is given.
 */
using ModLaunch.Core;
using System.Text.Json.Nodes;

namespace ModLaunch.Social;

public sealed class ServiceError(string code, string? message = null) : Exception(message ?? code) { public string Code { get; } = code; }
