/*
 * Builds the tile's rows from two sources, the live jobs in Jobs.All and the install log in
 * Features.History. The constructor builds the header, calls Render once for initial content, and
 * listens to Jobs.Changed only while the tile is in the visual tree. OnChanged throttles those
 * events through one pending timer that calls Render, which clears the list and rebuilds every row
 * from scratch.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ModLaunch.Core;

namespace ModLaunch.Views;

/// <summary>Home-dashboard downloads tile: shows what the background installer is doing right now
/// (active downloads with a progress bar + step text) and what it has done lately (recent installs),
/// with a shortcut to open the full downloads screen. Live via <see cref="Jobs.Changed"/>.</summary>
internal sealed class DownloadsTile : Border
{
    /// <summary>
    /// Holds the job and history rows; Render empties it first on every pass.
    /// </summary>
    private readonly StackPanel _list;
    /// <summary>
    /// Header subtitle showing the active-job count, left empty when nothing is active.
    /// </summary>
    private readonly TextBlock _sub;
    /// <summary>
    /// True while a throttled render is scheduled, so further change events within that window add
    /// no second timer.
    /// </summary>
    private bool _pending;

    public DownloadsTile()
    {
        _list = new StackPanel { Spacing = 4 };
        _sub = new TextBlock { FontSize = 12, Foreground = UiHelpers.Res("Faint"), VerticalAlignment = VerticalAlignment.Center };
        Classes.Add("card");
        Classes.Add("home-card");
        Padding = new Avalonia.Thickness(16, 14);
        MinHeight = 236;
        ClipToBounds = true;

        var openBtn = UiHelpers.Button(I18n.T("h95.dl.open") + "  ›", () => MainWindow.Current?.OpenDownloads(), "ghost");
        openBtn.Padding = new Avalonia.Thickness(8, 2);
        openBtn.FontSize = 12.5;
        openBtn.Foreground = UiHelpers.Res("Muted");
        var head = new DockPanel { Margin = new Avalonia.Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(openBtn, Dock.Right);
        head.Children.Add(openBtn);
        head.Children.Add(UiHelpers.Row(10, Tags2.Eyebrow(I18n.T("h95.dl"), UiHelpers.Res("Text"), 12), _sub));

        Child = UiHelpers.Col(0, head, _list);
        Render();
        // The subscription is paired with detaching, so a tile taken out of the tree stops
        // rebuilding on job updates; the initial Render above covers the time before any event
        // arrives.
        AttachedToVisualTree += (_, _) => Jobs.Changed += OnChanged;
        DetachedFromVisualTree += (_, _) => Jobs.Changed -= OnChanged;
    }

    private void OnChanged(Job _)
    {
        // Jobs.Changed fires on every progress tick; coalesce into a render ~3×/s so a busy download
        // doesn't rebuild the list per byte.
        if (_pending) return;
        _pending = true;
        // The flag is cleared before Render runs, so a change that arrives during or after this
        // pass schedules a fresh timer rather than being dropped.
        DispatcherTimer.RunOnce(() => { _pending = false; Render(); }, TimeSpan.FromMilliseconds(320));
    }

    private void Render()
    {
        _list.Children.Clear();
        var active = Jobs.All.Where(j => j.Active).ToList();
        _sub.Text = active.Count > 0 ? I18n.T("h95.dl.active", ("n", active.Count)) : "";

        if (active.Count > 0)
        {
            // Cap the live ones so a big mod-pack queue doesn't push the history off the dashboard.
            foreach (var j in active.Take(3))
            {
                var r = j.Ratio;
                // A negative Ratio means progress is unknown: the value is clamped to 0, and the
                // bar animates as indeterminate only for a running job, so a queued job shows an
                // empty, static bar.
                var bar = new ProgressBar { Minimum = 0, Maximum = 1, Value = Math.Max(0, r), IsIndeterminate = r < 0 && j.Status == JobStatus.Running,
                    Height = 4, MinHeight = 4, CornerRadius = new Avalonia.CornerRadius(2) };
                // Queued jobs show the queued label; otherwise a known ratio is appended as a
                // percentage, e.g. Ratio 0.416 gives "Step · 42%", and an unknown ratio shows the
                // step text alone.
                var stepLine = j.Status == JobStatus.Queued ? I18n.T("h95.dl.queued")
                    : r >= 0 ? $"{j.Step} · {r * 100:0}%" : j.Step;
                _list.Children.Add(new Border
                {
                    Padding = new Avalonia.Thickness(6, 5),
                    Child = UiHelpers.Col(4,
                        new TextBlock { Text = j.Title, FontWeight = FontWeight.SemiBold, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis },
                        new TextBlock { Text = j.GameName + " · " + stepLine, FontSize = 11.5, Foreground = UiHelpers.Res("Muted"), TextTrimming = TextTrimming.CharacterEllipsis },
                        bar),
                });
            }
        }

        // Recent fills whatever's left of the 3 rows, so the tile always shows something about "lately"
        // even while a queue is chugging along below.
        var recent = Features.History.All().Take(Math.Max(0, 3 - Math.Min(3, active.Count))).ToList();
        // With three or more active jobs no history slots remain, so the tile ends without a
        // "recent" heading or idle message.
        if (active.Count > 0 && recent.Count == 0) return;
        // Reached with no recent entries only when nothing is active, which is the one case the
        // idle message appears.
        if (recent.Count == 0)
        {
            _list.Children.Add(new TextBlock { Text = I18n.T("h95.dl.idle"), FontSize = 13, Foreground = UiHelpers.Res("Muted"), Margin = new Avalonia.Thickness(6, 4), TextWrapping = TextWrapping.Wrap });
            return;
        }
        // Top margin of 8 only when job rows sit above, separating the two groups.
        _list.Children.Add(new TextBlock { Text = I18n.T("h95.dl.recent"), FontSize = 12, Foreground = UiHelpers.Res("Faint"), Margin = new Avalonia.Thickness(6, active.Count > 0 ? 8 : 0, 0, 2) });
        foreach (var h in recent)
        {
            // Status badge whose translucent tint and icon both follow h.Ok.
            var dot = new Border
            {
                Width = 26, Height = 26, CornerRadius = new Avalonia.CornerRadius(13),
                Background = new SolidColorBrush(h.Ok ? Color.FromArgb(40, 61, 214, 140) : Color.FromArgb(40, 240, 80, 80)),
                VerticalAlignment = VerticalAlignment.Center,
                Child = UiHelpers.Icon(h.Ok ? "M20 6L9 17l-5-5"
                    : "M10.29 3.86L1.82 18a2 2 0 0 0 1.71 3h16.94a2 2 0 0 0 1.71-3L13.71 3.86a2 2 0 0 0-3.42 0z M12 9v4 M12 17h.01",
                    13, h.Ok ? UiHelpers.Res("Good") : UiHelpers.Res("Bad")),
            };
            // The age text is trimmed before being joined with the game name.
            var col = UiHelpers.Col(0,
                new TextBlock { Text = h.Title, FontWeight = FontWeight.SemiBold, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis },
                new TextBlock { Text = h.Game + " · " + UiHelpers.Ago(h.At.ToLocalTime()).Trim(), FontSize = 11.5, Foreground = UiHelpers.Res("Muted"), TextTrimming = TextTrimming.CharacterEllipsis });
            col.VerticalAlignment = VerticalAlignment.Center;
            // Auto column sizes to the badge; the star column gives the text the rest of the
            // width, so ellipsis trimming applies there.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 10 };
            grid.Children.Add(dot);
            Grid.SetColumn(col, 1);
            grid.Children.Add(col);
            _list.Children.Add(new Border { Padding = new Avalonia.Thickness(6, 4), Child = grid });
        }
    }
}
