/*
 * Lays out child cards in up to two equal-width columns, adding each card to whichever column is
 * currently shortest. Measure and arrange repeat the same column choice, so arrange relies on the
 * desired heights recorded during the measure pass before it.
 */
using Avalonia;
using Avalonia.Controls;
using System;
using System.Linq;

namespace ModLaunch.Views;

/// <summary>Ordered masonry wrap — each child is placed in the currently
/// shortest column, so a card's height never bleeds into a neighbouring
/// card. Columns is capped at 2 so cards stay wide.</summary>
public sealed class Masonry : Panel
{
    public double Gap { get; set; } = 16;
    public double MinColumn { get; set; } = 460;

    private int Columns(double width)
    {
        if (double.IsInfinity(width)) return 1;
        // A width of 1000 gives (1000+16)/(460+16) ≈ 2.13, so two columns; a width of 900 gives
        // about 1.92, so one.
        return Math.Max(1, Math.Min(2, (int)((width + Gap) / (MinColumn + Gap))));
    }

    protected override Size MeasureOverride(Size available)
    {
        int n = Columns(available.Width);
        double column = n == 1 ? available.Width : (available.Width - Gap * (n - 1)) / n;
        var heights = new double[n];
        foreach (var child in Children)
        {
            child.Measure(new Size(column, double.PositiveInfinity));
            // IndexOf returns the first match, so ties go to the leftmost column.
            int i = Array.IndexOf(heights, heights.Min());
            heights[i] += child.DesiredSize.Height + Gap;
        }
        // Subtracting Gap drops the tallest column's trailing gap; with no children the result
        // would be negative, hence the clamp to zero.
        return new Size(double.IsInfinity(available.Width) ? (Children.Select(c => c.DesiredSize.Width).DefaultIfEmpty(0).Max()) : available.Width,
                        Math.Max(0, heights.Max() - Gap));
    }

    protected override Size ArrangeOverride(Size final)
    {
        int n = Columns(final.Width);
        double column = (final.Width - Gap * (n - 1)) / n;
        var heights = new double[n];
        foreach (var child in Children)
        {
            int i = Array.IndexOf(heights, heights.Min());
            child.Arrange(new Rect(i * (column + Gap), heights[i], column, child.DesiredSize.Height));
            heights[i] += child.DesiredSize.Height + Gap;
        }
        return final;
    }
}
