using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using ModLaunch.Core;

namespace ModLaunch.Views;

/// <summary>Entrance motion: a control comes in from a transform and fades up. Off when the look turns animations off.</summary>
public static class Animate
{
    public static bool On => Look.Animations;

    /// <summary>Runs an action after a delay in ms; a recording sets its own to step time by hand.</summary>
    public static Action<Action, double>? Delay;

    /// <summary>Starts <paramref name="c"/> at <paramref name="transform"/> (CSS-like, e.g. "translateY(12px)") and transparent, then eases it home.</summary>
    public static void From(Control c, string transform, int ms = 240, int delay = 0, Easing? easing = null)
    {
        if (!On) return;
        easing ??= new CubicEaseOut();
        c.Opacity = 0;
        c.RenderTransform = TransformOperations.Parse(transform);
        c.Transitions =
        [
            new TransformOperationsTransition { Property = Visual.RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(ms), Easing = easing },
            new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(ms), Easing = easing },
        ];
        Later(() => { c.Opacity = 1; c.RenderTransform = TransformOperations.Identity; }, delay + 16);
    }

    /// <summary>The <paramref name="index"/>-th item of a list rises in a little after the one before.</summary>
    public static void Rise(Control c, int index) => From(c, "translateY(10px)", 280, Math.Min(index, 12) * 35);

    static void Later(Action run, double ms)
    {
        if (Delay is { } d) d(run, ms);
        else DispatcherTimer.RunOnce(run, TimeSpan.FromMilliseconds(ms));
    }
}
