/*
 * Turns a team's color name into a brush and draws the team's tag as a small rounded badge whose
 * text comes from HubLook.MonoText in white.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace ModLaunch.Views;

/// 队伍的颜色，以及带这个颜色的队伍标签。
public static class TeamLook
{
    /// <summary>
    /// Any name outside the seven listed, null included, falls to the last hex value.
    /// </summary>
    public static IBrush Brush(string color) => UiHelpers.Hex(color switch
    {
        "blue" => "#4C8DFF", "green" => "#2FB673", "orange" => "#F08A3C", "pink" => "#E8609E",
        "cyan" => "#22B8CF", "red" => "#E5484D", "yellow" => "#D9A520", _ => "#8B6CFF"
    });

    /// <summary>
    /// The size parameter sets the size of the tag text.
    /// </summary>
    public static Control Tag(Social.Team t, double size = 10.5) => new Border
    {
        Background = Brush(t.Color), CornerRadius = new CornerRadius(3),
        Padding = new Thickness(6, 2), VerticalAlignment = VerticalAlignment.Center,
        Child = HubLook.MonoText(t.Tag, size, Brushes.White)
    };
}
