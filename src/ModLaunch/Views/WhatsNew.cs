using ModLaunch.Core;

namespace ModLaunch.Views;

/// <summary>What this version brings: once after the version changes (setting "seenVersion"), and on request.</summary>
public static class WhatsNew
{
    static readonly string[] Items = ["market", "profile", "backups", "creator", "launch"];

    public static void Show()
    {
        var w = MainWindow.Current;
        if (w is null) return;
        var list = UiHelpers.Col(10);
        foreach (var k in Items)
            list.Children.Add(UiHelpers.Row(10, UiHelpers.Icon("M20 6L9 17l-5-5", 16, UiHelpers.Res("Brand2")),
                UiHelpers.Col(2, UiHelpers.Text(I18n.T($"whatsnew.{k}"), "h3"), UiHelpers.Text(I18n.T($"whatsnew.{k}.text"), "small muted", wrap: true))));
        w.Dialog(I18n.T("whatsnew.title", ("version", Http.Version)), list, 560);
    }

    /// <summary>At start: shows it when the version differs from the one last seen; a first run only notes the version.</summary>
    public static void OnStart()
    {
        var seen = Settings.Data.Str("seenVersion");
        if (seen == Http.Version) return;
        Settings.Data["seenVersion"] = Http.Version;
        Settings.Save();
        if (seen is not null && !Program.Screenshot) Show();
    }
}
