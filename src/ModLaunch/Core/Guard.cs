using Avalonia.Threading;

namespace ModLaunch.Core;

/// <summary>Runs a UI action after the current event (a menu closes first), so that one action's
/// failure is written to the log instead of taking the app down.</summary>
public static class Guard
{
    public static void Later(Action run) => Dispatcher.UIThread.Post(() =>
    {
        try { run(); }
        catch (Exception e) { Console.Error.WriteLine(e); }
    });
}
