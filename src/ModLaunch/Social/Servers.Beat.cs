using ModLaunch.Core;

namespace ModLaunch.Social;

public static partial class Servers
{
    /// <summary>One heartbeat for each entry kept alive, with its player counter, else what the board last showed; an
    /// entry that is no longer on the board is released.</summary>
    public static async Task BeatAll()
    {
        List<KeyValuePair<string, Func<int>?>> live;
        lock (Live) live = [.. Live];
        foreach (var (id, counter) in live)
            try { await Heartbeat(id, counter?.Invoke() ?? _cache?.FirstOrDefault(s => s.Id == id)?.Players ?? 0); }
            catch (ServiceError e) when (e.Code is "NOT_FOUND" or "PRECONDITION") { Release(id); }
            catch (Exception e) when (e is ServiceError or OfflineException or HttpRequestException) { }
    }
}
