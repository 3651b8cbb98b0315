using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using ModLaunch.Core;

namespace ModLaunch.Views;

/// <summary>Hover/focus actions Play + Configure: a layer that fades in and lifts 6px
///  (170ms in, 120ms out). Used on the widgets, the spotlight and on each banner;
///  it appears for keyboard focus too, but not for focus from pointer clicks.</summary>
public static class HoverActions
{
    /// <summary>The pair themselves (themed), unbound.</summary>
    public static StackPanel Pair(Action launch, Action configure, bool onArt, string? launchText = null)
    {
        var play = UiHelpers.Button(launchText ?? I18n.T("v18.hover.launch"), launch, "primary", "M6 3l14 9-14 9z");
        var cfg = UiHelpers.Button(I18n.T("v18.hover.configure"), configure, "", "M4 21v-7 M4 10V3 M12 21v-9 M12 8V3 M20 21v-5 M20 12V3 M1 14h6 M9 8h6 M17 16h6");
        foreach (var b in new[] { play, cfg }) { b.MinHeight = 32; b.Padding = new Thickness(12, 0); b.FontSize = 12.5; }
        if (onArt)
        {
            cfg.Background = new SolidColorBrush(Color.FromArgb(205, 14, 16, 24));
            cfg.Foreground = Brushes.White;
            cfg.BorderBrush = new SolidColorBrush(Color.FromArgb(80, 255, 255, 255));
            cfg.BorderThickness = new Thickness(1);
        }
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        sp.Children.Add(play); sp.Children.Add(cfg);
        return sp;
    }

    /// <summary>On the banner art: a dark gradient layer with the pair on it.</summary>
    public static Control OnArt(Control host, Action launch, Action configure, string? launchText = null)
    {
        var pair = Pair(launch, configure, true, launchText);
        var layer = new Border { Background = new LinearGradientBrush
            { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
              GradientStops = { new GradientStop(Color.FromArgb(120, 6, 8, 14), 0), new GradientStop(Color.FromArgb(215, 6, 8, 14), 1) } },
            Child = pair };
        Attach(host, layer, pair);
        return layer;
    }

    /// <summary>Beside a row — the pair is its own layer.</summary>
    public static Control InRow(Control host, Action launch, Action configure, string? launchText = null)
    {
        var pair = Pair(launch, configure, false, launchText);
        // The pair is both the faded layer and the lifted control.
        Attach(host, pair, pair);
        return pair;
    }

    public static void Attach(Control host, Control layer, Control lift)
    {
        layer.Opacity = 0; layer.IsHitTestVisible = false; bool shown = false, keys = false;
        // Repeated calls with the same state are ignored, so no new animation restarts. Hit
        // testing switches at once, so a fading-out layer never catches clicks.
        void Set(bool on) { if (on == shown) return; shown = on; layer.IsHitTestVisible = on; Run(layer, lift, on); }
        host.PointerEntered += (_, _) => Set(true);
        // On pointer exit the actions stay only while focus reached by keyboard is still inside
        // the host.
        host.PointerExited += (_, _) => Set(keys && host.IsKeyboardFocusWithin); // keep the actions for keyboard
        // focus from a pointer click doesn't show the actions
        host.GotFocus += (_, e) => { keys = e.NavigationMethod != NavigationMethod.Pointer; if (keys) Set(true); };
        // Losing focus keeps the actions while the pointer is still over the host.
        host.LostFocus += (_, _) => Set(host.IsPointerOver || keys && host.IsKeyboardFocusWithin);
    }

    public static void Show(Control layer) { layer.Opacity = 1; layer.IsHitTestVisible = true; }

    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Control, object> Runs = new();

    static void Run(Control layer, Control lift, bool on)
    {
        // each run has its own token: a newer run makes the older one stop at its next frame
        var run = new object();
        // Replacing the token stops any run still going on this layer. The weak table lets a
        // dropped layer be collected.
        Runs.AddOrUpdate(layer, run);
        // Starting from the current opacity lets a reversed fade continue without a jump.
        double from = layer.Opacity, to = on ? 1 : 0;
        if (Animate.On && TopLevel.GetTopLevel(layer) is { } top)
        {
            double ms = on ? 170 : 120; var ease = new CubicEaseOut(); TimeSpan? t0 = null;
            void Frame(TimeSpan t)
            {
                if (!Runs.TryGetValue(layer, out var cur) || cur != run) return;
                // t0 is the first frame's time. For example, 85ms into a 170ms show gives p = 0.5
                // and e = 0.875, so the lift is 0.75px.
                t0 ??= t; double p = Math.Clamp((t - t0.Value).TotalMilliseconds / ms, 0, 1), e = ease.Ease(p);
                layer.Opacity = from + (to - from) * e;
                // Only the fade-in lifts; the fade-out just fades.
                lift.RenderTransform = on ? new TranslateTransform(0, 6 * (1 - e)) : null;
                // A detached layer stops asking for frames and snaps to the target value.
                if (p < 1 && layer.IsAttachedToVisualTree()) top.RequestAnimationFrame(Frame);
                else { layer.Opacity = to; lift.RenderTransform = null; Runs.Remove(layer); }
            }
            top.RequestAnimationFrame(Frame);
        }
        else { layer.Opacity = to; lift.RenderTransform = null; }
    }
}
