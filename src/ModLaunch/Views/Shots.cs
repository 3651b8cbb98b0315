using Avalonia.Headless;
using Avalonia.Threading;

namespace ModLaunch.Views;

/// <summary>What a demo shot works with: the headless window, the folder for its pictures, time and a camera.</summary>
public sealed class Shots(MainWindow window, string outDir)
{
    public MainWindow Window { get; } = window;

    public string OutDir { get; } = outDir;

    /// <summary>Lets the UI run for <paramref name="ms"/> milliseconds: layout, timers, animations, loads.</summary>
    public void Pump(int ms)
    {
        var end = Environment.TickCount64 + ms;
        do
        {
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Thread.Sleep(10);
        } while (Environment.TickCount64 < end);
    }

    /// <summary>Writes what the window shows to OutDir/name.png.</summary>
    public void Save(string name)
    {
        Dispatcher.UIThread.RunJobs();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        using var frame = Window.CaptureRenderedFrame() ?? throw new InvalidOperationException("no frame rendered");
        frame.Save(Path.Combine(OutDir, name + ".png"));
    }
}
