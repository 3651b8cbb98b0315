/*
 * Builds a column for a check's Verdict. It shows a heading coloured Good or Bad by whether the
 * check passed, then the change text unless it is empty, then one row per finding. Each finding's
 * dot is Bad for "block", Warn for "warn" and Muted for any other level.
 */
using Avalonia.Controls;
using ModLaunch.Core;
using ModLaunch.Creator;

namespace ModLaunch.Views;

public partial class CreatorPage
{
    /// <summary>What a check found: refused or passed, then each finding with its level.</summary>
    public static Control VerdictView(Verdict v)
    {
        var col = UiHelpers.Col(4, UiHelpers.Text(I18n.T(v.Ok ? "cr.verdict.ok" : "cr.verdict.refused"), "h3", null, UiHelpers.Res(v.Ok ? "Good" : "Bad")));
        if (v.Changes != "") col.Children.Add(UiHelpers.Text(v.Changes, "small muted", wrap: true));
        foreach (var f in v.Findings)
            col.Children.Add(UiHelpers.Row(6, UiHelpers.Dot(UiHelpers.Res(f.Level switch { "block" => "Bad", "warn" => "Warn", _ => "Muted" }), 7),
                UiHelpers.Text(f.Text, "small", wrap: true)));
        return col;
    }
}
