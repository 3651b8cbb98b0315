using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ModLaunch.Core;
using ModLaunch.Features;
using ModLaunch.Games;
using ModLaunch.Social;

namespace ModLaunch.Views;

/// <summary>Home's widget cards: each kind of Widgets.Catalog with its real data, in its look (style, tint, corner,
/// opacity, caption and label).</summary>
public sealed partial class HomePage
{
    /// <summary>
    /// The tint names a widget may hold. Any other name falls back to the accent colour.
    /// </summary>
    static readonly Dictionary<string, string> Tints = new()
    {
        ["blue"] = "#3B82F6", ["violet"] = "#8B5CF6", ["green"] = "#22C55E", ["orange"] = "#F97316", ["pink"] = "#EC4899",
        ["red"] = "#EF4444", ["cyan"] = "#06B6D4", ["yellow"] = "#EAB308", ["mint"] = "#2DD4BF", ["mono"] = "#9CA3AF",
    };

    static Color TintOf(string tint) => Tints.TryGetValue(tint, out var hex) ? Color.Parse(hex) : Tags2.Accent;

    /// <summary>Kinds whose picture fills the card: the caption sits on the art.</summary>
    static readonly string[] ArtKinds = ["continue", "game", "random"];

    static string KindName(string kind) => I18n.T("v12w.kind." + kind);

    /// <summary>
    /// A widget's Icon names a static field of Icons, read by reflection. An unknown kind, an empty
    /// name or a missing field gives Icons.Grid.
    /// </summary>
    static string IconOf(string kind) => typeof(Icons).GetField(Widgets.Find(kind)?.Icon ?? "")?.GetValue(null) as string ?? Icons.Grid;

    /// <summary>
    /// Only found games the user hasn't hidden.
    /// </summary>
    static IEnumerable<GameState> Mine() => AppState.Games.Where(g => g.Status == Detect.Found && !GameCollections.IsHidden(g.Def.Id));

    static void Go(Func<Page> page) => MainWindow.Current?.Navigate(page);

    /// <summary>One widget as its kind shows it, in its look.</summary>
    static Control Card(Widgets.Entry e)
    {
        // The downloads tile is dressed as it is, with no caption or padding.
        if (e.Id == "downloads") return Dress(new DownloadsTile { MinHeight = 0 }, e);
        var tint = TintOf(e.Get("tint"));
        var (w, h) = Widgets.Cells(e.Size);
        // Big means more than one cell in either direction. Art kinds carry their caption on the
        // picture.
        bool big = w > 1 || h > 1, art = ArtKinds.Contains(e.Id);
        var body = e.Id switch
        {
            "clock" => Clock(e, tint, big),
            "note" => Note(e, tint),
            "playtime" => Playtime(e, tint, big),
            "random" => Lucky(e, big),
            "steam" => Steam(e, w, h),
            "continue" => GameArt(e.Get("game") is { Length: > 0 } id ? id : LastPlayed(), I18n.T("v12w.continue.none"), w > 1, big),
            "game" => GameArt(e.Get("game") is { Length: > 0 } id ? id : Mine().Select(g => g.Def.Id).FirstOrDefault() ?? Steamed().FirstOrDefault() ?? "",
                I18n.T("v12w.game.none"), w > 1, big),
            "builds" => Builds(tint, big),
            "friends" => FriendsCard(big),
            "autopilot" => Pilot(e),
            "tip" => UiHelpers.Text(I18n.T("v12w.tip." + DateTime.Today.DayOfYear % 8), "", 13.5, null, true),
            "library" => Library(e, h),
            "attention" => Attention(big),
            "streak" => Streak(tint),
            "level" => Level(tint),
            "rewards" => Road(w),
            _ => Empty(KindName(e.Id)),
        };
        var panel = new DockPanel();
        // The caption shows only when set to "1". On art it sits over the picture in white;
        // otherwise it docks above the body.
        if (e.Get("caption") == "1")
        {
            var caption = UiHelpers.Row(7, UiHelpers.Icon(IconOf(e.Id), 14, art ? Brushes.White : new SolidColorBrush(tint)),
                Tags2.Eyebrow(e.Get("label") is { Length: > 0 } label ? label : KindName(e.Id), art ? Brushes.White : UiHelpers.Res("Muted")));
            caption.Margin = art ? new Thickness(12, 10) : new Thickness(0, 0, 0, 8);
            // Clicks pass through to the art and its hover actions.
            caption.IsHitTestVisible = false;
            caption.VerticalAlignment = VerticalAlignment.Top;
            if (art) body = new Panel { Children = { body, caption } };
            else
            {
                DockPanel.SetDock(caption, Dock.Top);
                panel.Children.Add(caption);
            }
        }
        panel.Children.Add(body);
        // Art cards get no padding, so the picture fills them.
        return Dress(new Border { Padding = new Thickness(art ? 0 : 14), ClipToBounds = true, Child = panel }, e);
    }

    /// <summary>A card's look: the style paints its ground and edge in the tint, the opacity thins the ground.</summary>
    static Border Dress(Border b, Widgets.Entry e)
    {
        var tint = TintOf(e.Get("tint"));
        var surface = ((ISolidColorBrush)UiHelpers.Res("Surface")).Color;
        // opacity holds a whole percent, so "85" gives 0.85. A value that is not an integer
        // throws.
        var opacity = int.Parse(e.Get("opacity"), CultureInfo.InvariantCulture) / 100.0;
        var (ground, edge, width) = e.Get("style") switch
        {
            "glass" => (Color.FromArgb(150, surface.R, surface.G, surface.B), Color.FromArgb(60, 255, 255, 255), 1.0),
            "tinted" => (Look.Mix(surface, tint, 0.28), Color.FromArgb(110, tint.R, tint.G, tint.B), 1.0),
            "outline" => (Colors.Transparent, tint, 1.5),
            "clear" => (Colors.Transparent, Colors.Transparent, 0.0),
            _ => (surface, ((ISolidColorBrush)UiHelpers.Res("Line")).Color, 1.0),
        };
        // Only the ground is thinned; the edge keeps full strength.
        b.Background = new SolidColorBrush(ground, opacity);
        b.BorderBrush = new SolidColorBrush(edge);
        b.BorderThickness = new Thickness(width);
        b.CornerRadius = e.Get("corner") switch
        {
            "round" => new CornerRadius(18),
            "soft" => new CornerRadius(10),
            "square" => new CornerRadius(2),
            _ => Look.CornerRadius,
        };
        return b;
    }

    static Control Empty(string text)
    {
        var t = UiHelpers.Text(text, "small muted", wrap: true);
        t.VerticalAlignment = VerticalAlignment.Center;
        return t;
    }

    /// <summary>
    /// Ratios outside 0..1 are clamped, so a passed milestone shows a full bar.
    /// </summary>
    static Control Bar(double ratio, Color tint) => new ProgressBar
    {
        Minimum = 0, Maximum = 1, Value = Math.Clamp(ratio, 0, 1), Height = 5, MinHeight = 5, CornerRadius = new CornerRadius(3),
        Foreground = new SolidColorBrush(tint)
    };

    /// <summary>
    /// One decimal under ten hours: 7.24 gives "7.2", and 12.6 gives "13".
    /// </summary>
    static string Hours(double hours) => I18n.T("v12w.hours", ("n", hours.ToString(hours < 10 ? "0.#" : "0", I18n.Culture)));

    static Control Clock(Widgets.Entry e, Color tint, bool big)
    {
        var time = new TextBlock { FontFamily = Tags2.Display, FontWeight = FontWeight.Bold, FontSize = big ? 58 : 40, Foreground = new SolidColorBrush(tint) };
        var date = UiHelpers.Text("", "muted");
        date.IsVisible = e.Get("date") == "1";
        void Tick()
        {
            var now = DateTime.Now;
            // The 12-hour form uses the invariant culture, so AM/PM stays. The 24-hour form
            // follows the app's culture.
            time.Text = e.Get("h12") == "1" ? now.ToString("h:mm tt", CultureInfo.InvariantCulture) : now.ToString("HH:mm", I18n.Culture);
            date.Text = now.ToString("dddd, d MMMM", I18n.Culture);
        }
        Tick();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => Tick();
        // The timer runs only while the clock is on screen, so a removed card stops ticking.
        time.AttachedToVisualTree += (_, _) => timer.Start();
        time.DetachedFromVisualTree += (_, _) => timer.Stop();
        var col = UiHelpers.Col(0, time, date);
        col.VerticalAlignment = VerticalAlignment.Center;
        return col;
    }

    static Control Note(Widgets.Entry e, Color tint) => new Border
    {
        BorderBrush = new SolidColorBrush(tint), BorderThickness = new Thickness(3, 0, 0, 0), Padding = new Thickness(10, 2, 0, 2),
        Child = e.Get("text") is { Length: > 0 } text ? UiHelpers.Text(text, "", 14, null, true) : UiHelpers.Text(I18n.T("v12w.note.empty"), "muted", wrap: true)
    };

    /// <summary>The time played: one game's (a Steam game's from the account), else all of them with the longest played.</summary>
    static Control Playtime(Widgets.Entry e, Color tint, bool big)
    {
        var id = e.Get("game");
        // "steam:" is six characters and the rest is the app id. Minutes become ms: 90 gives
        // 5,400,000.
        if (id.StartsWith("steam:") && int.TryParse(id[6..], out var app) && SteamAccount.ById(app) is { } sg)
            return Tags2.Stat(PlayTime.Format(sg.Minutes * 60_000), I18n.T("v12w.playtime.steam", ("game", sg.Name)), new SolidColorBrush(tint), 28);
        // An id that is neither a known Steam game nor a catalogue game falls through to all
        // games.
        if (GameCatalog.ById(id) is { } def)
        {
            var p = PlayTime.Get(id);
            return Tags2.Stat(PlayTime.Format(p.TotalMs), I18n.T("v12w.playtime.game", ("game", def.ShortName), ("n", p.Sessions)), new SolidColorBrush(tint), 28);
        }
        // Only games with time played, longest first.
        var rows = AppState.Games.Select(g => (g.Def, Ms: PlayTime.Get(g.Def.Id).TotalMs)).Where(r => r.Ms > 0).OrderByDescending(r => r.Ms).ToList();
        if (rows.Count == 0) return Empty(I18n.T("v12w.playtime.none"));
        var col = UiHelpers.Col(8, Tags2.Stat(PlayTime.Format(rows.Sum(r => r.Ms)), I18n.T("v12w.playtime.total"), new SolidColorBrush(tint), 28));
        // Bars are relative to the longest game: 10 h and 4 h give 1.0 and 0.4.
        if (big)
            foreach (var (game, ms) in rows.Take(2))
                col.Children.Add(UiHelpers.Col(3, UiHelpers.Text(game.ShortName + " · " + PlayTime.Format(ms), "tiny muted"), Bar((double)ms / rows[0].Ms, tint)));
        return col;
    }

    /// <summary>The found game played last, else the Steam game played last.</summary>
    static string LastPlayed() =>
        Mine().Where(g => PlayTime.Get(g.Def.Id).LastPlayed is not null).OrderByDescending(g => PlayTime.Get(g.Def.Id).LastPlayed).Select(g => g.Def.Id).FirstOrDefault()
        ?? Mine().OrderByDescending(NewGames.Recent).Select(g => g.Def.Id).FirstOrDefault()
        ?? Steamed().FirstOrDefault() ?? "";

    /// <summary>The installed Steam games as widget game ids, the last played first.</summary>
    static IEnumerable<string> Steamed() => SteamLibrary.Sorted("recent").Select(a => "steam:" + a.AppId);

    /// <summary>A game as a picture filling the card, its name and a line on it, Play and its page on hover.
    /// <paramref name="id"/> is a catalogue game or "steam:appid".</summary>
    static Control GameArt(string id, string none, bool wide, bool big)
    {
        string name, sub;
        Control art;
        Action play, open;
        // The account's name is used when it is non-empty, else the library's. With no name at
        // all, the id matches no found game and shows the placeholder.
        if (id.StartsWith("steam:") && int.TryParse(id[6..], out var app) && (SteamAccount.ById(app)?.Name is { Length: > 0 } n ? n : SteamLibrary.ById(app)?.Name) is { } steamName)
        {
            name = steamName;
            art = WebArt(wide ? SteamLibrary.Hero(app) : SteamLibrary.Cover(app), GameDef.SteamArt(app), name, wide ? 900 : 360);
            sub = SteamAccount.ById(app) is { Minutes: > 0 } sg ? "Steam · " + PlayTime.Format(sg.Minutes * 60_000) : "Steam";
            play = () => SteamLibrary.Play(app);
            open = () => Go(() => new SteamLibraryPage(app));
        }
        else if (Mine().FirstOrDefault(g => g.Def.Id == id) is { } g)
        {
            name = g.Def.Name;
            art = UiHelpers.GameImage(g.Def, wide ? 900 : 360, Stretch.UniformToFill, Images.Art.Hero);
            var p = PlayTime.Get(id);
            sub = p.LastPlayed is { } last ? I18n.T("home.stage.last", ("when", UiHelpers.Ago(last))) : I18n.T("games.mods", ("n", g.ModCount));
            play = () => Actions.Play(g);
            open = () => Go(() => new GamePage(g.Def.Id));
        }
        else return new Border { Padding = new Thickness(14, 36, 14, 14), Child = Empty(none) };
        // A transparent ground lets the whole card take pointer events, not just its drawn parts.
        var host = new Panel { Background = Brushes.Transparent };
        host.Children.Add(art);
        host.Children.Add(new Border { Background = Tags2.ShadeUp(0.3, 230) });
        host.Children.Add(new StackPanel
        {
            Spacing = 2, Margin = new Thickness(12, 0, 12, 10), VerticalAlignment = VerticalAlignment.Bottom,
            Children = { Tags2.Title(name, big ? 22 : 15, Brushes.White), UiHelpers.Text(sub, "small", null, UiHelpers.Hex("#C9CFDB")) }
        });
        // Added last, so the actions lie on top.
        host.Children.Add(HoverActions.OnArt(host, play, open));
        return host;
    }

    /// <summary>A game picked at random from the found ones, the Steam ones or both; the dice picks again.</summary>
    static Control Lucky(Widgets.Entry e, bool big)
    {
        var from = e.Get("from");
        // "steam" leaves out the found games and "mine" the Steam ones; anything else takes both.
        // The pool is fixed here, so the dice draws from it again.
        var pool = (from == "steam" ? [] : Mine().Select(g => g.Def.Id)).Concat(from == "mine" ? [] : Steamed()).ToList();
        var host = new Border();
        // An empty pool gives "" and the placeholder.
        void Pick() => host.Child = GameArt(pool.Count == 0 ? "" : pool[Random.Shared.Next(pool.Count)], I18n.T("v12w.random.none"), big, big);
        Pick();
        var again = UiHelpers.Button("", Pick, "icon", Icons.Shuffle, I18n.T("v12w.random.again"));
        again.HorizontalAlignment = HorizontalAlignment.Right;
        again.VerticalAlignment = VerticalAlignment.Center;
        again.Margin = new Thickness(8);
        return new Panel { Children = { host, again } };
    }

    /// <summary>The installed Steam games' headers, as many as the card has room for.</summary>
    static Control Steam(Widgets.Entry e, int w, int h)
    {
        var apps = SteamLibrary.Sorted(e.Get("sort")).ToList();
        if (apps.Count == 0) return Empty(I18n.T("v12w.steam.none"));
        var grid = new UniformGrid { Columns = w, Rows = h };
        // As many headers as cells: a 2×2 card shows four.
        foreach (var a in apps.Take(w * h))
        {
            var pic = new Border
            {
                CornerRadius = new CornerRadius(6), ClipToBounds = true, Margin = new Thickness(0, 0, 8, 8),
                Child = WebArt(GameDef.SteamArt(a.AppId), null, a.Name, 300)
            };
            ToolTip.SetTip(pic, a.Name);
            StoreKit.OnClick(pic, () => Go(() => new SteamLibraryPage(a.AppId)));
            grid.Children.Add(pic);
        }
        return grid;
    }

    /// <summary>The build played longest, on its way to the next milestone; bigger cards list the next ones.</summary>
    static Control Builds(Color tint, bool big)
    {
        var all = BuildTime.All();
        if (all.Count == 0) return Empty(I18n.T("v12w.builds.none"));
        var top = all[0];
        // The bar runs from 0 to the next milestone.
        var (_, target) = BuildTime.Milestone(top);
        var col = UiHelpers.Col(6,
            Tags2.Stat(Hours(top.Hours), top.Name, new SolidColorBrush(tint), 26),
            Bar(top.Hours / target, tint),
            UiHelpers.Text(I18n.T("v12w.builds.next", ("n", Hours(target))), "tiny muted"));
        if (big)
            foreach (var b in all.Skip(1).Take(2))
                col.Children.Add(UiHelpers.Text(b.Name + " · " + Hours(b.Hours), "small muted"));
        return col;
    }

    /// <summary>Who of the friends is on and what they play; without Firebase or an account, what is missing.</summary>
    static Control FriendsCard(bool big)
    {
        var v = Friends.View();
        if (!v.Configured) return Empty(I18n.T("v12w.friends.off"));
        if (!v.SignedIn)
            return UiHelpers.Col(8, Empty(I18n.T("v12w.friends.signIn")),
                UiHelpers.Button(I18n.T("account.signIn"), () => Go(() => new AccountPage("profile")), "", Icons.Users));
        // Anyone not "offline" counts as on, and the label carries the total.
        var on = v.Friends.Where(f => f.State != "offline").ToList();
        var col = UiHelpers.Col(6, Tags2.Stat(on.Count.ToString(), I18n.T("v12w.friends.online", ("n", v.Friends.Count)), UiHelpers.Res("Good"), 26));
        if (v.Friends.Count == 0) col.Children.Add(UiHelpers.Text(I18n.T("v12w.friends.none"), "small muted", wrap: true));
        foreach (var f in on.Take(big ? 3 : 1))
            col.Children.Add(UiHelpers.Row(8, UiHelpers.Dot(UiHelpers.Res(f.State == "playing" ? "Brand2" : "Good"), 8),
                UiHelpers.Text(f.Name + (f.GameName is { Length: > 0 } game ? " · " + game : ""), "small")));
        StoreKit.OnClick(col, () => Go(() => new CommunityPage("friends")));
        return col;
    }

    /// <summary>Autopilot's quick score of the chosen game (else the first found one).</summary>
    static Control Pilot(Widgets.Entry e)
    {
        // The chosen game if it is found and visible, else the first found non-Minecraft game with
        // a registry.
        var g = Mine().FirstOrDefault(x => x.Def.Id == e.Get("game")) ?? Mine().FirstOrDefault(x => !x.Def.IsMinecraft && x.Registry is not null);
        if (g is null) return Empty(I18n.T("v12w.autopilot.none"));
        // true asks for the quick score; the game page asks for the full plan.
        var (score, steps) = Autopilot.Plan(g, true);
        var col = UiHelpers.Col(4,
            Tags2.Stat(score.ToString(), I18n.T("v10.ap.grade." + Autopilot.Grade(score)), ScoreBrush(score), 30),
            UiHelpers.Text(g.Def.ShortName + " · " + (steps.Count == 0 ? I18n.T("v12w.autopilot.ok") : I18n.T("v12w.autopilot.steps", ("n", steps.Count))), "tiny muted"));
        StoreKit.OnClick(col, () => Go(() => new AutopilotPage(g.Def.Id)));
        return col;
    }

    /// <summary>The found games in the chosen order, as many rows as fit.</summary>
    static Control Library(Widgets.Entry e, int h)
    {
        var games = e.Get("sort") switch
        {
            "name" => Mine().OrderBy(g => g.Def.Name, StringComparer.CurrentCultureIgnoreCase),
            "hours" => Mine().OrderByDescending(g => PlayTime.Get(g.Def.Id).TotalMs),
            _ => Mine().OrderByDescending(NewGames.Recent),
        };
        var col = UiHelpers.Col(6);
        // A one-row card lists two games, a taller one six.
        foreach (var g in games.Take(h == 1 ? 2 : 6))
        {
            var pic = UiHelpers.GameImage(g.Def, 80, Stretch.UniformToFill, Images.Art.Hero);
            var row = UiHelpers.Row(10,
                new Border { Width = 34, Height = 34, CornerRadius = new CornerRadius(6), ClipToBounds = true, Child = pic },
                UiHelpers.Col(0, UiHelpers.Text(g.Def.Name, "small strong"),
                    UiHelpers.Text(PlayTime.Get(g.Def.Id).TotalMs is > 0 and var ms ? PlayTime.Format(ms) : I18n.T("games.mods", ("n", g.ModCount)), "tiny muted")));
            StoreKit.OnClick(row, () => Go(() => new GamePage(g.Def.Id)));
            col.Children.Add(row);
        }
        return col.Children.Count == 0 ? Empty(I18n.T("home.none")) : col;
    }

    /// <summary>What needs a look: failed installs, mods without their loader, updates, a game that crashed.</summary>
    static Control Attention(bool big)
    {
        var items = new List<(string Text, Action Open)>();
        foreach (var j in Jobs.All.Where(j => j.Status == JobStatus.Failed).Take(3))
            items.Add((I18n.T("v12w.attention.failed", ("name", j.Title)), () => MainWindow.Current?.OpenDownloads()));
        foreach (var g in Mine())
        {
            void Add(string text, string section = "") => items.Add((text, () => Go(() => new GamePage(g.Def.Id, section))));
            if (g.ModCount > 0 && !g.LoaderInstalled) Add(I18n.T("v12w.attention.loader", ("game", g.Def.ShortName), ("loader", g.Def.LoaderName)));
            lock (ModUpdates.Found)
                if (ModUpdates.Found.GetValueOrDefault(g.Def.Id) is { Count: > 0 } u) Add(I18n.T("v12w.attention.updates", ("game", g.Def.ShortName), ("n", u.Count)));
            // A crash links to the game's health section.
            if (Launcher.LastExit(g.Def.Id) is { ByUser: false, Code: not null and not 0 }) Add(I18n.T("v12w.attention.crash", ("game", g.Def.ShortName)), "health");
        }
        if (items.Count == 0)
            return UiHelpers.Row(10, UiHelpers.Icon(Icons.Check, 26, UiHelpers.Res("Good")), UiHelpers.Text(I18n.T("v12w.attention.ok"), "small muted"));
        // The count covers every item, but only three are listed, or one on a small card.
        var col = UiHelpers.Col(6, Tags2.Stat(items.Count.ToString(), I18n.T("v12w.attention.n"), UiHelpers.Res("Warn"), 26));
        foreach (var (text, open) in items.Take(big ? 3 : 1))
        {
            var row = UiHelpers.Row(8, UiHelpers.Dot(UiHelpers.Res("Warn"), 7), UiHelpers.Text(text, "small"));
            StoreKit.OnClick(row, open);
            col.Children.Add(row);
        }
        return col;
    }

    /// <summary>Days in a row with a game played.</summary>
    static Control Streak(Color tint)
    {
        var n = PlayTime.Streak();
        var col = UiHelpers.Col(6,
            UiHelpers.Row(8, UiHelpers.Icon(Icons.Flame, 30, new SolidColorBrush(tint)),
                new TextBlock { Text = n.ToString(), FontFamily = Tags2.Display, FontSize = 34, FontWeight = FontWeight.Bold, Foreground = new SolidColorBrush(tint) }),
            UiHelpers.Text(n == 0 ? I18n.T("v12w.streak.none") : I18n.T("v12w.streak." + I18n.Plural(n, "one", "few", "many")), "small muted", wrap: true));
        col.VerticalAlignment = VerticalAlignment.Center;
        return col;
    }

    /// <summary>The level and what is left to the next one.</summary>
    static Control Level(Color tint)
    {
        var (level, _, next) = Achievements.Level(Achievements.All());
        var col = UiHelpers.Col(6, Tags2.Stat(level.ToString(), I18n.T("v12w.level"), new SolidColorBrush(tint), 34),
            UiHelpers.Text(I18n.T("v98.level.next", ("n", next)), "tiny muted", wrap: true));
        StoreKit.OnClick(col, () => Go(() => new ProfilePage("achievements")));
        return col;
    }

    /// <summary>The level road: the level, Claim while the road gave rewards not seen yet, else the next ones ahead.</summary>
    static Control Road(int w)
    {
        var level = RoadKit.Now().Level;
        var fresh = LevelRoad.Fresh(level).Count;
        var side = UiHelpers.Col(8, Tags2.Stat(level.ToString(), I18n.T("v12w.level"), UiHelpers.Res("Brand2"), 30));
        if (fresh > 0)
            side.Children.Add(UiHelpers.Button(I18n.T("v12w.rewards.claim", ("n", fresh)), () => { RoadKit.Claim(); Widgets.Notify(); }, "primary", Icons.Star));
        var ahead = UiHelpers.Row(10);
        // Levels ahead: two per column beyond the first, and at least two. Width 1 gives 2, and
        // width 3 gives 4.
        foreach (var (at, r) in LevelRoad.Road.Where(x => x.Level > level).Take(Math.Max(1, w - 1) * 2))
            ahead.Children.Add(UiHelpers.Col(4, new Viewbox { Height = 44, Child = ProfileKit.Preview(r, ProfileKit.PlayerName()) },
                UiHelpers.Text(I18n.T("v16.road.locked", ("n", at)), "tiny muted")));
        var row = new DockPanel();
        // The side docks left and goes in first, and ahead fills the rest.
        side.Margin = new Thickness(0, 0, 16, 0);
        DockPanel.SetDock(side, Dock.Left);
        row.Children.Add(side);
        row.Children.Add(ahead);
        StoreKit.OnClick(ahead, () => Go(() => new ProfilePage("rewards")));
        return row;
    }
}
