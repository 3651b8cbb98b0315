using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using ModLaunch.Core;

namespace ModLaunch.Views;

/// <summary>The CRT overlay, drawn on top of everything: scanlines (a 1px line every 3px, at
/// 34/255 black) and the vignette. All hit-test invisible, all toggled from Look.</summary>
public sealed class ScreenFx : Panel
{
    private readonly Lines _lines;
    private readonly Border _vignette;

    public ScreenFx()
    {
        _lines = new Lines { IsHitTestVisible = false };

        // the vignette: a RadialGradientBrush, ~120/255 black at the corners
        _vignette = new Border
        {
            IsHitTestVisible = false,
            Background = new RadialGradientBrush
            {
                RadiusX = new RelativeScalar(0.75, RelativeUnit.Relative),
                RadiusY = new RelativeScalar(0.75, RelativeUnit.Relative),
                GradientStops = { new GradientStop(Color.FromArgb(0, 0, 0, 0), 0.55),
                                  new GradientStop(Color.FromArgb(120, 0, 0, 0), 1.0) }
            }
        };

        IsHitTestVisible = false;
        // Children draw in add order, so the scanlines paint over the vignette.
        Children.Add(_vignette);
        Children.Add(_lines);
        Update();
        Look.Changed += Update;
    }

    private void Update()
    {
        _lines.IsVisible = Look.Scanlines;
        _vignette.IsVisible = Look.Vignette;
        // The whole overlay is hidden when both effects are off.
        IsVisible = Look.Scanlines || Look.Vignette;
        // Forces a scanline repaint on a setting change, since Render otherwise runs only on a
        // resize.
        _lines.InvalidateVisual();
    }

    /// <summary>Scanlines only ever repaint on a size (or setting) change.</summary>
    private sealed class Lines : Control
    {
        private static readonly IBrush Ink = new SolidColorBrush(Color.FromArgb(34, 0, 0, 0));

        public override void Render(DrawingContext ctx)
        {
            double height = Bounds.Height;
            // Bounds 10px tall gives lines at y 0, 3, 6 and 9; the last may sit partly past the
            // bottom edge.
            for (double y = 0; y < height; y += 3)
                ctx.FillRectangle(Ink, new Rect(0, y, Bounds.Width, 1));
        }
    }
}
