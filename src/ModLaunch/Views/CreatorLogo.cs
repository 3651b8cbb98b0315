using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace ModLaunch.Views;

/// <summary>The Creator Hub's mark: three stacked layers in white on the product's gradient.</summary>
public static class CreatorLogo
{
    public static Control Tile(double size) => new Border
    {
        Width = size, Height = size, CornerRadius = new CornerRadius(size * 0.26),
        Background = HubLook.Signature(), VerticalAlignment = VerticalAlignment.Center,
        Child = UiHelpers.Icon("M12 2L2 7l10 5 10-5-10-5z M2 17l10 5 10-5 M2 12l10 5 10-5", size * 0.56, Brushes.White, false),
    };
}
