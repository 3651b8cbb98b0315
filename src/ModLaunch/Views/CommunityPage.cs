/*
 * Builds the community page, which has three tabs: friends, a board of shared game servers, and
 * Minecraft servers hosted on this machine. Each Build call throws away the whole visual tree and
 * recreates it from the static Friends, Social.Servers and McHost services. Instance and static
 * fields keep what must survive a rebuild: the tab, typed text, focus, the chosen host and the
 * scroll offset. Service change events are posted to the UI thread and either rebuild the page or,
 * on the host tab, compare a state key so that only the player count or console text is refreshed.
 * Static dialogs create, edit, publish and join servers, and a demo routine stages fixed data for
 * screenshots.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Net.Http;
using System.Text.RegularExpressions;
using AvaloniaEdit.Utils;
using ModLaunch.Core;
using ModLaunch.Features;
using ModLaunch.Games;
using ModLaunch.Minecraft;
using ModLaunch.Mods;
using ModLaunch.Social;

namespace ModLaunch.Views;

/// <summary>Друзья и серверные сборки.</summary>
public sealed partial class CommunityPage : Page
{
    /// <summary>
    /// A comma-separated family list lets Avalonia fall back to the next installed monospace font.
    /// It is used for friend codes, addresses, the console and the command box, so their characters
    /// line up.
    /// </summary>
    private static readonly FontFamily Mono = new("Cascadia Mono, Consolas, JetBrains Mono, DejaVu Sans Mono, monospace");
    /// <summary>
    /// Reloads the server board every two minutes. It runs only between attach and detach, and its
    /// tick handler skips the reload when signed out or in demo mode.
    /// </summary>
    private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromMinutes(2) };
    /// <summary>
    /// Holds one of "friends", "servers" or "host". The constructor normalizes the value, the tab
    /// buttons change it, and every live-update handler checks it before rebuilding.
    /// </summary>
    private string _tab;
    /// <summary>
    /// The friend code returned by Load. It stays null until the first successful load, and
    /// FriendsTab then falls back to the code in the friends view.
    /// </summary>
    private string _code;
    /// <summary>
    /// The explained error of the last failed friends load, shown as a warning notice. Load resets
    /// it to null when the code and friend list both load.
    /// </summary>
    private string _friendsError;
    /// <summary>
    /// The explained error of the last failed board load. LoadBoard sets it to null after a
    /// successful list call.
    /// </summary>
    private string _boardError;
    /// <summary>
    /// True while Load runs. Empty lists then show a loading text instead of an empty-state text,
    /// and the friends refresh button is disabled.
    /// </summary>
    private bool _loading;

    /// <summary>tab — вкладка при открытии: friends, servers или host.</summary>
    public CommunityPage(string tab = "friends")
    {
        // Any other value, null included, falls back to "friends", so the tab switch in Build
        // always meets a known id.
        _tab = tab is "servers" or "host" ? tab : "friends";
        // The tick starts LoadBoard without awaiting it. LoadBoard calls Build itself only when
        // the list call fails with one of the exceptions it catches.
        _refresh.Tick += (_, _) => { if (SignedIn && !Program.Demo) LoadBoard(); };
        // Each += here is matched by a -= in the detach handler, so a page that has left the
        // window stops receiving service events and stops its timers.
        AttachedToVisualTree += (_, _) => {
            Friends.Changed += OnFriends;
            Social.Servers.Changed += OnServers;
            Minecraft.McHost.Changed += OnHost;
            _refresh.Start();
            // The discarded task lets the handler return at once. Load rebuilds the page itself
            // when it finishes.
            if (SignedIn && !Program.Demo) _ = Load();
        };
        DetachedFromVisualTree += (_, _) => {
            Friends.Changed -= OnFriends;
            Social.Servers.Changed -= OnServers;
            Minecraft.McHost.Changed -= OnHost;
            _refresh.Stop();
            // This also stops the console timer and drops the line subscription of a running host,
            // which are not tied to the tab timer.
            DetachConsole();
        };
    }

    /// <summary>Вкладка прошлой отрисовки: прокрутку сохраняем только в ней же.</summary>
    private string _shownTab = "";
    /// <summary>
    /// The friend code typed into the add box. It is written on every text change so that a
    /// rebuild, for example one triggered by a friend coming online, does not wipe half-typed
    /// input.
    /// </summary>
    private string _addCode = "";
    /// <summary>
    /// Records whether the add box had focus, so the box created by the next rebuild can take focus
    /// back with the caret at the end.
    /// </summary>
    private bool _addFocused;
    /// <summary>
    /// Static so that SelectHost can choose a host before the page exists. Host() falls back to the
    /// first host when this id is missing or stale, then writes the chosen id back here.
    /// </summary>
    private static string _hostId;
    /// <summary>
    /// The FriendsBoardKey value from the last friends render. OnServers compares against it so
    /// board refreshes that change nothing visible on the friends tab cause no rebuild.
    /// </summary>
    private string _friendsKey = "";
    /// <summary>
    /// The HostKey value from the last host render. It is empty when there are no hosts, so any
    /// later host list differs from it and forces a rebuild.
    /// </summary>
    private string _hostKey = "";
    /// <summary>
    /// Text typed into the console command box, kept across rebuilds like the friend code.
    /// </summary>
    private string _command = "";
    /// <summary>
    /// Download jobs started by StartHost, keyed by host id. Entries are overwritten on the next
    /// start and never removed here. Preparing only asks whether the stored job is still active.
    /// </summary>
    private static readonly Dictionary<string, Job> _hostJobs = [];

    // Консоль хоста: только подрезка вывода и своя прокрутка, без полной перерисовки.
    private McHostRun _consoleRun;
    /// <summary>
    /// The console text block of the most recent ConsoleCard. FlushConsole writes into it, so each
    /// rebuild must replace it together with _consoleScroll.
    /// </summary>
    private SelectableTextBlock _console;
    private ScrollViewer _consoleScroll;
    private TextBlock _hostPlayers;
    /// <summary>
    /// Set by the line event and cleared by the timer tick. It is volatile so a write from
    /// whichever thread raises the line event is seen by the UI-thread reader.
    /// </summary>
    private volatile bool _consoleDirty;
    /// <summary>
    /// Created lazily by AttachConsole and reused by later attaches. DetachConsole stops it but
    /// keeps the instance.
    /// </summary>
    private DispatcherTimer _consoleTimer;

    public override string Title => I18n.T("v11.cm.title");
    /// <summary>
    /// This calls Friends.View() on every read, so each use reflects the current sign-in state.
    /// </summary>
    private static bool SignedIn => Friends.View().SignedIn;

    // ---- живое обновление ----

    private void OnFriends() => Dispatcher.UIThread.Post(() => { if (_tab == "friends") Build(); });

    /// <summary>
    /// Posting moves the work onto the UI thread whatever thread raised the event, and the tab
    /// check runs there, against the tab current at that moment.
    /// </summary>
    private void OnServers() => Dispatcher.UIThread.Post(() =>
    {
        // В «друзьях» перерисовать, только если изменились серверы друзей.
        if (_tab == "servers" || (_tab == "friends" && FriendsBoardKey() != _friendsKey)) Build();
    });

    // ---- данные ----

    private static string FriendsBoardKey()
    {
        // The key is the number of online servers, including the user's own, then a signature for
        // every other owner's server. Example: "3|a1:u2:Camp:minecraft:2:10:True". A heartbeat
        // that leaves all these fields unchanged yields the same string, and the friends tab is
        // not redrawn.
        var list = Social.Servers.Cached;
        return $"{list.Count(Social.Servers.IsOnline)}|{string.Join(",", list.Where(s => s.Owner != Social.Servers.Me).Select(s => $"{s.Id}:{s.Owner}:{s.Name}:{s.Game}:{s.Players}:{s.Max}:{Social.Servers.IsOnline(s)}"))}";
    }

    /// <summary>
    /// Order matters: the code and friend list load first, and a failure there is recorded but does
    /// not stop the board load. Only after both steps does Build draw the result.
    /// </summary>
    private async Task Load()
    {
        _loading = true;
        // Passing true to Refresh asks the friends service for a fresh list. The error field is
        // cleared only when both awaited calls succeed.
        try { _code = await Friends.MyCode(); await Friends.Refresh(true); _friendsError = null; }
        catch (Exception e) { _friendsError = Friends.Explain(e); }
        await LoadBoard();
        // The flag is cleared before Build, so the rebuilt page shows empty states instead of
        // loading text and re-enables the refresh button.
        _loading = false;
        Build();
    }

    private async Task LoadBoard()
    {
        // Only service and HTTP failures are caught; any other exception reaches the caller. On
        // failure Build is called here because no other path redraws the error notice.
        try { await Social.Servers.List(true); _boardError = null; }
        catch (Exception e) when (e is ServiceError or HttpRequestException) { _boardError = Social.Servers.Explain(e); Build(); }
    }

    // ---- каркас ----

    public override void Build()
    {
        var page = StoreKit.Fit(new StackPanel { Spacing = 18, Margin = new Thickness(30, 22, 30, 34) }, 1400);
        page.Children.Add(Head());
        page.Children.Add(UiHelpers.TabBar(
            Tab("friends", I18n.T("v11.cm.tab.friends"), "M17 21v-2a4 4 0 0 0-4-4H5a4 4 0 0 0-4 4v2 M9 11a4 4 0 1 0 0-8 4 4 0 0 0 0 8z M23 21v-2a4 4 0 0 0-3-3.87 M16 3.13a4 4 0 0 1 0 7.75"),
            Tab("servers", I18n.T("v11.cm.tab.servers"), "M2 3h20v7H2z M2 14h20v7H2z M6 6.5h.01 M6 17.5h.01"),
            Tab("host", I18n.T("v11.cm.tab.host"), "M21 16V8a2 2 0 0 0-1-1.73l-7-4a2 2 0 0 0-2 0l-7 4A2 2 0 0 0 3 8v8a2 2 0 0 0 1 1.73l7 4a2 2 0 0 0 2 0l7-4A2 2 0 0 0 21 16z M3.3 7L12 12l8.7-5 M12 22V12")));

        // Friends and servers tabs have no console. Detaching here stops the 250 ms flush timer
        // and the line handler as soon as the user leaves the host tab. On the host tab
        // ConsoleCard attaches again.
        if (_tab != "host") DetachConsole();

        // Any tab value other than "servers" or "host" renders the friends tab, matching the
        // constructor's fallback.
        page.Children.Add(_tab switch { "servers" => Board(), "host" => Host(), _ => FriendsTab() });

        // The old offset is reused only when the tab did not change. On the first build Content is
        // not a ScrollViewer, so the offset becomes default.
        var prev = _shownTab == _tab
            ? (Content as ScrollViewer)?.Offset ?? default
            : default;
        var scroll = new ScrollViewer { Content = page, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        Content = scroll;
        // Фоновая перерисовка (друзья входят, биение пульса) не должна дергать вид: после смены вкладки всё наверх.
        if (prev != default) Dispatcher.UIThread.Post(() => scroll.Offset = prev, DispatcherPriority.Loaded);
        // Remembered after rendering, so the next Build can tell a background redraw from a tab
        // switch.
        _shownTab = _tab;
    }

    private Button Tab(string id, string text, string icon)
    {
        // Clicking only stores the id and rebuilds; Build then picks the tab body, and the
        // tab-change rule drops the scroll position.
        var b = UiHelpers.Button(text, () => { _tab = id; Build(); }, "tab", icon);
        if (_tab == id) b.Classes.Add("active");
        return b;
    }

    /// <summary>
    /// The stats column is docked right and added before the titles, because a DockPanel stretches
    /// its last child over the remaining space.
    /// </summary>
    private Control Head()
    {
        var titles = UiHelpers.Col(6,
            new TextBlock { Text = I18n.T("v11.cm.title"), FontFamily = Look.Display, FontSize = 30, FontWeight = FontWeight.Bold, LetterSpacing = -0.8 },
            UiHelpers.Text(I18n.T("v11.cm.lead"), "muted", null, null, true));

        var head = new DockPanel();
        if (SignedIn)
        {
            var view = Friends.View();
            var boards = Social.Servers.Cached;
            // "Online" counts every friend not in the "offline" state, so players are counted
            // twice. Example: one playing, one online and one offline gives online 2 and playing
            // 1. The third figure counts online servers across the whole cached board, own servers
            // included.
            var stats = UiHelpers.Row(28,
                Tags2.Stat(view.Friends.Count(f => f.State != "offline").ToString(), I18n.T("v11.cm.stat.online"), null, 22),
                Tags2.Stat(view.Friends.Count(f => f.State == "playing").ToString(), I18n.T("v11.cm.stat.playing"), null, 22),
                Tags2.Stat(boards.Count(Social.Servers.IsOnline).ToString(), I18n.T("v11.cm.stat.servers"), null, 22));
            stats.VerticalAlignment = VerticalAlignment.Bottom;
            DockPanel.SetDock(stats, Dock.Right);
            head.Children.Add(stats);
        }
        head.Children.Add(titles);
        return head;
    }

    private static Control SignInCard()
    {
        var icon = new Border
        {
            Width = 52, Height = 52, CornerRadius = new CornerRadius(14), Background = UiHelpers.Res("BrandSoft"),
            Child = UiHelpers.Icon("M17 21v-2a4 4 0 0 0-4-4H5a4 4 0 0 0-4 4v2 M9 11a4 4 0 1 0 0-8 4 4 0 0 0 0 8z M23 21v-2a4 4 0 0 0-3-3.87 M16 3.13a4 4 0 0 1 0 7.75", 24, UiHelpers.Res("Brand2")),
        };
        // The sign-in button navigates to the profile section of the account page. This card never
        // signs in by itself.
        var text = UiHelpers.Col(6,
            UiHelpers.Text(I18n.T("v11.cm.signin.title"), "h3"),
            UiHelpers.Text(I18n.T("v11.cm.signin.text"), "muted", null, null, true),
            UiHelpers.Row(10, UiHelpers.Button(I18n.T("v11.cm.signin.go"), () => MainWindow.Current?.Navigate(() => new AccountPage("profile")), "primary", "M20 21v-2a4 4 0 0 0-4-4H8a4 4 0 0 0-4 4v2 M12 11a4 4 0 1 0 0-8 4 4 0 0 0 0 8z")));
        text.Margin = new Thickness(0, 0, 0, 2);
        var row = new DockPanel();
        DockPanel.SetDock(icon, Dock.Left);
        // The icon is docked left and pinned to the top so it stays beside the heading when the
        // text wraps.
        icon.Margin = new Thickness(0, 0, 16, 0);
        icon.VerticalAlignment = VerticalAlignment.Top;
        row.Children.Add(icon);
        row.Children.Add(text);
        return UiHelpers.Card(row, 22);
    }

    /// <summary>
    /// An info notice with the default circle icon and a muted colour. Callers pass the warning
    /// triangle and the warning brush for errors.
    /// </summary>
    private static Control Notice(string text, string icon = "M12 22a10 10 0 1 0 0-20 10 10 0 0 0 0 20z M12 16v-4 M12 8h.01", IBrush color = null)
        => new Border
        {
            Background = UiHelpers.Res("Surface2"), CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 10),
            Child = UiHelpers.Row(10, UiHelpers.Icon(icon, 15, color ?? UiHelpers.Res("Muted")), UiHelpers.Text(text, "small muted", null, null, true)),
        };

    private static Control Field(string label, Control input, string hint = null)
    {
        var col = UiHelpers.Col(6, UiHelpers.Text(label, "small muted"), input);
        // The hint line is added only when one is given, so a plain field is just a label over an
        // input.
        if (hint != null) col.Children.Add(UiHelpers.Text(hint, "small faint", null, null, true));
        return col;
    }

    /// <summary>
    /// It returns silently when no top-level clipboard is found. The toast appears only after the
    /// text was set.
    /// </summary>
    private static async void Copy(string text, string toast)
    {
        var cb = TopLevel.GetTopLevel(MainWindow.Current)?.Clipboard;
        if (cb == null) return;
        await cb.SetTextAsync(text);
        MainWindow.Current?.Toast(toast);
    }

    private static string Ago(DateTime? when)
    {
        // A missing timestamp yields an empty string, so callers can append it without checking.
        if (when is not { } at) return "";
        // Firebase.Skew is added to local UTC to bring it onto the server's clock before
        // subtracting the server timestamp.
        var span = DateTime.UtcNow + Firebase.Skew - at;
        // A span under one minute, a negative one included, reads as "now".
        if (span.TotalMinutes < 1) return I18n.T("v11.cm.ago.now");
        if (span.TotalHours < 1) return I18n.T("v11.cm.ago.min", ("n", (int)span.TotalMinutes));
        // Whole units are truncated: 90 minutes gives TotalHours 1.5 and shows 1 hour, and 59.9
        // minutes shows 59 minutes. From one day on, UiHelpers.Ago formats the timestamp itself.
        if (span.TotalDays < 1) return I18n.T("v11.cm.ago.hours", ("n", (int)span.TotalHours));
        return UiHelpers.Ago(at);
    }

    private static Control GamePic(string gameId, double size)
    {
        // An unknown game id gets a generic server icon at 40% of the box size instead of artwork.
        var def = GameCatalog.ById(gameId);
        // The corner radius scales with size: 64 gives about 14.2 and 36 gives 8. Artwork is
        // requested at three times the box size, for example 192 for a 64 box, and cropped to
        // fill.
        return new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(size / 4.5), ClipToBounds = true,
            Background = UiHelpers.Res("Surface2"),
            Child = def == null
                ? UiHelpers.Icon("M2 3h20v7H2z M2 14h20v7H2z M6 6.5h.01 M6 17.5h.01", size * 0.4, UiHelpers.Res("Muted"))
                : UiHelpers.GameImage(def, (int)(size * 3), Stretch.UniformToFill, Images.Art.Cover),
        };
    }

    // ---- друзья ----

    private Control FriendsTab()
    {
        var view = Friends.View();
        // Without a configured service there is nothing to sign in to, so only an explanatory card
        // is shown.
        if (!view.Configured) return UiHelpers.Card(UiHelpers.Text(I18n.T("v11.cm.f.off"), "muted", null, null, true), 22);
        if (!view.SignedIn) return SignInCard();

        var col = UiHelpers.Col(16);
        if (_friendsError != null)
            col.Children.Add(Notice(_friendsError, "M10.29 3.86L1.82 18a2 2 0 0 0 1.71 3h16.94a2 2 0 0 0 1.71-3L13.71 3.86a2 2 0 0 0-3.42 0z M12 9v4 M12 17h.01", UiHelpers.Res("Warn")));

        // The code from Load wins over the view's. While both are null the text shows an ellipsis
        // and the copy button is disabled.
        var code = _code ?? view.Code;
        var codeText = new SelectableTextBlock { Text = code ?? "…", FontSize = 24, FontWeight = FontWeight.Bold, FontFamily = Mono, Foreground = UiHelpers.Res("Brand2"), VerticalAlignment = VerticalAlignment.Center };
        // The lambda captures the local code string, so it copies the value shown in this render
        // even if _code changes later.
        var copy = UiHelpers.Button(I18n.T("v11.cm.f.copy"), () => { if (code != null) Copy(code, I18n.T("v11.cm.f.copied")); }, icon: "M9 9h13v13H9z M5 15H4a2 2 0 0 1-2-2V4a2 2 0 0 1 2-2h9a2 2 0 0 1 2 2v1");
        copy.IsEnabled = code != null;

        string[] modes = ["all", "online", "hidden"];
        var mode = new ComboBox { MinWidth = 240 };
        foreach (var m in modes) mode.Items.Add(I18n.T("v11.cm.f.mode." + m));
        // IndexOf returns -1 for a mode outside the three known ones, which leaves the combo box
        // with no selection.
        mode.SelectedIndex = Array.IndexOf(modes, view.Mode);
        // The guard ignores the -1 that appears while items are cleared or unset. Writing
        // Friends.Mode hands the change to the friends service.
        mode.SelectionChanged += (_, _) => { if (mode.SelectedIndex >= 0) Friends.Mode = modes[mode.SelectedIndex]; };
        var mine = UiHelpers.Card(UiHelpers.Col(12,
            UiHelpers.Text(I18n.T("v11.cm.f.myCode"), "h3"),
            UiHelpers.Row(14, codeText, copy),
            Field(I18n.T("v11.cm.f.mode"), mode)));

        // Поле добавления друга по коду.
        var box = new TextBox { Text = _addCode, Watermark = "XXXX-XXXX", FontFamily = Mono, MaxLength = 12, MinWidth = 200 };
        // Every keystroke is mirrored into _addCode. The next Build constructs the box from it, so
        // the text survives redraws.
        box.TextChanged += (_, _) => _addCode = box.Text ?? "";
        box.GotFocus += (_, _) => _addFocused = true;
        box.LostFocus += (_, _) => _addFocused = false;
        // The focus call is posted at Loaded priority because a control can only take focus once
        // it is in the visual tree. The caret goes to the end of the restored text.
        if (_addFocused) Dispatcher.UIThread.Post(() => { box.Focus(); box.CaretIndex = box.Text?.Length ?? 0; }, DispatcherPriority.Loaded);
        // Blank input is ignored. Friends.Add returns a state string that picks the toast key
        // "v11.cm.f.added." + state. The box is cleared only on success, and Build runs after both
        // outcomes so the request list updates.
        async void Add()
        {
            if ((box.Text ?? "").Trim() == "") return;
            try
            {
                var (state, name) = await Friends.Add(box.Text ?? "");
                MainWindow.Current?.Toast(I18n.T("v11.cm.f.added." + state, ("name", name)));
                box.Text = "";
            }
            catch (Exception e) { MainWindow.Current?.Toast(Friends.Explain(e), true); }
            Build();
        }
        // Enter in the box runs the same Add as the button.
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) Add(); };
        var add = UiHelpers.Card(UiHelpers.Col(12,
            UiHelpers.Text(I18n.T("v11.cm.f.add"), "h3"),
            UiHelpers.Row(10, box, UiHelpers.Button(I18n.T("v11.cm.f.add.go"), Add, "primary", "M12 5v14 M5 12h14")),
            UiHelpers.Text(I18n.T("v11.cm.f.add.hint"), "small muted", null, null, true)));

        // Two equal star columns put the user's own code card and the add card side by side.
        var two = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 16 };
        two.Children.Add(mine);
        Grid.SetColumn(add, 1);
        two.Children.Add(add);
        col.Children.Add(two);

        // The requests card is built only when there is at least one incoming or outgoing request.
        if (view.Incoming.Count > 0 || view.Outgoing.Count > 0)
        {
            var reqs = UiHelpers.Col(6, UiHelpers.Text(I18n.T("v11.cm.f.requests"), "h3"));
            foreach (var r in view.Incoming)
            {
                // Declining an incoming request and cancelling an outgoing one both call
                // Friends.Remove with the other user's uid. Accept is the only distinct action.
                reqs.Children.Add(PersonRow(r.Name, I18n.T("v11.cm.f.wantsYou") + (r.At == null ? "" : " · " + Ago(r.At)), UiHelpers.Res("Warn"), null,
                    UiHelpers.Button(I18n.T("v11.cm.f.accept"), () => Do(() => Friends.Accept(r.Uid)), "primary", "M20 6L9 17l-5-5"),
                    UiHelpers.Button(I18n.T("v11.cm.f.decline"), () => Do(() => Friends.Remove(r.Uid)), "ghost")));
            }
            foreach (var r in view.Outgoing)
            {
                reqs.Children.Add(PersonRow(r.Name, I18n.T("v11.cm.f.waiting"), UiHelpers.Res("Faint"), null, UiHelpers.Button(I18n.T("v11.cm.f.cancel"), () => Do(() => Friends.Remove(r.Uid)), "ghost")));
            }
            col.Children.Add(UiHelpers.Card(reqs, 18));
        }

        // The cached board is read once, so every friend row in this render filters the same list.
        var board = Social.Servers.Cached;
        // Recorded during the render, so OnServers compares a later board against exactly what is
        // on screen.
        _friendsKey = FriendsBoardKey();
        // The numerator counts friends not "offline", the same rule as the header; the total is
        // every friend.
        var onlineOf = UiHelpers.Text(I18n.T("v11.cm.f.onlineOf", ("n", view.Friends.Count(f => f.State != "offline")), ("total", view.Friends.Count)), "small muted");
        onlineOf.VerticalAlignment = VerticalAlignment.Center;
        var card = UiHelpers.Col(6, UiHelpers.Row(10, UiHelpers.Text(I18n.T("v11.cm.f.list"), "h3"), onlineOf));
        // The empty-list text depends on _loading, so before the first Load completes the user
        // sees "loading" instead of "no friends".
        if (view.Friends.Count == 0) card.Children.Add(UiHelpers.Text(_loading ? I18n.T("common.loading") : I18n.T("v11.cm.f.empty"), "muted", null, null, true));
        // Empty groups add no header. Each friend row receives only the board servers whose Owner
        // equals that friend's uid.
        void Group(string key, IEnumerable<Friend> fs)
        {
            var list = fs.ToList();
            if (list.Count == 0) return;
            card.Children.Add(new TextBlock { Text = $"{I18n.T(key)} — {list.Count}", FontSize = 11.5, FontWeight = FontWeight.SemiBold, Foreground = UiHelpers.Res("Faint"), Margin = new Thickness(2, 10, 0, 2) });
            foreach (var f in list)
                card.Children.Add(FriendRow(f, board.Where(s => s.Owner == f.Uid).ToList()));
        }
        Group("v11.cm.f.g.playing", view.Friends.Where(f => f.State == "playing"));
        Group("v11.cm.f.g.online", view.Friends.Where(f => f.State == "online"));
        // The third group takes every state other than playing and online, so an unexpected state
        // still lands in some group.
        Group("v11.cm.f.g.offline", view.Friends.Where(f => f.State is not ("playing" or "online")));
        col.Children.Add(UiHelpers.Card(card, 18));
        // Clicking starts Load without awaiting it. Load rebuilds the page on completion, which
        // re-enables this button.
        var refresh = UiHelpers.Button(I18n.T("v11.cm.refresh"), () => { if (!Program.Demo) Load(); }, "ghost", "M23 4v6h-6 M20.49 15a9 9 0 1 1-2.12-9.36L23 10");
        refresh.IsEnabled = !_loading;
        col.Children.Add(refresh);
        return col;
    }

    private static Control PersonRow(string name, string line, IBrush dotColor, Control below, params Control[] actions)
    {
        // The status dot is drawn over the bottom-right corner of the 42-pixel avatar. Its 2-pixel
        // border in the surface colour separates it from the picture.
        var dot = new Border
        {
            Width = 12, Height = 12, CornerRadius = new CornerRadius(6), Background = dotColor,
            BorderBrush = UiHelpers.Res("Surface"), BorderThickness = new Thickness(2),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
        };
        var avatar = new Panel { Width = 42, Height = 42, VerticalAlignment = VerticalAlignment.Top };
        avatar.Children.Add(UiHelpers.Thumb(null, name, 42, 21));
        avatar.Children.Add(dot);
        var text = UiHelpers.Col(3, UiHelpers.Text(name, "h3"), UiHelpers.Text(line, "small muted"));
        // Extra content, such as a friend's server chips, goes under the status line inside the
        // text column.
        if (below != null) text.Children.Add(below);
        text.VerticalAlignment = VerticalAlignment.Center;
        var buttons = UiHelpers.Row(6, actions);
        buttons.VerticalAlignment = VerticalAlignment.Center;
        var head = new DockPanel();
        // The buttons are docked right and added first, so the avatar and text fill the rest of
        // the row.
        DockPanel.SetDock(buttons, Dock.Right);
        head.Children.Add(buttons);
        head.Children.Add(UiHelpers.Row(12, avatar, text));
        return new Border { Classes = { "friend-row" }, Padding = new Thickness(10, 8), CornerRadius = new CornerRadius(12), Child = head };
    }

    private Control FriendRow(Friend f, List<GameServer> servers)
    {
        // While playing, the elapsed time since f.Since is passed in milliseconds: 40 minutes
        // gives 2,400,000. Offline friends show "seen … ago" when a last-seen time exists, or
        // plain offline otherwise.
        var sub = f.State switch
        {
            "playing" => I18n.T("v11.cm.f.playing", ("game", f.GameName)) + (f.Since is { } since ? " · " + PlayTime.Format((long)(DateTime.UtcNow - since).TotalMilliseconds) : ""),
            "online" => I18n.T("v11.cm.f.online"),
            _ => f.Seen is { } seen ? I18n.T("v11.cm.f.seen", ("ago", Ago(seen))) : I18n.T("v11.cm.f.offline"),
        };
        // The dot colour follows the state: good for playing, brand for online, faint for anything
        // else.
        var dot = f.State switch { "playing" => UiHelpers.Res("Good"), "online" => UiHelpers.Res("Brand2"), _ => UiHelpers.Res("Faint") };

        Control joins = null;
        if (servers.Count > 0)
        {
            var row = new WrapPanel();
            // At most four server chips are shown per friend; further servers of the same owner
            // appear only on the servers tab.
            foreach (var s in servers.Take(4))
            {
                var online = Social.Servers.IsOnline(s);
                var join = new Button
                {
                    Classes = { "chip" }, Margin = new Thickness(0, 4, 6, 0), Padding = new Thickness(8, 3),
                    Content = UiHelpers.Row(6, UiHelpers.Dot(online ? UiHelpers.Res("Good") : UiHelpers.Res("Faint"), 7), new TextBlock { Text = s.Name, FontSize = 12, VerticalAlignment = VerticalAlignment.Center }, new TextBlock { Text = I18n.T("v11.cm.s.players", ("n", s.Players), ("max", s.Max)), FontSize = 12, Foreground = UiHelpers.Res("Muted"), VerticalAlignment = VerticalAlignment.Center }),
                };
                // The tooltip names the game, or shows the raw game id when the catalog does not
                // know it.
                ToolTip.SetTip(join, I18n.T("v11.cm.f.serverTip", ("game", GameCatalog.ById(s.Game)?.Name ?? s.Game)));
                join.Click += (_, _) => Join(s);
                row.Children.Add(join);
            }
            joins = row;
        }

        var actions = new List<Control>();
        // The game picture and the "to game" button appear only when the friend is playing a game
        // the catalog knows.
        if (f.State == "playing" && GameCatalog.ById(f.Game) is { } g)
        {
            var pic = GamePic(g.Id, 36);
            ToolTip.SetTip(pic, g.Name);
            actions.Add(pic);
            actions.Add(UiHelpers.Button(I18n.T("v11.cm.f.toGame"), () => MainWindow.Current?.Navigate(() => new GamePage(g.Id)), "ghost", "M6 3l14 9-14 9z"));
        }
        // Removal goes through a confirmation dialog instead of calling the service directly.
        actions.Add(UiHelpers.Button("", () => ConfirmRemove(f.Uid, f.Name), "icon ghost", "M3 6h18 M19 6l-1 14a2 2 0 0 1-2 2H8a2 2 0 0 1-2-2L5 6 M10 11v6 M14 11v6 M9 6V4a1 1 0 0 1 1-1h4a1 1 0 0 1 1 1v2", I18n.T("v11.cm.f.remove")));

        return PersonRow(f.Name, sub, dot, joins, actions.ToArray());
    }

    /// <summary>
    /// Any exception from the action is shown as an error toast, and Build runs after both success
    /// and failure, so the lists always reflect the service's state afterwards.
    /// </summary>
    private async void Do(Func<Task> action)
    {
        try { await action(); }
        catch (Exception e) { MainWindow.Current?.Toast(Friends.Explain(e), true); }
        Build();
    }

    private void ConfirmRemove(string uid, string name)
    {
        var w = MainWindow.Current;
        // The confirm button closes the dialog before starting the removal, so the dialog does not
        // stay open while the service call runs.
        w.Dialog(I18n.T("v11.cm.f.remove.title", ("name", name)),
            UiHelpers.Text(I18n.T("v11.cm.f.remove.text"), "muted", null, null, true),
            UiHelpers.Button(I18n.T("common.cancel"), w.CloseDialog),
            UiHelpers.Button(I18n.T("v11.cm.f.remove"), () => { w.CloseDialog(); Do(() => Friends.Remove(uid)); }, "primary", "M3 6h18 M19 6l-1 14a2 2 0 0 1-2 2H8a2 2 0 0 1-2-2L5 6 M10 11v6 M14 11v6 M9 6V4a1 1 0 0 1 1-1h4a1 1 0 0 1 1 1v2"));
    }

    // ---- хост: свои серверы ----

    /// <summary>Открыть нужный хост сразу после прогрузки вкладки (переход из полки игры).</summary>
    internal static void SelectHost(string id) => _hostId = id;

    /// <summary>
    /// Encodes each host's id and display state, plus the selected id, run state, EULA flag, board
    /// id, mod count and install flag, for example "a:running,b:stopped|a|running|True||3|True".
    /// Player counts are left out, so OnHost can update the player line alone when only they
    /// change.
    /// </summary>
    private static string HostKey(List<McHosted> list, McHosted h, McHostRun run) => $"{string.Join(",", list.Select(x => x.Id + ":" + HostState(x.Id)))}|{h.Id}|{run?.State}|{McHost.EulaAccepted(h)}|{h.Board}|{McHost.ModCount(h)}|{h.Installed}";

    /// <summary>Идёт подготовка до запуска: качаем ядро.</summary>
    private static bool Preparing(string id) => McHost.IsStarting(id) || _hostJobs.TryGetValue(id, out var j) && j.Active;

    /// <summary>Состояние для показа: готовим до запуска — уже «запускается», не «выключен».</summary>
    private static string HostState(string id) => McHost.Running(id)?.State ?? (Preparing(id) ? "starting" : "stopped");

    /// <summary>
    /// The host is picked the same way as in Host(): the remembered id, otherwise the first one. A
    /// fresh key is then built for it.
    /// </summary>
    private void OnHost() => Dispatcher.UIThread.Post(() =>
    {
        if (_tab != "host") return;
        var list = McHost.List();
        var h = list.FirstOrDefault(x => x.Id == _hostId) ?? list.FirstOrDefault();
        // With no hosts at all, h is null and every host event rebuilds. Otherwise a key that
        // differs from the rendered one means the list or state changed.
        if (h == null || HostKey(list, h, McHost.Running(h.Id)) != _hostKey) { Build(); return; }
        // Набор и состояние те же — обновить только счётчик игроков.
        if (_hostPlayers != null) _hostPlayers.Text = PlayersText(McHost.Running(h.Id), h);
    });

    /// <summary>Строка появилась: в консоль только пометка, а сколько строк показывать — решает таймер.</summary>
    private void OnConsoleLine(string _) => _consoleDirty = true;

    private void DetachConsole()
    {
        // Unsubscribing first ensures a finished or replaced run no longer sets the dirty flag for
        // this page.
        if (_consoleRun != null) _consoleRun.Line -= OnConsoleLine;
        _consoleRun = null;
        _consoleTimer?.Stop();
    }

    /// <summary>Подписаться на строки сервера; текст консоли обновляет таймер.</summary>
    private void AttachConsole(McHostRun run)
    {
        // Detaching first keeps at most one run subscribed when the selected host or its run
        // changes between rebuilds.
        DetachConsole();
        _consoleRun = run;
        run.Line += OnConsoleLine;
        // The timer is created once per page. Removing the handler before adding it keeps exactly
        // one FlushConsole on Tick however many times a console is attached.
        _consoleTimer ??= new() { Interval = TimeSpan.FromMilliseconds(250) };
        _consoleTimer.Tick -= FlushConsole;
        _consoleTimer.Tick += FlushConsole;
        _consoleTimer.Start();
    }

    /// <summary>Перерисовать текст консоли, только если пришли новые строки, и доехать до конца.</summary>
    private void FlushConsole(object _, EventArgs e)
    {
        // A burst of lines between ticks therefore costs one text rebuild per 250 ms instead of
        // one per line.
        if (!_consoleDirty || _consoleRun == null || _console == null) return;
        // The flag is cleared before the text is read, so a line arriving during ConsoleText sets
        // it again and is picked up on the next tick.
        _consoleDirty = false;
        _console.Text = ConsoleText(_consoleRun);
        _consoleScroll?.ScrollToEnd();
    }

    /// <summary>
    /// Only the last 300 lines are joined, which bounds the size of the text block whatever the run
    /// has collected.
    /// </summary>
    private static string ConsoleText(McHostRun run) => string.Join('\n', run.Lines.TakeLast(300));

    /// <summary>
    /// Live figures come from the run only in the "running" state. In any other state, starting
    /// included, the host's configured maximum is shown.
    /// </summary>
    private static string PlayersText(McHostRun run, McHosted h) => run is { State: "running" }
        ? I18n.T("v11.cm.host.players", ("n", run.Players), ("max", run.Max))
        : I18n.T("v11.cm.host.playersMax", ("max", h.MaxPlayers));

    private Control Host()
    {
        var hs = McHost.List();
        var lan = McHost.LanIp();

        var add = UiHelpers.Button(I18n.T("v11.cm.host.new"), () => HostDialog(null), "primary", "M12 5v14 M5 12h14");
        add.VerticalAlignment = VerticalAlignment.Top;
        var intro = UiHelpers.Col(8,
            UiHelpers.Row(10, UiHelpers.Icon("M21 16V8a2 2 0 0 0-1-1.73l-7-4a2 2 0 0 0-2 0l-7 4A2 2 0 0 0 3 8v8a2 2 0 0 0 1 1.73l7 4a2 2 0 0 0 2 0l7-4A2 2 0 0 0 21 16z M3.3 7L12 12l8.7-5 M12 22V12", 20, UiHelpers.Res("Brand2")), UiHelpers.Text(I18n.T("v11.cm.host.title"), "h2")),
            UiHelpers.Text(I18n.T("v11.cm.host.lead"), "muted", null, null, true));
        intro.Margin = new Thickness(0, 0, 16, 0);
        var head = new DockPanel();
        DockPanel.SetDock(add, Dock.Right);
        head.Children.Add(add);
        head.Children.Add(intro);

        var page = UiHelpers.Col(16, UiHelpers.Card(head));

        // With no hosts the key is emptied and the console detached, so the console timer of a
        // deleted host's run stops.
        if (hs.Count == 0)
        {
            _hostKey = "";
            DetachConsole();
            page.Children.Add(UiHelpers.Card(UiHelpers.Col(8, UiHelpers.Text(I18n.T("v11.cm.host.empty.title"), "h3"), UiHelpers.Text(I18n.T("v11.cm.host.empty.text"), "muted", null, null, true)), 22));
            return page;
        }

        // A stale or null _hostId falls back to the first host. The result is written back so
        // OnHost and later rebuilds select the same one.
        var h = hs.FirstOrDefault(x => x.Id == _hostId) ?? hs[0];
        _hostId = h.Id;
        var run = McHost.Running(h.Id);
        // Recorded for OnHost, which compares it with a key built the same way to decide between a
        // rebuild and a player-count update.
        _hostKey = HostKey(hs, h, run);

        // Слева — список своих серверов, справа — выбранный.
        var list = UiHelpers.Col(8);
        foreach (var x in hs)
        {
            // Marks the selected tile, which gets the brand background and border.
            var on = x.Id == h.Id;
            // Точка состояния сервера.
            var hostDot = UiHelpers.Dot(HostState(x.Id) switch
            {
                "running" => UiHelpers.Res("Good"),
                "starting" or "stopping" => UiHelpers.Res("Warn"),
                _ => UiHelpers.Res("Faint"),
            }, 9);
            // The state dot is docked right; the name and label fill the rest. "stopping" can only
            // come from a run's own state, because HostState produces only starting and stopped
            // itself.
            var row = new DockPanel();
            DockPanel.SetDock(hostDot, Dock.Right);
            row.Children.Add(hostDot);
            row.Children.Add(UiHelpers.Col(2, UiHelpers.Text(x.Name, "h3"), UiHelpers.Text(x.Label, "small muted")));
            var card = new Border
            {
                Classes = { "store-tile" }, CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 10), BorderThickness = new Thickness(1),
                Background = on ? UiHelpers.Res("BrandSoft") : UiHelpers.Res("Surface"), BorderBrush = on ? UiHelpers.Res("Brand") : UiHelpers.Res("Line"),
                Child = row,
            };
            // The id is copied into a local before the click handler captures it.
            var id = x.Id;
            StoreKit.OnClick(card, () => { _hostId = id; Build(); });
            list.Children.Add(card);
        }

        var selected = UiHelpers.Col(16, HostCard(h, run, lan), ConsoleCard(h, run));
        // The host list keeps a fixed 280-pixel column and the selected host takes the rest.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("280,*"), ColumnSpacing = 16 };
        grid.Children.Add(list);
        Grid.SetColumn(selected, 1);
        grid.Children.Add(selected);
        page.Children.Add(grid);
        return page;
    }

    private Control HostCard(McHosted h, McHostRun run, string lan)
    {
        var w = MainWindow.Current;
        // While a download job is preparing there is no run yet, so HostState supplies "starting"
        // and the card shows it instead of "stopped".
        var state = run?.State ?? HostState(h.Id);
        var stateColor = state switch { "running" => UiHelpers.Res("Good"), "starting" or "stopping" => UiHelpers.Res("Warn"), _ => UiHelpers.Res("Faint") };

        // Mod count is listed only for Fabric hosts, and the whitelist note only when it is on.
        var facts = new List<string> { h.Label, I18n.T("v11.cm.host.port", ("port", h.Port)), I18n.T("v11.cm.host.at." + h.Difficulty) };
        var mods = McHost.ModCount(h);
        if (h.Fabric) facts.Add(ModsText(mods));
        if (h.WhiteList) facts.Add(I18n.T("v11.cm.host.whitelisted"));

        // Stored so OnHost can change just this text when the player count moves, without
        // rebuilding the card.
        _hostPlayers = UiHelpers.Text(PlayersText(run, h), "small muted");
        var top = UiHelpers.Col(6, StoreKit.Pill(I18n.T("v11.cm.host.state." + state), stateColor), _hostPlayers);
        top.VerticalAlignment = VerticalAlignment.Top;
        // Children[0] is the state pill; it and the player line are right-aligned under each
        // other.
        top.Children[0].HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
        _hostPlayers.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;

        var headRow = new DockPanel();
        DockPanel.SetDock(top, Dock.Right);
        headRow.Children.Add(top);
        headRow.Children.Add(UiHelpers.Col(4, UiHelpers.Text(h.Name, "h2"), UiHelpers.Text(string.Join(" · ", facts), "small muted")));

        var eula = McHost.EulaAccepted(h);
        // Once accepted, the box is disabled, so the EULA cannot be unticked from here.
        var eulaBox = new CheckBox { Content = I18n.T("v11.cm.host.eula"), IsChecked = eula, IsEnabled = !eula, VerticalAlignment = VerticalAlignment.Center };
        eulaBox.IsCheckedChanged += (_, _) =>
        {
            // Unticking is ignored. This matters because the failure path below unticks the box,
            // which raises this event again.
            if (eulaBox.IsChecked != true) return;
            // On a file error the box is reset to unchecked and an error toast explains why.
            try { McHost.AcceptEula(h); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { w.Toast(Jobs.Explain(e), true); eulaBox.IsChecked = false; }
        };
        var eulaRow = UiHelpers.Col(4,
            UiHelpers.Row(10, eulaBox, UiHelpers.Button(I18n.T("v11.cm.host.eula.read"), () => UiHelpers.OpenUrl("https://aka.ms/MinecraftEULA"), "ghost", "M18 13v6a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V8a2 2 0 0 1 2-2h6 M15 3h6v6 M10 14L21 3")));
        if (!eula) eulaRow.Children.Add(UiHelpers.Text(I18n.T("v11.cm.host.eula.hint"), "small faint", null, null, true));

        // Действия.
        var actions = new WrapPanel();
        // Each action button gets the same margin, and its enabled state is decided by the caller.
        void Act(Button b, bool enabled = true) { b.IsEnabled = enabled; b.Margin = new Thickness(0, 0, 8, 8); actions.Children.Add(b); }
        // An active run offers Stop, disabled while stopping. Otherwise Start is enabled only with
        // the EULA accepted and the state exactly "stopped", which also blocks it while a download
        // job is preparing.
        if (run is { Active: true })
            Act(UiHelpers.Button(I18n.T("v11.cm.host.stop"), () => run.Stop(), "", "M6 6h12v12H6z"), state != "stopping");
        else Act(UiHelpers.Button(I18n.T("v11.cm.host.start"), () => StartHost(h), "primary", "M6 3l14 9-14 9z"), eula && state == "stopped");
        // Publishing needs a running server; deleting needs a stopped one.
        Act(UiHelpers.Button(I18n.T("v11.cm.host.publish"), () => PublishHost(h), "", "M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4 M17 8l-5-5-5 5 M12 3v12", I18n.T("v11.cm.host.publish.tip")), state == "running");
        Act(UiHelpers.Button(I18n.T("v11.cm.host.settings"), () => HostDialog(h), "ghost", "M4 21v-7 M4 10V3 M12 21v-9 M12 8V3 M20 21v-5 M20 12V3 M1 14h6 M9 8h6 M17 16h6"));
        if (h.Fabric) Act(UiHelpers.Button(I18n.T("v11.cm.host.mods"), () => CopyModsDialog(h), "ghost", "M16.5 9.4l-9-5.19 M21 16V8a2 2 0 0 0-1-1.73l-7-4a2 2 0 0 0-2 0l-7 4A2 2 0 0 0 3 8v8a2 2 0 0 0 1 1.73l7 4a2 2 0 0 0 2 0l7-4A2 2 0 0 0 21 16z M3.27 6.96L12 12.01l8.73-5.05 M12 22.08V12"));
        Act(UiHelpers.Button(I18n.T("v11.cm.host.folder"), () => Actions.OpenFolder(h.Dir), "ghost", "M22 19a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h5l2 3h9a2 2 0 0 1 2 2z"));
        Act(UiHelpers.Button("", () => ConfirmDeleteHost(h), "icon ghost", "M3 6h18 M19 6l-1 14a2 2 0 0 1-2 2H8a2 2 0 0 1-2-2L5 6 M10 11v6 M14 11v6 M9 6V4a1 1 0 0 1 1-1h4a1 1 0 0 1 1 1v2", I18n.T("v11.cm.host.delete")), state == "stopped");

        // Адрес для друзей.
        var addr = UiHelpers.Col(6);
        // Without a LAN address only a notice is shown, and no copyable address.
        if (lan == null) addr.Children.Add(Notice(I18n.T("v11.cm.host.noLan"), "M1 1l22 22 M16.72 11.06A10.94 10.94 0 0 1 19 12.55 M5 12.55a10.94 10.94 0 0 1 5.17-2.39 M10.71 5.05A16 16 0 0 1 22.58 9 M1.42 9a15.91 15.91 0 0 1 4.7-2.88 M8.53 16.11a6 6 0 0 1 6.95 0 M12 20h.01"));
        else
        {
            // The address is the LAN IP and the host's port joined with a colon, the same text the
            // copy button puts on the clipboard.
            var address = $"{lan}:{h.Port}";
            var cp = UiHelpers.Button("", () => Copy(address, I18n.T("v11.cm.join.copied", ("address", address))), "icon ghost", "M9 9h13v13H9z M5 15H4a2 2 0 0 1-2-2V4a2 2 0 0 1 2-2h9a2 2 0 0 1 2 2v1", I18n.T("v11.cm.s.copy"));
            cp.Width = cp.Height = 30;
            var lanLabel = UiHelpers.Text(I18n.T("v11.cm.host.lan"), "small muted");
            lanLabel.VerticalAlignment = VerticalAlignment.Center;
            addr.Children.Add(UiHelpers.Row(8,
                lanLabel,
                new Border { Background = UiHelpers.Res("Surface2"), CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 3), VerticalAlignment = VerticalAlignment.Center, Child = new SelectableTextBlock { Text = address, FontFamily = Mono, FontSize = 13, FontWeight = FontWeight.SemiBold } },
                cp));
        }
        // The internet hint is shown whether or not a LAN address exists, with the host's port
        // filled in.
        addr.Children.Add(UiHelpers.Text(I18n.T("v11.cm.host.internet", ("port", h.Port)), "small faint", null, null, true));
        // Запись сервера на доске, если он опубликован.
        if (h.Board != "")
        {
            // The host remembers only a board id. The name and live state come from the cached
            // board, and nothing is shown if that entry is not in the cache.
            var posted = Social.Servers.Cached.FirstOrDefault(s => s.Id == h.Board);
            if (posted != null)
                addr.Children.Add(UiHelpers.Row(8, UiHelpers.Icon("M12 22a10 10 0 1 0 0-20 10 10 0 0 0 0 20z M2 12h20 M12 2a15.3 15.3 0 0 1 4 10 15.3 15.3 0 0 1-4 10 15.3 15.3 0 0 1-4-10 15.3 15.3 0 0 1 4-10z", 14, UiHelpers.Res("Brand2")), UiHelpers.Text(I18n.T(Social.Servers.IsLive(posted.Id) ? "v11.cm.host.posted.live" : "v11.cm.host.posted", ("name", posted.Name)), "small muted")));
        }

        return UiHelpers.Card(UiHelpers.Col(14, headRow, eulaRow, actions, addr));
    }

    private Control ConsoleCard(McHosted h, McHostRun run)
    {
        // Without a run the console shows a faint idle message, or a first-start message when the
        // server is not installed yet. With a run it shows the last 300 lines.
        _console = new SelectableTextBlock
        {
            FontFamily = Mono, FontSize = 12, LineHeight = 18, TextWrapping = TextWrapping.Wrap,
            Text = run == null ? I18n.T(h.Installed ? "v11.cm.host.console.idle" : "v11.cm.host.console.first") : ConsoleText(run),
            Foreground = run == null ? UiHelpers.Res("Faint") : UiHelpers.Res("Text"),
        };
        var scroll = new ScrollViewer { Height = 300, Content = _console, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        // Kept so FlushConsole can scroll the current console to the end after writing new text.
        _consoleScroll = scroll;

        // Commands can only be sent to a running server; otherwise the box and the button are
        // disabled, though the typed text is kept.
        var live = run is { State: "running" };
        var cmd = new TextBox { Text = _command, Watermark = I18n.T("v11.cm.host.cmd.hint"), FontFamily = Mono, IsEnabled = live, MaxLength = 256 };
        cmd.TextChanged += (_, _) => _command = cmd.Text ?? "";
        void Send()
        {
            // The run is looked up again at send time instead of using the rendered one, so a
            // server that stopped since the last render receives nothing.
            var r = McHost.Running(h.Id);
            if (r is not { State: "running" } || (cmd.Text ?? "").Trim() == "") return;
            r.Send(cmd.Text);
            // Clearing the box also clears _command through the TextChanged handler.
            cmd.Text = "";
        }
        cmd.KeyDown += (_, e) => { if (e.Key == Key.Enter) Send(); };
        var send = UiHelpers.Button(I18n.T("v11.cm.host.send"), Send, "", "M5 12h14 M12 5l7 7-7 7");
        send.IsEnabled = live;
        send.Margin = new Thickness(8, 0, 0, 0);
        var row = new DockPanel();
        DockPanel.SetDock(send, Dock.Right);
        row.Children.Add(send);
        row.Children.Add(cmd);

        // Attaching here, in the render that creates _console, means FlushConsole always writes
        // into the visible console. Without a run the old subscription is dropped.
        if (run != null)
        {
            AttachConsole(run);
            // Scrolling is posted at Loaded priority so the text is measured before the viewer
            // jumps to its end.
            Dispatcher.UIThread.Post(scroll.ScrollToEnd, DispatcherPriority.Loaded);
        }
        else DetachConsole();

        return UiHelpers.Card(UiHelpers.Col(10, UiHelpers.Row(8, UiHelpers.Icon("M16 18l6-6-6-6 M8 6l-6 6 6 6", 15, UiHelpers.Res("Muted")), UiHelpers.Text(I18n.T("v11.cm.host.console"), "h3")),
            new Border { Background = UiHelpers.Res("Surface2"), CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 10), Child = scroll },
            row), 18);
    }

    // ---- действия над своим сервером ----

    private static async void StartHost(McHosted h)
    {
        // Checks run in order: EULA accepted, no preparation already running, then either a
        // background download job or a direct start.
        var w = MainWindow.Current;
        if (!McHost.EulaAccepted(h)) { w.Toast(I18n.T("v11.cm.host.err.eula"), true); return; }
        // Пока идёт подготовка, повторный запуск не нужен.
        if (Preparing(h.Id)) { w.Toast(I18n.T("v11.fix.cm.host.err.starting", ("name", h.Name))); return; }

        if (McHost.NeedsDownload(h))
        {
            // When the core must be downloaded, the start runs as a tracked job with progress and
            // cancellation, and this method returns at once.
            w.Toast(I18n.T("v11.cm.host.preparing", ("name", h.Name)));
            var job = Jobs.Run(h.Name, "Minecraft", async (_, progress, ct) => await McHost.Start(h, progress, ct));
            // Stored so Preparing, and with it HostState and the start guard, treat the host as
            // starting during the download.
            _hostJobs[h.Id] = job;
            // Закончили — отписаться и обновить вид.
            void Done(Job j) { if (j != job) return; Jobs.Finished -= Done; McHost.Notify(); }
            // Finished is raised for every job, so Done ignores other jobs, then unsubscribes
            // itself and notifies host listeners so the view leaves the starting state.
            Jobs.Finished += Done;
            // Notified straight away so open views switch to "starting" before the download
            // begins.
            McHost.Notify();
            return;
        }
        // Without a download the start is awaited here. Only the listed exception types become an
        // error toast.
        try { await McHost.Start(h); }
        catch (Exception e) when (e is InvalidOperationException or IOException or System.ComponentModel.Win32Exception or HttpRequestException)
        { w.Toast(Jobs.Explain(e), true); }
    }

    /// <summary>
    /// An entry counts as already published only if it is on the cached board and owned by the
    /// user. Its id, name, address and visibility are then reused; otherwise the draft takes the
    /// host's name, its LAN address or an empty string, and friends-only visibility.
    /// </summary>
    private static void PublishHost(McHosted h)
    {
        // Уже опубликован — обновить запись с тем же id.
        var board = Social.Servers.Cached.FirstOrDefault(s => s.Id == h.Board && s.Owner == Social.Servers.Me);
        // The current player count is capped at the host's maximum: 12 online with a maximum of 10
        // is published as 10.
        var online = McHost.Running(h.Id)?.Players ?? 0;
        var draft = new ServerDraft(board?.Id, board?.Name ?? h.Name, "minecraft", board?.Address ?? (McHost.LanAddress(h) ?? ""), "", McHost.ModCount(h), board?.Visibility ?? "friends", Math.Min(online, h.MaxPlayers), h.MaxPlayers, h.Label);
        // After a successful save the returned board id is bound to the host, so the host card and
        // later publishes find the entry.
        ServerDialog(board, draft, s => McHost.SetBoard(h, s.Id));
    }

    /// <summary>Параметры сервера Minecraft.</summary>
    private void HostDialog(McHosted edit)
    {
        // One dialog serves both creation (edit null) and editing. For an existing host, version
        // and loader are fixed and only shown as text.
        var w = MainWindow.Current;
        // Что качать: исправление — свой загрузчик, новый — выбранный в форме.
        var loader = edit?.Loader ?? "vanilla";
        // Filled asynchronously by Versions. The Create handler indexes it with the combo box
        // selection.
        List<McVersion> versions = [];
        var name = new TextBox { Text = edit?.Name ?? "", MaxLength = 40, Watermark = I18n.T("v11.cm.host.d.name.hint") };
        var version = new ComboBox { Width = 220, MaxDropDownHeight = 380, PlaceholderText = I18n.T("common.loading") };
        // A new host gets a free port suggestion. Both new and existing hosts are limited to
        // 1024–65535.
        var port = new NumericUpDown { Value = edit?.Port ?? McHost.FreePort(), Minimum = 1024, Maximum = 65535, Increment = 1, FormatString = "0", Width = 150 };
        var max = new NumericUpDown { Value = edit?.MaxPlayers ?? 10, Minimum = 1, Maximum = 100, Increment = 1, FormatString = "0", Width = 150 };
        var difficulty = new ComboBox { Width = 220 };
        foreach (var d in McHost.Difficulties) difficulty.Items.Add(I18n.T("v11.cm.host.diff." + d));
        // An unknown difficulty makes IndexOf return -1, which Math.Max turns into the first
        // entry.
        difficulty.SelectedIndex = Math.Max(0, Array.IndexOf(McHost.Difficulties, edit?.Difficulty ?? "normal"));
        var motd = new TextBox { Text = edit?.Motd ?? "", MaxLength = 59, Watermark = I18n.T("v11.cm.host.d.motd.hint") };
        var white = new CheckBox { Content = I18n.T("v11.cm.host.d.white"), IsChecked = edit?.WhiteList ?? false };

        // Integer division gives whole gigabytes of total memory; two are subtracted, and the
        // result is clamped to 2–16. Example: 16384 MB gives 14, 4096 MB gives 2, and 65536 MB
        // gives 16.
        var maxGb = Math.Max(2, Math.Min(16, Mc.TotalMemoryMb() / 1024 - 2));
        // Existing memory is converted to gigabytes and clamped into the slider range; a new host
        // starts at 2 GB. Ticks of 0.5 with snapping limit the choice to half-gigabyte steps.
        var memory = new Slider
        {
            Minimum = 1, Maximum = maxGb, Value = Math.Clamp((edit?.MemoryMb ?? 2048) / 1024.0, 1, maxGb),
            TickFrequency = 0.5, IsSnapToTickEnabled = true, Width = 280, VerticalAlignment = VerticalAlignment.Center,
        };
        var memText = UiHelpers.Text("", "small");
        memText.VerticalAlignment = VerticalAlignment.Center;
        // Only Value changes update the label; other property changes on the slider are ignored.
        memory.PropertyChanged += (_, e) => { if (e.Property == Avalonia.Controls.Primitives.RangeBase.ValueProperty) Sync(); };
        // The "0.#" format prints 2 GB as "2" and 2.5 GB as "2.5", using the app's culture for the
        // decimal separator.
        void Sync() => memText.Text = I18n.T("v11.cm.host.d.gb", ("gb", memory.Value.ToString("0.#", I18n.Culture)));
        Sync();

        var note = UiHelpers.Text("", "small", null, UiHelpers.Res("Muted"), true);

        // Загрузчики — плашками в ряд.
        var loaders = UiHelpers.Row(8);
        // Choosing a loader stores it and rebuilds both chips, so the "active" class moves to the
        // chosen one.
        void ChooseLoader(string id)
        {
            loader = id;
            loaders.Children.Clear();
            foreach (var l in new[] { "vanilla", "fabric" })
            {
                var chip = new Button
                {
                    Classes = { "chip" },
                    Content = UiHelpers.Row(8, MinecraftPage.LoaderBadge(l, 18), new TextBlock { Text = I18n.T("v11.cm.host.d.loader." + l), VerticalAlignment = VerticalAlignment.Center }),
                };
                if (l == loader) chip.Classes.Add("active");
                chip.Click += (_, _) => ChooseLoader(l);
                loaders.Children.Add(chip);
            }
        }
        ChooseLoader(loader);

        // The button is created with an empty action; the real handler is attached through Click
        // below, because it needs every form control.
        var go = UiHelpers.Button(I18n.T(edit == null ? "v11.cm.host.d.create" : "common.save"),
            () => { }, "primary", edit == null ? "M12 5v14 M5 12h14" : "M19 21H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h11l5 5v11a2 2 0 0 1-2 2z M17 21v-8H7v8 M7 3v5h8");
        // For creation the button stays disabled until Versions has loaded at least one version.
        go.IsEnabled = edit != null;
        go.Click += (_, _) =>
        {
            // The slider value in gigabytes becomes megabytes: 2.5 gives 2560.
            var ram = (int)(memory.Value * 1024);
            var diff = McHost.Difficulties[Math.Max(0, difficulty.SelectedIndex)];
            try
            {
                if (edit == null)
                {
                    // A selection outside the loaded list does nothing, so Create never receives a
                    // missing version.
                    if (version.SelectedIndex < 0 || version.SelectedIndex >= versions.Count) return;
                    var h = McHost.Create(name.Text ?? "", versions[version.SelectedIndex].Id, loader,
                        (int)(port.Value ?? 25565), (int)(max.Value ?? 10), motd.Text ?? "", diff, white.IsChecked == true, ram);
                    // The new host becomes the selected one, so the Build below shows it.
                    _hostId = h.Id;
                    w.CloseDialog();
                    w.Toast(I18n.T("v11.cm.host.created", ("name", h.Name)));
                }
                else
                {
                    // A blank or whitespace-only name keeps the old one. The message of the day is
                    // stored trimmed.
                    edit.Name = (name.Text ?? "").Trim() is { Length: > 0 } n ? n : edit.Name;
                    edit.Port = (int)(port.Value ?? edit.Port);
                    edit.MaxPlayers = (int)(max.Value ?? edit.MaxPlayers);
                    edit.Motd = (motd.Text ?? "").Trim();
                    edit.Difficulty = diff;
                    edit.WhiteList = white.IsChecked == true;
                    edit.MemoryMb = ram;
                    McHost.Save(edit);
                    w.CloseDialog();
                    // Новые настройки подхватит только новый запуск.
                    w.Toast(I18n.T(McHost.Running(edit.Id) is { Active: true } ? "v11.cm.host.savedRestart" : "v11.cm.host.saved"));
                }
                // Reached only when no file error was thrown. On IO or access errors the dialog
                // stays open and the note shows the explained error in red.
                Build();
            }
            catch (Exception x) when (x is IOException or UnauthorizedAccessException)
            { note.Text = Jobs.Explain(x); note.Foreground = UiHelpers.Res("Bad"); }
        };

        async void Versions()
        {
            try
            {
                // Loads the version list from McMeta. The first entry is preselected, and Create
                // is enabled only when the list is not empty.
                versions = await McMeta.GameVersions();
                version.ItemsSource = versions.Select(v => v.Id).ToList();
                version.SelectedIndex = versions.Count > 0 ? 0 : -1;
                go.IsEnabled = versions.Count > 0;
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or System.Text.Json.JsonException)
            { note.Text = I18n.T("v11.cm.host.d.noVersions", ("reason", Jobs.Explain(e))); note.Foreground = UiHelpers.Res("Bad"); }
        }

        var form = UiHelpers.Col(14, Field(I18n.T("v11.cm.host.d.name"), name));
        if (edit == null)
        {
            form.Children.Add(Field(I18n.T("v11.cm.host.d.version"), version));
            form.Children.Add(Field(I18n.T("v11.cm.host.d.loader"), loaders, I18n.T("v11.cm.host.d.loader.hint")));
            // Versions is started only for a new host, because an edited host shows its fixed
            // label instead of the version picker.
            Versions();
        }
        else form.Children.Add(UiHelpers.Text(edit.Label + " · " + I18n.T("v11.cm.host.d.fixed"), "small muted", null, null, true));
        form.Children.Add(UiHelpers.Row(16, Field(I18n.T("v11.cm.host.d.port"), port), Field(I18n.T("v11.cm.host.d.max"), max), Field(I18n.T("v11.cm.host.d.diff"), difficulty)));
        form.Children.Add(Field(I18n.T("v11.cm.host.d.motd"), motd));
        form.Children.Add(white);
        form.Children.Add(Field(I18n.T("v11.cm.host.d.memory"), UiHelpers.Row(12, memory, memText)));
        form.Children.Add(note);

        // The form sits in a scroll viewer capped at 560 pixels, so the dialog fits smaller
        // windows.
        w.Dialog(I18n.T(edit == null ? "v11.cm.host.d.title" : "v11.cm.host.d.title.edit"),
            new ScrollViewer { Content = form, MaxHeight = 560 }, 640,
            UiHelpers.Button(I18n.T("common.cancel"), w.CloseDialog), go);
    }

    /// <summary>Скопировать моды из сборки Minecraft в сервер.</summary>
    private static void CopyModsDialog(McHosted h)
    {
        var w = MainWindow.Current;
        var sources = McHost.ModSources(h);
        // When no Minecraft build matches, a dialog shows only the host's game version and a close
        // button.
        if (sources.Count == 0)
        {
            w.Dialog(I18n.T("v11.cm.host.mods.title"),
                UiHelpers.Text(I18n.T("v11.cm.host.mods.none", ("version", h.GameVersion)), "muted", null, null, true),
                UiHelpers.Button(I18n.T("common.close"), w.CloseDialog, "primary"));
            return;
        }
        var pick = new ComboBox { MinWidth = 360 };
        // Each entry shows the build name and its mod count, and keeps the build id in Tag for the
        // copy action.
        foreach (var i in sources) pick.Items.Add(new ComboBoxItem { Content = i.Name + " · " + ModsText(McContent.Count(i, "mod")), Tag = i.Id });
        // The active build is preselected if it is among the sources; otherwise FindIndex gives -1
        // and Math.Max picks the first.
        pick.SelectedIndex = Math.Max(0, sources.FindIndex(i => i.Id == Mc.Active?.Id));
        var go = UiHelpers.Button(I18n.T("v11.cm.host.mods.go"), () =>
        {
            // The id is read back from the selected item and mapped to its source again, so a
            // missing selection or build makes the button do nothing.
            if (pick.SelectedItem is not ComboBoxItem { Tag: string id }) return;
            var source = sources.FirstOrDefault(i => i.Id == id);
            if (source == null) return;
            w.CloseDialog();
            // The toast reports how many mods were copied, using the count CopyMods returns.
            try { w.Toast(I18n.T("v11.cm.host.mods.done", ("mods", ModsText(McHost.CopyMods(h, source))))); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { w.Toast(Jobs.Explain(e), true); }
        }, "primary", "M16.5 9.4l-9-5.19 M21 16V8a2 2 0 0 0-1-1.73l-7-4a2 2 0 0 0-2 0l-7 4A2 2 0 0 0 3 8v8a2 2 0 0 0 1 1.73l7 4a2 2 0 0 0 2 0l7-4A2 2 0 0 0 21 16z M3.27 6.96L12 12.01l8.73-5.05 M12 22.08V12");
        w.Dialog(I18n.T("v11.cm.host.mods.title"),
            UiHelpers.Col(12,
                UiHelpers.Text(I18n.T("v11.cm.host.mods.text"), "muted", null, null, true),
                pick,
                Notice(I18n.T("v11.cm.host.mods.warn"), "M10.29 3.86L1.82 18a2 2 0 0 0 1.71 3h16.94a2 2 0 0 0 1.71-3L13.71 3.86a2 2 0 0 0-3.42 0z M12 9v4 M12 17h.01", UiHelpers.Res("Warn"))),
            560, UiHelpers.Button(I18n.T("common.cancel"), w.CloseDialog), go);
    }

    /// <summary>Удалить сервер и его мир — подтвердить.</summary>
    private void ConfirmDeleteHost(McHosted h)
    {
        var w = MainWindow.Current;
        w.Dialog(I18n.T("v11.cm.host.delete.title", ("name", h.Name)),
            UiHelpers.Text(I18n.T("v11.cm.host.delete.text"), "muted", null, null, true),
            UiHelpers.Button(I18n.T("common.cancel"), w.CloseDialog),
            UiHelpers.Button(I18n.T("v11.cm.host.delete"), () =>
            {
                w.CloseDialog();
                // The selection is reset only after a successful delete; Host() then falls back to
                // the first remaining host.
                try { McHost.Delete(h); _hostId = null; w.Toast(I18n.T("v11.cm.host.deleted", ("name", h.Name))); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException) { w.Toast(Jobs.Explain(e), true); }
                // Rebuilt after both success and failure, so the host list matches the disk.
                Build();
            }, "primary", "M3 6h18 M19 6l-1 14a2 2 0 0 1-2 2H8a2 2 0 0 1-2-2L5 6 M10 11v6 M14 11v6 M9 6V4a1 1 0 0 1 1-1h4a1 1 0 0 1 1 1v2"));
    }

    // ---- серверы друзей ----

    private Control Board()
    {
        var view = Friends.View();
        if (!view.Configured) return UiHelpers.Card(UiHelpers.Text(I18n.T("v11.cm.f.off"), "muted", null, null, true), 22);
        if (!view.SignedIn) return SignInCard();

        var me = Social.Servers.Me;
        // A set of friend uids, so each server is sorted into a group with one lookup.
        var friendIds = view.Friends.Select(f => f.Uid).ToHashSet();
        var all = Social.Servers.Cached;
        // Every cached server falls into exactly one group: the user's own, a friend's, or open
        // servers from other owners.
        var mine = all.Where(s => s.Owner == me).ToList();
        var ofFriends = all.Where(s => s.Owner != me && friendIds.Contains(s.Owner)).ToList();
        var others = all.Where(s => s.Owner != me && !friendIds.Contains(s.Owner)).ToList();

        var create = UiHelpers.Button(I18n.T("v11.cm.s.create"), () => ServerDialog(null), "primary", "M12 5v14 M5 12h14");
        // The refresh starts LoadBoard without awaiting it. Only a failure rebuilds from inside
        // LoadBoard.
        var refresh = UiHelpers.Button(I18n.T("v11.cm.refresh"), () => { if (!Program.Demo) LoadBoard(); }, "ghost", "M23 4v6h-6 M20.49 15a9 9 0 1 1-2.12-9.36L23 10");
        var tools = UiHelpers.Row(8, refresh, create);
        tools.VerticalAlignment = VerticalAlignment.Center;
        var head = new DockPanel();
        DockPanel.SetDock(tools, Dock.Right);
        head.Children.Add(tools);
        var lead = UiHelpers.Text(I18n.T("v11.cm.s.lead"), "muted", null, null, true);
        lead.VerticalAlignment = VerticalAlignment.Center;
        lead.Margin = new Thickness(0, 0, 16, 0);
        head.Children.Add(lead);

        var col = UiHelpers.Col(16, head);
        if (_boardError != null)
            col.Children.Add(Notice(_boardError, "M10.29 3.86L1.82 18a2 2 0 0 0 1.71 3h16.94a2 2 0 0 0 1.71-3L13.71 3.86a2 2 0 0 0-3.42 0z M12 9v4 M12 17h.01", UiHelpers.Res("Warn")));

        // With an empty board the heading reads "loading" during Load and an empty-state title
        // otherwise; the error notice above stays visible.
        if (all.Count == 0)
        {
            col.Children.Add(UiHelpers.Card(UiHelpers.Col(10,
                UiHelpers.Row(10, UiHelpers.Icon("M2 3h20v7H2z M2 14h20v7H2z M6 6.5h.01 M6 17.5h.01", 18, UiHelpers.Res("Muted")), UiHelpers.Text(I18n.T(_loading ? "common.loading" : "v11.cm.s.empty.title"), "h3")),
                UiHelpers.Text(I18n.T("v11.cm.s.empty.text"), "muted", null, null, true)), 22));
            return col;
        }

        // Groups with no servers are skipped. Only the user's own group gets the edit, pause and
        // remove buttons.
        void Add(string key, List<GameServer> list, bool own)
        {
            if (list.Count == 0) return;
            var group = UiHelpers.Col(10, UiHelpers.Row(8, UiHelpers.Text(I18n.T(key), "h3"), UiHelpers.Text(list.Count.ToString(), "h3", null, UiHelpers.Res("Faint"))));
            foreach (var s in list) group.Children.Add(ServerCard(s, own));
            col.Children.Add(group);
        }
        Add("v11.cm.s.mine", mine, true);
        Add("v11.cm.s.ofFriends", ofFriends, false);
        Add("v11.cm.s.open", others, false);
        return col;
    }

    /// <summary>
    /// I18n.Plural picks the "one", "few" or "many" key for n, and the number is filled in.
    /// </summary>
    private static string ModsText(int n) => I18n.T("v11.cm.s.mods." + I18n.Plural(n, "one", "few", "many"), ("n", n));

    private Control ServerCard(GameServer s, bool mine)
    {
        // Offline servers of other owners are drawn at 0.82 opacity below; the user's own servers
        // always stay fully opaque.
        var online = Social.Servers.IsOnline(s);
        var def = GameCatalog.ById(s.Game);

        var tags = UiHelpers.Row(10, UiHelpers.Text(s.Name, "h3"),
            StoreKit.Pill(I18n.T(online ? "v11.cm.s.on" : "v11.cm.s.off"), online ? UiHelpers.Res("Good") : UiHelpers.Res("Faint")));
        // The facts line holds the game name or raw id, the version if set, the owner for other
        // people's servers, and the last heartbeat, worded as a beat when online and as last seen
        // when offline.
        var facts = new List<string> { def?.Name ?? s.Game };
        if (s.Version != "") facts.Add(s.Version);
        if (!mine) facts.Add(I18n.T("v11.cm.s.by", ("name", s.OwnerName)));
        if (s.Updated is not null) facts.Add(I18n.T(online ? "v11.cm.s.beat" : "v11.cm.s.last", ("ago", Ago(s.Updated))));
        var line = UiHelpers.Row(6, StoreKit.Pill(I18n.T("v11.cm.s.players", ("n", s.Players), ("max", s.Max))),
            StoreKit.Pill(I18n.T(s.Public ? "v11.cm.s.public" : "v11.cm.s.friendsOnly")));
        if (s.Mods > 0) line.Children.Add(StoreKit.Pill(ModsText(s.Mods)));
        // A build pill means the entry carries a build code, which Join can install before
        // launching.
        if (s.Build != "") line.Children.Add(StoreKit.Pill(I18n.T("v11.cm.s.build")));
        // The live pill is shown only on the user's own servers that this app keeps alive.
        if (mine && Social.Servers.IsLive(s.Id))
            line.Children.Add(StoreKit.Pill(I18n.T("v11.cm.s.live"), UiHelpers.Res("Brand2")));
        var text = UiHelpers.Col(6, tags, UiHelpers.Text(string.Join(" · ", facts), "small muted"), line);

        // Servers without an address get no address row and no copy button.
        if (s.Address != "")
        {
            var address = s.Address;
            var copy = UiHelpers.Button("", () => Copy(address, I18n.T("v11.cm.join.copied", ("address", address))), "icon ghost",
                "M9 9h13v13H9z M5 15H4a2 2 0 0 1-2-2V4a2 2 0 0 1 2-2h9a2 2 0 0 1 2 2v1", I18n.T("v11.cm.s.copy"));
            copy.Width = copy.Height = 28;
            text.Children.Add(UiHelpers.Row(6,
                new Border { Background = UiHelpers.Res("Surface2"), CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 3), VerticalAlignment = VerticalAlignment.Center, Child = new SelectableTextBlock { Text = address, FontFamily = Mono, FontSize = 12.5 } },
                copy));
        }

        // Join runs the same checks and plan as the chips on the friends tab.
        var join = UiHelpers.Button(I18n.T("v11.cm.s.join"), () => Join(s), "primary", "M6 3l14 9-14 9z");
        var right = UiHelpers.Col(8, join);
        if (mine)
        {
            // Свой сервер: правка, пауза или возобновление, удаление.
            var live = Social.Servers.IsLive(s.Id);
            // The second button's icon and tooltip switch between pause and resume depending on
            // whether this app keeps the entry alive.
            var own = UiHelpers.Row(4,
                UiHelpers.Button("", () => ServerDialog(s), "icon ghost", "M12 20h9 M16.5 3.5a2.12 2.12 0 0 1 3 3L7 19l-4 1 1-4z", I18n.T("v11.cm.s.edit")),
                UiHelpers.Button("", () => ToggleLive(s), "icon ghost", live
                    ? "M1 1l22 22 M16.72 11.06A10.94 10.94 0 0 1 19 12.55 M5 12.55a10.94 10.94 0 0 1 5.17-2.39 M10.71 5.05A16 16 0 0 1 22.58 9 M1.42 9a15.91 15.91 0 0 1 4.7-2.88 M8.53 16.11a6 6 0 0 1 6.95 0 M12 20h.01"
                    : "M5 12.55a11 11 0 0 1 14.08 0 M1.42 9a16 16 0 0 1 21.16 0 M8.53 16.11a6 6 0 0 1 6.95 0 M12 20h.01", I18n.T(live ? "v11.cm.s.pause" : "v11.cm.s.resume")),
                UiHelpers.Button("", () => ConfirmRemoveServer(s), "icon ghost", "M3 6h18 M19 6l-1 14a2 2 0 0 1-2 2H8a2 2 0 0 1-2-2L5 6 M10 11v6 M14 11v6 M9 6V4a1 1 0 0 1 1-1h4a1 1 0 0 1 1 1v2", I18n.T("v11.cm.s.remove")));
            own.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
            right.Children.Add(own);
        }
        right.VerticalAlignment = VerticalAlignment.Center;
        var row = new DockPanel();
        DockPanel.SetDock(right, Dock.Right);
        right.Margin = new Thickness(12, 0, 0, 0);
        row.Children.Add(right);
        var pic = GamePic(s.Game, 64);
        // Картинка прижата к верху строки.
        pic.VerticalAlignment = VerticalAlignment.Top;
        row.Children.Add(UiHelpers.Row(16, pic, text));
        // Offline servers of other owners are dimmed; the rest stay fully opaque.
        return new Border { Classes = { "card" }, Padding = new Thickness(16, 14), Child = row, Opacity = online || mine ? 1 : 0.82 };
    }

    /// <summary>Свой сервер на доске: приостановить или снова держать живым.</summary>
    private static async void ToggleLive(GameServer s)
    {
        // A live entry is released, which stops keep-alive, and the method returns without
        // contacting the service.
        if (Social.Servers.IsLive(s.Id))
        {
            Social.Servers.Release(s.Id);
            MainWindow.Current?.Toast(I18n.T("v11.cm.s.paused", ("name", s.Name)));
            return;
        }
        try
        {
            var run = McHost.RunningFor(s.Id);
            // Resuming first sends one heartbeat, with the player count of the local host run if
            // one runs for this entry and the stored count otherwise.
            await Social.Servers.Heartbeat(s.Id, run?.Players ?? s.Players);
            // The players callback lets later heartbeats report the live count; without a local
            // run the callback is null.
            Social.Servers.KeepAlive(s.Id, run == null ? null : () => run.Players);
            MainWindow.Current?.Toast(I18n.T("v11.cm.s.resumed", ("name", s.Name)));
        }
        catch (ServiceError e) { MainWindow.Current?.Toast(Social.Servers.Explain(e), true); }
    }

    private static void ConfirmRemoveServer(GameServer s)
    {
        var w = MainWindow.Current;
        w.Dialog(I18n.T("v11.cm.s.remove.title", ("name", s.Name)), UiHelpers.Text(I18n.T("v11.cm.s.remove.text"), "muted", null, null, true),
            UiHelpers.Button(I18n.T("common.cancel"), w.CloseDialog),
            UiHelpers.Button(I18n.T("v11.cm.s.remove"), async () =>
            {
                // The dialog closes before the service call, so a failure is reported by a toast
                // instead of the dialog.
                w.CloseDialog();
                try
                {
                    // The host is unbound only after the board entry is removed, so a failed
                    // removal leaves the host and its entry linked.
                    await Social.Servers.Remove(s.Id);
                    // Снять привязку своего хоста к удалённой записи.
                    var host = McHost.List().FirstOrDefault(h => h.Board == s.Id);
                    // Clearing the board id stops the host card from looking up the deleted entry
                    // and makes the next publish create a new one.
                    if (host != null) McHost.SetBoard(host, "");
                    w.Toast(I18n.T("v11.cm.s.removed", ("name", s.Name)));
                }
                catch (ServiceError e) { w.Toast(Social.Servers.Explain(e), true); }
            }, "primary", "M3 6h18 M19 6l-1 14a2 2 0 0 1-2 2H8a2 2 0 0 1-2-2L5 6 M10 11v6 M14 11v6 M9 6V4a1 1 0 0 1 1-1h4a1 1 0 0 1 1 1v2"));
    }

    // ---- создание и правка серверной сборки ----

    public static void ServerDialog(GameServer edit, ServerDraft preset = null, Action<GameServer> saved = null)
    {
        var w = MainWindow.Current;
        // Without a main window there is nowhere to show the dialog, so nothing happens.
        if (w == null) return;
        // A preset draft, as PublishHost passes, wins over the edited server. A new server starts
        // blank, with the last used game, friends-only visibility and a maximum of 10.
        var d = preset ?? (edit != null
            ? new ServerDraft(edit.Id, edit.Name, edit.Game, edit.Address, edit.Build, edit.Mods, edit.Visibility, edit.Players, edit.Max, edit.Version)
            : new ServerDraft(null, "", Settings.Data.Str("lastGame") ?? "", "", "", 0, "friends", 0, 10, ""));

        // Offers detected, non-hidden games by name. If none are found, the whole catalog is used
        // instead.
        var games = AppState.Games.Where(g => g.Status == Detect.Found && !GameCollections.IsHidden(g.Def.Id))
            .Select(g => g.Def).OrderBy(g => g.Name).ToList();
        if (games.Count == 0) games = GameCatalog.All.OrderBy(g => g.Name).ToList();
        var current = GameCatalog.ById(d.Game);
        // The draft's game is put first if the filter removed it, so editing a server never loses
        // its game.
        if (current != null && !games.Contains(current)) games.Insert(0, current);
        // The draft's game is kept when offered; otherwise the first game's id is used, or an
        // empty string when the list is empty.
        var gameId = games.Any(g => g.Id == d.Game) ? d.Game : (games.FirstOrDefault()?.Id ?? "");
        var mods = d.Mods;
        // Any value other than "public" becomes "friends", so only the two chip values are ever
        // sent.
        var visibility = d.Visibility == "public" ? "public" : "friends";

        var name = new TextBox { Text = d.Name, MaxLength = Social.Servers.MaxName, Watermark = I18n.T("v11.cm.d.name.hint") };
        // Игра — выпадающий список с картинками.
        var game = new ComboBox { MinWidth = 300, MaxDropDownHeight = 380 };
        foreach (var g in games)
            game.Items.Add(new ComboBoxItem
            {
                Content = UiHelpers.Row(8, GamePic(g.Id, 22), new TextBlock { Text = g.Name, VerticalAlignment = VerticalAlignment.Center }),
                Tag = g.Id,
            });
        // The item is found by its Tag id. With no match the combo box stays empty.
        game.SelectedItem = game.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == gameId);
        var address = new TextBox { Text = d.Address, MaxLength = Social.Servers.MaxAddress, FontFamily = Mono, Watermark = I18n.T("v11.cm.d.address.hint"), MinWidth = 300 };
        var fromLan = UiHelpers.Button(I18n.T("v11.cm.d.address.lan"), () =>
        {
            var ip = McHost.LanIp();
            if (ip == null) { w.Toast(I18n.T("v11.cm.d.address.noLan"), true); return; }
            // Minecraft gets the default port 25565 appended; other games get the bare LAN IP.
            address.Text = gameId == "minecraft" ? $"{ip}:{25565}" : ip;
        }, "ghost", "M5 12.55a11 11 0 0 1 14.08 0 M1.42 9a16 16 0 0 1 21.16 0 M8.53 16.11a6 6 0 0 1 6.95 0 M12 20h.01");
        var build = new TextBox { Text = d.Build, MaxLength = Social.Servers.MaxBuild, FontFamily = Mono, Watermark = "018f2c3a-…", MinWidth = 300 };
        // Код сборки можно сделать прямо из формы.
        var makeCode = UiHelpers.Button(I18n.T("v11.cm.d.build.make"), () => { }, "ghost", "M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4 M17 8l-5-5-5 5 M12 3v12",
            I18n.T("v11.cm.d.build.make.tip"));
        var error = UiHelpers.Text("", "small", null, UiHelpers.Res("Bad"), true);
        var buildField = Field(I18n.T("v11.cm.d.build"), UiHelpers.Row(8, build, makeCode), I18n.T("v11.cm.d.build.hint"));
        // Needs a detected game with a registry. The button is disabled and a progress text is
        // shown while the profile is built and uploaded, and both are reset afterwards.
        async void MakeCode()
        {
            var g = AppState.Games.FirstOrDefault(x => x.Def.Id == gameId);
            var registry = g?.Registry;
            if (registry == null) return;
            makeCode.IsEnabled = false;
            error.Foreground = UiHelpers.Res("Muted");
            error.Text = I18n.T("v11.cm.d.build.making");
            try
            {
                var nm = (name.Text ?? "").Trim();
                // The dialog's name, or the game's name when blank, labels the build; the
                // resulting bytes are uploaded and the returned code fills the build field.
                var bytes = await ProfileCode.Build(g, nm.Length > 0 ? nm : g.Def.Name, true);
                build.Text = Program.Demo ? "018f2c3a-6b1e-4f1b-9c55-2d4e8a1f3b77" : await ProfileCode.Upload(bytes);
                // The mod count comes from the registry's selection and is stored in mods, which
                // Go sends with the draft.
                mods = ProfileCode.Pick(registry).Mods.Count;
                error.Text = I18n.T("v11.cm.d.build.made", ("mods", ModsText(mods)));
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException or IOException)
            { error.Foreground = UiHelpers.Res("Bad"); error.Text = Jobs.Explain(e); }
            makeCode.IsEnabled = true;
        }
        makeCode.Click += (_, _) => MakeCode();
        // Смена игры — сразу и видимость поля сборки, и доступность «Сделать код».
        void UpdateBuildState()
        {
            var def = GameCatalog.ById(gameId);
            // The build field is visible only for games that support profile codes, and "make
            // code" works only for a detected game with a registry.
            buildField.IsVisible = def != null && ProfileCode.Supported(def);
            var s = AppState.Games.FirstOrDefault(x => x.Def.Id == gameId);
            makeCode.IsEnabled = s != null && s.Status == Detect.Found && s.Registry != null;
        }
        game.SelectionChanged += (_, _) =>
        {
            // Items without a string Tag are ignored; otherwise the chosen id drives both the
            // build field and the address button.
            if (game.SelectedItem is not ComboBoxItem { Tag: string picked }) return;
            gameId = picked;
            UpdateBuildState();
        };
        UpdateBuildState();

        var chips = UiHelpers.Row(8);
        void Vis()
        {
            chips.Children.Clear();
            // The chips are rebuilt on each click, so the "active" class marks the current
            // visibility.
            foreach (var (v, key) in new[] { ("friends", "v11.cm.d.vis.friends"), ("public", "v11.cm.d.vis.public") })
            {
                var chip = UiHelpers.Button(I18n.T(key), () => { visibility = v; Vis(); }, "chip", v == "public"
                    ? "M12 22a10 10 0 1 0 0-20 10 10 0 0 0 0 20z M2 12h20 M12 2a15.3 15.3 0 0 1 4 10 15.3 15.3 0 0 1-4 10 15.3 15.3 0 0 1-4-10 15.3 15.3 0 0 1 4-10z"
                    : "M17 21v-2a4 4 0 0 0-4-4H5a4 4 0 0 0-4 4v2 M9 11a4 4 0 1 0 0-8 4 4 0 0 0 0 8z M23 21v-2a4 4 0 0 0-3-3.87 M16 3.13a4 4 0 0 1 0 7.75");
                if (visibility == v) chip.Classes.Add("active");
                chips.Children.Add(chip);
            }
        }
        Vis();

        var version = new TextBox { Text = d.Version, MaxLength = Social.Servers.MaxVersion, Watermark = "1.21.1", Width = 180 };
        // The stored maximum is clamped into the allowed range: 0 becomes 1.
        var max = new NumericUpDown { Value = Math.Clamp(d.Max, 1, Social.Servers.MaxPlayers), Minimum = 1, Maximum = Social.Servers.MaxPlayers, Increment = 1, FormatString = "0", Width = 150 };
        var go = UiHelpers.Button(I18n.T(edit == null ? "v11.cm.d.publish" : "common.save"), () => { }, "primary",
            edit == null ? "M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4 M17 8l-5-5-5 5 M12 3v12" : "M19 21H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h11l5 5v11a2 2 0 0 1-2 2z M17 21v-8H7v8 M7 3v5h8");
        async void Go()
        {
            // The player count is capped at the new maximum: 3 players with the maximum lowered to
            // 2 are sent as 2. A cleared number box falls back to 10.
            var values = new ServerDraft(d.Id, name.Text ?? "", gameId, address.Text ?? "", build.Text ?? "", mods, visibility,
                Math.Min(d.Players, (int)(max.Value ?? 10)), (int)(max.Value ?? 10), version.Text ?? "");
            error.Foreground = UiHelpers.Res("Bad");
            // Показать первую ошибку проверки; лимит длины имени — 40.
            var bad = Social.Servers.Check(values);
            // Check returns message keys. Only the first is shown, with the name limit passed as
            // n, and nothing is saved.
            if (bad is { Count: > 0 })
            {
                error.Text = I18n.T(bad[0], ("n", Social.Servers.MaxName));
                return;
            }
            // Disabled during the save, so repeated clicks cannot publish twice.
            go.IsEnabled = false;
            error.Text = "";
            try
            {
                var server = await Social.Servers.Save(values);
                w.CloseDialog();
                w.Toast(I18n.T(edit == null ? "v11.cm.d.published" : "v11.cm.d.saved", ("name", server.Name)));
                // The callback gets the saved server, whose id PublishHost binds to its host.
                saved?.Invoke(server);
            }
            catch (Exception e) when (e is ServiceError or ArgumentException)
            { error.Text = Social.Servers.Explain(e); go.IsEnabled = true; }
        }
        go.Click += (_, _) => Go();

        var col = UiHelpers.Col(14,
            Field(I18n.T("v11.cm.d.name"), name),
            Field(I18n.T("v11.cm.d.game"), game),
            Field(I18n.T("v11.cm.d.address"), UiHelpers.Row(8, address, fromLan), I18n.T("v11.cm.d.address.note")),
            buildField,
            UiHelpers.Row(16, Field(I18n.T("v11.cm.d.version"), version), Field(I18n.T("v11.cm.d.max"), max)),
            Field(I18n.T("v11.cm.d.vis"), chips, I18n.T("v11.cm.d.vis.note")),
            error);
        w.Dialog(I18n.T(edit == null ? "v11.cm.d.title" : "v11.cm.d.title.edit"),
            new ScrollViewer { Content = col, MaxHeight = 560 }, 640,
            UiHelpers.Button(I18n.T("common.cancel"), w.CloseDialog), go);
    }

    /// <summary>
    /// Used by server cards and friend chips. The address is validated first; the plan then chooses
    /// one path: no game, Minecraft, installing a build, or a plain launch.
    /// </summary>
    public static void Join(GameServer s)
    {
        var w = MainWindow.Current;
        if (w == null) return;
        // Недопустимый адрес сервера не передаём ни в буфер, ни в игру.
        var (address, bad) = Social.Servers.CheckAddress(s.Address);
        // An invalid address reaches neither the clipboard nor a game.
        if (bad != null) { w.Toast(I18n.T("v11.cm.join.badAddress"), true); return; }
        var state = AppState.Games.FirstOrDefault(g => g.Def.Id == s.Game);
        var plan = Social.Servers.Plan(s, state);

        if (!plan.GameHere) { NoGame(s); return; }
        if (plan.Minecraft) { JoinMinecraft(s, address); return; }
        if (plan.InstallBuild) { JoinWithBuild(s, state, address); return; }
        StartGame(state, address);
    }

    /// <summary>Игры нет у получателя — предложить открыть её страницу.</summary>
    private static void NoGame(GameServer s)
    {
        var w = MainWindow.Current;
        var def = GameCatalog.ById(s.Game);
        var buttons = new List<Control> { UiHelpers.Button(I18n.T("common.close"), w.CloseDialog) };
        // The "open game" button is offered only when the catalog knows the game id.
        if (def != null) buttons.Add(UiHelpers.Button(I18n.T("v11.cm.join.openGame"), () => { w.CloseDialog(); w.Navigate(() => new GamePage(def.Id)); }, "primary", "M18 13v6a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2V8a2 2 0 0 1 2-2h6 M15 3h6v6 M10 14L21 3"));
        w.Dialog(I18n.T("v11.cm.join.noGame.title"), UiHelpers.Text(I18n.T("v11.cm.join.noGame.text", ("game", def?.Name ?? s.Game)), "muted", null, null, true), buttons.ToArray());
    }

    /// <summary>Адрес — в буфер, игру — запустить.</summary>
    private static void StartGame(GameState game, string address)
    {
        // An empty address is not copied, and the game starts either way.
        if (address != "") Copy(address, I18n.T("v11.cm.join.copied", ("address", address)));
        Actions.Play(game);
    }

    /// <summary>Номер версии вида 1.21.1.</summary>
    [GeneratedRegex(@"\d+(?:\.\d+)+")] private static partial Regex VersionNumber();

    /// <summary>Сборка Minecraft с версией и загрузчиком сервера, иначе с той же версией, иначе активная или первая.</summary>
    private static McInstance BestInstance(List<McInstance> list, string serverVersion)
    {
        // Pulls digit groups with dots out of the server's version: "1.21.1 · Fabric" gives
        // "1.21.1", and "v69" gives an empty string.
        var number = VersionNumber().Match(serverVersion).Value;
        // Any non-vanilla loader name from Mc.Loaders found anywhere in the version text, ignoring
        // case, counts as the server's loader.
        var loader = Mc.Loaders.FirstOrDefault(l => l != "vanilla" && serverVersion.Contains(l, StringComparison.OrdinalIgnoreCase));
        // First match: same game version plus same loader, or an unmodded build when no loader was
        // named. Second match: same version with any loader. An empty version number never
        // matches.
        var match = list.FirstOrDefault(i => number != "" && i.GameVersion == number && (loader == null ? !i.Modded : i.Loader == loader))
                 ?? list.FirstOrDefault(i => number != "" && i.GameVersion == number);
        // Falls back to the active build if it is in the list, otherwise to the first one. The
        // list must not be empty, which JoinMinecraft checks.
        match ??= Mc.Active is { } a && list.Any(i => i.Id == a.Id) ? list.First(i => i.Id == a.Id) : list[0];
        return match;
    }

    private static void JoinMinecraft(GameServer s, string address)
    {
        var w = MainWindow.Current;
        var instances = Mc.Instances();
        // With no builds at all, a toast explains and the Minecraft page opens with nothing
        // selected.
        if (instances.Count == 0)
        {
            w.Toast(I18n.T("v11.cm.join.noBuild"));
            MinecraftPage.Play(null);
            return;
        }
        var pick = new ComboBox { MinWidth = 360 };
        foreach (var i in instances) pick.Items.Add(new ComboBoxItem { Content = i.Name + " · " + i.Label, Tag = i.Id });
        var best = BestInstance(instances, s.Version);
        pick.SelectedItem = pick.Items.OfType<ComboBoxItem>().First(x => (string)x.Tag == best.Id);
        var note = UiHelpers.Text("", "small", null, UiHelpers.Res("Warn"), true);
        void Refresh()
        {
            var a = VersionNumber().Match(s.Version).Value;
            var sel = (pick.SelectedItem as ComboBoxItem)?.Tag as string;
            var b = instances.FirstOrDefault(i => i.Id == sel);
            // A warning appears when the selected build's game version differs from the number in
            // the server's version; it is empty when either side is unknown.
            note.Text = b != null && a != "" && b.GameVersion != a ? I18n.T("v11.cm.join.otherVersion", ("server", a), ("build", b.GameVersion)) : "";
        }
        pick.SelectionChanged += (_, _) => Refresh();
        Refresh();
        var go = UiHelpers.Button(I18n.T("v11.cm.s.join"), () =>
        {
            var id = (pick.SelectedItem as ComboBoxItem)?.Tag as string;
            var inst = instances.FirstOrDefault(i => i.Id == id);
            if (inst == null) return;
            try
            {
                var list = McServers.List(inst);
                // The server is added to the build's list unless an entry with the same address
                // already exists, ignoring case, so joining twice adds no duplicates.
                if (!list.Any(x => x.Address.Equals(address, StringComparison.OrdinalIgnoreCase))) McServers.Add(inst, s.Name, address);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.IO.InvalidDataException) { w.Toast(Jobs.Explain(e), true); return; }
            w.CloseDialog();
            w.Toast(I18n.T("v11.cm.join.added", ("name", s.Name), ("build", inst.Name)));
            // Launch happens only after the server list was written; a file error stops here with
            // the dialog still open.
            MinecraftPage.Play(inst);
        }, "primary", "M6 3l14 9-14 9z");
        w.Dialog(I18n.T("v11.cm.join.title", ("name", s.Name)),
            UiHelpers.Col(12, UiHelpers.Text(I18n.T("v11.cm.join.mc.text", ("address", address)), "muted", null, null, true),
                Field(I18n.T("v11.cm.join.mc.build"), pick), note),
            UiHelpers.Button(I18n.T("common.cancel"), w.CloseDialog), go);
    }

    private static async void JoinWithBuild(GameServer s, GameState game, string address)
    {
        var w = MainWindow.Current;
        w.Toast(I18n.T("v11.cm.join.loading"));
        CodeProfile profile;
        // An InvalidDataException shows its own message; network errors and timeouts are explained
        // through Jobs.
        try { profile = await ProfileCode.Fetch(s.Build); }
        catch (Exception e) when (e is InvalidDataException or HttpRequestException or TaskCanceledException)
        { w.Toast(e is InvalidDataException ? e.Message : Jobs.Explain(e), true); return; }

        var registry = game.Registry;
        // Loader mods are left out, because the loader is installed separately.
        var content = profile.Mods.Where(m => !Installer.IsLoader(game.Def, m.Id)).ToList();
        // A mod counts as changed when it is absent, marked missing, or has a different version.
        // Example: 23 content mods with 2 absent give 2.
        var changed = content.Count(m => registry.Get(m.Id) is not { } e || e.Bool("missing") || !Versions.Same(e.Str("version"), m.Version));
        var cfg = profile.ConfigFiles;
        // The config option is ticked and enabled only when the profile has config files.
        var withConfig = new CheckBox { Content = I18n.T("v11.cm.join.config", ("n", cfg)), IsChecked = cfg > 0, IsEnabled = cfg > 0 };
        var others = new CheckBox { Content = I18n.T("v11.cm.join.others"), IsChecked = true };

        var text = changed == 0
            ? I18n.T("v11.cm.join.build.ready", ("name", profile.Name), ("game", game.Def.Name))
            : I18n.T("v11.cm.join.build.text", ("name", profile.Name), ("n", content.Count), ("k", changed), ("game", game.Def.Name));
        var col = UiHelpers.Col(12, UiHelpers.Text(text, "muted", null, null, true));
        // When nothing changed, the options are hidden and Play becomes the primary button.
        if (changed > 0) { col.Children.Add(withConfig); col.Children.Add(others); }

        var play = UiHelpers.Button(I18n.T("v11.cm.join.play"), () => { w.CloseDialog(); StartGame(game, address); },
            changed == 0 ? "primary" : "ghost", "M6 3l14 9-14 9z");
        var buttons = new List<Control> { UiHelpers.Button(I18n.T("common.cancel"), w.CloseDialog), play };
        if (changed > 0)
            buttons.Add(UiHelpers.Button(I18n.T("v11.cm.join.install"), async () =>
            {
                w.CloseDialog();
                // Read before installing, to choose the failure message: a failed build install
                // when a loader was there, or a hint to install the loader first when it was not.
                var loader = game.LoaderInstalled;
                // The game starts only if the install reports success.
                if (await Actions.InstallCode(game, profile, withConfig.IsChecked == true, others.IsChecked == true))
                    StartGame(game, address);
                else w.Toast(loader ? I18n.T("v11.cm.join.buildFailed") : I18n.T("v11.fix.cm.join.loaderFirst", ("loader", game.Def.LoaderName)), loader);
            }, "primary", "M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4 M7 10l5 5 5-5 M12 15V3"));

        w.Dialog(I18n.T("v11.cm.join.title", ("name", s.Name)), col, 560, [.. buttons]);
    }

    // ---- снимки для витрины ----

    [DemoShots]
    private static void CommunityShots(Shots s)
    {
        // Fills the friends view and the board with fixed demo data, then opens each tab and
        // dialog, letting the UI settle with Pump before saving each shot.
        var w = s.Window;
        var now = DateTime.UtcNow;
        Friends.DemoView = new FriendsView(true, true, "ML-4K2Q-9", "online", [
            new Friend("u1", "Lena", "playing", "lethal-company", "Lethal Company", now.AddMinutes(-40), now),
            new Friend("u2", "Max_K", "online", "", "", null, now),
            new Friend("u3", "Dima", "playing", "minecraft", "Minecraft", now.AddMinutes(-5), now),
            new Friend("u4", "Sasha", "offline", "", "", null, now.AddHours(-6)),
            new Friend("u5", "Kirill", "offline", "", "", null, now.AddDays(-2)),
        ], [new Request("u9", "NightOwl", now.AddMinutes(-12))], [new Request("u7", "Artem", now.AddHours(-3))], null);
        Social.Servers.DemoList = [
            new GameServer("demo1", "demo-me", "Я", "Выживание с друзьями", "minecraft", "192.168.1.5:25565", "", 14, "friends", 2, 10, "1.21.1 · Fabric", now.AddDays(-3), now.AddMinutes(-2)),
            new GameServer("demo2", "u3", "Dima", "Дима SMP", "minecraft", "mc.survival-one.example", "", 0, "friends", 3, 12, "1.21.1", now.AddDays(-20), now.AddMinutes(-1)),
            new GameServer("demo3", "u1", "Lena", "Ночные смены", "lethal-company", "482915", "018f2c3a-6b1e-4f1b-9c55-2d4e8a1f3b77", 23, "friends", 3, 4, "v69", now.AddHours(-2), now.AddMinutes(-4)),
            new GameServer("demo4", "u5", "Kirill", "Викинги по выходным", "valheim", "203.0.113.4:2456", "", 6, "friends", 0, 10, "", now.AddDays(-12), now.AddDays(-2)),
            new GameServer("demo5", "x1", "Tihon", "Тихая деревня", "minecraft", "play.village-two.example", "", 0, "public", 17, 50, "1.20.4", now.AddDays(-90), now.AddMinutes(-3)),
            new GameServer("demo6", "x2", "Gleb", "Хардкор без правил", "minecraft", "hc.example.org:25570", "", 0, "public", 0, 20, "1.21.1", now.AddDays(-30), now.AddHours(-5)),
            new GameServer("demo7", "x3", "Stranger", "Только для своих", "minecraft", "10.0.0.7", "", 0, "friends", 1, 5, "1.21.1", now.AddDays(-1), now),
        ];
        w.Navigate(() => new CommunityPage("friends"));
        s.Pump(1200);
        s.Save("community-1-friends");
        w.Navigate(() => new CommunityPage("servers"));
        s.Pump(1000);
        s.Save("community-2-servers");
        ServerDialog(null);
        s.Pump(800);
        s.Save("community-3-create");
        w.CloseDialog();
        Join(Social.Servers.DemoList[1]);
        s.Pump(800);
        s.Save("community-3b-join");
        w.CloseDialog();

        // Свой хост с демонстрационным выводом консоли.
        var me = McHost.Create("Выживание с друзьями", "1.21.1", "fabric", 25565, 10, "Свои люди, без гриферов", "normal", true, 4096);
        // Two real hosts are created so the host tab has a list; both are deleted at the end.
        var other = McHost.Create("Творческий для стройки", "1.20.4", "vanilla", 25566, 6, "", "peaceful", false, 2048);
        McHost.AcceptEula(me);
        var stream = new[]
        {
            "[18:02:11] [ServerMain/INFO]: Loading Minecraft 1.21.1 with Fabric Loader 0.17.2",
            "[18:02:14] [Server thread/INFO]: Starting minecraft server version 1.21.1",
            "[18:02:14] [Server thread/INFO]: Loading properties",
            "[18:02:14] [Server thread/INFO]: Default game type: SURVIVAL",
            "[18:02:15] [Server thread/INFO]: Starting Minecraft server on *:25565",
            "[18:02:19] [Server thread/INFO]: Preparing level \"world\"",
            "[18:02:27] [Server thread/INFO]: Done (11.904s)! For help, type \"help\"",
            "[18:05:40] [Server thread/INFO]: Dima joined the game",
            "[18:07:02] [Server thread/INFO]: Lena joined the game",
            "[18:07:15] [Server thread/INFO]: <Lena> привет! где база?",
            "> say База у озера, идите по дороге на восток",
            "[18:07:31] [Server thread/INFO]: [Server] База у озера, идите по дороге на восток",
        };
        // Plays the fixed lines into a demo run, so the console shows output without a real
        // server.
        var run = McHost.Demo(me, stream, 2);
        McHost.SetBoard(me, "demo1");
        // Selects the first host before navigating, so the host tab opens on it.
        SelectHost(me.Id);
        CommunityPage host = null;
        // The navigation factory stores the page it creates, so HostDialog can open on that same
        // instance.
        w.Navigate(() => host = new CommunityPage("host"));
        s.Pump(1200);
        s.Save("community-4-host");
        host?.HostDialog(null);
        s.Pump(900);
        s.Save("community-5-host-new");
        w.CloseDialog();

        // Та же вкладка на английском, чтобы лежало рядом с русской в каталоге
        I18n.Set("en");
        w.Navigate(() => new CommunityPage("servers"));
        s.Pump(1000);
        s.Save("community-6-servers-en");
        I18n.Set("ru");
        // A with-expression produces a signed-out copy with empty lists, so the friends tab shows
        // the sign-in card.
        Friends.DemoView = Friends.DemoView with { SignedIn = false, Code = null, Friends = [], Incoming = [], Outgoing = [] };
        w.Navigate(() => new CommunityPage("friends"));
        s.Pump(900);
        s.Save("community-7-signedout");
        // Cleanup: forgets the demo run, deletes both hosts, clears the demo data and the selected
        // host, and goes back home.
        McHost.Forget(run);
        McHost.Delete(me);
        McHost.Delete(other);
        Friends.DemoView = null;
        Social.Servers.DemoList = null;
        _hostId = null;
        w.Navigate(() => new HomePage());
    }
}
