/*
 * Records short PNG frame sequences of UI transitions by driving the framework's render timer and
 * the UI dispatcher by hand on a simulated clock. Motion runs only when an environment variable is
 * set, and walks through pages, a dialog, a toast, the aside and the launch screen. It calls
 * Settle before each Record so every recording starts from a settled page. Record sends Animate's
 * delayed callbacks onto the simulated clock, advances that clock in fixed steps and captures a
 * frame after each step, firing the timer delegate that FindTick returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Avalonia.Headless;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ModLaunch.Core;

namespace ModLaunch.Views;

public static class MotionShots
{
    /// <summary>
    /// Looks up the render-timer interface and the locator's Current, asks the locator for that
    /// service, then walks the service's class chain and returns the first field holding an
    /// Action&lt;TimeSpan&gt;. On any failed step it returns null, and Record then only drains
    /// dispatcher jobs.
    /// </summary>
    static Action<TimeSpan>? FindTick()
    {
        // The framework's render timer is an internal class with an internal
        // delegate field we fire ourselves — no change in app code.
        var asm = typeof(Avalonia.Visual).Assembly;
        var irt = asm.GetType("Avalonia.Rendering.IRenderTimer");
        var loc = asm.GetType("Avalonia.AvaloniaLocator")?
            .GetProperty("Current", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Instance)
            ?.GetValue(null);
        var svc = irt == null || loc == null ? null : loc.GetType()
            .GetMethod("GetService", BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic,
                       new[] { typeof(Type) })?.Invoke(loc, new object[] { irt });
        for (var t = svc?.GetType(); t != null; t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic))
                if (f.GetValue(svc) is Action<TimeSpan> a) return a;
        Console.WriteLine("motion: render timer not found (" + svc?.GetType().FullName + ")");
        return null;
    }

    static void Record(Shots s, string name, Action start, int ms, int every = 33)
    {
        var w = s.Window;
        var tick = FindTick();
        var pending = new List<(double At, Action Run)>();
        double now = 0;
        var t0 = Environment.TickCount64 + 50;   // keep real time ahead of ours
        // Runs and removes every queued delay due at or before `at`, fires the timer with t0 + at
        // milliseconds, then drains the dispatcher.
        void Advance(double at)
        {
            foreach (var p in pending.Where(p => p.At <= at).ToList()) { pending.Remove(p); p.Run(); }
            tick?.Invoke(TimeSpan.FromMilliseconds(t0 + at));
            Dispatcher.UIThread.RunJobs();
        }
        // Queued delays fire on the simulated clock at now + delay rather than in real time.
        Animate.Delay = (a, delay) => pending.Add((now + delay, a));
        int n = 0;
        try
        {
            Advance(0);
            start();
            // With ms = 520 and every = 33, frames land at 0, 33, … 495, which makes 16 frames.
            for (now = 0; now <= ms; now += every)
            {
                Advance(now);
                using var bmp = w.CaptureRenderedFrame();
                // n only advances when a frame was captured. For example, the fourth "page" frame
                // is saved as motion-page-03-0099.png.
                if (bmp is not null) bmp.Save(Path.Combine(s.OutDir, $"motion-{name}-{n++:00}-{now:0000}.png"));
            }
        }
        finally
        {
            Animate.Delay = null;
            // Advances a further 60 steps of 50 ms so running animations can finish. It then waits
            // until the real tick count passes the last timestamp fired.
            for (int i = 0; i < 60; i++) { now += 50; Advance(now); }
            while (Environment.TickCount64 < t0 + now + 20) System.Threading.Thread.Sleep(10);
        }
        Console.WriteLine($"motion {name}: {n} frames, {ms} ms");
    }

    // Leaves a (possibly foreground) surface, then settles on `make` before
    // the next Record() runs, so a recording never spans two surfaces.
    static void Settle(Shots s, Func<Page> make, int ms = 900)
    {
        s.Window.CloseDialog();
        s.Window.Navigate(make);
        s.Pump(ms);
    }

    [DemoShots]
    static void Motion(Shots s)
    {
        // Any value other than exactly "1" skips all recordings.
        if (Environment.GetEnvironmentVariable("MODLAUNCH_MOTION") != "1") return;
        var w = s.Window;
        Settle(s, () => new HomePage(), 900);
        Record(s, "page", () => w.Navigate(() => new LibraryPage()), 520);
        Settle(s, () => new LibraryPage(), 900);
        Record(s, "game", () => w.Navigate(() => new GamePage("subnautica", "", "")), 1500, 50);

        Settle(s, () => new HomePage(), 900);
        Record(s, "profile", () => w.Navigate(() => new ProfilePage("rewards", null)), 700);

        var today = RoadKit.Now().Item1;
        // Stores today's value minus 3, but never less than 1, before RoadKit.Claim runs in the
        // dialog recording.
        JsonExt.Obj(Settings.Data, "profile")["roadSeen"] = Math.Max(1, today - 3);
        Settle(s, () => new HomePage(), 900);
        Record(s, "dialog", RoadKit.Claim, 420);
        w.CloseDialog();
        Settle(s, () => new HomePage(), 900);
        Record(s, "toast", () => w.Toast("ModLaunch · Subnautica — " + I18n.T("dl.done").ToLowerInvariant(), false), 520);
        Settle(s, () => new HomePage(), 1200);
        Record(s, "stage", () => (w.CurrentPage as HomePage)?.StepStage(1), 420);

        Settle(s, () => new GamePage("subnautica", "installed", ""), 900);
        Record(s, "aside", w.ToggleAside, 480);
        // Toggles the aside back before the next page.
        w.ToggleAside();
        Settle(s, () => new HomePage(), 900);
        // First throws if no found, non-Minecraft game exists.
        var launch = AppState.Games.First(x => x.Status == Detect.Found && !x.Def.IsMinecraft);
        Record(s, "launch", () =>
        {
            var screen = w.ShowLaunch(launch);
            screen.SetStep(0, LaunchScreen.State.Working, null);
            // At 500 ms, step 0 becomes Done and step 1 becomes Working, midway through the 1100
            // ms recording.
            DispatcherTimer.RunOnce(() =>
            {
                screen.SetStep(0, LaunchScreen.State.Done, null);
                screen.SetStep(1, LaunchScreen.State.Working, null);
            }, TimeSpan.FromMilliseconds(500));
        }, 1100, 50);
        w.HideLaunch();
        s.Pump(300);
    }
}
