/*
 * Builds the app's single window and keeps it in the static Current property so pages and helpers
 * can reach it. The rail and the current page sit inside a scaled layer, and the launch screen,
 * account menu, toasts, dialog and screen effects are stacked over it. Navigate makes a page from
 * a factory, builds it, and calls ShowChrome, which redraws the title, search box, rail and
 * account foot from that page. Look and state changes rebuild the current page in place, and
 * global events are unsubscribed when the window closes. Each overlay keeps at most one item at a
 * time by clearing its layer before adding.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ModLaunch.Core;
using ModLaunch.Features;

namespace ModLaunch.Views;

/// <summary>
/// The window: a rail of the top-level pages, the current page with its title and search box, toasts, a dialog
/// layer and the screen effects on top. Navigate shows a page; a look change rebuilds it.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// Set in the constructor and cleared on Closed, but only if it still points at this window.
    /// </summary>
    public static MainWindow? Current { get; private set; }

    /// <summary>The rail: each top-level page with its icon.</summary>
    static readonly (string Title, string Icon, Type Page, Func<Page> Make)[] Rail =
    [
        Entry("home.title", "M3 11l9-8 9 8 M5 9.5V21h14V9.5 M10 21v-6h4v6", () => new HomePage()),
        Entry("library.title", Icons.Grid, () => new LibraryPage()),
        Entry("addgame.title", Icons.Plus, () => new AddGamePage()),
        Entry("v14.steam.title", Icons.Layers, () => new SteamLibraryPage()),
        Entry("mc.title", Icons.Bricks, () => new MinecraftPage("")),
        Entry("v11.cm.title", "M17 21v-2a4 4 0 0 0-4-4H5a4 4 0 0 0-4 4v2 M9 11a4 4 0 1 0 0-8 4 4 0 0 0 0 8z M23 21v-2a4 4 0 0 0-3-3.87 M16 3.13a4 4 0 0 1 0 7.75", () => new CommunityPage("friends")),
        Entry("v20.hub.market", "M6 2L3 6v14a2 2 0 0 0 2 2h14a2 2 0 0 0 2-2V6l-3-4z M3 6h18 M16 10a4 4 0 0 1-8 0", () => new MarketPage("store")),
        Entry("v10.ap.title", "M13 2L3 14h9l-1 8 10-12h-9l1-8z", () => new AutopilotPage()),
        Entry("v98.nav.ai", "M12 3l1.9 5.8L20 11l-6.1 2.2L12 19l-1.9-5.8L4 11l6.1-2.2z", () => new AiBuildsPage("create")),
        Entry("h95.dl", "M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4 M7 10l5 5 5-5 M12 15V3", () => new DownloadsPage()),
        Entry("v12w.steam.title", "M12 22a10 10 0 1 0 0-20 10 10 0 0 0 0 20z M2 12h20 M12 2a15 15 0 0 1 0 20 15 15 0 0 1 0-20z", () => new SteamGamesPage()),
        Entry("creator.title", "M12 2L2 7l10 5 10-5-10-5z M2 17l10 5 10-5 M2 12l10 5 10-5", () => new CreatorPage("home")),
        Entry("settings.title", "M12 15a3 3 0 1 0 0-6 3 3 0 0 0 0 6z M19.4 15a1.7 1.7 0 0 0 .3 1.8l.1.1a2 2 0 1 1-2.8 2.8l-.1-.1a1.7 1.7 0 0 0-1.8-.3 1.7 1.7 0 0 0-1 1.5V21a2 2 0 1 1-4 0v-.1a1.7 1.7 0 0 0-1.1-1.5 1.7 1.7 0 0 0-1.8.3l-.1.1a2 2 0 1 1-2.8-2.8l.1-.1a1.7 1.7 0 0 0 .3-1.8 1.7 1.7 0 0 0-1.5-1H3a2 2 0 1 1 0-4h.1a1.7 1.7 0 0 0 1.5-1.1 1.7 1.7 0 0 0-.3-1.8l-.1-.1a2 2 0 1 1 2.8-2.8l.1.1a1.7 1.7 0 0 0 1.8.3H9a1.7 1.7 0 0 0 1-1.5V3a2 2 0 1 1 4 0v.1a1.7 1.7 0 0 0 1 1.5 1.7 1.7 0 0 0 1.8-.3l.1-.1a2 2 0 1 1 2.8 2.8l-.1.1a1.7 1.7 0 0 0-.3 1.8V9a1.7 1.7 0 0 0 1.5 1H21a2 2 0 1 1 0 4h-.1a1.7 1.7 0 0 0-1.5 1z",
            () => new SettingsPage("look")),
        Entry("account.title", "M20 21v-2a4 4 0 0 0-4-4H8a4 4 0 0 0-4 4v2 M12 11a4 4 0 1 0 0-8 4 4 0 0 0 0 8z", () => new AccountPage("profile")),
    ];

    /// <summary>
    /// Storing typeof(T) lets ShowChrome mark the active rail button by comparing it with the
    /// current page's exact runtime type. Func&lt;T&gt; converts to Func&lt;Page&gt; because T is
    /// constrained to the Page class, so covariance applies.
    /// </summary>
    static (string, string, Type, Func<Page>) Entry<T>(string title, string icon, Func<T> make) where T : Page => (title, icon, typeof(T), make);

    /// <summary>
    /// Emptied and refilled by ShowChrome on every navigation and look change.
    /// </summary>
    readonly StackPanel _rail = new() { Spacing = 4, Margin = new Thickness(10, 14) };
    readonly Border _foot = new() { Margin = new Thickness(10, 0, 10, 14) };
    readonly ContentControl _host = new();
    readonly TextBlock _title = new() { FontSize = 20, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center };
    readonly TextBox _search = new() { Width = 300, VerticalAlignment = VerticalAlignment.Center };
    readonly StackPanel _toasts = new() { Spacing = 8, Margin = new Thickness(20), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom };
    /// <summary>
    /// Stays hidden until Dialog fills it, and CloseDialog hides and empties it again.
    /// </summary>
    readonly Panel _dialogLayer = new() { IsVisible = false };
    /// <summary>
    /// Always visible, but empty, and so invisible, until ShowLaunch adds a screen.
    /// </summary>
    readonly Panel _launchLayer = new();
    readonly Panel _accountLayer = new() { IsVisible = false };
    readonly Border _aside = new() { Width = 260, IsVisible = false, BorderThickness = new Thickness(1, 0, 0, 0), Padding = new Thickness(16) };
    /// <summary>
    /// Never takes pointer input. It only tints the area behind the scaled content with the brush
    /// from Backdrop.
    /// </summary>
    readonly Border _backdrop = new() { IsHitTestVisible = false };
    /// <summary>
    /// Only what is inside this control follows Look.Scale. The layers above it in Content, such as
    /// toasts and dialogs, are drawn at their normal size.
    /// </summary>
    readonly LayoutTransformControl _scaled = new();
    public Page? CurrentPage { get; private set; }

    public MainWindow()
    {
        // Set before anything else so that pages built further down, through Navigate, can already
        // reach MainWindow.Current.
        Current = this;
        Title = "ModLaunch";
        Width = 1440; Height = 900; MinWidth = 960; MinHeight = 620;

        var top = new DockPanel { Margin = new Thickness(28, 16, 28, 8) };
        // In a DockPanel the last child fills the remaining space by default. The search box docks
        // right and the title, added last, takes the rest.
        DockPanel.SetDock(_search, Dock.Right);
        top.Children.Add(_search);
        top.Children.Add(_title);
        // Every text change goes to the current page. Navigate clears the box after switching
        // pages, so a new page receives Search("") whenever the box held text.
        _search.TextChanged += (_, _) => CurrentPage?.Search(_search.Text ?? "");

        var main = new DockPanel();
        var rail = new Border { Background = UiHelpers.Res("Rail"), BorderBrush = UiHelpers.Res("Line"), BorderThickness = new Thickness(0, 0, 1, 0), Child = new DockPanel { Children = { _foot, _rail } }, Width = 200 };
        DockPanel.SetDock(_foot, Dock.Bottom);
        DockPanel.SetDock(rail, Dock.Left);
        DockPanel.SetDock(top, Dock.Top);
        // Docking order fixes the layout: the rail on the left, the optional side panel on the
        // right, the title bar across the top, and _host, added last, fills the middle.
        DockPanel.SetDock(_aside, Dock.Right);
        main.Children.Add(rail);
        main.Children.Add(_aside);
        main.Children.Add(top);
        main.Children.Add(_host);
        _scaled.Child = main;

        // Later children draw above earlier ones. From the bottom up, the order is background,
        // backdrop, the scaled content, launch screen, account menu, toasts, dialog and screen
        // effects.
        Content = new Panel
        {
            Children =
            {
                new Border { Background = UiHelpers.Res("Bg") },
                _backdrop,
                _scaled,
                _launchLayer,
                _accountLayer,
                _toasts,
                _dialogLayer,
                new ScreenFx(),
            }
        };
        SmoothScroll.Attach(this);
        KeyDown += (_, e) =>
        {
            // Escape closes only an open dialog, not the account menu. Ctrl+K opens the command
            // palette and marks the key as handled.
            if (e.Key == Key.Escape && _dialogLayer.IsVisible) CloseDialog();
            else if (e.Key == Key.K && e.KeyModifiers.HasFlag(KeyModifiers.Control)) { CommandPalette(); e.Handled = true; }
        };
        // These are static events, so the Closed handler unsubscribes every one of them; without
        // that, the closed window would keep receiving them.
        Look.Changed += OnLook;
        AppState.Changed += OnState;
        Jobs.Finished += OnJob;
        Features.Launcher.Exited += OnExit;
        // Closing also stops every Minecraft host this app runs.
        Closed += (_, _) => { if (Current == this) Current = null; Look.Changed -= OnLook; AppState.Changed -= OnState; Jobs.Finished -= OnJob; Features.Launcher.Exited -= OnExit; Minecraft.McHost.StopAll(); };
        // Inject.Recover and then Inject.Harden run before the first page is shown.
        Inject.Recover();
        Inject.Harden();
        if (Social.Account.SignedIn) CloudFlow.OnAccount();
        // CurrentPage is still null here, so OnLook only applies the font, scale and backdrop
        // without building a page. Navigate then builds the first rail entry under that look.
        OnLook();
        Navigate(Rail[0].Make);
        ProfilePage.AnnounceNew();
        WhatsNew.OnStart();
    }

    /// <summary>A finished install may change the setup the cloud keeps.</summary>
    static void OnJob(Job _) => CloudFlow.PushSoon();

    /// <summary>A game closed: what this session injected comes out once it has really stopped.</summary>
    static void OnExit(string id, bool counted, long ms)
    {
        // Only a game id found in the catalogue leads to the after-exit step. The returned task is
        // not awaited, so this handler returns at once.
        if (GameCatalog.ById(id) is { } def) _ = Inject.AfterExit(def, TimeSpan.FromMilliseconds(ms));
        // Queued onto the UI thread rather than run inline inside the event.
        Dispatcher.UIThread.Post(ProfilePage.AnnounceNew);
    }

    /// <summary>The games changed, maybe from a background job: recompose on the UI thread.</summary>
    void OnState() => Dispatcher.UIThread.Post(OnLook);

    void OnLook()
    {
        FontFamily = Look.Display;
        Foreground = UiHelpers.Res("Text");
        // Scales width and height alike. For example, a Look.Scale of 1.25 draws the rail and page
        // 25% larger.
        _scaled.LayoutTransform = new ScaleTransform(Look.Scale, Look.Scale);
        _backdrop.Background = Backdrop(Settings.Data.Str("backdrop"));
        // Before the first Navigate there is no page to rebuild. Afterwards the page is rebuilt
        // and ShowChrome runs again so the title and rail texts pick up the new look too.
        if (CurrentPage is not null)
        {
            CurrentPage.Build();
            ShowChrome();
        }
    }

    /// <summary>The layer over the background colour that the look's backdrop names.</summary>
    static IBrush? Backdrop(string? name)
    {
        var accent = Color.Parse(Look.Accent);
        // Any name other than soft, aurora or grid, including null, gives no brush, leaving only
        // the plain background colour.
        return name switch
        {
            "soft" => new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops = { new GradientStop(Color.FromArgb(40, accent.R, accent.G, accent.B), 0), new GradientStop(Colors.Transparent, 0.6) }
            },
            "aurora" => new RadialGradientBrush
            {
                Center = new RelativePoint(0.8, 0, RelativeUnit.Relative), GradientOrigin = new RelativePoint(0.8, 0, RelativeUnit.Relative),
                RadiusX = new RelativeScalar(0.9, RelativeUnit.Relative), RadiusY = new RelativeScalar(0.9, RelativeUnit.Relative),
                GradientStops = { new GradientStop(Color.FromArgb(70, accent.R, accent.G, accent.B), 0), new GradientStop(Colors.Transparent, 1) }
            },
            "grid" => new DrawingBrush(new GeometryDrawing
            {
                Geometry = Geometry.Parse("M0,0 L32,0 M0,0 L0,32"),
                Pen = new Pen(new SolidColorBrush(Color.FromArgb(28, accent.R, accent.G, accent.B)), 1)
            })
            {
                // Each 32×32 pixel tile draws only its top and left edge, so tiling repeats them
                // into grid lines every 32 pixels.
                TileMode = TileMode.Tile, DestinationRect = new RelativeRect(0, 0, 32, 32, RelativeUnit.Absolute),
                SourceRect = new RelativeRect(0, 0, 32, 32, RelativeUnit.Absolute)
            },
            _ => null
        };
    }

    /// <summary>Creates the page, builds it and shows it.</summary>
    public void Navigate(Func<Page> make)
    {
        // The page is built before it becomes CurrentPage, so handlers that read CurrentPage never
        // see one that is not yet built.
        var page = make();
        page.Build();
        page.Shown = true;
        CurrentPage = page;
        _host.Content = page;
        // Clearing the box after CurrentPage changes sends any Search("") to the new page, not the
        // old one.
        _search.Text = "";
        ShowChrome();
    }

    void ShowChrome()
    {
        // Callable only once a page exists. Navigate sets one first, and OnLook checks for null
        // before calling.
        var page = CurrentPage!;
        _title.Text = page.Title;
        // A page whose SearchHint is null hides the search box. Its watermark is then null as
        // well.
        _search.IsVisible = page.SearchHint is not null;
        _search.Watermark = page.SearchHint;
        _rail.Children.Clear();
        _rail.Children.Add(new TextBlock { Text = "ModLaunch", FontSize = 18, FontWeight = FontWeight.Bold, Margin = new Thickness(8, 0, 0, 14), Foreground = UiHelpers.Res("Brand2") });
        foreach (var (title, icon, type, make) in Rail)
        {
            var b = UiHelpers.Button(I18n.T(title), () => Navigate(make), "rail", icon);
            // The exact type must match, so a page that no rail entry makes, such as GamePage,
            // lights no rail button.
            if (type == page.GetType()) b.Classes.Add("active");
            _rail.Children.Add(b);
        }
        // ShowChrome always finishes by rebuilding the account foot too.
        RefreshAccount();
    }

    /// <summary>The rail's foot: the avatar in the frame worn and the name, opening the profile; the account menu and the
    /// side panel beside them.</summary>
    public void RefreshAccount()
    {
        var name = ProfileKit.PlayerName();
        var who = UiHelpers.Row(10, ProfileKit.Avatar(name, 34), new TextBlock { Text = name, FontWeight = FontWeight.SemiBold, MaxWidth = 90,
            TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
        StoreKit.OnClick(who, () => Navigate(() => new ProfilePage("achievements")));
        var menu = UiHelpers.Button("", OpenAccountPanel, "icon ghost", "M6 9l6 6 6-6", I18n.T("aside.account"));
        var aside = UiHelpers.Button("", ToggleAside, "icon ghost", "M3 3h18v18H3z M15 3v18", I18n.T("aside.toggle"));
        var foot = new DockPanel();
        DockPanel.SetDock(aside, Dock.Right);
        // Both buttons dock right in the order added, so the side-panel button sits at the far
        // edge, the menu button to its left, and the name fills what is left.
        DockPanel.SetDock(menu, Dock.Right);
        foot.Children.Add(aside);
        foot.Children.Add(menu);
        foot.Children.Add(who);
        _foot.Child = foot;
        // If the side panel is open it is rebuilt too, so it shows the same name as the foot.
        if (_aside.IsVisible) _aside.Child = Aside();
    }

    /// <summary>The account menu over the rail's foot: the profile, the account, signing in or out.</summary>
    public void OpenAccountPanel()
    {
        // Each item closes the menu before running its action, so the menu is gone before the
        // action navigates or refreshes anything.
        Button Item(string key, string icon, Action go) =>
            UiHelpers.Button(I18n.T(key), () => { CloseAccountPanel(); go(); }, "rail", icon);
        var signedIn = Social.Account.SignedIn;
        var card = UiHelpers.Card(UiHelpers.Col(2,
            Item("v99.profile", Icons.Trophy, () => Navigate(() => new ProfilePage("achievements"))),
            Item("account.title", "M20 21v-2a4 4 0 0 0-4-4H8a4 4 0 0 0-4 4v2 M12 11a4 4 0 1 0 0-8 4 4 0 0 0 0 8z", () => Navigate(() => new AccountPage("profile"))),
            signedIn
                ? Item("account.signOut", "M9 21H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h4 M16 17l5-5-5-5 M21 12H9", () => { Social.Account.SignOut(); RefreshAccount(); CurrentPage?.Build(); })
                : Item("aside.login", "M15 3h4a2 2 0 0 1 2 2v14a2 2 0 0 1-2 2h-4 M10 17l5-5-5-5 M15 12H3", () => Navigate(() => new AccountPage("profile")))), 8);
        card.Width = 220;
        card.Background = UiHelpers.Res("Surface");
        card.HorizontalAlignment = HorizontalAlignment.Left;
        card.VerticalAlignment = VerticalAlignment.Bottom;
        // The bottom margin of 64 lifts the card above the rail's foot. The left margin lines it
        // up with the rail.
        card.Margin = new Thickness(12, 0, 0, 64);
        // A transparent brush, unlike no brush, makes the shade receive pointer presses, so a
        // click anywhere outside the card closes the menu.
        var shade = new Border { Background = Brushes.Transparent };
        shade.PointerPressed += (_, _) => CloseAccountPanel();
        // Clearing first means opening the menu again replaces it instead of stacking a second
        // card.
        _accountLayer.Children.Clear();
        _accountLayer.Children.Add(shade);
        _accountLayer.Children.Add(card);
        _accountLayer.IsVisible = true;
    }

    public void CloseAccountPanel()
    {
        _accountLayer.IsVisible = false;
        _accountLayer.Children.Clear();
    }

    /// <summary>The side panel at the window's right edge: who is signed in (or signing in) and the friends online.</summary>
    public void ToggleAside()
    {
        _aside.IsVisible = !_aside.IsVisible;
        // Brushes are read again on every toggle, so a look change made while the panel was closed
        // shows when it next opens.
        _aside.Background = UiHelpers.Res("Rail");
        _aside.BorderBrush = UiHelpers.Res("Line");
        _aside.Child = _aside.IsVisible ? Aside() : null;
    }

    static Control Aside()
    {
        var name = ProfileKit.PlayerName();
        var col = UiHelpers.Col(12, UiHelpers.Row(10, ProfileKit.Avatar(name, 40), UiHelpers.Col(2, UiHelpers.Text(name, "h3"), ProfileKit.Title(null, 11))));
        if (!Social.Account.SignedIn)
            col.Children.Add(UiHelpers.Button(I18n.T("aside.login"), () => Current?.Navigate(() => new AccountPage("profile")), "primary"));
        // Any friend state other than "offline" counts as online. "playing" shows the game's name
        // with a Brand2 dot, and every other state shows the online-now text with a Good dot.
        var online = Social.Friends.View().Friends.Where(f => f.State != "offline").ToList();
        col.Children.Add(Tags2.Eyebrow(I18n.T("aside.online", ("n", online.Count)), UiHelpers.Res("Muted")));
        // With nobody online, the heading reads zero and the none message appears under it.
        if (online.Count == 0) col.Children.Add(UiHelpers.Text(I18n.T("aside.none"), "small muted", wrap: true));
        foreach (var f in online)
            col.Children.Add(UiHelpers.Row(8, UiHelpers.Dot(UiHelpers.Res(f.State == "playing" ? "Brand2" : "Good"), 8),
                UiHelpers.Col(1, UiHelpers.Text(f.Name, ""), UiHelpers.Text(f.State == "playing" ? f.GameName : I18n.T("aside.onlineNow"), "small muted"))));
        return col;
    }

    /// <summary>The catalogue's games, found ones first, the last played first among them.</summary>
    public static List<GameState> OrderedGames() =>
    [
        .. AppState.Games.OrderBy(g => g.Status != Detect.Found).ThenByDescending(g => PlayTime.Get(g.Def.Id).LastPlayed)
            .ThenBy(g => g.Def.Name, StringComparer.CurrentCultureIgnoreCase),
    ];

    /// <summary>The downloads page: what is installing now and what was lately.</summary>
    public void OpenDownloads() => Navigate(() => new DownloadsPage());

    public void Toast(string text, bool error = false)
    {
        var t = new Border
        {
            Background = UiHelpers.Res("Surface3"), BorderBrush = UiHelpers.Res(error ? "Bad" : "Line"), BorderThickness = new Thickness(1),
            CornerRadius = Look.CornerRadius, Padding = new Thickness(14, 10), MaxWidth = 420,
            Child = new DockPanel { Children = { new Border { Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center, Child = UiHelpers.Dot(UiHelpers.Res(error ? "Bad" : "Good"), 8) }, UiHelpers.Text(text, "", null, null, true) } }
        };
        // New toasts are added at the end of a stack that sits at the bottom right, so the newest
        // appears lowest.
        _toasts.Children.Add(t);
        // Each toast has its own one-shot timer: 6 seconds for errors and 3.5 seconds otherwise,
        // counted from when it was added.
        DispatcherTimer.RunOnce(() => _toasts.Children.Remove(t), TimeSpan.FromSeconds(error ? 6 : 3.5));
    }

    /// <summary>
    /// The default dialog width is 480.
    /// </summary>
    public void Dialog(string title, Control body, params Control[] buttons) => Dialog(title, body, 480, buttons);

    /// <summary>A modal card over a dimmed window; with no buttons of its own it gets a Close button.</summary>
    public void Dialog(string title, Control body, double width, params Control[] buttons)
    {
        // A dialog given no buttons always gets a Close button, so there is a way out by mouse as
        // well as by Escape.
        if (buttons.Length == 0) buttons = [UiHelpers.Button(I18n.T("common.close"), CloseDialog, "ghost")];
        var row = UiHelpers.Row(8, buttons);
        row.HorizontalAlignment = HorizontalAlignment.Right;
        var card = UiHelpers.Card(UiHelpers.Col(16, UiHelpers.Text(title, "h2"), body, row), 22);
        card.Width = width;
        card.HorizontalAlignment = HorizontalAlignment.Center;
        card.VerticalAlignment = VerticalAlignment.Center;
        card.Background = UiHelpers.Res("Surface");
        // Only one dialog exists at a time, and a new call replaces the one already showing.
        _dialogLayer.Children.Clear();
        // The dim layer has a background, so it catches clicks and blocks the window beneath. It
        // has no click handler, so clicking it does not close the dialog.
        _dialogLayer.Children.Add(new Border { Background = new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)) });
        _dialogLayer.Children.Add(card);
        _dialogLayer.IsVisible = true;
    }

    /// <summary>Ctrl+K: one box that finds a page, a Creator Hub tab, a project or the quick backup by what it says.</summary>
    public void CommandPalette()
    {
        var commands = new List<(string Text, string Icon, Action Run)>();
        // Commands are collected in this order: rail pages, Creator Hub tabs, both kinds of
        // projects, the quick backup and what's new. The order decides which come first among the
        // matches.
        foreach (var (title, icon, _, make) in Rail) commands.Add((I18n.T(title), icon, () => Navigate(make)));
        foreach (var (id, key, icon) in HubNav.Tabs) commands.Add(("Creator Hub · " + I18n.T(key), icon, () => HubNav.Open(id)));
        foreach (var p in Creator.Projects.List())
            commands.Add((I18n.T("cmd.project", ("name", p.Name)), Icons.Bricks, () => Navigate(() => new CreatorPage("mine", p.Id))));
        foreach (var p in Creator.XProjects.List())
            commands.Add((I18n.T("cmd.project", ("name", p.Name)), Icons.Bricks, () => Navigate(() => new XStudio(p.Id, "files", "problems"))));
        commands.Add((I18n.T("cmd.backup"), "M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4 M17 8l-5-5-5 5 M12 3v12", BackupPanel.Quick));
        commands.Add((I18n.T("whatsnew.title", ("version", Http.Version)), "M12 2l3 7h7l-5.5 4.5 2 7.5-6.5-4.5-6.5 4.5 2-7.5L2 9h7z", WhatsNew.Show));

        var box = new TextBox { Watermark = I18n.T("cmd.hint") };
        var list = UiHelpers.Col(2);
        List<(string Text, string Icon, Action Run)> shown = [];
        // The dialog closes before the command runs, so a command that opens its own dialog is not
        // wiped by CloseDialog afterwards.
        void Run((string Text, string Icon, Action Run) c) { CloseDialog(); c.Run(); }
        void Fill()
        {
            // Every word must appear somewhere in the text, in any order and ignoring case. For
            // example, "hub set" matches a text containing both "Hub" and "Set...". An empty box
            // has no words, so All is true for every command.
            var words = (box.Text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // At most 12 matches are listed. With an empty box these are the first 12 commands
            // collected.
            shown = [.. commands.Where(c => words.All(w => c.Text.Contains(w, StringComparison.CurrentCultureIgnoreCase))).Take(12)];
            list.Children.Clear();
            foreach (var c in shown)
            {
                var row = new Button
                {
                    Classes = { "ghost" }, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left,
                    Content = UiHelpers.Row(10, UiHelpers.Icon(c.Icon, 15), new TextBlock { Text = c.Text }),
                };
                row.Click += (_, _) => Run(c);
                list.Children.Add(row);
            }
            if (shown.Count == 0) list.Children.Add(UiHelpers.Text(I18n.T("cmd.none"), "muted"));
        }
        box.TextChanged += (_, _) => Fill();
        // Enter runs the top match. With no match, it does nothing.
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter && shown.Count > 0) Run(shown[0]); };
        Fill();
        // The palette passes no buttons, so Dialog adds its Close button under the list.
        Dialog(I18n.T("cmd.title"), UiHelpers.Col(10, box, new ScrollViewer { Content = list, MaxHeight = 420 }), 560);
        // Focus is posted rather than set at once, letting the newly added box be attached and
        // laid out before it takes focus.
        Dispatcher.UIThread.Post(() => box.Focus());
    }

    public void CloseDialog()
    {
        _dialogLayer.IsVisible = false;
        _dialogLayer.Children.Clear();
    }

    /// <summary>The launch screen for this game over the window, with these steps (by default those of a plain Play).</summary>
    public LaunchScreen ShowLaunch(GameState g, IEnumerable<string>? steps = null)
    {
        // With no steps given, the default is a plain, non-vanilla Play using the current
        // clean-boot and Autopilot settings.
        var screen = new LaunchScreen(g, steps ?? LaunchScreen.StepsFor(false, CleanBoot.On, Autopilot.BeforePlay));
        // A new launch screen replaces any one already showing.
        _launchLayer.Children.Clear();
        _launchLayer.Children.Add(screen);
        return screen;
    }

    /// <summary>Takes the launch screen away; given one, only if it is still that one.</summary>
    public void HideLaunch(LaunchScreen? screen = null)
    {
        // With no argument the layer is always cleared. With a screen, the layer is cleared only
        // if that screen is still there, so cleanup from an earlier launch cannot remove a newer
        // launch's screen.
        if (screen is null || _launchLayer.Children.Contains(screen)) _launchLayer.Children.Clear();
    }

    public void Quit()
    {
        // Under the classic desktop lifetime the whole app shuts down. Otherwise only this window
        // closes.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) desktop.Shutdown();
        else Close();
    }

    public async Task<string?> PickFolder(string title)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = title, AllowMultiple = false });
        // Returns null when the user cancels and picks nothing, or when the chosen folder has no
        // local path.
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    public async Task<string?> PickSaveFile(string title, string suggestedName)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions { Title = title, SuggestedFileName = suggestedName });
        // Returns null when the dialog is cancelled, or when the chosen file has no local path.
        return file?.TryGetLocalPath();
    }
}
