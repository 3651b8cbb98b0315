/*
 * Builds the hub's look in code: brushes that depend on the theme, small factories for labels, key
 * caps, framed panels and headers, a background control that draws itself, and Scope, which
 * attaches the hub styles to a root control. Every brush accessor reads Look.IsLight and
 * Look.Mature when it is called and returns a new brush, so the factories pick up the current
 * theme each time they run. Scope evaluates those brushes once and stores them in style setters,
 * so a styled root keeps the colours from the moment Scope ran. Blueprint reads the theme itself
 * whenever it renders.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using ModLaunch.Core;
using Setter = Avalonia.Styling.Setter;

namespace ModLaunch.Views;

/// <summary>
/// Hub look — "Instrumentprofiel".
/// Donker instrumentvlak (#0A0C12) met één monospace-stem, gedempte vlakken,
/// hoektikken en één kleurovergang als accent. Scope() hangt de stijlen voor
/// kaarten, tegels, knoppen en de hub-shell (rail/row/tab) aan een root.
/// </summary>
public static class HubLook
{
    // Monospace is de stem.
    public static readonly FontFamily Mono = new("Cascadia Mono, Consolas, JetBrains Mono, DejaVu Sans Mono, monospace");

    /// <summary>
    /// Read on every access rather than cached, so each brush below follows the theme setting in
    /// force at the time of the call.
    /// </summary>
    private static bool Light => Look.IsLight;
    /// <summary>
    /// Parses the hex string again on every call, and Color.Parse throws on a malformed string, so
    /// these literals must stay valid colour strings.
    /// </summary>
    private static IBrush B(string hex) => new SolidColorBrush(Color.Parse(hex));

    // Vlak-hiërarchie komt van kleine contraststappen, nooit van een wit raster.
    public static IBrush Ink   => B(Light ? "#F3F1EA" : "#0A0C12");
    /// <summary>
    /// Panel is the surface of frames, cards and tiles. Raised is the hover and active surface in
    /// Scope, and EdgeHi replaces Edge on hovered tiles.
    /// </summary>
    public static IBrush Panel => B(Light ? "#FBFAF6" : "#10131B");
    public static IBrush Raised => B(Light ? "#ECE9DF" : "#171B27");
    public static IBrush Edge  => B(Light ? "#D9D4C6" : "#232839");
    public static IBrush EdgeHi => B(Light ? "#9AA6C8" : "#454E72");

    // Mature ruilt het heldere violet/cyaan voor gedempte tinten.
    public static IBrush Violet => new SolidColorBrush(
        Look.Mature ? Color.Parse(Light ? "#3B4A6B" : "#A9B6D3") : Color.Parse(Light ? "#5B3FD0" : "#A48BFF"));
    /// <summary>
    /// As with Violet, Mature is decided first and the light or dark choice second, so each accent
    /// has four possible tones.
    /// </summary>
    public static IBrush Cyan => new SolidColorBrush(
        Look.Mature ? Color.Parse(Light ? "#3E5F73" : "#8FB3C4") : Color.Parse(Light ? "#0E7490" : "#45D3EE"));
    /// <summary>
    /// Private because only the corner ticks that Frame draws use it.
    /// </summary>
    private static IBrush Tick => B(Light ? "#7A86B8" : "#6D62B8");

    /// <summary>
    /// De kleurovergang van het product (paars → cyaan), alleen voor accenten.
    /// Mature krijgt in plaats daarvan één gedempte toon.
    /// </summary>
    public static IBrush Signature(byte alpha = 255)
    {
        // Outside Mature the gradient runs diagonally from the top-left to the bottom-right of
        // whatever it fills. Alpha is applied to both stops, so Signature(0xE1) is the same
        // gradient at about 88% opacity (225/255).
        if (!Look.Mature)
            return new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(alpha, 0x70, 0x48, 0xE8), 0),
                    new GradientStop(Color.FromArgb(alpha, 0x0B, 0x8F, 0xB3), 1),
                }
            };
        // Mature: één gedempte leisteenblauwe toon.
        return new SolidColorBrush(Color.FromArgb(alpha, 0x3A, 0x4A, 0x66));
    }

    /// <summary>
    /// Premium-accent. In Mature een gedempte drietonige overgang
    /// (poolsteenblauw → leisteen → zeegroen); anders valt het terug op Signature.
    /// </summary>
    public static IBrush Premium(byte alpha = 255)
    {
        // The branches are the reverse of Signature: here Mature gets the gradient, with its
        // middle stop at 55% of the diagonal.
        if (Look.Mature)
            return new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(alpha, 0x6C, 0x83, 0xB0), 0),    // poolsteenblauw (#6C83B0)
                    new GradientStop(Color.FromArgb(alpha, 0x3A, 0x4A, 0x6E), 0.55), // leisteen (#3A4A6E)
                    new GradientStop(Color.FromArgb(alpha, 0x5E, 0x8A, 0x9C), 1),    // zeegroen (#5E8A9C)
                }
            };
        // Outside Mature, Signature always takes its gradient branch, so Premium and Signature
        // give the same gradient there.
        return Signature(alpha);
    }

    /// <summary>Instrumentlabel — monospace, in hoofdletters, met het "// "-teken ervoor.</summary>
    public static Avalonia.Controls.TextBlock Eyebrow(string text, IBrush? color = null)
        => new()
        {
            Text = "// " + text.ToUpper(I18n.Culture),
            Foreground = color ?? UiHelpers.Res("Muted"),
            FontFamily = Mono,
            FontSize = 10.5,
            FontWeight = FontWeight.SemiBold,
            LetterSpacing = 1.1,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };

    /// <summary>Machinewaarde — per definitie monospace.</summary>
    public static Avalonia.Controls.TextBlock MonoText(string text, double size = 11.5, IBrush? color = null)
        => new()
        {
            Text = text,
            Foreground = color ?? UiHelpers.Res("Muted"),
            FontFamily = Mono,
            FontSize = size,
            VerticalAlignment = VerticalAlignment.Center
        };

    /// <summary>Keyboard-sleutel ( Ctrl+K ) — monospace in een hairline-toets.</summary>
    public static Avalonia.Controls.Control Key(string key) => new Border
    {
        BorderBrush = Edge,
        BorderThickness = new Thickness(1),
        Padding = new Thickness(5, 0),
        CornerRadius = new CornerRadius(3),
        VerticalAlignment = VerticalAlignment.Center,
        Child = MonoText(key, 10.5, null)
    };

    /// <summary>Het instrument-frame, zonder schaduw, met vier hoektikken in Tick.</summary>
    public static Avalonia.Controls.Control Frame(Avalonia.Controls.Control child, Thickness padding, bool ticks = true)
    {
        // The inner border carries the background, the outline and the caller's padding; when
        // ticks are wanted it becomes the bottom layer of a Panel.
        var inner = new Border
        {
            Background = Panel,
            BorderBrush = Edge,
            BorderThickness = new Thickness(1),
            Padding = padding,
            CornerRadius = new CornerRadius(3),
            Child = child
        };
        // Without ticks the caller receives the Border itself rather than a Panel, so callers
        // should rely on the result only as a Control.
        if (!ticks) return inner;
        // A Panel draws its children in the order they are added, so the four 8×8 corners sit on
        // top of the inner border. Each corner draws only the outer sides its Thickness enables;
        // for example (1,1,0,0) gives the left and top strokes of the top-left tick.
        var panel = new Panel { Children =
        {
            inner,
            Corner(HorizontalAlignment.Left,  VerticalAlignment.Top,    new Thickness(1, 1, 0, 0)),
            Corner(HorizontalAlignment.Right, VerticalAlignment.Top,    new Thickness(0, 1, 1, 0)),
            Corner(HorizontalAlignment.Left,  VerticalAlignment.Bottom, new Thickness(1, 0, 0, 1)),
            Corner(HorizontalAlignment.Right, VerticalAlignment.Bottom, new Thickness(0, 0, 1, 1)),
        } };
        return panel;

        // Hit testing is off so that clicks on a corner still reach the framed content beneath it.
        Border Corner(HorizontalAlignment hAlign, VerticalAlignment vAlign, Thickness borders) => new()
        {
            Width = 8, Height = 8,
            BorderBrush = Tick,
            BorderThickness = borders,
            HorizontalAlignment = hAlign,
            VerticalAlignment = vAlign,
            IsHitTestVisible = false
        };
    }

    /// <summary>Instrumentkop: een mono-instrumentlabel (eyebrow) boven een
    /// compacte titel; actieknoppen rechts, onderaan uitgelijnd op de titelregel.</summary>
    public static Avalonia.Controls.Control Head(string eyebrow, string title, params Avalonia.Controls.Control[] actions)
    {
        // With LastChildFill the final child takes the remaining width, which is why the actions
        // are added before the title column.
        var dock = new DockPanel { LastChildFill = true };
        // With no actions only the title column is added, and it fills the whole width.
        if (actions.Length > 0)
        {
            // The actions sit in a row spaced 6 units apart; bottom alignment lines them up with
            // the title rather than the eyebrow.
            var actionsRow = UiHelpers.Row(6, actions);
            actionsRow.VerticalAlignment = VerticalAlignment.Bottom;
            // Docked right, so the actions keep their natural width at the right edge.
            DockPanel.SetDock(actionsRow, global::Avalonia.Controls.Dock.Right);
            dock.Children.Add(actionsRow);
        }
        // The ellipsis trimming stops a long title from running into the actions.
        var titleBlock = new TextBlock
        {
            Text = title,
            FontSize = 17,
            FontWeight = FontWeight.Bold,
            LetterSpacing = -0.2,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Added last so it fills the rest of the width; the eyebrow is drawn in Violet, 3 units
        // above the title.
        dock.Children.Add(UiHelpers.Col(3, Eyebrow(eyebrow, Violet), titleBlock));
        return dock;
    }

    /// <summary>
    /// De instrument-blauwdruk: vlak in Ink, een violette warmte linksboven
    /// (niet in Mature) en een raster van 24px waarvan elke vijfde lijn
    /// sterker is. Niet klikbaar, knipt op zijn eigen grenzen.
    /// </summary>
    public sealed class Blueprint : Avalonia.Controls.Control
    {
        /// <summary>
        /// Grid pitch in device-independent units.
        /// </summary>
        private const double Cel = 24;

        public Blueprint()
        {
            // Hit testing is off so the background never takes clicks from the content layered
            // over it; clipping keeps the grid and glow inside Bounds.
            IsHitTestVisible = false;
            ClipToBounds = true;
        }

        public override void Render(DrawingContext ctx)
        {
            // The grid colour is chosen per theme; only its RGB is reused below, with a separate
            // alpha for each pen.
            var rasterKleur = HubLook.Light
                ? Avalonia.Media.Color.FromRgb(0x2B, 0x4C, 0x9B)
                : Avalonia.Media.Color.FromRgb(0x8C, 0x9A, 0xFF);
            double breedte = Bounds.Width, hoogte = Bounds.Height;

            // Painted first so that the warmth and grid layers blend over an opaque base.
            ctx.FillRectangle(HubLook.Ink, new Rect(0, 0, breedte, hoogte)); // kleurvlak voor de warmte

            // De warmte-laag valt weg in Mature.
            var warmte = new RadialGradientBrush
            {
                Center = new RelativePoint(0.18, 0.0, RelativeUnit.Relative),
                GradientOrigin = new RelativePoint(0.18, 0.0, RelativeUnit.Relative),
                RadiusX = new RelativeScalar(0.55, RelativeUnit.Relative),
                RadiusY = new RelativeScalar(0.75, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(HubLook.Light ? (byte)22 : (byte)34, 112, 72, 232), 0),
                    new GradientStop(Color.FromArgb(0, 0x0B, 0x8F, 0xB3), 1),
                }
            };
            // The glow is centred at 18% across the top edge. It fades to fully transparent at 55%
            // of the width and 75% of the height, and it is painted only outside Mature.
            if (!Look.Mature) ctx.FillRectangle(warmte, new Rect(0, 0, breedte, hoogte));

            // The faint pen draws ordinary lines and the stronger pen below draws every fifth
            // line; both alpha pairs differ per theme.
            var penF = new Pen(new SolidColorBrush(Color.FromArgb(HubLook.Light ? (byte)16 : (byte)13, rasterKleur.R, rasterKleur.G, rasterKleur.B)));
            var penD = new Pen(new SolidColorBrush(Color.FromArgb(HubLook.Light ? (byte)30 : (byte)25, rasterKleur.R, rasterKleur.G, rasterKleur.B)));
            // Lines start at i = 1, so none is drawn on the left edge, and each must lie strictly
            // inside the width. A width of 100 gives lines at 24, 48, 72 and 96. A width of 300
            // gives 12 lines, with the 5th (120) and the 10th (240) in the stronger pen. The +0.5
            // puts a one-unit line on a single pixel column at unit scale.
            for (int i = 1; i * Cel < breedte; i++)
                ctx.DrawLine(i % 5 == 0 ? penD : penF, new Point(i * Cel + .5, 0), new Point(i * Cel + .5, hoogte));
            // Horizontal lines follow the same rule down the height; a control of zero size draws
            // no lines at all.
            for (int j = 1; j * Cel < hoogte; j++)
                ctx.DrawLine(j % 5 == 0 ? penD : penF, new Point(0, j * Cel + .5), new Point(breedte, j * Cel + .5));
        }
    }

    /// <summary>Hangt de hub-stijlen aan root: kaarten, tegels, knoppen en de hub-shell (rail/row/tab).</summary>
    public static void Scope(Avalonia.Controls.Control root)
    {
        // Styles are appended in order, and a later matching style overrides an earlier one; the
        // chip radius and the active-tab styles below rely on this.
        var add = (Style s) => root.Styles.Add(s);
        // Builds one Style from a selector and property/value pairs. The values are fixed when
        // Scope runs, so theme brushes passed here do not follow later theme changes.
        Style Sel(Func<Selector, Selector> sel, params (AvaloniaProperty p, object v)[] setters)
        {
            var s = new Style(sel);
            foreach (var (p, v) in setters) s.Setters.Add(new Setter(p, v));
            return s;
        }
        // Geen schaduw: een lege BoxShadows.
        var kaartSchaduw = new BoxShadows();

        // One empty BoxShadows instance is shared by every shadow setter, clearing any shadow the
        // theme would give cards, tiles and buttons.
        add(Sel(s => s.OfType<Border>().Class("card"),
            (Border.BackgroundProperty, Panel),
            (Border.BorderBrushProperty, Edge),
            (Border.BorderThicknessProperty, new Thickness(1)),
            (Border.CornerRadiusProperty, new CornerRadius(4)),
            (Border.BoxShadowProperty, kaartSchaduw)));

        // Hovered store tiles only swap their outline to EdgeHi.
        add(Sel(s => s.OfType<Border>().Class("store-tile").Class(":pointerover"),
            (Border.BoxShadowProperty, kaartSchaduw),
            (Border.BorderBrushProperty, EdgeHi)));

        // Kleine hoekradius voor knoppen en invoer.
        add(Sel(s => s.OfType<Button>(), (Button.CornerRadiusProperty, new CornerRadius(4))));
        add(Sel(s => s.OfType<TextBox>(), (TextBox.CornerRadiusProperty, new CornerRadius(4))));
        add(Sel(s => s.OfType<ComboBox>(), (ComboBox.CornerRadiusProperty, new CornerRadius(4))));
        // Added after the general Button radius, so chips end up with 3 instead of 4.
        add(Sel(s => s.OfType<Button>().Class("chip"), (Button.CornerRadiusProperty, new CornerRadius(3))));

        // Tegels en kaartknoppen houden hun eigen achtergrond, ook bij hover.
        foreach (var cls in new[] { "tile", "card-btn" })
        {
            // The same pair of styles is produced for each of the two class names.
            add(Sel(s => s.OfType<Button>().Class(cls),
                (Button.BackgroundProperty, Panel),
                (Button.BorderBrushProperty, Edge),
                (Button.BorderThicknessProperty, new Thickness(1)),
                (Button.CornerRadiusProperty, new CornerRadius(4))));
            // The hover styles target the ContentPresenter inside the button template, because the
            // theme applies its pointer-over background there and a setter on the Button alone
            // would not show while hovered.
            add(Sel(s => s.OfType<Button>().Class(cls).Class(":pointerover").Template().OfType<ContentPresenter>(),
                (ContentPresenter.BackgroundProperty, Raised),
                (ContentPresenter.BorderBrushProperty, EdgeHi),
                (ContentPresenter.BoxShadowProperty, kaartSchaduw)));
        }

        // Each Signature call returns a new brush, so the normal and hover states hold separate
        // instances; the hover state uses alpha 0xE1.
        add(Sel(s => s.OfType<Button>().Class("primary"),
            (Button.BackgroundProperty, Signature()),
            (Button.ForegroundProperty, Brushes.White)));
        add(Sel(s => s.OfType<Button>().Class("primary").Class(":pointerover").Template().OfType<ContentPresenter>(),
            (ContentPresenter.BackgroundProperty, Signature(0xE1)),
            (ContentPresenter.ForegroundProperty, Brushes.White),
            (ContentPresenter.BoxShadowProperty, kaartSchaduw)));

        // Rail buttons are transparent and 34 units tall, stretched across the rail, with padding
        // only on the right.
        add(Sel(s => s.OfType<Button>().Class("hub-rail"),
            (Button.BackgroundProperty, Brushes.Transparent),
            (Button.ForegroundProperty, UiHelpers.Res("Muted")),
            (Button.PaddingProperty, new Thickness(0, 0, 10, 0)),
            (Button.HeightProperty, 34d),
            (Button.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            (Button.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
            (Button.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            (Button.FontWeightProperty, FontWeight.Regular),
            (Button.CornerRadiusProperty, new CornerRadius(3))));
        add(Sel(s => s.OfType<Button>().Class("hub-rail").Class(":pointerover").Template().OfType<ContentPresenter>(),
            (ContentPresenter.BackgroundProperty, Raised),
            (ContentPresenter.ForegroundProperty, UiHelpers.Res("Text"))));
        // The active rail entry keeps the Raised surface even without hover and is set in
        // semibold.
        add(Sel(s => s.OfType<Button>().Class("hub-rail").Class("active"),
            (Button.BackgroundProperty, Raised),
            (Button.ForegroundProperty, UiHelpers.Res("Text")),
            (Button.FontWeightProperty, FontWeight.SemiBold)));

        // Rows are transparent and take the full width; their hover style below only adds the
        // Raised surface.
        add(Sel(s => s.OfType<Button>().Class("hub-row"),
            (Button.BackgroundProperty, Brushes.Transparent),
            (Button.PaddingProperty, new Thickness(8, 7)),
            (Button.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            (Button.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
            (Button.FontWeightProperty, FontWeight.Regular),
            (Button.CornerRadiusProperty, new CornerRadius(3))));
        add(Sel(s => s.OfType<Button>().Class("hub-row").Class(":pointerover").Template().OfType<ContentPresenter>(),
            (ContentPresenter.BackgroundProperty, Raised)));

        // Tabs have no fill. The 2-unit bottom border is the indicator, and it stays transparent
        // until the tab is hovered or active.
        add(Sel(s => s.OfType<Button>().Class("hub-tab"),
            (Button.BackgroundProperty, Brushes.Transparent),
            (Button.ForegroundProperty, UiHelpers.Res("Muted")),
            (Button.PaddingProperty, new Thickness(2, 8)),
            (Button.CornerRadiusProperty, new CornerRadius(0)),
            (Button.BorderThicknessProperty, new Thickness(0, 0, 0, 2)),
            (Button.BorderBrushProperty, Brushes.Transparent),
            (Button.FontWeightProperty, FontWeight.Medium)));
        // Hovering a tab shows the bottom border in Edge on the presenter.
        add(Sel(s => s.OfType<Button>().Class("hub-tab").Class(":pointerover").Template().OfType<ContentPresenter>(),
            (ContentPresenter.BackgroundProperty, Brushes.Transparent),
            (ContentPresenter.ForegroundProperty, UiHelpers.Res("Text")),
            (ContentPresenter.BorderBrushProperty, Edge)));
        add(Sel(s => s.OfType<Button>().Class("hub-tab").Class("active"),
            (Button.ForegroundProperty, UiHelpers.Res("Text")),
            (Button.BorderBrushProperty, Signature()),
            (Button.FontWeightProperty, FontWeight.SemiBold)));
        // Sets the Signature border again for a hovered active tab, because otherwise the hover
        // style above would set Edge on the presenter.
        add(Sel(s => s.OfType<Button>().Class("hub-tab").Class("active").Class(":pointerover").Template().OfType<ContentPresenter>(),
            (ContentPresenter.BorderBrushProperty, Signature())));
    }
}
