/*
 * Lists the Steam apps installed on this computer, each matched against the built-in game
 * directory, and below them every game in the catalogue plus, while a search is typed, Steam
 * catalogue hits that are not built-in. Build fills both sections, but Search refills only
 * _directory, so the found list is not scanned again on each keystroke. Both ways of adding go
 * through Add, which stores the folder for the game, marks it new, notifies the app state and
 * opens the game's page.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using ModLaunch.Core;
using ModLaunch.Features;
using ModLaunch.Games;

namespace ModLaunch.Views;

/// <summary>Adding a game: the games found on this computer matched to the game directory, and the directory itself,
/// searchable. A directory game that ModLaunch mods is added by the folder it was found in, or one you choose.</summary>
public sealed class AddGamePage(string? query = null) : Page
{
    /// <summary>
    /// Static, so the demo list replaces the scan on every page built after Demo is called.
    /// </summary>
    static List<FoundGame>? _demo;

    string _query = query?.Trim() ?? "";
    readonly StackPanel _directory = new() { Spacing = 8 };

    public override string Title => I18n.T("addgame.title");
    public override string? SearchHint => I18n.T("addgame.search");

    /// <summary>Shows these as the games found on this computer (demo shots).</summary>
    public static void Demo(List<FoundGame> found) => _demo = found;

    public override void Search(string text) { _query = text.Trim(); FillDirectory(); }

    public override void Build()
    {
        var found = Found();
        var foundList = UiHelpers.Col(8);
        if (found.Count == 0) foundList.Children.Add(UiHelpers.Text(I18n.T("addgame.none"), "muted"));
        foreach (var f in found) foundList.Children.Add(FoundRow(f));
        FillDirectory();
        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Spacing = 18, Margin = new Thickness(28, 8, 28, 34),
                Children =
                {
                    UiHelpers.Text(I18n.T("addgame.lead"), "muted", wrap: true),
                    StoreKit.Header(I18n.T("addgame.found"), found.Count.ToString()), foundList,
                    StoreKit.Header(I18n.T("addgame.directory")), _directory,
                }
            }.Fit(1100)
        };
    }

    /// <summary>The Steam apps installed here (tools left out), each matched to its directory entry.</summary>
    static List<FoundGame> Found()
    {
        if (_demo is not null) return _demo;
        var matcher = new DirMatcher(GameDirectory.Builtin);
        // Apps that CustomGames counts as tools are left out; each one is matched by app id, name
        // and install folder.
        return [.. Locator.SteamApps(null).Where(a => !CustomGames.IsTool(a.Name))
            .Select(a => new FoundGame(a.Name, a.Path, "", a.AppId, "steam", "", matcher.Match(a.AppId, a.Name, a.InstallDir)))
            .OrderBy(f => f.Dir is null).ThenBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase)];
    }

    static Control FoundRow(FoundGame f)
    {
        // Only a match to a built-in entry with a catalogue definition can be added.
        var def = f.Dir is { } d && GameDirectory.IsBuiltin(d) ? GameCatalog.ById(d.Key) : null;
        // Three outcomes: no definition gives an "unsupported" tag; the game's stored folder equal
        // to this one after full-path normalization gives "added"; otherwise an add button for
        // this folder.
        Control action = def is null
            ? Tags2.Tag(I18n.T("addgame.unsupported"), UiHelpers.Res("Surface3"), UiHelpers.Res("Muted"))
            : AppState.Game(def.Id).Path is { } p && Path.GetFullPath(p) == Path.GetFullPath(f.Path)
                ? Tags2.Tag(I18n.T("addgame.added"), UiHelpers.Res("BrandSoft"), UiHelpers.Res("Brand2"))
                : UiHelpers.Button(I18n.T("addgame.add"), () => Add(def, f.Path), "primary", Icons.Plus);
        return Row(f.Name, UiHelpers.ShortPath(f.Path), action);
    }

    void FillDirectory()
    {
        _directory.Children.Clear();
        var q = _query;
        // An empty query lists every catalogue game; otherwise names containing it, ignoring case.
        foreach (var def in GameCatalog.All.Where(d => q == "" || d.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)))
        {
            var g = AppState.Game(def.Id);
            _directory.Children.Add(Row(def.Name, g.Path is { } p ? UiHelpers.ShortPath(p) : I18n.T("games.notFound"),
                UiHelpers.Button(I18n.T("addgame.choose"), () => Choose(def), "ghost",
                    "M22 19a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h5l2 3h9a2 2 0 0 1 2 2z")));
        }
        // Store hits appear only while searching, at most 20, built-in ones excluded, and lead
        // only to the store page.
        if (q != "")
            foreach (var d in SteamCatalog.Search(q, 20).Where(d => !GameDirectory.IsBuiltin(d)))
                _directory.Children.Add(Row(d.Name, I18n.T("addgame.unsupported"),
                    UiHelpers.Button(I18n.T("addgame.store"), () => SteamLibrary.StorePage(d.SteamAppId), "ghost")));
        // Neither catalogue games nor store hits: a single empty-list note.
        if (_directory.Children.Count == 0) _directory.Children.Add(UiHelpers.Text(I18n.T("library.empty"), "muted"));
    }

    static Control Row(string name, string detail, Control action)
    {
        var row = new DockPanel();
        // The action is docked right and added first, so the text column added last fills the
        // remaining width.
        DockPanel.SetDock(action, Dock.Right);
        action.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(action);
        row.Children.Add(UiHelpers.Col(3, UiHelpers.Text(name, "h3"), UiHelpers.Text(detail, "small muted")));
        return UiHelpers.Card(row, 12);
    }

    static async void Choose(GameDef def)
    {
        // A closed window or a cancelled picker adds nothing.
        if (MainWindow.Current is { } w && await w.PickFolder(I18n.T("addgame.choose.title", ("game", def.Name))) is { } folder)
            Add(def, folder);
    }

    /// <summary>Uses the folder for the game, marks it new and opens its page.</summary>
    static void Add(GameDef def, string folder)
    {
        // The path is set before the notify and navigation, so the game page opens with the folder
        // already stored.
        AppState.Game(def.Id).SetPath(folder);
        NewGames.Mark(def.Id);
        AppState.Notify();
        MainWindow.Current?.Toast(I18n.T("addgame.done", ("game", def.Name)));
        MainWindow.Current?.Navigate(() => new GamePage(def.Id));
    }
}
