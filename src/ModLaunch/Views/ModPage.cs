/*
 * Shows one catalogue mod for a game: a header with stats and an Install, Update or Installed
 * state, its tags and description, then details loaded over the network. The _about panel outlives
 * each Build and Load refills it with readme blocks and required mods.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ModLaunch.Core;
using ModLaunch.Mods;
using ModLaunch.Sources;

namespace ModLaunch.Views;

/// <summary>One catalogue mod of a game: its head, Install or Update, its readme and the mods it needs.</summary>
public sealed class ModPage(string gameId, ModInfo mod, string tab) : Page
{
    /// <summary>
    /// Kept across Builds so Load always writes into the panel the current tree shows.
    /// </summary>
    readonly StackPanel _about = new() { Spacing = 8 };

    public override string Title => mod.Name;
    public override string? GameId => gameId;

    public override void Build()
    {
        var g = AppState.Game(gameId);
        var installed = g.Registry?.Get(mod.Id);
        // Checked in order: a loader mod the game already has shows Installed; a mod absent from
        // the registry gets Install; a registry version that Versions.Same matches shows
        // Installed; anything else, such as 1.2 installed against 1.3, gets Update.
        Control action = Installer.IsLoader(g.Def, mod.Id) && g.LoaderInstalled ? StoreKit.Pill(I18n.T("mods.installed"), UiHelpers.Res("Good"))
            : installed is null
            ? UiHelpers.Button(I18n.T("mods.install"), async () => { await Actions.InstallQueue(g, mod.Name, [(mod, null)]); Build(); }, "primary", Icons.Download)
            : Versions.Same(installed.Str("version"), mod.Version)
                ? StoreKit.Pill(I18n.T("mods.installed"), UiHelpers.Res("Good"))
                : UiHelpers.Button(I18n.T("mods.update", ("version", mod.Version)), async () => { await Actions.InstallQueue(g, mod.Name, [(mod, null)]); Build(); }, "primary", Icons.Download);
        var buttons = UiHelpers.Row(8, action);
        if (mod.Url is { } url) buttons.Children.Add(UiHelpers.Button(I18n.T("mods.openSite"), () => UiHelpers.OpenUrl(url), "ghost"));
        var head = UiHelpers.Row(16, UiHelpers.Thumb(mod.Icon, mod.Name, 96, 16, 192),
            UiHelpers.Col(6,
                Tags2.Title(mod.Name, 28),
                UiHelpers.Text($"{mod.Author} · {mod.Version} · {g.Def.Name}", "muted"),
                UiHelpers.Row(24, Tags2.Stat(mod.Downloads.ToString("N0", I18n.Culture), I18n.T("mods.downloadsTitle")),
                    Tags2.Stat(mod.Rating.ToString(), I18n.T("mods.rating"))),
                buttons));
        var tags = new WrapPanel();
        foreach (var c in mod.Categories) tags.Children.Add(new Border { Margin = new Thickness(0, 0, 6, 6), Child = StoreKit.Pill(c) });
        var root = new StackPanel { Spacing = 18, Margin = new Thickness(28, 8, 28, 34) }.Fit(1000);
        root.Children.Add(UiHelpers.Button("‹ " + g.Def.Name, () => MainWindow.Current?.Navigate(() => new GamePage(gameId, "catalog")), "ghost"));
        root.Children.Add(UiHelpers.Card(UiHelpers.Col(12, head, tags, UiHelpers.Text(mod.Description, "", wrap: true)), 22));
        (_about.Parent as Panel)?.Children.Remove(_about);          // the last Build's root still holds it
        root.Children.Add(_about);
        // Each Build starts a fresh Load without awaiting it, so the page appears with a
        // placeholder first.
        _ = Load(g);
        Content = new ScrollViewer { Content = root };
    }

    /// <summary>The readme and the needed mods, as they come.</summary>
    async Task Load(GameState g)
    {
        _about.Children.Clear();
        _about.Children.Add(StoreKit.Placeholder(double.NaN, 160));
        ModDetails d;
        // Network, timeout, IO, missing-key and JSON failures become the offline text with
        // Jobs.Explain's reason.
        try { d = await Details.Load(g.Def, mod.Id, mod.Source); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or KeyNotFoundException or System.Text.Json.JsonException)
        {
            _about.Children.Clear();
            _about.Children.Add(UiHelpers.Text(I18n.T("mods.offline", ("why", Jobs.Explain(e))), "muted", wrap: true));
            return;
        }
        _about.Children.Clear();
        var text = UiHelpers.Col(8);
        // Heading blocks become h2 text, list items get a bullet prefix, and any other kind is a
        // wrapped paragraph.
        foreach (var b in d.Blocks)
            text.Children.Add(b.Kind switch
            {
                "h" => UiHelpers.Text(b.Text, "h2"),
                "li" => UiHelpers.Text("•  " + b.Text, "", wrap: true),
                _ => UiHelpers.Text(b.Text, "", wrap: true),
            });
        _about.Children.Add(UiHelpers.Card(text, 22));
        if (d.Requirements.Count > 0)
        {
            _about.Children.Add(StoreKit.Header(I18n.T("mods.needs"), d.Requirements.Count.ToString()));
            foreach (var r in d.Requirements)
            {
                var card = UiHelpers.Card(UiHelpers.Row(12, UiHelpers.Thumb(r.Icon, r.Name, 36, 8),
                    UiHelpers.Col(2, UiHelpers.Text(r.Name, "h3"), UiHelpers.Text(r.Author + " · " + r.Version, "small muted"))), 10);
                card.HorizontalAlignment = HorizontalAlignment.Stretch;
                // A requirement card opens that mod's page for the same game, passing this page's
                // tab through.
                StoreKit.OnClick(card, () => MainWindow.Current?.Navigate(() => new ModPage(gameId, r, tab)));
                _about.Children.Add(card);
            }
        }
    }
}
