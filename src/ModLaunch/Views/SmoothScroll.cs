/*
 * Replaces mouse-wheel scrolling under a TopLevel with an eased animation of the vertical offset.
 * Attach registers a tunneling wheel handler, and OnWheel picks the innermost ancestor
 * ScrollViewer that can still move in the wheel's direction. It then marks the event handled and
 * moves a per-viewer target. That target lives in a State kept per viewer, so wheel ticks during a
 * running animation extend the target instead of restarting from the current offset. Each frame
 * eases toward the target and requests another frame until it arrives or the viewer leaves the
 * visual tree.
 */
using System;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Avalonia.Controls;
namespace ModLaunch.Views
{
public static class SmoothScroll
{
    public static bool Enabled
    {
        get { return ModLaunch.Core.JsonExt.Bool(ModLaunch.Core.Settings.Data, "smoothScroll", true); }
    }
    private sealed class State
    {
        public double Target;
        public bool Running;
        public TimeSpan Last;
    }
    private sealed class WheelScrollContext
    {
        public State State;
        public ScrollViewer viewer;
        public TopLevel top;
        internal void AnimateFrame(TimeSpan now)
        {
            // First frame has stale/zero timestamps — assume a nominal 60Hz frame instead of
            // clamping to ~0 and freezing the animation forever.
            double dt = State.Last == TimeSpan.Zero ? 1.0 / 60.0 : Math.Clamp((now - State.Last).TotalSeconds, 0.001, 0.05);
            State.Last = now;
            double cur = viewer.Offset.Y;
            double mx = Math.Max(0, viewer.Extent.Height - viewer.Viewport.Height);
            State.Target = Math.Min(State.Target, mx);
            // Exponential ease toward the (possibly retargeted) goal.
            double next = cur + (State.Target - cur) * (1 - Math.Exp(-dt * 16.0));
            // Snapping within half a pixel lets the loop reach the target exactly and stop.
            if (Math.Abs(State.Target - next) < 0.5) next = State.Target;
            viewer.Offset = new Avalonia.Vector(viewer.Offset.X, next);
            if (next != State.Target && viewer.IsAttachedToVisualTree())
                top.RequestAnimationFrame(AnimateFrame);
            else
                State.Running = false;
        }
    }
    /// <summary>
    /// Weakly keyed, so a stored State does not keep a detached viewer alive.
    /// </summary>
    private static readonly ConditionalWeakTable<ScrollViewer, State> States = new ConditionalWeakTable<ScrollViewer, State>();
    public static void Attach(TopLevel top)
    {
        // Tunneling sees the wheel event before inner controls can handle it.
        top.AddHandler(InputElement.PointerWheelChangedEvent, (s, e) => OnWheel(top, e), RoutingStrategies.Tunnel);
    }
    private static void OnWheel(TopLevel top, PointerWheelEventArgs e)
    {
        if (!Enabled || e.KeyModifiers != KeyModifiers.None || Math.Abs(e.Delta.Y) < 0.001) return;
        var source = e.Source as Visual;
        if (source == null) return;
        // Native scrolling handles these — leave them alone: the TextEditor and ComboBoxes.
        if (source.FindAncestorOfType<AvaloniaEdit.TextEditor>(true) != null || source.FindAncestorOfType<ComboBox>(true) != null) return;
        bool down = e.Delta.Y < 0;
        // Innermost-outward search for a viewer in the scroll direction that actually moves
        // (e.g. the install modal scrolls its own content, not the page behind it).
        ScrollViewer viewer = null;
        // The first lookup includes the source itself; later lookups start above the current
        // viewer.
        for (var sv = source.FindAncestorOfType<ScrollViewer>(true); sv != null; sv = sv.FindAncestorOfType<ScrollViewer>())
        {
            double max = Math.Max(0, sv.Extent.Height - sv.Viewport.Height);
            if (max < 1 || sv.VerticalScrollBarVisibility == Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled) continue;
            var st = States.GetValue(sv, _ => new State());
            // While animating, the pending target counts as the position, so rapid ticks
            // accumulate.
            double eff = st.Running ? st.Target : sv.Offset.Y;
            bool canMove = down ? eff < max - 0.5 : eff > 0.5;
            if (canMove) { viewer = sv; break; }
        }
        if (viewer == null) return;   // nothing scrollable in that direction → don't swallow
        e.Handled = true;
        var state = States.GetValue(viewer, _ => new State());
        double maxOffset = Math.Max(0, viewer.Extent.Height - viewer.Viewport.Height);
        double current = state.Running ? state.Target : viewer.Offset.Y;
        // Each wheel unit is 100 pixels: a delta of -1 from a target of 200 gives 300, clamped to
        // the scrollable range.
        state.Target = Math.Clamp(current - e.Delta.Y * 100.0, 0, maxOffset);
        if (!Animate.On)
        {
            viewer.Offset = new Avalonia.Vector(viewer.Offset.X, state.Target);
            return;
        }
        if (state.Running) return;    // loop already running; it retargets
        state.Running = true;
        // A zero Last makes the first frame use the nominal 60Hz step.
        state.Last = TimeSpan.Zero;
        var context = new WheelScrollContext { State = state, viewer = viewer, top = top };
        top.RequestAnimationFrame(context.AnimateFrame);
    }
}
}
