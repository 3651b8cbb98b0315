using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using ModLaunch.Core;
using ModLaunch.Features;
using ModLaunch.Social;

namespace ModLaunch.Views;

/// One-click backup: click once, decide nothing, get told it worked. Everything worth
/// choosing - where the copy goes and what it holds - sits below that single click.
public static class BackupPanel
{
    // Colours for each destination, so each card reads at a glance before the words do.
    static readonly Dictionary<string, string> Tint = new()
    {
        ["local"] = "#2DD4BF", ["onedrive"] = "#0078D4", ["gdrive"] = "#1FA463",
        ["dropbox"] = "#0061FF", ["yandex"] = "#FC3F1D", ["mega"] = "#D9272E",
        ["icloud"] = "#3693F3", ["custom"] = "#A78BFA", ["cloud"] = "#F59E0B",
    };

    // Progress of the run under way, 0..1. Kept here rather than on the page, because the
    // page is rebuilt while the run goes on and the new bar has to start where the old one was.
    static double _progress;
    /// <summary>
    /// The bar on the page now showing, or null when no run was under way at the last render. Show
    /// writes to it, so it must never point at a bar from an older page.
    /// </summary>
    static ProgressBar? _bar;

    public static Control Build(Action rebuild)
    {
        var host = new ContentControl();
        void Render() => host.Content = Body(Render, rebuild);
        void Changed() => Render();

        // Subscribed only while on screen. A page that has been left would otherwise keep
        // re-rendering and stay reachable through the static event.
        host.AttachedToVisualTree += (_, _) => OneClickBackup.Changed += Changed;
        host.DetachedFromVisualTree += (_, _) => OneClickBackup.Changed -= Changed;
        Render();
        return host;
    }

    static Control Body(Action render, Action rebuild)
    {
        var targets = OneClickBackup.Targets();
        // Falls back to the first target when the stored id is no longer listed. Targets() must
        // return at least one entry, or this indexing throws.
        var current = targets.FirstOrDefault(t => t.Id == OneClickBackup.CurrentId) ?? targets[0];

        return UiHelpers.Col(16,
            Hero(targets, current),
            Places(targets, current),
            Options(),
            History(current, render, rebuild));
    }

    // The top of the page: what this is, the one button, and whether it worked. No
    // settings, no column of information - just the answer to "is my stuff safe".
    static Control Hero(List<BackupTarget> targets, BackupTarget current)
    {
        var badge = new Border
        {
            Width = 56,
            Height = 56,
            CornerRadius = new CornerRadius(16),
            Background = UiHelpers.Res("BrandSoft"),
            VerticalAlignment = VerticalAlignment.Top,
            Child = UiHelpers.Icon("M12 22s8-4 8-10V5l-8-3-8 3v7c0 6 8 10 8 10z", 26, UiHelpers.Res("Brand2")),
        };

        var words = UiHelpers.Col(6,
            UiHelpers.Text(I18n.T("v11.bk.title"), "h2"),
            UiHelpers.Text(I18n.T("v11.bk.lead"), "muted", wrap: true),
            LastLine(targets));
        words.VerticalAlignment = VerticalAlignment.Center;

        // The button, and tied to it: where exactly this will go. Someone about to
        // copy their modpack should never have to guess whether that's the laptop, the
        // cloud, or somewhere they haven't chosen.
        var run = UiHelpers.Button(OneClickBackup.Running ? I18n.T("v11.bk.running") : I18n.T("v11.bk.run"),
            () => Start(), "primary", "M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4 M17 8l-5-5-5 5 M12 3v12");
        run.Padding = new Thickness(24, 13);
        run.FontSize = 15;
        run.IsEnabled = !OneClickBackup.Running && current.Available;

        var where = UiHelpers.Text(I18n.T("v11.bk.run.to", ("name", current.Title)), "small muted");
        var right = UiHelpers.Col(8, run, where);
        right.VerticalAlignment = VerticalAlignment.Center;

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 18,
        };
        grid.Children.Add(badge);
        Grid.SetColumn(words, 1); grid.Children.Add(words);
        grid.Children.Add(right);

        // Under a certain width there's no room for the two side by side, and the button
        // is the one thing that must never end up off-screen.
        void Place(bool narrow)
        {
            Grid.SetColumn(right, narrow ? 1 : 2);
            Grid.SetRow(right, narrow ? 1 : 0);
            right.Margin = new Thickness(0, narrow ? 14 : 0, 0, 0);
            right.HorizontalAlignment = narrow ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            where.HorizontalAlignment = right.HorizontalAlignment;
        }
        Place(false);
        // Below 640 px the button column moves to the second row under the words and lines up on
        // the left.
        grid.SizeChanged += (_, e) => Place(e.NewSize.Width < 640);

        var stack = UiHelpers.Col(16, grid);
        // Cleared on every render so progress never goes to a bar that has been thrown away. When
        // nothing is running, Show only stores the value.
        _bar = null;
        if (OneClickBackup.Running)
        {
            // Starts at the stored value, so a page rebuilt mid-run carries on from where the old
            // bar was.
            var bar = new ProgressBar { Minimum = 0, Maximum = 1, Value = _progress };
            bar.Height = 6;
            bar.MinHeight = 6;
            _bar = bar;
            stack.Children.Add(_bar);
        }
        return UiHelpers.Card(stack);
    }

    // What it says about the most recent backup - whether it worked, or that there has
    // never been one.
    static Control LastLine(List<BackupTarget> targets)
    {
        var last = OneClickBackup.Last;
        if (last == null)
            return UiHelpers.Text(I18n.T("v11.bk.last.none"), "small muted", wrap: true);

        if (!last.Ok)
            return Line("M10.29 3.86L1.82 18a2 2 0 0 0 1.71 3h16.94a2 2 0 0 0 1.71-3L13.71 3.86a2 2 0 0 0-3.42 0z M12 9v4 M12 17h.01",
                UiHelpers.Res("Bad"), I18n.T("v11.bk.last.fail",
                ("when", When(last.At)), ("error", last.Error ?? "")));

        // Say where it actually went - the target named at the time, so changing it later
        // doesn't rewrite history.
        var where = targets.FirstOrDefault(t => t.Id == last.Target)?.Title ?? last.Target;
        return Line("M20 6L9 17l-5-5", UiHelpers.Res("Good"), I18n.T("v11.bk.last.ok",
            ("when", When(last.At)), ("where", where), ("size", GamePage.Size(last.Size))));
    }

    // An icon and a sentence, so a status line stands apart from a paragraph.
    static Control Line(string icon, IBrush color, string text)
    {
        var glyph = UiHelpers.Icon(icon, 14, color);
        glyph.VerticalAlignment = VerticalAlignment.Top;
        glyph.Margin = new Thickness(0, 2, 8, 0);

        var dock = new DockPanel();
        DockPanel.SetDock(glyph, Dock.Left);
        dock.Children.Add(glyph);
        dock.Children.Add(UiHelpers.Text(text, "small", wrap: true));
        return dock;
    }

    static string When(DateTime utc)
    {
        var at = utc.ToLocalTime();
        // Today shows only the time. Another year adds the year. Otherwise it shows day, month and
        // time.
        if (at.Date == DateTime.Today)
            return I18n.T("v11.bk.today", ("time", at.ToString("HH:mm", I18n.Culture)));
        if (at.Year != DateTime.Today.Year)
            return at.ToString("d MMMM yyyy, HH:mm", I18n.Culture);
        return at.ToString("d MMMM, HH:mm", I18n.Culture);
    }

    /// <summary>
    /// Upper-cases the first character with the UI culture. An empty string comes back unchanged.
    /// </summary>
    static string Cap(string s) => s.Length == 0 ? s : char.ToUpper(s[0], I18n.Culture) + s[1..];

    static string TitleOf(string id) =>
        OneClickBackup.Targets().FirstOrDefault(t => t.Id == id)?.Title ?? id;

    static async Task Start()
    {
        _progress = 0;
        // A Progress created here posts Show back to the UI thread, so the bar is only touched
        // there. _progress is reset first so the new bar doesn't start at the previous run's
        // value.
        Report(await OneClickBackup.Run(null, new Progress<double>(Show)));
    }

    static void Show(double p)
    {
        _progress = p;
        if (_bar != null) _bar.Value = p;
    }

    static void Report(BackupResult r)
    {
        var text = r.Ok
            ? I18n.T("v11.bk.done", ("where", TitleOf(r.Target)), ("size", GamePage.Size(r.Size)))
            : r.Error ?? "";
        // The skipped count is added only on success. A failure shows just its error.
        if (r.Ok && r.Skipped > 0)
            text = text + " " + I18n.T("v11.bk.done.skipped", ("n", r.Skipped));
        MainWindow.Current?.Toast(text, !r.Ok);
    }

    public static async void Quick()
    {
        var win = MainWindow.Current;
        // Start relies on its button being disabled during a run. Quick has no such button, so it
        // refuses here and says why.
        if (OneClickBackup.Running)
        {
            win?.Toast(I18n.T("v11.bk.err.running"), true);
            return;
        }

        win?.Toast(I18n.T("v11.bk.quick", ("name", TitleOf(OneClickBackup.CurrentId))), false);

        _progress = 0;
        var progress = new Progress<double>(Show);
        Report(await OneClickBackup.Run(null, progress));
    }

    // Where a copy can go. One card each, and which of them are actually usable is the
    // whole point - a backup you can't reach is the one you find out about too late.
    static Control Places(List<BackupTarget> targets, BackupTarget current)
    {
        var grid = new Grid { ColumnSpacing = 10, RowSpacing = 10 };
        var cards = targets.Select(t => Place(t, t.Id == current.Id)).ToList();

        // Up to three columns on a wide window, one on a narrow one.
        void Lay(int cols)
        {
            // The cards are taken off the grid before being placed again, because each control can
            // sit in only one parent.
            grid.Children.Clear();
            grid.ColumnDefinitions.Clear();
            grid.RowDefinitions.Clear();
            for (var c = 0; c < cols; c++) grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            // Rows are the card count divided by the columns, rounded up. For example 9 cards in 2
            // columns gives 5 rows, the last holding one card.
            for (var r = 0; r < (cards.Count + cols - 1) / cols; r++)
                grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            for (var i = 0; i < cards.Count; i++)
            {
                Grid.SetColumn(cards[i], i % cols);
                Grid.SetRow(cards[i], i / cols);
                grid.Children.Add(cards[i]);
            }
        }

        // Starts at three columns until the first size is known.
        Lay(3);
        grid.SizeChanged += (_, e) =>
        {
            // Allows 230 px per column, clamped to 1..3. For example 700 px gives 3, 500 px gives
            // 2 and 200 px gives 1. The grid is laid out again only when the count changes.
            var cols = Math.Clamp((int)(e.NewSize.Width / 230), 1, 3);
            if (cols != grid.ColumnDefinitions.Count) Lay(cols);
        };

        return Section(I18n.T("v11.bk.where"), I18n.T("v11.bk.where.hint"), null, grid);
    }

    static Control Place(BackupTarget t, bool chosen)
    {
        // Ids with no entry in Tint get a neutral grey.
        var tint = Tint.GetValueOrDefault(t.Id, "#94A3B8");
        var color = Color.Parse(tint);

        var icon = new Border
        {
            Width = 42, Height = 42, CornerRadius = new CornerRadius(12),
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Color.FromArgb(48, color.R, color.G, color.B)),
            Child = UiHelpers.Icon(t.Kind switch
            {
                "local" => "M19 21H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h11l5 5v11a2 2 0 0 1-2 2z M17 21v-8H7v8 M7 3v5h8",
                "custom" => "M22 19a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h5l2 3h9a2 2 0 0 1 2 2z",
                "cloud" => "M12 22s8-4 8-10V5l-8-3-8 3v7c0 6 8 10 8 10z",
                _ => "M18 10h-1.26A8 8 0 1 0 9 20h9a5 5 0 0 0 0-10z",
            }, 18, UiHelpers.Ink(tint)),
        };

        var words = UiHelpers.Col(4, UiHelpers.Text(t.Title, "h3"), State(t, chosen));
        words.VerticalAlignment = VerticalAlignment.Center;

        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 12 };
        top.Children.Add(icon);
        Grid.SetColumn(words, 1); top.Children.Add(words);

        var hint = UiHelpers.Text(Hint(t), "small muted", wrap: true);
        hint.MaxLines = 2;
        hint.TextTrimming = TextTrimming.CharacterEllipsis;
        // The hint is shortened and cut to two lines, so the full folder goes in the tooltip.
        if (t.Folder != null) ToolTip.SetTip(hint, t.Folder);

        var rows = UiHelpers.Col(10, top, hint);

        // Custom needs a folder picked against it; everything provided for you already has
        // one, and should never show a picker.
        if (t.Kind == "custom")
            rows.Children.Add(UiHelpers.Button(I18n.T(t.Available ? "v11.bk.custom.change" : "v11.bk.custom.pick"),
                () => _ = PickCustom(), "ghost", "M22 19a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h5l2 3h9a2 2 0 0 1 2 2z"));
        else if (t.Kind == "cloud" && !t.Available && Firebase.Configured)
            rows.Children.Add(UiHelpers.Button(I18n.T("aside.login"),
                () => MainWindow.Current?.Navigate(() => new AccountPage("profile")), "ghost",
                "M20 21v-2a4 4 0 0 0-4-4H8a4 4 0 0 0-4 4v2 M12 11a4 4 0 1 0 0-8 4 4 0 0 0 0 8z"));

        var card = new Border
        {
            Padding = new Thickness(14, 12),
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1.5),
            Background = chosen ? UiHelpers.Res("BrandSoft") : UiHelpers.Res("Surface2"),
            BorderBrush = chosen ? UiHelpers.Res("Brand") : UiHelpers.Res("Line"),
            Opacity = t.Available || t.Kind == "custom" ? 1 : 0.6,
            Child = rows,
        };

        // The whole card chooses it, not just the text.
        if (t.Available && !chosen)
        {
            card.Cursor = new Cursor(StandardCursorType.Hand);
            var id = t.Id;
            StoreKit.OnClick(card, () => OneClickBackup.Choose(id));
        }
        return card;
    }

    // Whether a place works right now, said as a short word rather than a red line -
    // because most of these will never be wrong, they simply don't apply.
    static Control State(BackupTarget t, bool chosen)
    {
        if (chosen)
            return Tags2.Tag(I18n.T("v11.bk.state.chosen"), UiHelpers.Res("Brand"), UiHelpers.Res("OnBrand"), 11);

        // "service" says found or missing. "custom" tells apart never set (no folder) from set but
        // gone (folder recorded, not usable). Any other kind, "cloud" included, uses the sign-in
        // wording.
        var key = t.Kind switch
        {
            "local" => "v11.bk.state.here",
            "service" => t.Available ? "v11.bk.state.found" : "v11.bk.state.missing",
            "custom" => t.Available ? "v11.bk.state.set" : t.Folder == null ? "v11.bk.state.unset" : "v11.bk.state.gone",
            _ => t.Available ? "v11.bk.state.signedIn" : "v11.bk.state.signIn",
        };
        return StoreKit.Pill(I18n.T(key), t.Available ? UiHelpers.Res("Good") : UiHelpers.Res("Faint"), false);
    }

    static string Hint(BackupTarget t)
    {
        if (t.Kind == "cloud")
        {
            if (t.Available) return I18n.T("v11.bk.hint.cloud");
            // When the cloud isn't configured, the owner sees how to configure it and everyone
            // else sees that it is off.
            if (!Firebase.Configured) return I18n.T(Account.Owner ? "v11.bk.hint.cloud.config" : "v11.bk.hint.cloud.off");
            return I18n.T("v11.bk.hint.cloud.signIn");
        }
        // The path is shown when the place is usable. For custom it is also shown when unusable,
        // so the missing folder is named. Otherwise a per-id hint key is used.
        if (t.Folder is { } folder && (t.Available || t.Kind == "custom"))
            return UiHelpers.ShortPath(folder);
        return I18n.T("v11.bk.hint." + t.Id);
    }

    static async Task PickCustom()
    {
        if (MainWindow.Current is not { } win) return;
        var picked = await win.PickFolder(I18n.T("v11.bk.custom.pick"));
        // A cancelled picker returns null and leaves the custom place as it was.
        if (picked != null) OneClickBackup.SetCustom(picked);
    }

    static Control Options()
    {
        var saves = new ToggleSwitch { IsChecked = OneClickBackup.WithSaves, OnContent = "", OffContent = "" };
        saves.MinWidth = 0;
        saves.VerticalAlignment = VerticalAlignment.Center;
        saves.IsCheckedChanged += (_, _) => OneClickBackup.WithSaves = saves.IsChecked == true;

        var keep = new NumericUpDown
        {
            Minimum = 1, Maximum = 100, Value = OneClickBackup.Keep, Width = 140,
            FormatString = "0", Increment = 1, VerticalAlignment = VerticalAlignment.Center,
        };
        // A cleared field gives a null value, which is stored as 10.
        keep.ValueChanged += (_, _) => OneClickBackup.Keep = (int)(keep.Value ?? 10);

        var safeNote = UiHelpers.Text(I18n.T("v11.bk.inside"), "small muted", wrap: true);

        return Section(I18n.T("v11.bk.options"), null, null,
            Setting(I18n.T("v11.bk.saves"), I18n.T("v11.bk.saves.hint"), saves),
            Setting(I18n.T("v11.bk.keep"), I18n.T("v11.fixbk.keep.hint"), keep),
            Line("M5 11h14v10H5z M8 11V7a4 4 0 0 1 8 0v4", UiHelpers.Res("Muted"), I18n.T("v11.bk.safe")),
            safeNote);
    }

    static Control Setting(string title, string hint, Control control)
    {
        var dock = new DockPanel();
        DockPanel.SetDock(control, Dock.Right);
        dock.Children.Add(control);

        var words = UiHelpers.Col(3, UiHelpers.Text(title, "h3"), UiHelpers.Text(hint, "small muted", wrap: true));
        words.Margin = new Thickness(0, 0, 14, 0);
        dock.Children.Add(words);
        return dock;
    }

    // A section card: a title with an accent bar (none in the Studio look), an optional
    // control on the right, an optional hint, and the rows.
    static Control Section(string title, string? hint, Control? right, params Control[] rows)
    {
        // In the Studio look the accent bar takes no width and is hidden.
        var bar = new Border
        {
            Width = Look.Studio ? 0 : 4,
            Height = 20,
            CornerRadius = new CornerRadius(2),
            Background = UiHelpers.Res("Brand"),
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = !Look.Studio,
        };
        var head = new DockPanel();
        if (right != null)
        {
            DockPanel.SetDock(right, Dock.Right);
            head.Children.Add(right);
        }
        head.Children.Add(UiHelpers.Row(10, bar, UiHelpers.Text(title, "h2")));

        var content = UiHelpers.Col(14, head);
        if (hint != null) content.Children.Add(UiHelpers.Text(hint, "muted", wrap: true));
        foreach (var r in rows) content.Children.Add(r);
        return UiHelpers.Card(content);
    }

    /// The copies kept at the chosen place - and the one thing worth reaching for here:
    /// getting one back.
    static Control History(BackupTarget current, Action render, Action rebuild)
    {
        Control? open = null;
        // A custom folder gets the button without an existence check. Other places get it only
        // when their folder is on disk.
        if (current.Available && current.Folder is { } folder && (current.Kind == "custom" || Directory.Exists(folder)))
            open = UiHelpers.Button(I18n.T("v11.bk.openFolder"), () => Actions.OpenFolder(folder), "ghost",
                "M22 19a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h5l2 3h9a2 2 0 0 1 2 2z");

        var list = UiHelpers.Col(8);
        if (!current.Available)
            list.Children.Add(UiHelpers.Text(I18n.T("v11.bk.list.unavailable"), "muted", wrap: true));
        else
        {
            // A list already loaded for this same target is painted at once. Load still runs to
            // refresh it. A different target shows "loading" until its own result arrives.
            if (_shown is { } shown && shown.Target == current.Id) Fill(list, current, shown.Items, shown.Error, render, rebuild);
            else
            {
                // First paint: say so rather than an empty box that looks like "no backups".
                list.Children.Add(UiHelpers.Row(10, new ProgressBar { IsIndeterminate = true, Width = 120, VerticalAlignment = VerticalAlignment.Center },
                    UiHelpers.Text(I18n.T("common.loading"), "small muted")));
            }
            _ = Load(current, list, render, rebuild);
        }

        return Section(I18n.T("v11.bk.list", ("name", current.Title)),
            null, open, list);
    }

    /// Off the UI thread: listing a folder on a network drive is round trips you can feel.
    /// The result is remembered, or the page - rebuilt every time a backup finishes -
    /// would show "loading" again instead of the list it just painted.
    static async Task Load(BackupTarget t, StackPanel list, Action render, Action rebuild)
    {
        List<BackupEntry>? items = null;
        string? error = null;
        // A listing failure becomes a warning line in the list rather than a toast.
        try { items = await OneClickBackup.List(t); }
        catch (Exception ex) { error = OneClickBackup.Explain(ex); }

        // Keyed by target id, so switching places never shows another place's copies.
        _shown = (t.Id, items, error);
        // If the page was rebuilt during the await, this fills the old list. The new page's own
        // Load and the cached result cover the new one.
        Fill(list, t, items, error, render, rebuild);
    }

    static (string Target, List<BackupEntry>? Items, string? Error)? _shown;

    static void Fill(StackPanel list, BackupTarget t, List<BackupEntry>? items, string? error,
        Action render, Action rebuild)
    {
        list.Children.Clear();
        if (error != null)
        {
            list.Children.Add(Line("M10.29 3.86L1.82 18a2 2 0 0 0 1.71 3h16.94a2 2 0 0 0 1.71-3L13.71 3.86a2 2 0 0 0-3.42 0z M12 9v4 M12 17h.01",
                UiHelpers.Res("Warn"), error));
            return;
        }
        // No items and no error is shown the same as an empty folder.
        if (items == null || items.Count == 0)
        {
            list.Children.Add(UiHelpers.Text(I18n.T("v11.bk.list.empty"), "muted", wrap: true));
            return;
        }
        foreach (var e in items) list.Children.Add(Row(t, e, render, rebuild));
    }

    static Control Row(BackupTarget t, BackupEntry e, Action render, Action rebuild)
    {
        var tags = UiHelpers.Row(6);
        if (e.Safety) tags.Children.Add(StoreKit.Pill(I18n.T("v11.bk.tag.safety")));
        if (e.Saves) tags.Children.Add(StoreKit.Pill(I18n.T("v11.bk.tag.saves")));

        var head = UiHelpers.Row(8, UiHelpers.Text(Cap(When(e.At)), "h3"), tags);
        var bits = new List<string> { GamePage.Size(e.Size) };
        // An empty device or version is left out, so the line never shows a stray separator.
        if (e.Device != "") bits.Add(e.Device);
        if (e.Version != "") bits.Add("ModLaunch " + e.Version);

        var words = UiHelpers.Col(3, head, UiHelpers.Text(string.Join(" · ", bits), "small muted"));
        words.VerticalAlignment = VerticalAlignment.Center;

        var restore = UiHelpers.Button(I18n.T("v11.bk.restore"), () => ConfirmRestore(e, rebuild),
            "", "M3 7v6h6 M21 17a9 9 0 0 0-15-6.7L3 13");
        // Restore is disabled while a backup runs.
        restore.IsEnabled = !OneClickBackup.Running;

        var actions = UiHelpers.Row(6, restore);
        if (e.File != null)
            actions.Children.Add(UiHelpers.Button("", () => Actions.OpenFolder(e.File),
                "icon ghost", "M22 19a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h5l2 3h9a2 2 0 0 1 2 2z",
                I18n.T("v11.bk.openFolder")));
        actions.Children.Add(UiHelpers.Button("", () => ConfirmDelete(t, e, render),
            "icon ghost", "M3 6h18 M19 6l-1 14a2 2 0 0 1-2 2H8a2 2 0 0 1-2-2L5 6 M10 11v6 M14 11v6 M9 6V4a1 1 0 0 1 1-1h4a1 1 0 0 1 1 1v2",
            I18n.T("v11.bk.delete")));
        actions.VerticalAlignment = VerticalAlignment.Center;

        var dock = new DockPanel();
        DockPanel.SetDock(actions, Dock.Right);
        dock.Children.Add(actions);
        dock.Children.Add(words);

        return new Border
        {
            Background = UiHelpers.Res("Surface2"),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 10),
            Child = dock,
        };
    }

    /// Says what it's about to do, and says the current settings are kept safe first -
    /// because "restore" sounds like it throws something away, and that's the one thing
    /// this must not be.
    static void ConfirmRestore(BackupEntry e, Action rebuild)
    {
        if (MainWindow.Current is not { } win) return;

        win.Dialog(I18n.T("v11.bk.restore.title", ("when", When(e.At))),
            UiHelpers.Col(10,
                UiHelpers.Text(I18n.T("v11.bk.restore.text"), "muted", wrap: true),
                Line("M12 22s8-4 8-10V5l-8-3-8 3v7c0 6 8 10 8 10z", UiHelpers.Res("Good"), I18n.T("v11.bk.restore.safe"))),
            UiHelpers.Button(I18n.T("common.cancel"), win.CloseDialog),
            UiHelpers.Button(I18n.T("v11.bk.restore"), () => { win.CloseDialog(); _ = Restore(e, rebuild); },
                "primary", "M3 7v6h6 M21 17a9 9 0 0 0-15-6.7L3 13"));
    }

    static async Task Restore(BackupEntry e, Action rebuild)
    {
        _progress = 0;
        RestoreResult? r = null;
        // On failure the page is left as it was. r is non-null past this point, because the catch
        // returns.
        try { r = await OneClickBackup.Restore(e, new Progress<double>(Show)); }
        catch (Exception ex) { MainWindow.Current?.Toast(OneClickBackup.Explain(ex), true); return; }

        // Rebuilt before the result dialog opens.
        rebuild(); // the settings this profile uses just changed underneath it
        Restored(r);
    }

    static void Restored(RestoreResult r)
    {
        if (MainWindow.Current is not { } win) return;

        var lines = UiHelpers.Col(10, UiHelpers.Text(I18n.T("v11.bk.restored.text", ("n", r.Files)), "muted", wrap: true));
        if (r.ModLists > 0)
            lines.Children.Add(Line("M16.5 9.4l-9-5.19 M21 16V8a2 2 0 0 0-1-1.73l-7-4a2 2 0 0 0-2 0l-7 4A2 2 0 0 0 3 8v8a2 2 0 0 0 1 1.73l7 4a2 2 0 0 0 2 0l7-4A2 2 0 0 0 21 16z M3.27 6.96L12 12.01l8.73-5.05 M12 22.08V12",
                UiHelpers.Res("Brand2"), I18n.T("v11.bk.restored.mods", ("n", r.ModLists))));
        if (r.Saves > 0)
            lines.Children.Add(Line("M19 21H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h11l5 5v11a2 2 0 0 1-2 2z M17 21v-8H7v8 M7 3v5h8",
                UiHelpers.Res("Brand2"), I18n.T("v11.bk.restored.saves", ("n", r.Saves))));
        if (r.Safety != null)
            lines.Children.Add(Line("M12 22s8-4 8-10V5l-8-3-8 3v7c0 6 8 10 8 10z",
                UiHelpers.Res("Good"), I18n.T("v11.bk.restored.safety", ("name", r.Safety))));

        // A restart is only offered when the restore needs one.
        if (!r.NeedsRestart)
        {
            win.Dialog(I18n.T("v11.bk.restored.title"), lines,
                UiHelpers.Button(I18n.T("common.close"), win.CloseDialog, "primary"));
            return;
        }

        lines.Children.Add(Line("M23 4v6h-6 M20.49 15a9 9 0 1 1-2.12-9.36L23 10", UiHelpers.Res("Warn"), I18n.T("v11.bk.restored.restart")));
        win.Dialog(I18n.T("v11.bk.restored.title"), lines,
            UiHelpers.Button(I18n.T("v11.bk.later"), win.CloseDialog),
            UiHelpers.Button(I18n.T("v11.bk.restartNow"), Restart, "primary", "M23 4v6h-6 M20.49 15a9 9 0 1 1-2.12-9.36L23 10"));
    }

    /// Starts a fresh copy and closes this one.
    static void Restart()
    {
        if (OperatingSystem.IsWindows() && Environment.ProcessPath is { } exe)
        {
            try
            {
                // The pause lets this process let go of the file and leave before the new
                // one starts.
                Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                    $"/d /s /c \"ping 127.0.0.1 -n 4 >nul & start \"\" \"{exe}\"\"")
                {
                    CreateNoWindow = true, UseShellExecute = false,
                    WorkingDirectory = Path.GetTempPath(),
                });
            }
            catch (System.ComponentModel.Win32Exception)
            {
                MainWindow.Current?.Toast(I18n.T("v11.bk.restart.manual"), true);
                return;
            }
        }
        else if (Environment.ProcessPath is { } self)
        {
            // Elsewhere it starts straight away, with this one's arguments ("dotnet" needs the program's dll too).
            var args = Environment.GetCommandLineArgs();
            // Element 0 of the arguments is the program itself, so it is skipped. Under the dotnet
            // host it is kept, because the host needs it as the first argument to find the
            // program.
            try { Process.Start(self, Path.GetFileNameWithoutExtension(self) == "dotnet" ? args : args.Skip(1)); }
            catch (System.ComponentModel.Win32Exception) { MainWindow.Current?.Toast(I18n.T("v11.bk.restart.manual"), true); return; }
        }

        // Reached only after the new process started, or when there was no path to start. A failed
        // start returns earlier and this copy stays open.
        MainWindow.Current?.Quit();
    }

    static void ConfirmDelete(BackupTarget t, BackupEntry e, Action render)
    {
        if (MainWindow.Current is not { } win) return;
        win.Dialog(I18n.T("v11.bk.delete.title"), UiHelpers.Text(I18n.T("v11.bk.delete.text",
                ("when", When(e.At)), ("where", t.Title)), "muted", wrap: true),
            UiHelpers.Button(I18n.T("common.cancel"), win.CloseDialog),
            UiHelpers.Button(I18n.T("v11.bk.delete"), () => { win.CloseDialog(); _ = Delete(e, render); },
                "primary", "M3 6h18 M19 6l-1 14a2 2 0 0 1-2 2H8a2 2 0 0 1-2-2L5 6 M10 11v6 M14 11v6 M9 6V4a1 1 0 0 1 1-1h4a1 1 0 0 1 1 1v2"));
    }

    static async Task Delete(BackupEntry e, Action render)
    {
        try { await OneClickBackup.Delete(e); }
        catch (Exception ex) { MainWindow.Current?.Toast(OneClickBackup.Explain(ex), true); render(); return; }
        MainWindow.Current?.Toast(I18n.T("v11.bk.deleted"));
    }

    /// <summary>
    /// The title comes from the key "v11.bk.dest." followed by the id.
    /// </summary>
    internal static BackupTarget MakeTarget(string id, string kind, bool on, string? folder = null) =>
        new(id, kind, I18n.T("v11.bk.dest." + id), on, folder);

    // ---------- Screenshots ----------

    sealed class ShotPage : Page
    {
        readonly double width;
        public ShotPage(double width = 1080) => this.width = width;

        public override string Title => I18n.T("v11.bk.title");
        public override void Build()
        {
            var body = StoreKit.Column(16);
            body.MaxWidth = width;
            body.Children.Add(BackupPanel.Build(Build));

            var scroll = new ScrollViewer { Content = body, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
            Content = scroll;
        }
    }

    [DemoShots]
    static void BackupPanelShots(Shots s)
    {
        var win = s.Window;

        // The folder is per process and wiped first, so files from an earlier shot never appear in
        // the list.
        var root = Path.Combine(Path.GetTempPath(), "modlaunch-demo-backups-" + Environment.ProcessId);
        if (Directory.Exists(root)) Directory.Delete(root, true);
        string Dir(string name) => Directory.CreateDirectory(Path.Combine(root, name)).FullName;
        var local = Dir("Documents/ModLaunch/Backups");
        var onedrive = Dir("OneDrive/ModLaunch Backups");

        // The page reads the destinations from the same place at all times, so the shot
        // supplies its own, independent of what this machine happens to have.
        void Demo() => OneClickBackup.DemoTargets = new()
        {
            MakeTarget("local", "local", true, local),
            MakeTarget("onedrive", "service", true, onedrive),
            MakeTarget("gdrive", "service", false),
            MakeTarget("dropbox", "service", true, Dir("Dropbox/ModLaunch Backups")),
            MakeTarget("yandex", "service", false),
            MakeTarget("mega", "service", false),
            MakeTarget("icloud", "service", false),
            MakeTarget("custom", "custom", false),
            MakeTarget("cloud", "cloud", false),
        };
        Demo();
        var lang = I18n.Lang;

        try
        {
            // A few backups in the list, one of them with saves.
            var sample = Path.Combine(Dir("saves"), "20261012-190000-manual.zip");
            File.WriteAllText(sample, "demo");
            var now = DateTime.Now;
            foreach (var (age, reason, saves) in new[]
            {
                (1, "manual", false), (4, "safety", false), (9, "manual", true),
            })
            {
                var name = $"ModLaunch-{now.AddDays(-age).AddHours(-3):yyyyMMdd-HHmmss}.zip";
                OneClickBackup.Write(ModLaunch.Core.Paths.DataDir, Path.Combine(onedrive, name),
                    new Dictionary<string, JsonObject>(),
                    saves ? new[] { ("valheim", sample) } : new (string, string)[0],
                    reason, null, long.MaxValue);
            }

            OneClickBackup.Choose("onedrive");
            var done = OneClickBackup.Run(null, null);
            while (!done.IsCompleted) s.Pump(100);
            // The cache is dropped so the page lists the folder again, including the copy Run just
            // made.
            _shown = null;

            win.Navigate(() => new ShotPage(width: 1080));
            s.Pump(1200);
            s.Save("v11-bk-1-panel");

            // The list, scrolled to - the first screen is mostly the hero and the places.
            if (((win.GetVisualDescendants().OfType<ShotPage>().FirstOrDefault()?.Content) as ScrollViewer) is { } scroll)
            {
                scroll.Offset = new Vector(0, 640);
                s.Pump(500);
                s.Save("v11-bk-2-list");
            }

            // Restoring, through its own dialog - the same one the list offers.
            ConfirmRestore(OneClickBackup.ListFolder("onedrive", onedrive)[1], () => { });
            s.Pump(500);
            s.Save("v11-bk-3-restore");
            win.CloseDialog();

            Restored(new RestoreResult(14, new[] { "settings.json", "profiles.json", "playtime.json" },
                3, 0, "ModLaunch-20261020-143200.zip"));
            s.Pump(500);
            s.Save("v11-bk-4-restored");
            win.CloseDialog();

            I18n.Set("en");
            // Target titles are read through I18n.T when MakeTarget runs, so after the language
            // switch the demo list is built again to pick up the English titles.
            Demo();
            _shown = null;
            win.Navigate(() => new ShotPage(width: 1080));
            s.Pump(1200);
            s.Save("v11-bk-5-en");

            // The narrow column (under 640px): the actions drop under the copy and the
            // destinations go to fewer columns.
            win.Navigate(() => new ShotPage(width: 560));
            s.Pump(1200);
            s.Save("v11-bk-6-column");
        }
        finally
        {
            // The shot changes shared state: demo targets, language, the cached list, and the
            // chosen and last backup in settings. All of it is put back here, even when a step
            // above throws.
            OneClickBackup.DemoTargets = null;
            I18n.Set(lang);
            _shown = null;
            Settings.Data.Remove("bkDest");
            Settings.Data.Remove("bkLast");
            // Leftover files in the temp folder don't matter enough to fail the shot, so a delete
            // that hits an IOException is ignored.
            try { Directory.Delete(root, true); } catch (IOException) { }
        }
    }
}
