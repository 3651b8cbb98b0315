using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using ModLaunch.Core;

namespace ModLaunch.Views;

public sealed partial class BlockCanvas
{
    /// <summary>The hook a first block goes into: start when the engine has it, else its first event.</summary>
    private string FirstEvent => _events().Contains("start") ? "start" : _events().FirstOrDefault() ?? "ready";

    /// <summary>An empty mod: one card, and its button stamps the first hook.</summary>
    private Control Start()
    {
        // Resolved once, so the label and the hook the click adds name the same event. Falls back
        // to "ready" when the engine reports no events.
        var ev = FirstEvent;
        var go = UiHelpers.Button(I18n.T("v21.b.when") + " " + I18n.T("v21.ev." + ev), () => AddHook(ev), "primary", IconOf("hook"));
        go.HorizontalAlignment = HorizontalAlignment.Left;
        // Shown by Render only while the doc has no hook, function or native block.
        return new Border
        {
            Classes = { "card" }, Padding = new Thickness(22, 18), MaxWidth = 620, HorizontalAlignment = HorizontalAlignment.Left,
            Child = UiHelpers.Col(10,
                UiHelpers.Row(10, UiHelpers.Icon(IconOf("hook"), 18, Ink(Hue("hook"))), UiHelpers.Text(I18n.T("v21.b.start"), "h3")),
                UiHelpers.Text(I18n.T("v21.b.start.text"), "muted", wrap: true),
                go),
        };
    }
}
