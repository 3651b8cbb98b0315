namespace ModLaunch.Social;

/// <summary>Nothing answered: no network, or the service is not reachable.</summary>
public sealed class OfflineException(string message, Exception? inner = null) : Exception(message, inner);
