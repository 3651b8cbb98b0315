/*
 * Sets up the Avalonia application: Initialize adds the Fluent theme, then the style kit built by
 * Kit, then calls Look.Apply, and once the framework is ready a desktop lifetime gets a
 * MainWindow. Kit builds each Style through its local helper S from a selector function and a list
 * of property and value pairs. Colours come from Look.Brush when Kit runs, while corner radii go
 * through the "Radius" resource, so they follow that resource wherever it is defined.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using ModLaunch.Core;
using ModLaunch.Views;

namespace ModLaunch;

/// <summary>The Avalonia application: the Fluent theme, the kit's style classes painted with Look's brushes, the main window.</summary>
public sealed class App : Application
{
    public override void Initialize()
    {
        // The Fluent theme goes in first, so the kit added after it wins where both set the same
        // property with equal specificity, because later styles take precedence in Avalonia.
        Styles.Add(new FluentTheme());
        Styles.Add(Kit());
        Look.Apply();
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // A window is set only under the classic desktop lifetime; under any other lifetime no
        // main window is created here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) desktop.MainWindow = new MainWindow();
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>The style classes the pages use: text (h2, h3, muted, small, tiny, faint, strong), card, and buttons
    /// (primary, ghost, icon, chip, tab, rail, active).</summary>
    static Styles Kit()
    {
        // Each R call reads Look.Brush once, while Kit runs, and the setter keeps the brush object
        // it got.
        IBrush R(string key) => Look.Brush(key);
        // The pointer-over rules reach into the Button's template to its ContentPresenter, because
        // the Fluent theme paints the hover background and foreground there, and a setter on the
        // Button alone would be covered while hovered.
        var presenter = (Selector s) => s.Template().OfType<ContentPresenter>();
        // Classes combine on one button: "chip active" keeps the chip's shape and takes active's
        // colours, a tab's two-pixel bottom border stays transparent until "active" paints it
        // Brand as an underline, and a chip's radius of 99 rounds any button of ordinary height
        // into a pill.
        return
        [
            S(x => x.OfType<TextBlock>().Class("h2"), (TextBlock.FontSizeProperty, 22d), (TextBlock.FontWeightProperty, FontWeight.Bold)),
            S(x => x.OfType<TextBlock>().Class("h3"), (TextBlock.FontSizeProperty, 15.5d), (TextBlock.FontWeightProperty, FontWeight.SemiBold)),
            S(x => x.OfType<TextBlock>().Class("small"), (TextBlock.FontSizeProperty, 12.5d)),
            S(x => x.OfType<TextBlock>().Class("tiny"), (TextBlock.FontSizeProperty, 11d)),
            S(x => x.OfType<TextBlock>().Class("muted"), (TextBlock.ForegroundProperty, R("Muted"))),
            S(x => x.OfType<TextBlock>().Class("faint"), (TextBlock.ForegroundProperty, R("Faint"))),
            S(x => x.OfType<TextBlock>().Class("strong"), (TextBlock.FontWeightProperty, FontWeight.SemiBold)),
            S(x => x.OfType<Border>().Class("card"), (Border.BackgroundProperty, R("Surface")), (Border.BorderBrushProperty, R("Line")),
                (Border.BorderThicknessProperty, new Thickness(1)), (Border.CornerRadiusProperty, new DynamicResourceExtension("Radius"))),
            S(x => x.OfType<Button>(), (Button.CornerRadiusProperty, new DynamicResourceExtension("Radius")),
                (Button.BackgroundProperty, R("Surface2")), (Button.ForegroundProperty, R("Text"))),
            S(x => presenter(x.OfType<Button>().Class(":pointerover")), (ContentPresenter.BackgroundProperty, R("Surface3")), (ContentPresenter.ForegroundProperty, R("Text"))),
            S(x => x.OfType<Button>().Class("primary"), (Button.BackgroundProperty, R("Brand")), (Button.ForegroundProperty, R("OnBrand"))),
            S(x => presenter(x.OfType<Button>().Class("primary").Class(":pointerover")), (ContentPresenter.BackgroundProperty, R("Brand2")), (ContentPresenter.ForegroundProperty, R("OnBrand"))),
            S(x => x.OfType<Button>().Class("ghost"), (Button.BackgroundProperty, Brushes.Transparent)),
            S(x => x.OfType<Button>().Class("icon"), (Button.PaddingProperty, new Thickness(7))),
            S(x => x.OfType<Button>().Class("chip"), (Button.CornerRadiusProperty, new CornerRadius(99)), (Button.PaddingProperty, new Thickness(12, 5)),
                (Button.FontSizeProperty, 12.5d), (Button.BorderBrushProperty, R("Line")), (Button.BorderThicknessProperty, new Thickness(1))),
            S(x => x.OfType<Button>().Class("chip").Class("active"), (Button.BackgroundProperty, R("BrandSoft")), (Button.BorderBrushProperty, R("Brand")), (Button.ForegroundProperty, R("Brand2"))),
            S(x => x.OfType<Button>().Class("tab"), (Button.BackgroundProperty, Brushes.Transparent), (Button.ForegroundProperty, R("Muted")),
                (Button.CornerRadiusProperty, new CornerRadius(0)), (Button.BorderThicknessProperty, new Thickness(0, 0, 0, 2)),
                (Button.BorderBrushProperty, Brushes.Transparent), (Button.PaddingProperty, new Thickness(12, 9))),
            S(x => x.OfType<Button>().Class("tab").Class("active"), (Button.ForegroundProperty, R("Text")), (Button.BorderBrushProperty, R("Brand")),
                (Button.FontWeightProperty, FontWeight.SemiBold)),
            S(x => x.OfType<Button>().Class("rail"), (Button.BackgroundProperty, Brushes.Transparent), (Button.ForegroundProperty, R("Muted")),
                (Button.HorizontalAlignmentProperty, Avalonia.Layout.HorizontalAlignment.Stretch), (Button.PaddingProperty, new Thickness(10, 8))),
            S(x => x.OfType<Button>().Class("rail").Class("active"), (Button.BackgroundProperty, R("BrandSoft")), (Button.ForegroundProperty, R("Text")),
                (Button.FontWeightProperty, FontWeight.SemiBold)),
        ];

        // S adds one Setter per pair in the given order; a DynamicResourceExtension value acts as
        // a binding to the named resource rather than a fixed value.
        static Style S(Func<Selector?, Selector> selector, params (AvaloniaProperty Property, object Value)[] setters)
        {
            var s = new Style(selector);
            foreach (var (p, v) in setters) s.Setters.Add(new Setter(p, v));
            return s;
        }
    }
}
