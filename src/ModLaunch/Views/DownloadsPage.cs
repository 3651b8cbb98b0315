/*
 * Lists this session's jobs and then up to 60 history entries, rebuilding the whole page each
 * time. The page listens to Jobs.Changed only while it is in the visual tree, so a detached page
 * holds no subscription. A burst of job changes is folded into one rebuild through the _pending
 * flag and a single 320 ms timer.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using ModLaunch.Core;
using ModLaunch.Features;

namespace ModLaunch.Views;

/// <summary>Downloads: every job of this session with its step and progress (live), then the history of the ones
/// that ended before.</summary>
public sealed class DownloadsPage : Page
{
    /// <summary>
    /// Set while a rebuild is scheduled. Changed events in that window are dropped, because the
    /// coming Build reads every job anew from Jobs.All.
    /// </summary>
    bool _pending;

    public DownloadsPage()
    {
        AttachedToVisualTree += (_, _) => Jobs.Changed += OnChanged;
        DetachedFromVisualTree += (_, _) => Jobs.Changed -= OnChanged;
    }

    public override string Title => I18n.T("h95.dl");

    void OnChanged(Job _)
    {
        if (_pending) return;
        _pending = true;
        // The flag is cleared before Build runs, so a change raised during or after this rebuild
        // schedules a fresh one instead of being lost.
        DispatcherTimer.RunOnce(() => { _pending = false; Build(); }, TimeSpan.FromMilliseconds(320));
    }

    public override void Build()
    {
        var root = new StackPanel { Spacing = 18, Margin = new Thickness(28, 8, 28, 34) }.Fit(1100);
        var jobs = Jobs.All.ToList();
        // The header count is the number of active jobs, not of all listed jobs. The stop button
        // appears only when at least one job is active.
        var head = UiHelpers.Row(10, StoreKit.Header(I18n.T("h95.dl.now"), jobs.Count(j => j.Active).ToString()));
        if (jobs.Any(j => j.Active)) head.Children.Add(UiHelpers.Button(I18n.T("h95.dl.stop"), () => { Actions.StopQueue(); Build(); }, "ghost", "M6 6h12v12H6z"));
        root.Children.Add(head);
        if (jobs.Count == 0) root.Children.Add(UiHelpers.Text(I18n.T("h95.dl.idle"), "muted"));
        foreach (var j in jobs) root.Children.Add(JobRow(j));

        // Only the first 60 entries of the history are shown.
        var history = History.All().Take(60).ToList();
        root.Children.Add(StoreKit.Header(I18n.T("h95.dl.recent"), history.Count.ToString()));
        foreach (var h in history)
            root.Children.Add(UiHelpers.Card(UiHelpers.Row(10,
                UiHelpers.Dot(UiHelpers.Res(h.Ok ? "Good" : "Bad"), 8),
                UiHelpers.Col(2, UiHelpers.Text(h.Title, "h3"), UiHelpers.Text(h.Game + " · " + UiHelpers.Ago(h.At), "small muted"))), 10));
        Content = new ScrollViewer { Content = root };
    }

    static Control JobRow(Job j)
    {
        // A running job shows its step, with a percentage only when Ratio is not negative. For
        // example, a Ratio of 0.42 gives "step · 42%", and a negative Ratio shows the step alone.
        var line = j.Status switch
        {
            JobStatus.Queued => I18n.T("h95.dl.queued"),
            JobStatus.Failed => j.Error ?? "",
            JobStatus.Done => I18n.T("h95.dl.done"),
            _ => j.Ratio >= 0 ? $"{j.Step} · {j.Ratio * 100:0}%" : j.Step,
        };
        var col = UiHelpers.Col(6, UiHelpers.Text(j.Title, "h3"),
            UiHelpers.Text(j.GameName + " · " + line, "small", null, UiHelpers.Res(j.Status == JobStatus.Failed ? "Bad" : "Muted"), true));
        if (j.Active)
            col.Children.Add(new ProgressBar { Minimum = 0, Maximum = 1, Value = Math.Max(0, j.Ratio), IsIndeterminate = j.Ratio < 0 && j.Status == JobStatus.Running, Height = 4, MinHeight = 4 });
        return UiHelpers.Card(col, 12);
    }
}
