/*
 * Places child cards on a column grid whose column count and cell size come from the available
 * width. Each child's size string from Sizes becomes a cell span through Widgets.Cells, and
 * Widgets.Pack chooses its column and row. Measure and arrange redo the same metrics and packing,
 * so the two passes agree. IndexAt hit-tests the arranged bounds.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using ModLaunch.Core;

namespace ModLaunch.Views;

/// <summary>Packs cards into a grid by their size.</summary>
public sealed class WidgetGrid : Panel
{
    public List<string> Sizes { get; } = new(); // per child, parallel to Children
    public double Gap { get; set; } = 14;
    public double MinCell { get; set; } = 172;

    (int cols, double cell, double rowH) Metrics(double width)
    {
        if (double.IsInfinity(width) || width <= 0) width = 1200;
        // With width 1200, Gap 14 and MinCell 172, this gives floor(1214 / 186) = 6 columns,
        // clamped to 2..8.
        int cols = Math.Clamp((int)Math.Floor((width + Gap) / (MinCell + Gap)), 2, 8);
        // An odd count above 2 drops by one, so 7 becomes 6.
        if (cols % 2 == 1 && cols > 2) cols--;
        // For 6 columns at width 1200, cell = (1200 - 70) / 6 ≈ 188.3 and rowH = round(146.9) =
        // 147.
        double cell = (width - Gap * (cols - 1)) / cols, rowH = Math.Round(cell * .78);
        return (cols, cell, rowH);
    }

    Rect Slot(int i, List<(int c, int r)> at, (int cols, double cell, double rowH) m)
    {
        var (w, h) = Widgets.Cells(i < Sizes.Count ? Sizes[i] : "s");
        // Clamping keeps a card wider than the grid inside its columns.
        w = Math.Min(w, m.cols);
        var (c, r) = at[i];
        return new Rect(c * (m.cell + Gap), r * (m.rowH + Gap), w * m.cell + (w - 1) * Gap, h * m.rowH + (h - 1) * Gap);
    }

    protected override Size MeasureOverride(Size available)
    {
        var m = Metrics(available.Width);
        // Gives Pack exactly one size per child: extra Sizes entries are dropped and missing ones
        // are padded with "s".
        var at = Widgets.Pack(Sizes.Take(Children.Count).Concat(Enumerable.Repeat("s", Math.Max(0, Children.Count - Sizes.Count))).ToList(), m.cols);
        double h = 0;
        for (int i = 0; i < Children.Count; i++)
        {
            var slot = Slot(i, at, m);
            Children[i].Measure(slot.Size);
            h = Math.Max(h, slot.Bottom);
        }
        // Under unbounded width, the reported width comes from the 1200-based fallback metrics.
        return new Size(double.IsInfinity(available.Width) ? m.cols * (m.cell + Gap) : available.Width, h);
    }

    protected override Size ArrangeOverride(Size final)
    {
        var m = Metrics(final.Width);
        var at = Widgets.Pack(Sizes.Take(Children.Count).Concat(Enumerable.Repeat("s", Math.Max(0, Children.Count - Sizes.Count))).ToList(), m.cols);
        for (int i = 0; i < Children.Count; i++) Children[i].Arrange(Slot(i, at, m));
        return final;
    }

    /// <summary>Card containing the point, or else the nearest card.</summary>
    public int IndexAt(Point p)
    {
        int best = -1; double bestD = double.MaxValue;
        for (int i = 0; i < Children.Count; i++)
        {
            var b = Children[i].Bounds;
            if (b.Contains(p)) return i;
            // Squared distance ranks cards without a square root. The method returns -1 when there
            // are no children.
            double d = Math.Pow(b.Center.X - p.X, 2) + Math.Pow(b.Center.Y - p.Y, 2);
            if (d < bestD) { bestD = d; best = i; }
        }
        return best;
    }
}
