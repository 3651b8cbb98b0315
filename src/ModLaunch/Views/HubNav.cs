using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ModLaunch.Core;
using ModLaunch.Creator;

namespace ModLaunch.Views;

/// <summary>
/// The one creator frame. Every creator and market page is drawn inside the
/// same rail and the same head.
///
/// Two groups, both shared with Creator Hub — same labels (so the two surfaces
/// cannot drift apart), same ids, same behaviour. The fixed shell puts the page's
/// title *outside* the card (eyebrow + 26pt title in the content column), so a
/// page no longer writes its own head. `Head` builds an eyebrow
/// ("Creator Hub · …") + a 26/700 title + an optional lead, and `sell` is offered
/// from here on the shop.
/// </summary>
public static class HubNav
{
    /// <summary>Where the '🛒 Shop' rail item goes. Remembered app-wide so the
    /// shop rail points at the last tab you were in instead of always resetting
    /// to Products on a page change.</summary>
    static string? _lastShop;
    /// <summary>
    /// The fixed set of ids a MarketPage shows. "shop" is left out on purpose because it is an
    /// alias for the remembered one.
    /// </summary>
    public static bool IsMarketTab(string id) => id is "store" or "queue" or "browse" or "workshop" or "wishlist" or "authors" or "library";

    /// <summary>
    /// Every id the hub knows, in rail order. All ShopTabs share the shop-bag icon, while ShopMore
    /// rows carry their own.
    /// </summary>
    public static IEnumerable<(string Id, string Key, string Icon)> Tabs
        => Main.Append(MarketRail).Concat(Sections).Select(s => (s.Id, s.Key, s.Icon))
           .Concat(ShopTabs.Select(t => (t.Id, t.Key, "M6 2L3 6v14a2 2 0 0 0 2 2h14a2 2 0 0 0 2-2V6l-3-4z M3 6h18 M16 10a4 4 0 0 1-8 0")))
           .Concat(ShopMore);

    /// <summary>The Top Up / Earnings / Custom-commission views (now Account) are
    /// reached by their own rail rows; keyboard shortcuts and old tab ids still
    /// arrive as tabs — they open their real page rather than flipping a
    /// tab inside ShopPage.</summary>
    internal static string? AccountTab(string id) => id switch
    {
        "wallet" => "wallet",
        "studio" or "earnings" => "earnings",
        "commission" => "commission",
        _ => null,
    };

    /// <summary>Is this page one of the creator-hub family? (controls whether the Escape
    /// "back" hint shows).</summary>
    public static bool IsHub(Page page) => page is MarketPage or CreatorPage or XStudio;

    /// <summary>The market tab the persistent shop rail points at.</summary>
    public static string ShopTarget => _lastShop ?? "store";

    /// <summary>Remember the shop tab the user is in (call when showing a shop page).</summary>
    public static void Remember(string id) { if (IsMarketTab(id)) _lastShop = id; }

    /// <summary>A Creator Hub destination that survived as its own page. Old ids
    /// for workspaces, the language and ModScript X resolve to the tab that now
    /// holds them.</summary>
    internal static string CreatorTab(string id) => id switch
    {
        "projects" or "available" or "lang" or "x" => "home",
        "commands" or "modscript" or "functions" or "docs" or "console" => "x",
        "create" => "form",
        "templates" => "examples",
        _ => id,
    };

    /// <summary>Open a Creator Hub destination (market tabs are handled by the page
    /// itself; here we also cover the Creator Hub tabs, the shop, and the
    /// de-duplicated tabs — those open their standalone pages).</summary>
    public static void Open(string id, Action<string>? inPage = null)
    {
        // "shop" is not a market tab id, so it must be swapped for the remembered tab before any
        // other check. Without this it would fall through to CreatorPage.
        if (id == "shop") id = ShopTarget;
        // Account ids are tried before market ids. The self-test keeps the two sets apart, so the
        // order only decides where an old money id lands: the AccountPage.
        var account = AccountTab(id);
        if (account is not null) { MainWindow.Current?.Navigate(() => new AccountPage(account)); return; }
        if (IsMarketTab(id))
        {
            // A market page passes inPage to flip its own tab without building a new page. Creator
            // and account ids never use it.
            if (inPage is not null) inPage(id);
            else MainWindow.Current?.Navigate(() => new MarketPage(id));
            return;
        }
        // Unknown ids pass through CreatorTab unchanged, so the CreatorPage receives them as
        // given.
        MainWindow.Current?.Navigate(() => new CreatorPage(CreatorTab(id)));
    }

    private sealed record Rail(string Id, string Key, string Icon);

    /// <summary>The grouped rail. Creator Hub is the product; the shop is a
    /// right-of-centre moment; other ids are still resolved by this map so deep
    /// links and the command palette keep working.</summary>
    static readonly Rail[] Main =
    [
        new("create", "v18.hub.create", "M12 5v14 M5 12h14"),
        // One page, not two: Workspaces is a stack inside it.
        // v20.hub.projects, not bare "Workspaces": two rows with one
        // name, and rows are identified by owner's words.
        new("available", "v20.hub.projects", "M3 3h7v7H3z M14 3h7v7h-7z M3 14h7v7H3z M14 14h7v7h-7z"),
    ];

    /// <summary>
    /// Its id "shop" is resolved through ShopTarget by Open and Go; it is never a page of its own.
    /// </summary>
    static readonly Rail MarketRail = new("shop", "v20.hub.market", "M6 2L3 6v14a2 2 0 0 0 2 2h14a2 2 0 0 0 2-2V6l-3-4z M3 6h18 M16 10a4 4 0 0 1-8 0");

    static readonly Rail[] Sections = [
        new("team", "v13.hub.team", "M17 21v-2a4 4 0 0 0-4-4H5a4 4 0 0 0-4 4v2 M9 11a4 4 0 1 0 0-8 4 4 0 0 0 0 8z M23 21v-2a4 4 0 0 0-3-3.87 M16 3.13a4 4 0 0 1 0 7.75"),
    ];

    /// <summary>
    /// These four stay on the bar; ShopMore rows go into the one flyout.
    /// </summary>
    static readonly (string Id, string Key)[] ShopTabs =
    [
        ("store", "v93.mk.tab.store"), ("browse", "v93.mk.tab.browse"),
        ("library", "v93.mk.tab.library"), ("wishlist", "v93.mk.tab.wishlist"),
    ];
    static readonly (string Id, string Key, string Icon)[] ShopMore =
    [
        ("workshop", "v93.mk.tab.workshop", "M12 22a10 10 0 1 0 0-20 10 10 0 0 0 0 20z M2 12h20 M12 2a15.3 15.3 0 0 1 4 10 15.3 15.3 0 0 1-4 10 15.3 15.3 0 0 1-4-10 15.3 15.3 0 0 1 4-10z"),
        ("authors", "v93.mk.tab.authors", "M17 21v-2a4 4 0 0 0-4-4H5a4 4 0 0 0-4 4v2 M9 11a4 4 0 1 0 0-8 4 4 0 0 0 0 8z M23 21v-2a4 4 0 0 0-3-3.87 M16 3.13a4 4 0 0 1 0 7.75"),
        ("queue", "v93.mk.tab.queue", "M16 3h5v5 M4 20 21 3 M21 16v5h-5 M15 15l6 6 M4 4l5 5"),
    ];

    /// <summary>Which rail row a page belongs to — drives the fixed frame's rail.</summary>
    public static string RailOf(string tab, bool creator) => !creator ? "shop" : tab switch
    {
        "form" or "create" or "examples" or "docs" or "commands" or "x" or "modscript" or "functions" or "console" => "create",
        "team" => "team",
        "models" or "codes" or "hub" => "shop",
        _ => "available",
    };

    /// <summary>The identical chrome either a market tab or a creator page renders into:
    /// the same rail, the same title, the same stat strips, the same frame
    /// padding. The body arrives as a finished control and does not repaint
    /// anything — that is the whole of the constitutional rule.</summary>
    /// <param name="current">The tab whose page this is (drives the head's tab strip).</param>
    /// <param name="rail">The rail row this page sits under — equal to <paramref name="current"/>
    /// on a page of its own, not on a stack inside another one.</param>
    public static Control Frame(string current, string rail, string title, Control body, Action<string>? inPage = null, Action? sold = null, Func<string, bool>? local = null, IReadOnlyList<Control>? sub = null, Control? action = null, string? lead = null, Control? top = null)
    {
        // Only market ids are stored, so a creator page framed here leaves the shop target
        // unchanged.
        Remember(current);

        // The content column stops growing at 1640 wide.
        var stack = new StackPanel { Spacing = 20, Margin = new(32, 22, 32, 40), MaxWidth = 1640 };
        if (top is not null) stack.Children.Add(top);
        stack.Children.Add(Head(current, rail, title, lead, inPage, sold, sub, action));
        stack.Children.Add(body);

        // With horizontal scrolling off, the stack is measured to the column width, so content
        // wraps instead of running wide.
        var scroll = new ScrollViewer { Content = stack, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        // The rail column sizes to its fixed 224 width, and the scroller takes the rest.
        var host = new Grid { ColumnDefinitions = new("Auto,*") };
        host.Children.Add(RailPanel(rail, inPage, local));
        Grid.SetColumn(scroll, 1);
        host.Children.Add(scroll);
        var frame = new Panel();
        frame.Classes.Add("hub-space");
        // The Blueprint is added before the grid so it draws underneath it.
        frame.Children.Add(new HubLook.Blueprint());
        frame.Children.Add(host);   // the grid takes the full canvas
        HubLook.Scope(frame);   // one coat for the whole page
        return frame;
    }

    /// <summary>The fixed menu. "Shop" goes wherever you were in the shop; a
    /// page's own jumps are tried first so selling stays where it always was.</summary>
    static void Go(string rail, Action<string>? inPage, Func<string, bool>? local)
    {
        // A page's own handler gets the first try. Returning true ends the jump; a null handler
        // compares unequal to true and falls through.
        if (local?.Invoke(rail) == true) return;
        if (rail == "shop") Open(ShopTarget, inPage);
        else MainWindow.Current?.Navigate(() => new CreatorPage(CreatorTab(rail)));
    }

    /// <summary>A rail row in the launcher's own vocabulary — a 3px signature mark,
    /// the app's line icon and the label at 14.5 (13 on an indented child row),
    /// with an optional count on the right edge.</summary>
    static Button RailButton(Rail r, bool on, double indent, Action click, string? count = null)
    {
        // The mark is always placed, transparent when off, so labels stay aligned between active
        // and inactive rows. The indent widens its right margin.
        var mark = new Border { Width = 3, Height = 20, CornerRadius = new(2), Background = on ? HubLook.Signature(255) : Brushes.Transparent, Margin = new(0, 0, 10 + indent, 0) };
        var text = new TextBlock
        {
            Text = I18n.T(r.Key),
            FontSize = indent > 0 ? 13 : 14.5,
            FontWeight = on ? FontWeight.SemiBold : FontWeight.Normal,
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // Indented rows are muted unless active.
        if (indent > 0 && !on) text.Foreground = UiHelpers.Res("Muted");
        var inner = new DockPanel { LastChildFill = true };
        inner.Children.Add(mark);
        DockPanel.SetDock(mark, Dock.Left);
        // The label leads, the count takes the right edge.
        if (count is not null)
        {
            var badge = HubLook.MonoText(count, 10.5);
            DockPanel.SetDock(badge, Dock.Right);
            inner.Children.Add(badge);
        }
        inner.Children.Add(UiHelpers.Row(12, UiHelpers.Icon(r.Icon, indent > 0 ? 16 : 18, on ? HubLook.Violet : null, false), text));
        // Child rows are shorter: 34 against 46.
        var b = new Button { Classes = { "hub-rail" }, Content = inner, MinHeight = indent > 0 ? 34 : 46 };
        if (on) b.Classes.Add("active");
        b.Click += (_, _) => click();
        return b;
    }

    // ── The rail ───────────────────────────────────────────────────────────────
    /// <summary>
    /// The ModScript X block: a head that opens the workspaces, then the Main
    /// rows on an indent. The workspace row carries the number of projects.
    /// </summary>
    static Control XGroup(string current, Action<string>? inPage, Func<string, bool>? local)
    {
        // Only "create" and "available" raise the block: lighter background and border alpha 200
        // instead of 110.
        bool creatorFront = Main.Any(m => m.Id == current);
        var word = UiHelpers.Col(1,
            new TextBlock { Text = "ModScript X", FontFamily = Look.Display, FontSize = 16, FontWeight = FontWeight.Bold, LetterSpacing = -0.3 },
            HubLook.MonoText(I18n.T("v18.x.sub").ToUpper(I18n.Culture), 9, HubLook.Cyan));
        word.VerticalAlignment = VerticalAlignment.Center;
        var head = new Button { Classes = { "hub-rail" }, Content = UiHelpers.Row(11, CreatorPage.XMark(32), word), MinHeight = 54, Padding = new(8, 0, 10, 0) };
        // The head jumps to "available", which CreatorTab resolves to "home".
        head.Click += (_, _) => Go("available", inPage, local);

        var kids = new StackPanel { Spacing = 2, Margin = new(0, 6, 0, 2) };
        foreach (var m in Main)
        {
            // Each row's lambda captures its own id.
            var id = m.Id;
            // Both project lists are counted each time the rail is built. The badge appears only
            // on the "available" row and only when the sum is above zero.
            string? count = id == "available" && XProjects.List().Count + Projects.List().Count is var n && n > 0
                ? n.ToString() : null;
            kids.Children.Add(RailButton(m, id == current, 6, () => Go(id, inPage, local), count));
        }

        return new Border
        {
            Background = creatorFront ? HubLook.Raised : HubLook.Ink,
            BorderBrush = HubLook.Premium(creatorFront ? (byte)200 : (byte)110),
            BorderThickness = new(1),
            CornerRadius = new(8),
            Padding = new(5),
            Margin = new(0, 0, 0, 12),
            Child = UiHelpers.Col(0, head,
                new Border { Height = 1, Background = HubLook.Edge, Margin = new(8, 4, 8, 0) },
                kids),
        };
    }

    static Control RailPanel(string current, Action<string>? inPage, Func<string, bool>? local)
    {
        // The grouped menu. Creator Hub is the product; the shop stays the
        // right-of-centre moment.
        var wordmark = UiHelpers.Row(10, CreatorLogo.Tile(30),
            UiHelpers.Col(1, new TextBlock { Text = "Creator Hub", FontSize = 15, FontWeight = FontWeight.Bold, LetterSpacing = -0.2 },
                       HubLook.MonoText(I18n.T("v12d.rail.studio"), 10)));
        wordmark.Margin = new(6, 2, 0, 22);

        var groups = new StackPanel { Spacing = 4 };
        groups.Children.Add(XGroup(current, inPage, local));

        groups.Children.Add(RailButton(MarketRail, current == "shop", 0, () => Go("shop", inPage, local)));

        var work = UiHelpers.Col(2);
        // One team: the rail means the team the user is IN, not the team
        // at the head of the unsorted directory.
        var team = ModLaunch.Social.Teams.Mine.FirstOrDefault();
        // Membership replaces the Sections rows with the single team row; both lead to "team".
        if (team is not null)
        {
            var tag = new Border
            {
                Background = TeamLook.Brush(team.Color), CornerRadius = new(3), Padding = new(5, 1),
                Child = HubLook.MonoText(team.Tag, 10, Brushes.White),
            };
            var row = new Button { Classes = { "hub-rail" }, Content = UiHelpers.Row(8, tag,
                new TextBlock { Text = team.Name, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis }) };
            if (current == "team") row.Classes.Add("active");
            row.Click += (_, _) => Go("team", inPage, local);
            work.Children.Add(row);
        }
        else
        {
            // No team: keep the creator surfaces reachable for free creators.
            foreach (var s in Sections) { var id = s.Id; work.Children.Add(RailButton(s, id == current, 4, () => Go(id, inPage, local))); }
        }

        var dock = new DockPanel { Margin = new(12, 18, 12, 14) };
        DockPanel.SetDock(wordmark, Dock.Top); DockPanel.SetDock(work, Dock.Bottom);
        // Order matters: the wordmark docks top and the team block docks bottom, and the groups
        // are added last so the DockPanel lets them fill the space left between.
        dock.Children.Add(wordmark); dock.Children.Add(work); dock.Children.Add(groups);
        return new Border
        {
            Width = 224,
            Background = HubLook.Panel,      // a surface ON the space, not a second gradient
            BorderBrush = HubLook.Edge,      // the one hairline
            BorderThickness = new(0, 0, 1, 0),
            Child = dock,
        };
    }

    /// <summary>The page's own head, and now also the launcher's. Outside a card, an eyebrow line (TeamPage's pattern) then a
    /// 26pt title — and an action can stand beside it. It answers where you are
    /// (the tab's group), which tab ("Marketplace", "ModScript X" …), and
    /// carries the one primary action of the page (Marketplace's is Sell).</summary>
    static Control Head(string current, string rail, string title, string? lead, Action<string>? inPage, Action? sold, IReadOnlyList<Control>? sub, Control? action)
    {
        // The title reads as where you ARE — the creator tabs are
        // ModScript X, the market tabs are the shop's, never "Your workshop".
        var here = Main.Any(m => m.Id == rail)
            ? "ModScript X"
            : (Main.Concat([MarketRail]).Concat(Sections).FirstOrDefault(s => s.Id == rail) is { } g ? I18n.T(g.Key) : "");
        // The eyebrow reads "ModScript X" for a Main rail, the rail's label for the shop or team,
        // and ends after the separator when the rail is unknown.
        var text = UiHelpers.Col(4,
            HubLook.Eyebrow("Creator Hub · " + here, HubLook.Violet),
            new TextBlock { Text = title, FontFamily = Look.Display, FontSize = 26, FontWeight = FontWeight.Bold,
                LetterSpacing = -0.6, TextTrimming = TextTrimming.CharacterEllipsis });
        if (lead is not null) text.Children.Add(new TextBlock
        {
            Text = lead, FontSize = 13, Foreground = UiHelpers.Res("Muted"),
            TextWrapping = TextWrapping.Wrap, MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left,
        });
        text.VerticalAlignment = VerticalAlignment.Bottom;

        // On the shop itself the primary action is Sell.
        action ??= rail == "shop"
            ? UiHelpers.Button(I18n.T("mk.sell"), () => ListingWizard.Show(null, sold ?? MarketData.Reload), "primary",
                "M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4 M17 8l-5-5-5 5 M12 3v12")
            : null;

        var titleRow = new DockPanel();
        // The action is docked right before the text is added, so the title text is the last child
        // and takes the remaining width.
        if (action is not null) { action.VerticalAlignment = VerticalAlignment.Bottom; DockPanel.SetDock(action, Dock.Right); titleRow.Children.Add(action); }
        titleRow.Children.Add(text);
        var head = UiHelpers.Col(12, titleRow);
        // Bar returns null when it has nothing to show, so a hairline stands in and the head
        // always ends in a rule.
        if (Bar(current, rail, inPage, sub) is { } bar) head.Children.Add(bar);
        else head.Children.Add(new Border { Height = 1, Background = HubLook.Edge });
        return head;
    }

    /// <summary>The page's in-frame sub-tabs, painted inside the content column:
    /// the shop's tabs plus any tabs the page passes in.</summary>
    public static Control? Bar(string current, string rail, Action<string>? inPage = null, IReadOnlyList<Control>? sub = null)
    {
        var children = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 22 };

        // The shop's shape: Store, Browse, Library, Wishlist stay on the bar, and
        // everything else is ONE "···" flyout.
        if (rail == "shop")
        {
            foreach (var (id, key) in ShopTabs)
            {
                var label = I18n.T(key);
                // The wishlist count is appended only when there is at least one item.
                if (id == "wishlist" && MarketLocal.WishCount > 0)
                    label += $"  {MarketLocal.WishCount}";
                var b = UiHelpers.Button(label, () => Open(id, inPage), "hub-tab");
                if (current == id) b.Classes.Add("active");
                children.Children.Add(b);
            }
            // One "More ⌄" flyout holds the other shop jobs. Selling is its own
            // page now (the + New listing button), so it does not belong here.
            var here = ShopMore.FirstOrDefault(m => m.Id == current);
            // When current is not a ShopMore id, FirstOrDefault returns the default tuple, so Id
            // is null. The button then shows the generic label. Otherwise it shows the current
            // tab's name and is marked active.
            string moreLabel = here.Id is null
                ? I18n.T("v13.hub.more")
                : I18n.T(here.Key);
            // The click does nothing; the attached flyout opens the menu.
            var more = UiHelpers.Button(moreLabel + "  ▾", () => { }, "hub-tab");
            if (here.Id is not null) more.Classes.Add("active");
            var menu = new Avalonia.Controls.MenuFlyout { Placement = Avalonia.Controls.PlacementMode.BottomEdgeAlignedLeft };
            foreach (var (id, key, icon) in ShopMore)
            {
                var label = I18n.T(key);
                if (id == "wishlist" && MarketLocal.WishCount > 0)
                    label += $"  {MarketLocal.WishCount}";
                var it = new Avalonia.Controls.MenuItem
                {
                    Header = label,
                    Icon = UiHelpers.Icon(icon, 14),
                };
                it.Click += (_, _) => Open(id, inPage);
                menu.Items.Add(it);
            }
            more.Flyout = menu;
            children.Children.Add(more);
        }

        if (sub is { Count: > 0 } extra)
        {
            // The divider appears only when shop tabs come before the page's own tabs. On a
            // creator page the extra tabs start the row.
            if (children.Children.Count > 0)
                children.Children.Add(new Border { Width = 1, Height = 16, Background = HubLook.Edge, VerticalAlignment = VerticalAlignment.Center });
            foreach (var c in extra) children.Children.Add(c);
        }

        // Null tells Head to draw its own hairline instead of an empty strip.
        if (children.Children.Count == 0) return null;

        return new Border
        {
            // The white frames these came with are gone. A tab row is a
            // row of words now — a hairline under it is all that says "one strip".
            BorderBrush = HubLook.Edge, BorderThickness = new(0, 0, 0, 1),
            Child = new ScrollViewer { Content = children, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled },
        };
    }

    [SelfTest]
    static string HubNavProjectsFirst()
    {
        // _lastShop is app-wide, so the test saves it and the finally block restores it whatever
        // throws.
        var saved = _lastShop;
        try
        {
            _lastShop = null;
            if (ShopTarget != "store") throw new Exception("shop default " + ShopTarget);
            // Neither "scripts" nor "no-such-tab" is a market id, so both are ignored and
            // "authors" stays the target.
            Remember("authors"); Remember("scripts"); Remember("no-such-tab");
            if (ShopTarget != "authors") throw new Exception("shop tab not remembered");

            foreach (var (tab, creator, want) in new[]
            {
                ("home", true, "available"), ("mine", true, "available"), ("form", true, "create"), ("examples", true, "create"),
                ("x", true, "create"), ("inject", true, "available"), ("mxdev", true, "available"), ("modscript", true, "create"),
                ("docs", true, "create"), ("console", true, "create"),
                ("injects", true, "available"), ("scripts", true, "available"), ("team", true, "team"),
                ("codes", true, "shop"), ("hub", true, "shop"), ("browse", false, "shop"), ("library", false, "shop"),
            })
                if (RailOf(tab, creator) != want) throw new Exception($"rail {tab} → {RailOf(tab, creator)}");

            foreach (var (tab, want) in new[]
            {
                ("available", "home"), ("projects", "home"), ("create", "form"),
                ("templates", "examples"), ("scripts", "scripts"), ("lang", "home"), ("x", "home"), ("console", "x"),
            })
                if (CreatorTab(tab) != want) throw new Exception($"open {tab} → {CreatorTab(tab)}");

            foreach (var (current, creator, body, want) in new[]
            {
                ("home", false, "x", "home"), ("home", false, "", "home"),
                ("mine", true, "x", "home"), ("scripts", false, "x", "scripts"),
                ("team", false, "x", "home"), ("x", false, "x", "x"), ("codes", false, "x", "codes"),
                ("examples", false, "x", "examples"), ("hub", false, "x", "hub"),
            })
                if (CreatorPage.SearchTab(current, creator, body) != want)
                    throw new Exception($"search on {current} → {CreatorPage.SearchTab(current, creator, body)}");

            // The launcher now wears this rail — the same two families
            // its creator pages already wore.
            if (string.Join(",", Main.Select(m => m.Id)) != "create,available" || MarketRail.Id != "shop")
                throw new Exception("Creator Hub: ModScript X (create, available) + market");
            // A shop tab that AccountTab also maps would be sent to AccountPage by Open and never
            // reach the market.
            if (ShopTabs.Any(t => AccountTab(t.Id) is not null) || ShopMore.Any(t => AccountTab(t.Id) is not null))
                throw new Exception("money tabs are back on the market");
            // Add credits / Publisher payout / Custom-model orders retired as shop
            // rows — they open the Account page.
            foreach (var (key, want) in new[]
                {
                    ("wallet", "wallet"), ("studio", "earnings"), ("commission", "commission"),
                })
            {
                // Each money id must map to its page and must also not be a market tab, or Open's
                // order would be the only thing deciding.
                if (AccountTab(key) != want || IsMarketTab(key))
                    throw new Exception($"{key} → account {AccountTab(key)}");
            }
            if (ShopMore.Any(m => m.Id is "injects" or "codes" or "models"))
                throw new Exception("old duplicate shop pages are back");

            return "ModScript X (create, available) and the market; money tabs open the account; old tab ids land in their place";
        }
        finally { _lastShop = saved; }
    }
}
