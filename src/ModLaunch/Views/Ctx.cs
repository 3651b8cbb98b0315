/*
 * Builds Avalonia context menus from flat lists of parts. Menu and Sub run their parts through
 * Fill, which skips nulls, turns "-" into separators and flattens nested lists. Attach makes the
 * control build a fresh flyout from its factory on every context request. Copy, Link and Folder
 * are ready-made Items.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace ModLaunch.Views;

/// 右键菜单全部集中在这里：条目、子菜单、分隔线，以及复制、打开链接、打开文件夹这几种常用条目。
public static class Ctx
{
    public static MenuItem Item(string text, string icon, Action run, bool enabled = true,
                                string? gesture = null)
    {
        var m = new MenuItem { Header = text, Icon = UiHelpers.Icon(icon, 14), IsEnabled = enabled };
        // The gesture string must parse as a KeyGesture, or building the item throws.
        if (gesture is not null) m.InputGesture = KeyGesture.Parse(gesture);
        m.Click += (_, _) => Core.Guard.Later(run);
        return m;
    }

    public static MenuItem Sub(string text, string icon, params object[] items)
    {
        var m = new MenuItem { Header = text, Icon = UiHelpers.Icon(icon, 14) };
        Fill(m.Items, items);
        return m;
    }

    public static MenuFlyout Menu(params object[] items)
    {
        var f = new MenuFlyout();
        Fill(f.Items, items);
        return f;
    }

    /// 条目里的 "-" 是分隔线；不连续加分隔线，收尾多余的分隔线剥掉。嵌套的条目列表展开填入。
    static void Fill(ItemCollection target, object[] items, bool trim = true)
    {
        // Nested lists recurse with trim off, so only the outer call strips trailing separators;
        // for example, ["-", a, "-", "-", b, "-"] yields a, separator, b.
        foreach (var it in items)
            if (it is null) continue;
            else if (it is "-")
            {
                if (target.Count > 0 && target[^1] is not Separator) target.Add(new Separator());
            }
            else if (it is IEnumerable<object> list)
                Fill(target, list.ToArray(), false);
            else target.Add(it);
        while (trim && target.Count > 0 && target[^1] is Separator) target.RemoveAt(target.Count - 1);
    }

    /// 挂到控件上：每次右键前先算菜单，菜单为空时不弹。
    public static T Attach<T>(T control, Func<MenuFlyout> make) where T : Control
    {
        control.ContextRequested += (_, e) =>
        {
            // Marking the event handled stops it from bubbling up to an ancestor's menu.
            if (e.Handled) return;
            e.Handled = true;
            var f = make();
            // An empty flyout is never shown; true places it at the pointer.
            if (f.Items.Count > 0) f.ShowAt(control, true);
        };
        return control;
    }

    public static MenuItem Copy(string label, string text) => Item(label,
        "M8 6h13 M8 12h13 M8 18h13 M3 6h.01 M3 12h.01 M3 18h.01", async () =>
        {
            // Without a window or clipboard, nothing is copied and no toast appears.
            if (MainWindow.Current?.Clipboard is { } c)
            {
                await c.SetTextAsync(text);
                MainWindow.Current.Toast(Core.I18n.T("ctx.copied"), false);
            }
        });
    public static MenuItem Link(string label, string url) => Item(label,
        "M18 13v6a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V8a2 2 0 0 1 2-2h6 M15 3h6v6 M10 14L21 3",
        () => UiHelpers.OpenUrl(url));
    public static MenuItem Folder(string label, string path) => Item(label,
        "M22 19a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h5l2 3h9a2 2 0 0 1 2 2z",
        () => Actions.OpenFolder(path));
}
