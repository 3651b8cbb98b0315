/*
 * Lists the catalogue's games that are not hidden, narrowed by the search text and sorted found
 * first, then by name. Build creates the list panel and calls Fill. Search stores the trimmed
 * query and calls Fill again, so the list is rebuilt on every keystroke while the page is kept.
 * Each row is a card that opens the game's page. It carries a Play button when the game was found,
 * or otherwise a button that opens the add-game page with the name filled in.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using ModLaunch.Core;
using ModLaunch.Features;

namespace ModLaunch.Views;

/// <summary>Every game of the catalogue, found ones first; the search box filters by name.</summary>
public sealed class LibraryPage : Page
{
    string _query = "";
    StackPanel _list = new();

    public override string Title => I18n.T("library.title");
    public override string? SearchHint => I18n.T("library.search");

    /// <summary>
    /// Trimming makes a query of only spaces equal "", which Fill treats as no filter, so it shows
    /// every game that is not hidden.
    /// </summary>
    public override void Search(string text) { _query = text.Trim(); Fill(); }

    public override void Build()
    {
        _list = new StackPanel { Spacing = 8 };
        // Build makes a fresh _list before filling it, so rebuilding the page replaces the panel
        // but keeps the last query.
        Fill();
        Content = new ScrollViewer { Content = new StackPanel { Margin = new Thickness(28, 8, 28, 34), Children = { _list } }.Fit(1100) };
    }

    void Fill()
    {
        _list.Children.Clear();
        var games = AppState.Games.Where(g => !GameCollections.IsHidden(g.Def.Id)
                && (_query == "" || g.Def.Name.Contains(_query, StringComparison.CurrentCultureIgnoreCase)))
            .OrderBy(g => g.Status != Detect.Found).ThenBy(g => g.Def.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        // The empty message appears both when no game matches the query and when every game is
        // hidden.
        if (games.Count == 0) _list.Children.Add(UiHelpers.Text(I18n.T("library.empty"), "muted"));
        foreach (var g in games) _list.Children.Add(Row(g));
    }

    static Control Row(GameState g)
    {
        var art = UiHelpers.GameImage(g.Def, 120);
        art.Width = 48; art.Height = 64;
        var found = g.Status == Detect.Found;
        // The button depends on detection: a found game gets Play, and any other gets a link to
        // AddGamePage seeded with the game's name.
        var action = found
            ? UiHelpers.Button(I18n.T("games.play"), () => Actions.Play(g), "primary", Icons.Play)
            : UiHelpers.Button(I18n.T("addgame.title"), () => MainWindow.Current?.Navigate(() => new AddGamePage(g.Def.Name)), "ghost", Icons.Plus);
        var row = new DockPanel();
        DockPanel.SetDock(action, Dock.Right);
        row.Children.Add(action);
        row.Children.Add(UiHelpers.Row(14,
            new Border { CornerRadius = new CornerRadius(6), ClipToBounds = true, Child = art },
            UiHelpers.Col(4, UiHelpers.Text(g.Def.Name, "h3"),
                UiHelpers.Text(found ? UiHelpers.ShortPath(g.Path!) : I18n.T("games.notFound"), "small muted"))));
        var card = UiHelpers.Card(row, 10);
        StoreKit.OnClick(card, () => MainWindow.Current?.Navigate(() => new GamePage(g.Def.Id)));
        return card;
    }
}
