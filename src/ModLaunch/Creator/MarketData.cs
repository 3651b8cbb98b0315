using System.Text.Json.Nodes;
using Avalonia.Threading;
using ModLaunch.Core;

namespace ModLaunch.Creator;

/// <summary>The market's listings as last read, for every page that shows them; Reload reads them again.</summary>
public static class MarketData
{
    public static List<Listing> All { get; private set; } = [];
    public static bool Loading { get; private set; }
    public static string? Error { get; private set; }

    /// <summary>The listings changed or failed to load; raised on the UI thread.</summary>
    public static event Action? Changed;

    public static void Reload()
    {
        if (Loading) return;
        Loading = true;
        _ = Task.Run(async () =>
        {
            try { All = await Market.Listings(); Error = null; }
            catch (Exception e) { Error = Market.Explain(e); }
            Loading = false;
            Dispatcher.UIThread.Post(() => Changed?.Invoke());
        });
    }

    /// <summary>For the shots: these listings as loaded (or this error), shown to this hub member signed in (Demo.Hub).</summary>
    public static void Demo(List<Listing> listings, JsonObject member, string? error)
    {
        All = listings;
        Error = error;
        Settings.Data["account"] = member;
        Changed?.Invoke();
    }
}
