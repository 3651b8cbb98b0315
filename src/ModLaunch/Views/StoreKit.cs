/*
 * Builds the small pieces that store-like pages are made of. Each is returned as a fresh Avalonia
 * control, with colours taken from UiHelpers.Res theme resources. Fit and OnClick act instead on a
 * control the caller already has: Fit narrows its width cap and returns it for chaining, and
 * OnClick hooks a handler to its pointer releases.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace ModLaunch.Views;

/// <summary>Store-style page parts: a width-capped column, section headers, pills, clickable tiles, loading blocks.</summary>
public static class StoreKit
{
    /// <summary>Caps the width; a wider window centres it.</summary>
    public static T Fit<T>(this T panel, double maxWidth) where T : Control
    {
        // Math.Min keeps a tighter cap that is already set, so a panel capped at 600 stays at 600
        // after Fit(760). Avalonia's default MaxWidth is infinity, so a fresh panel gets 760.
        panel.MaxWidth = Math.Min(panel.MaxWidth, maxWidth);
        return panel;
    }

    public static StackPanel Column(double gap, double top = 0) =>
        new() { Spacing = gap, Margin = new Thickness(0, top, 0, 0) };

    public static Control Header(string title, string? extra = null)
    {
        var row = UiHelpers.Row(10, UiHelpers.Text(title, "h2"));
        // The second text is added only when extra is non-null; an empty string still adds an
        // empty muted text.
        if (extra is not null) row.Children.Add(UiHelpers.Text(extra, "muted"));
        return row;
    }

    /// <summary>A left click anywhere on <paramref name="target"/> runs <paramref name="run"/>.</summary>
    public static void OnClick(Control target, Action run)
    {
        target.Cursor = new Cursor(StandardCursorType.Hand);
        target.PointerReleased += (_, e) =>
        {
            // A release from a non-left press is ignored, and so is one a nested OnClick target
            // has already handled. Marking it handled keeps OnClick ancestors, which see the same
            // bubbling event, from running too.
            if (e.InitialPressMouseButton != MouseButton.Left || e.Handled) return;
            e.Handled = true;
            run();
        };
    }

    public static Control Pill(string text, IBrush? color = null, bool filled = true)
    {
        color ??= UiHelpers.Res("Brand2");
        // The fill tint needs a plain colour, so non-solid brushes fall back to grey. Filled pills
        // get the colour at alpha 0x26 (38 of 255); outlined ones get a 1 px border instead.
        var c = (color as ISolidColorBrush)?.Color ?? Colors.Gray;
        return new Border
        {
            CornerRadius = new CornerRadius(99), Padding = new Thickness(9, 3), VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = filled ? new SolidColorBrush(Color.FromArgb(0x26, c.R, c.G, c.B)) : Brushes.Transparent,
            BorderBrush = color, BorderThickness = new Thickness(filled ? 0 : 1),
            Child = new TextBlock { Text = text, FontSize = 11.5, FontWeight = FontWeight.SemiBold, Foreground = color }
        };
    }

    /// <summary>A grey block standing in for something still loading.</summary>
    public static Control Placeholder(double width = double.NaN, double height = 120) => new Border
    {
        Width = width, Height = height, Background = UiHelpers.Res("Surface2"), CornerRadius = Core.Look.CornerRadius
    };
}
