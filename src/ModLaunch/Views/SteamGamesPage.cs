/*
 * Shows the Steam apps installed on this machine as tiles and, while a query is set, Steam store
 * search results above them. The constructor and Search both start Find, which cancels any earlier
 * search, posts a rebuild that shows the pending state, awaits SteamLibrary.Search and posts a
 * second rebuild with the hits unless a newer search has replaced it. Build recreates the whole
 * column from _sort, _query, _hits and _searching on every call and puts it into the one reused
 * ScrollViewer. Tile and StoreRow are static builders that choose each app's buttons and tags from
 * its library, install and game directory lookups.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ModLaunch.Core;
using ModLaunch.Games;

namespace ModLaunch.Views;

public sealed class SteamGamesPage : Page
{
    public override string Title => I18n.T("v12w.steam.title");
    public override string? SearchHint => I18n.T("v12w.steam.search");

    /// <summary>
    /// Holds one of "recent", "name" or "size", as set by the toolbar, and is passed to
    /// SteamLibrary.Sorted.
    /// </summary>
    private string _sort = "recent";
    /// <summary>
    /// Null means no results yet, either because a search is in flight or because there is no
    /// query; an empty list means the search found nothing, and Build treats the two cases
    /// differently.
    /// </summary>
    private List<SteamLibrary.StoreHit>? _hits;
    private bool _searching;
    private string _query = "";
    /// <summary>
    /// Points at the newest search's token source so that the next Find can cancel it.
    /// </summary>
    private CancellationTokenSource? _cts;
    private readonly ScrollViewer _scroll = new();

    public SteamGamesPage(string query = "")
    {
        _query = query.Trim();
        // The search runs without being awaited; an empty query starts no search.
        if (_query != "") _ = Find(_query);
    }

    public override void Search(string text)
    {
        _query = text.Trim();
        _ = Find(_query);
    }

    private async Task Find(string query)
    {
        _cts?.Cancel();
        var cts = new CancellationTokenSource();
        _cts = cts;
        // Only a non-empty query counts as searching, so clearing the query shows neither the
        // spinner nor the empty-result card.
        _searching = query != "";
        _hits = null;
        // Posts a rebuild before the await so that old hits are cleared and the spinner appears
        // while the request runs.
        Avalonia.Threading.Dispatcher.UIThread.Post(Build);
        if (query == "") return;
        var hits = await SteamLibrary.Search(query, cts.Token);
        // Checks this call's own token, not _cts, so that a search overtaken by a newer one drops
        // its hits instead of overwriting the newer state.
        if (cts.IsCancellationRequested) return;
        _hits = hits;
        _searching = false;
        Avalonia.Threading.Dispatcher.UIThread.Post(Build);
    }

    public override void Build()
    {
        var col = StoreKit.Fit(new StackPanel { Spacing = 16, Margin = new Thickness(34, 26, 34, 34), MaxWidth = 1100 }, 1700);

        var apps = SteamLibrary.Sorted(_sort).ToList();

        // Toolbar — sort options.
        var toolbar = UiHelpers.Row(6);
        // A foreach variable is fresh on each iteration, so each lambda captures its own sort key;
        // the button that matches _sort is drawn as primary.
        foreach (var so in new[] { "recent", "name", "size" })
        {
            toolbar.Children.Add(UiHelpers.Button(I18n.T("v12w.opt.sort." + so),
                () => { _sort = so; Build(); }, so == _sort ? "primary" : "ghost"));
        }
        toolbar.VerticalAlignment = VerticalAlignment.Top;
        var topbar = new DockPanel();
        // The toolbar is docked right and added first, so the title column, added last, fills the
        // remaining width.
        DockPanel.SetDock(toolbar, Dock.Right);
        topbar.Children.Add(toolbar);
        topbar.Children.Add(UiHelpers.Col(6,
            UiHelpers.Row(12, UiHelpers.Text(I18n.T("v12w.steam.title"), "h2"),
                UiHelpers.Text(apps.Count.ToString("N0", I18n.Culture), "h2", null, UiHelpers.Res("Faint"))),
            UiHelpers.Text(I18n.T("v12w.steam.text"), "muted small", wrap: true)));
        col.Children.Add(topbar);

        if (_query != "")
        {
            // Steam store results for the query, shown under their own header.
            col.Children.Add(StoreKit.Header(I18n.T("v12w.steam.store", ("q", _query)),
                extra: _hits == null ? null : _hits.Count.ToString()));
            if (_searching)
                col.Children.Add(UiHelpers.Card(UiHelpers.Row(12, new ProgressBar { IsIndeterminate = true, Width = 120 },
                    UiHelpers.Text(I18n.T("v12w.steam.searching"), "muted")), 20));
            else if (_hits is { Count: 0 })
                col.Children.Add(UiHelpers.Card(UiHelpers.Text(I18n.T("v12w.steam.nothing"), "muted small", wrap: true), 14));
            // While searching, _hits is null, so no result rows are added.
            foreach (var h in _hits ?? new())
                col.Children.Add(UiHelpers.Card(StoreRow(h), 12));
        }

        if (apps.Count == 0)
            col.Children.Add(UiHelpers.Card(UiHelpers.Col(6,
                UiHelpers.Text(I18n.T("v12w.steam.none"), "h3"),
                UiHelpers.Text(I18n.T("v12w.steam.none.text"), "muted small", wrap: true)), 18));
        else
        {
            col.Children.Add(StoreKit.Header(I18n.T("v12w.steam.installed"), extra: apps.Count.ToString()));
            var wrap = new WrapPanel();
            foreach (var a in apps) wrap.Children.Add(Tile(a));
            col.Children.Add(wrap);
        }

        _scroll.Content = col;
        // Content is assigned only once; later rebuilds only swap the content of the same
        // ScrollViewer.
        if (Content != _scroll) Content = _scroll;
    }

    /// <summary>
    /// Small library tile: steam artwork, name, library status, play / open / manage.
    /// </summary>
    private static Control Tile(SteamApp a)
    {
        // From the library first; only apps not in the library are looked up in the game directory.
        var managed = SteamLibrary.Managed(a.AppId);
        // The game directory is looked up only for apps that are not in the library, first by
        // Steam id and then by name.
        var gameDir = managed != null ? null : (GameDirectory.BySteam(a.AppId) ?? GameDirectory.ByName(a.Name));

        var art = new Border { Height = 110, CornerRadius = new CornerRadius(10, 10, 0, 0), ClipToBounds = true,
            Child = HomePage.WebArt(GameDef.SteamArt(a.AppId), null, a.Name, 480) };

        // Play is always present; a second button opens the library page when the app is managed,
        // offers to add the game when it has a directory entry, or is left out.
        var actions = UiHelpers.Row(6, UiHelpers.Button(I18n.T("games.play"), () => SteamLibrary.Play(a.AppId), "primary", "M6 3l14 9-14 9z"));
        if (managed != null)
            actions.Children.Add(UiHelpers.Button(I18n.T("v12w.steam.open"),
                () => MainWindow.Current?.Navigate(() => new GamePage(managed.Def.Id)), "", "M12 2L2 7l10 5 10-5-10-5z M2 17l10 5 10-5 M2 12l10 5 10-5"));
        else if (gameDir != null)
            actions.Children.Add(UiHelpers.Button(I18n.T("v12w.steam.mods"),
                () => MainWindow.Current?.Navigate(() => new AddGamePage(a.Name)), "", "M12 5v14 M5 12h14"));

        // This local function shadows the Dock enum, which is why Top has to be fully qualified
        // here.
        Control Dock(Control c) { DockPanel.SetDock(c, Avalonia.Controls.Dock.Top); return c; }

        var tags = UiHelpers.Row(6);
        if (managed != null) tags.Children.Add(Tags2.Tag(I18n.T("v12g.badge.inLibrary"),
            UiHelpers.Soft("#13301F", "#3FCB7E"), UiHelpers.Ink("#3FCB7E")));
        else if (gameDir != null) tags.Children.Add(Tags2.Tag(I18n.T("v12w.steam.hasMods"),
            UiHelpers.Soft("#1E1A3A", "#A99BFF"), UiHelpers.Ink("#A99BFF")));
        // The size is shown only when it is known and positive.
        if (a.SizeOnDisk > 0) tags.Children.Add(UiHelpers.Text(SizeText(a.SizeOnDisk), "small muted"));

        var meta = UiHelpers.Col(8, new TextBlock { Text = a.Name, FontWeight = FontWeight.SemiBold, FontSize = 14, TextTrimming = TextTrimming.CharacterEllipsis }, tags, actions);
        meta.Margin = new Thickness(12, 10, 12, 12);

        var shell = new Border { Classes = { "card" }, Width = 236, Margin = new Thickness(0, 0, 14, 14), Padding = new Thickness(0), ClipToBounds = true };
        // The artwork is docked on top and the meta column fills the rest of the tile.
        shell.Child = new DockPanel { Children = { Dock(art), meta } };
        return shell;
    }

    /// <summary>
    /// Sizes below 1 GiB (1 &lt;&lt; 30 bytes) go to GamePage.Size; larger ones are shown in GB
    /// with at most one decimal, for example 5,905,580,032 bytes gives 5.5.
    /// </summary>
    private static string SizeText(long bytes) => bytes < 1 << 30
        ? GamePage.Size(bytes) : I18n.T("v12w.size.gb", ("n", (bytes / 1024.0 / 1024 / 1024).ToString("0.#", I18n.Culture)));

    /// <summary>One Steam Store search result: cover, name, tags, Play or Install, store page.</summary>
    private static Control StoreRow(SteamLibrary.StoreHit h)
    {
        // Unlike Tile, this checks only whether Steam has the app installed, and it always looks
        // up the game directory.
        bool installed = SteamLibrary.ById(h.AppId) != null;
        var gameDir = GameDirectory.BySteam(h.AppId) ?? GameDirectory.ByName(h.Name);

        // The primary button is Play when the app is installed and Install otherwise; the store
        // page button has no text of its own.
        var actions = UiHelpers.Row(6,
            installed ? UiHelpers.Button(I18n.T("games.play"), () => SteamLibrary.Play(h.AppId), "primary", "M6 3l14 9-14 9z")
                      : UiHelpers.Button(I18n.T("v12w.steam.install"), () => SteamLibrary.Install(h.AppId), "primary", "M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4 M7 10l5 5 5-5 M12 15V3"),
            UiHelpers.Button("", () => SteamLibrary.StorePage(h.AppId), "icon ghost", "M18 13v6a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V8a2 2 0 0 1 2-2h6 M15 3h6v6 M10 14L21 3", I18n.T("v12w.steam.page")));
        actions.VerticalAlignment = VerticalAlignment.Center;

        var tags = UiHelpers.Row(6);
        if (installed) tags.Children.Add(Tags2.Tag(I18n.T("v12w.steam.installedTag"), UiHelpers.Soft("#13301F", "#3FCB7E"), UiHelpers.Ink("#3FCB7E")));
        // The Thunderstore and Nexus Mods tags are checked separately, so a game can show both.
        if (gameDir?.Community != null) tags.Children.Add(Tags2.Tag("Thunderstore", UiHelpers.Soft("#0E2A33", "#4FD1E8"), UiHelpers.Ink("#4FD1E8")));
        if (gameDir?.NexusDomain != null) tags.Children.Add(Tags2.Tag("Nexus Mods", UiHelpers.Soft("#33240E", "#F0A23B"), UiHelpers.Ink("#F0A23B")));
        if (h.Price != null) tags.Children.Add(UiHelpers.Text(h.Price, "small muted"));

        var row = new DockPanel();
        DockPanel.SetDock(actions, Dock.Right);
        row.Children.Add(actions);
        row.Children.Add(UiHelpers.Row(14,
            new Border { Width = 120, Height = 45, CornerRadius = new CornerRadius(8), ClipToBounds = true,
                Child = HomePage.WebArt(GameDef.SteamArt(h.AppId), null, h.Name, 240) },
            UiHelpers.Col(4, new TextBlock { Text = h.Name, FontWeight = FontWeight.SemiBold, FontSize = 14, TextTrimming = TextTrimming.CharacterEllipsis }, tags)));
        return row;
    }
}
