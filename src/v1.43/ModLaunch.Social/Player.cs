using ModLaunch.Core;
using System.Text.Json.Nodes;

namespace ModLaunch.Social;

public sealed class ServiceError : Exception { public string Code { get; } }
