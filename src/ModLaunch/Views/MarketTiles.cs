/*
 * Builds one store card for a marketplace listing, sized by the width the caller passes. The top
 * art is a diagonal accent gradient with scanlines under the kind's icon from
 * MarketViews.KindIcon. Below it sit the title, an author line, a summary cut to two lines and a
 * row of price and kind tags.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ModLaunch.Core;
using ModLaunch.Creator;

namespace ModLaunch.Views;

/// <summary>A listing as a store card: its kind on the accent, title, author, the start of its summary and the price.</summary>
public static class MarketTiles
{
    public static Control Card(Listing l, double width)
    {
        // The art is half as tall as the card is wide, so a 240-wide card gets a 120-high banner;
        // the gradient runs from the accent at the top left to the accent mixed with black by 0.45
        // at the bottom right.
        var art = new Border
        {
            Height = width * 0.5,
            CornerRadius = new CornerRadius(10),
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops = { new GradientStop(Tags2.Accent, 0), new GradientStop(Look.Mix(Tags2.Accent, Colors.Black, 0.45), 1) },
            },
            Child = new Panel { Children = { Tags2.Scanlines(), UiHelpers.Icon(MarketViews.KindIcon(l.Kind), 34, Brushes.White) } },
        };
        // A price of 0 shows the localised free text on the Good colour; any other price goes
        // through Market.Money on the Brand colour.
        var price = StoreKit.Pill(l.Price == 0 ? I18n.T("mk.free") : Market.Money(l.Price), UiHelpers.Res(l.Price == 0 ? "Good" : "Brand"));
        var tags = UiHelpers.Row(6, price, Tags2.Tag(I18n.T("mk.kind." + l.Kind), UiHelpers.Res("Surface3"), null));
        // Inactive listings get an extra hidden tag, with Warn as its second brush.
        if (!l.Active) tags.Children.Add(Tags2.Tag(I18n.T("mk.hidden"), UiHelpers.Res("Surface3"), UiHelpers.Res("Warn")));
        return new Border
        {
            Classes = { "card" },
            Width = width,
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 12, 12),
            Child = UiHelpers.Col(8, art,
                Tags2.Title(l.Title, 15),
                UiHelpers.Text(I18n.T("mk.by", ("author", l.Author)) + (l.Sales > 0 ? " · " + I18n.T("mk.sales", ("n", l.Sales)) : ""), "small muted"),
                new TextBlock { Text = l.Summary, FontSize = 12, TextWrapping = TextWrapping.Wrap, MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis,
                    Foreground = UiHelpers.Res("Muted"), VerticalAlignment = VerticalAlignment.Top },
                tags),
        };
    }
}
