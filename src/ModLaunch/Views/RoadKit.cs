using Avalonia.Controls;
using Avalonia.Layout;
using ModLaunch.Core;
using ModLaunch.Features;

namespace ModLaunch.Views;

/// <summary>The level road from the home page: where you are, and claiming what it gave since you last looked.</summary>
public static class RoadKit
{
    /// <summary>The current level and the last level whose rewards were seen (profile.roadSeen).</summary>
    public static (int Level, int Seen) Now() =>
        (Achievements.Level(Achievements.All()).level, (int)JsonExt.Long(JsonExt.Obj(Settings.Data, "profile"), "roadSeen"));

    /// <summary>Shows the rewards since the level last seen, then marks this level seen.</summary>
    public static void Claim()
    {
        var w = MainWindow.Current;
        if (w is null) return;
        var (level, _) = Now();
        var name = ProfileKit.PlayerName();
        var list = new WrapPanel();
        foreach (var (at, r) in LevelRoad.Fresh(level))
        {
            var preview = ProfileKit.Preview(r, name);
            preview.HorizontalAlignment = HorizontalAlignment.Center;
            list.Children.Add(new Border
            {
                Classes = { "card" }, Width = 170, Padding = new Avalonia.Thickness(12), Margin = new Avalonia.Thickness(0, 0, 10, 10),
                Child = UiHelpers.Col(6, new Border { Height = 70, Child = preview },
                    UiHelpers.Text(Cosmetics.Name(r), "h3"), UiHelpers.Text(Cosmetics.KindName(r.Kind) + " · " + I18n.T("v16.road.got", ("n", at)), "small muted")),
            });
        }
        JsonExt.Obj(Settings.Data, "profile")["roadSeen"] = level;
        Settings.Save();
        var body = list.Children.Count > 0 ? (Control)list : UiHelpers.Text(I18n.T("v16.road.none"), "muted");
        w.Dialog(I18n.T("v16.road.claim.title", ("level", level)), body, 620,
            UiHelpers.Button(I18n.T("v99.profile"), () => { w.CloseDialog(); w.Navigate(() => new ProfilePage("rewards")); }, ""),
            UiHelpers.Button(I18n.T("v16.road.ok"), w.CloseDialog, "primary"));
    }
}
