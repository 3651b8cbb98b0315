/*
 * Builds the showcase controls and brushes that take their font, accent and glow from the Look
 * settings and their neutral colours from UiHelpers.Res theme resources. Each call returns a new
 * control or brush; only the scanline brush is shared. Lines is the one custom-drawn control, and
 * it paints its stripes in Render from its current Bounds.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ModLaunch.Core;

namespace ModLaunch.Views;

/// <summary>Showcase parts: eyebrows, stats, tags, titles, the accent glow, scanlines and shades over art.</summary>
public static class Tags2
{
    /// <summary>
    /// Parsed from Look.Accent on each read and never cached, so Glow and every other caller see
    /// the current setting.
    /// </summary>
    public static Color Accent => Color.Parse(Look.Accent);

    public static FontFamily Display => Look.Display;

    /// <summary>The colour as #AARRGGBB with the given alpha.</summary>
    public static string Alpha(Color c, int alpha) => $"#{Math.Clamp(alpha, 0, 255):X2}{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>A soft accent glow, as strong as the look's glow setting.</summary>
    public static BoxShadows Glow(int blur, int spread, int y) => new(new BoxShadow
    {
        Blur = blur, Spread = spread, OffsetY = y,
        Color = Color.FromArgb((byte)(90 * Look.Glow), Accent.R, Accent.G, Accent.B)
    });

    /// <summary>CRT lines over a picture: a dark line every 3 px.</summary>
    public static Control Scanlines() => new Lines();

    /// <summary>Transparent down to <paramref name="from"/> of the height, then darker to the bottom.</summary>
    public static IBrush ShadeUp(double from, int alpha) => new LinearGradientBrush
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
        GradientStops = { new GradientStop(Colors.Transparent, from), new GradientStop(Color.FromArgb((byte)alpha, 6, 8, 14), 1) }
    };

    /// <summary>
    /// Upper-cased with I18n.Culture rather than the invariant culture, so the letters follow that
    /// culture's casing rules.
    /// </summary>
    public static Control Eyebrow(string text, IBrush brush, double size = 11) => new TextBlock
    {
        Text = text.ToUpper(I18n.Culture), Foreground = brush, FontSize = size, FontWeight = FontWeight.SemiBold, LetterSpacing = 1.2,
        VerticalAlignment = VerticalAlignment.Center
    };

    public static Control Stat(string value, string label, IBrush? brush = null, double size = 22) => UiHelpers.Col(2,
        new TextBlock { Text = value, FontFamily = Display, FontSize = size, FontWeight = FontWeight.Bold, Foreground = brush ?? UiHelpers.Res("Text") },
        UiHelpers.Text(label, "small muted"));

    public static Control Tag(string text, IBrush background, IBrush? foreground, double size = 11) => new Border
    {
        Background = background, CornerRadius = new CornerRadius(4), Padding = new Thickness(7, 2),
        VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left,
        Child = new TextBlock { Text = text, FontSize = size, FontWeight = FontWeight.SemiBold, Foreground = foreground ?? UiHelpers.Res("Text") }
    };

    /// <summary>
    /// Wrapping is turned on only for more than one line. With maxLines 1 the text stays on a
    /// single line and is cut with an ellipsis; with 3 it wraps and the third line ends in one.
    /// </summary>
    public static TextBlock Title(string text, double size, IBrush? brush = null, int maxLines = 1) => new()
    {
        Text = text, FontFamily = Display, FontSize = size, FontWeight = FontWeight.Bold, LetterSpacing = -0.3,
        Foreground = brush ?? UiHelpers.Res("Text"), MaxLines = maxLines, TextTrimming = TextTrimming.CharacterEllipsis,
        TextWrapping = maxLines > 1 ? TextWrapping.Wrap : TextWrapping.NoWrap
    };

    sealed class Lines : Control
    {
        /// <summary>
        /// A single brush shared by every Lines instance: black at alpha 34 of 255.
        /// </summary>
        static readonly IBrush Ink = new SolidColorBrush(Color.FromArgb(34, 0, 0, 0));

        /// <summary>
        /// Hit testing is off, so clicks over the lines reach the picture beneath.
        /// </summary>
        public Lines() => IsHitTestVisible = false;

        public override void Render(DrawingContext ctx)
        {
            // Stripes are 1 px high, starting at y = 0 and repeating every 3 px. A 10 px tall
            // control gets stripes at 0, 3, 6 and 9; a zero-height one gets none.
            for (double y = 0; y < Bounds.Height; y += 3) ctx.FillRectangle(Ink, new Rect(0, y, Bounds.Width, 1));
        }
    }
}
