using Avalonia.Controls;
using Avalonia.Threading;
using ModLaunch.Core;
using ModLaunch.Features;
using ModLaunch.Social;

namespace ModLaunch.Views;

/// <summary>Pulling your setup down onto THIS PC. When a person signs in somewhere new, they shouldn't do an hour of "what did I have installed" again from scratch. So: compare what the cloud remembers against what is here and actually on disk, show them the difference, and let them take it over properly — the same way "fix missing" does it, runtime and downloads and all.</summary>
public static class CloudFlow
{
    /// <summary>
    /// 0 or 1, switched only through Interlocked. Check and PushSoon share it, so at most one
    /// fetch-and-push runs at a time; a caller that finds it taken returns at once and is not
    /// queued.
    /// </summary>
    static int _busy;
    /// <summary>
    /// Uid of the account last checked in this run. OnAccount skips that uid, so the automatic
    /// offer comes at most once per account per run.
    /// </summary>
    static string _checkedFor;

    static MainWindow W => MainWindow.Current;

    /// <summary>Signing in flips this. If last time was somewhere else, offer to carry it here. Once per account per run — and if the left-behind diff is empty there's nothing to offer at all; we just lay the cloud down for the next PC.</summary>
    public static void OnAccount()
    {
        var who = Account.Get();
        // Nothing to do when signed out, when the uid is missing, or when this account was already
        // checked in this run.
        if(who is not { SignedIn: true } || who.Uid is null || who.Uid == _checkedFor) return;
        Task.Run(() => Check());
    }

    public static async Task Check(bool manual = false)
    {
        // Demo mode and signed-out sessions never reach the cloud. A manual check ignores the
        // CloudProfile.On setting; an automatic one needs it on.
        if(Program.Demo || !Account.SignedIn || (!manual && !CloudProfile.On)) return;
        // Exchange returns the previous value, so 1 means a check or push already holds the flag.
        // This call is dropped, not delayed.
        if(Interlocked.Exchange(ref _busy, 1) == 1) return;
        // Set before the fetch, so a second sign-in event that arrives during the fetch is skipped
        // by OnAccount.
        _checkedFor = Account.Get().Uid!;
        try
        {
            var cloud = await CloudProfile.Fetch();
            if(cloud == null)
            {
                // First device for this account. The picture is now ours to start.
                await CloudProfile.Push(null);
                if(manual) Dispatcher.UIThread.Post(() => W?.Toast(I18n.T("v10.cloud.pushed")));
                return;
            }
            // Runs on every fetched profile before Compare, whether or not an offer follows.
            CloudProfile.TakeProfile(cloud);
            var diff = CloudProfile.Compare(cloud);
            // A manual check opens the dialog on any difference. An automatic one leaves the
            // choice to ShouldOffer.
            if(manual ? !diff.Empty : CloudProfile.ShouldOffer(cloud, diff))
            {
                // Offer builds controls, so it goes to the UI thread. The return skips the push,
                // so the cloud copy stays as it is until the user picks a button.
                Dispatcher.UIThread.Post(() => Offer(cloud, diff));
                return;
            }
            // Nothing to offer, so this PC's state is laid down for the next device.
            await CloudProfile.Push(cloud);
            if(manual) Dispatcher.UIThread.Post(() => W?.Toast(I18n.T("v10.cloud.same")));
        }
        catch(Exception ex)
        {
            // Errors reach the user only on a manual check; automatic checks fail silently.
            if(manual) Dispatcher.UIThread.Post(() => W?.Toast(ModLaunch.Social.Firebase.Explain("friends", ex), true));
        }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    /// <summary>Called after anything that might change the published mod list. Cheap no-op unless on.</summary>
    public static void PushSoon()
    {
        if(Program.Demo || !Account.SignedIn || !CloudProfile.On) return;
        _ = Task.Run(async () =>
        {
            // The flag is taken inside the task. If a check already holds it, this push is
            // dropped.
            if(Interlocked.Exchange(ref _busy, 1) == 1) return;
            try { await CloudProfile.Push(await CloudProfile.Fetch()); }
            catch { /* next check will catch up */ }
            finally { Interlocked.Exchange(ref _busy, 0); }
        });
    }

    static void Offer(System.Text.Json.Nodes.JsonObject? cloud, CloudDiff diff)
    {
        // With no main window there is nothing to show the dialog on, and the offer is lost.
        var w = W; if(w == null) return;
        var list = new StackPanel{Spacing = 8};

        foreach(var (g, loader, missing) in diff.Here)
        {
            var bits = new List<string>();
            if(loader) bits.Add(g.Def.LoaderName);
            if(missing.Count > 0) bits.Add(I18n.T("v10.cloud.mods." + I18n.Plural(missing.Count, "one", "few", "many"), ("n", missing.Count)));
            var thumb = new Border{Width = 46, Height = 46, CornerRadius = new(8), ClipToBounds = true,
                Child = UiHelpers.GameImage(g.Def, 92, Avalonia.Media.Stretch.UniformToFill)};
            list.Children.Add(new Border{Classes = {"card"}, Padding = new(10), Child = UiHelpers.Row(12, thumb, UiHelpers.Col(2, UiHelpers.Text(g.Def.Name, "strong"), UiHelpers.Text(string.Join(" · ", bits), "muted small")))});
        }
        foreach(var (_, name, n) in diff.NotFound)
            list.Children.Add(UiHelpers.Text(I18n.T("v10.cloud.notFound", ("game", name), ("n", n)), "muted small", wrap: true));

        CheckBox? style = null;
        if(diff.Style != null)
            list.Children.Add(style = new CheckBox{IsChecked = true, Content = UiHelpers.Text(I18n.T("v10.cloud.style"), "", wrap: true)});

        // DateTime.MinValue means the profile carries no time, so no age suffix is shown.
        var when = diff.At == DateTime.MinValue ? "" : " · " + UiHelpers.Ago(diff.At);
        var body = UiHelpers.Col(14,
            UiHelpers.Text(I18n.T("v10.cloud.text", ("pc", diff.Device == "" ? I18n.T("v10.cloud.otherPc") : diff.Device)) + when, "muted", wrap: true),
            new ScrollViewer{MaxHeight = 330, Content = list});

        w.Dialog(I18n.T("v10.cloud.title"), body, 540,
            UiHelpers.Button(I18n.T("v10.cloud.later"), () =>
            {
                w.CloseDialog();
                // Both buttons dismiss the same profile. "Later" then pushes in the background
                // without restoring anything.
                CloudProfile.Dismiss(cloud);
                _ = Task.Run(() => CloudProfile.Push(cloud));
            }),
            UiHelpers.Button(diff.Here.Count > 0 ? I18n.T("v10.cloud.go") : I18n.T("v10.cloud.take"), () =>
            {
                w.CloseDialog();
                CloudProfile.Dismiss(cloud);
                // The style checkbox exists only when the diff has a style, so a missing box
                // counts as "don't take it".
                Restore(diff, style?.IsChecked == true);
            }, "primary", "M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4 M7 10l5 5 5-5 M12 15V3"));
    }

    public static void Restore(CloudDiff diff, bool takeStyle)
    {
        // The style is applied before any install job is queued.
        if(takeStyle && diff.Style is { } sc) Configs.Apply(sc);
        foreach(var (g, loader, missing) in diff.Here)
        {
            // A game with no install path cannot take a runtime or mods, so it is skipped.
            if(g.Path == null) continue;
            if(!loader)
            {
                // Content is missing, runtime already there — no download needed, just put the mods back.
                if(missing.Count > 0) Actions.FixSetup(g, I18n.T("v10.cloud.job"), missing);
                continue;
            }
            // Copied into a local so the job installs into the path seen now, even if g.Path
            // changes before the job runs.
            var path = g.Path;
            Jobs.Run(g.Def.LoaderName, g.Def.Name, async (_, progress, ct) =>
            {
                await Loaders.Loader.Install(g.Def, path, progress, ct);
                // The game is refreshed after the runtime install so the following mod restore
                // sees the new state.
                g.Refresh();
                // The job body runs in the background, so the mod restore is posted back to the UI
                // thread.
                if(missing.Count > 0)
                    Dispatcher.UIThread.Post(() => Actions.FixSetup(g, I18n.T("v10.cloud.job"), missing));
            });
        }
        // The toast appears only when at least one game was in the list.
        if(diff.Here.Count > 0) W?.Toast(I18n.T("v10.cloud.started"));
    }

    /// <summary>--demo: the dialog with invented names, without needing an account in a screenshot.</summary>
    public static void DemoOffer()
    {
        // Demo data: the first two found non-Minecraft games that have a registry. The first is
        // marked as missing its loader and gets three mods; the second gets two.
        var here = AppState.Games.Where(g => g.Status == Detect.Found && !g.Def.IsMinecraft && g.Registry != null).Take(2).ToList()
            .Select((g, i) => (g, i == 0, new List<SetupMod>
            {
                new("a","ConfigurationManager","18.0","thunderstore",true),
                new("b","BetterUI","2.1","thunderstore",true),
                new("c","MoreCompany","1.9","thunderstore",i==0)
            }.Take(i==0?3:2).ToList())).ToList();
        // An empty JsonObject stands in for the cloud profile; "Later" still dismisses and pushes
        // it.
        Offer(new(), new(here, new() { ("valheim", "Valheim", 14) }, "GAMING-PC", DateTime.UtcNow.AddHours(-3), Configs.BuiltIn().First(c => c.Id == "retro")));
    }
}
