/*
 * Shows the player's profile page: a header card with level, title and badges, a tab row with a
 * save button, and one of four tab bodies. The chosen tab and achievement set live in static
 * fields, so they survive new page instances. Each interaction changes those fields and calls
 * Build again, which rebuilds the whole page. Achievements.All() and the unlocked cosmetics are
 * read once per Build and passed down to the header and the tab views. AnnounceNew stands apart:
 * it raises toasts for newly earned achievements and fresh level-road rewards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ModLaunch.Core;
using ModLaunch.Features;

namespace ModLaunch.Views;

/// <summary>
/// The player's home: identity, achievements,
/// your rewards with visual previews, and your play-time replay.
/// </summary>
public sealed partial class ProfilePage : Page
{
    public override string Title => I18n.T("v99.profile");

    /// <summary>
    /// Static, so the selection is shared by every ProfilePage and outlives navigation. The
    /// constructor always overwrites the tab but keeps the previous set when none is passed.
    /// </summary>
    private static string _tab = "achievements";
    private static string _set = "modlaunch";

    public ProfilePage(string tab = "achievements", string set = null)
    {
        _tab = tab;
        if (set != null) _set = set;
    }

    public override void Build()
    {
        // Read once per Build and handed to every section, so the header, the tab labels and the
        // tab bodies agree on the same state.
        var all = Achievements.All();
        var unlocked = Cosmetics.Unlocked(all);

        var root = StoreKit.Column(18, 18);
        // idle staggered — once a track reveals them it leaves them alone
        root.Children.Add(Animated(Header(all, unlocked), 0));

        // The rewards tab label carries the unlocked count.
        root.Children.Add(UiHelpers.Row(6,
            Tab("achievements", I18n.T("v99.tab.ach"), Icons.Trophy),
            Tab("builds", I18n.T("v11.bt.tab"), Icons.Journey),
            Tab("rewards", I18n.T("v99.tab.rewards", ("n", unlocked.Count)), Icons.Star),
            Tab("replay", I18n.T("v98.replay"), Icons.Chart)));

        // Offer to write the achievements + build history where people
        // actually share files: a JSON to back up and a card for social.
        var save = UiHelpers.Button(I18n.T("v11.bt.save"), () => _ = SaveAll(all), "", "M19 21H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h11l5 5v11a2 2 0 0 1-2 2z M17 21v-8H7v8 M7 3v5h8", I18n.T("v11.bt.save.tip"));
        // The tab row just added is taken back off root and placed into a DockPanel beside the
        // save button. The cast relies on UiHelpers.Row returning a StackPanel. The row is removed
        // from root before it is added to the dock, because an Avalonia control can have only one
        // parent.
        var tabs = root.Children[^1] as StackPanel;
        root.Children.RemoveAt(root.Children.Count - 1);
        var row = new DockPanel();
        // Save is docked right and added first, so the tab row, as the last child, takes the
        // remaining width.
        DockPanel.SetDock(save, Dock.Right);
        row.Children.Add(save);
        row.Children.Add(tabs);
        root.Children.Add(row);

        // The builds deserve their own room next to the achievements
        root.Children.Add(Animated(_tab switch
        {
            "rewards" => Rewards(all, unlocked),
            "replay" => Replay(),
            "builds" => BuildsView(),
            _ => AchievementsView(all),
        }, 1));

        // Horizontal scrolling is disabled, so wide content such as the wrap panels is laid out to
        // the viewport width and wraps instead of growing sideways.
        Content = new ScrollViewer { Content = root, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
    }

    /// Revealed sections already had their moment — on every later redraw they idle.
    private Control Animated(Control c, int i) { if (!Shown) Animate.Rise(c, i); return c; }

    /// <summary>
    /// Clicking a tab stores its id and rebuilds this page in place. The tab matching the static
    /// selection gets the active class.
    /// </summary>
    private Button Tab(string id, string text, string icon)
    {
        var b = UiHelpers.Button(text, () => { _tab = id; Build(); }, "tab", icon);
        if (_tab == id) b.Classes.Add("active");
        return b;
    }

    // ── your player card ─────────────────────────────────────────────────────

    private static Control Header(List<Achievement> all, HashSet<string> unlocked)
    {
        // need is the number of points still missing to reach the next level.
        var (level, into, need) = Achievements.Level(all);
        var name = ProfileKit.PlayerName();
        var done = all.Count(a => a.Done);

        var avatar = new Panel { Width = 112, Height = 112, VerticalAlignment = VerticalAlignment.Bottom };
        avatar.Children.Add(ProfileKit.Avatar(name, 112, null, 6));
        // The level pill is coloured by the equipped frame. Its negative bottom margin pulls it 8
        // units below the avatar's lower edge so it overlaps the rim.
        var frame = new Border
        {
            Background = ProfileKit.FrameBrush(Cosmetics.Equipped("frame", unlocked)),
            CornerRadius = new CornerRadius(999), Padding = new Avalonia.Thickness(9, 2),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Avalonia.Thickness(0, 0, 0, -8),
            BorderBrush = UiHelpers.Res("Surface"), BorderThickness = new Avalonia.Thickness(2),
            Child = new TextBlock
            {
                Text = level.ToString(), FontFamily = Tags2.Display, FontWeight = FontWeight.Bold,
                FontSize = 14, Foreground = Brushes.White,
            },
        };
        avatar.Children.Add(frame);

        // WHY IT MATTERS — the exact points to the next level, as a bar (mutual:
        // we show the real numbers and the player judges; nothing hidden).
        var bar = new ProgressBar { Minimum = 0, Maximum = 300, Value = 300 - need, Height = 6, Width = 300, HorizontalAlignment = HorizontalAlignment.Left };
        // The bar above treats 300 as the span of one level and fills by what is already earned:
        // with need 120 it shows 180 of 300, which is 60% full.
        var info = UiHelpers.Col(6,
            new TextBlock { Text = name, FontFamily = Tags2.Display, FontSize = 30, FontWeight = FontWeight.Bold, Foreground = Brushes.White, LetterSpacing = -0.6, TextTrimming = TextTrimming.CharacterEllipsis },
            ProfileKit.Title(Cosmetics.Equipped("title", unlocked), 12),
            UiHelpers.Row(10, new TextBlock { Text = I18n.T("v98.level", ("n", level), ("xp", into)), FontSize = 13, Foreground = UiHelpers.Hex("#E6E7EE"), VerticalAlignment = VerticalAlignment.Center }, bar),
            new TextBlock { Text = I18n.T("v98.level.next", ("n", need)) + " · " + I18n.T("v98.ach.count", ("done", done), ("all", all.Count)), FontSize = 12, Foreground = UiHelpers.Hex("#C9CFDB") });
        info.VerticalAlignment = VerticalAlignment.Bottom;

        // ── "Showcase" — your earned badges live on the card you show ────
        var earned = Cosmetics.Badges(unlocked);
        // Earned badges come first. Placeholder circles are added only to pad up to three slots,
        // so four earned badges show four and no placeholders.
        var shelf = UiHelpers.Row(8);
        foreach (var k in earned) shelf.Children.Add(ProfileKit.Badge(k, 48));
        for (int i = earned.Count; i < 3; i++) // unearned slots show as hints, not promises
            shelf.Children.Add(new Border { Width = 48, Height = 48, CornerRadius = new CornerRadius(24), BorderBrush = new SolidColorBrush(Color.FromArgb(90,255,255,255)), BorderThickness = new(1.5), Child = UiHelpers.Icon(Icons.Plus, 16, new SolidColorBrush(Color.FromArgb(140,255,255,255))) });
        var badges = UiHelpers.Col(8, new TextBlock { Text = I18n.T("v99.showcase"), FontSize = 11, FontWeight = FontWeight.Bold, LetterSpacing = 1.0, Foreground = UiHelpers.Hex("#C9CFDB"), HorizontalAlignment = HorizontalAlignment.Right }, shelf);
        badges.VerticalAlignment = VerticalAlignment.Bottom;
        // Clicking the showcase navigates to a new page opened on the rewards tab; the set
        // selection carries over through the static field.
        StoreKit.OnClick(badges, () => MainWindow.Current?.Navigate(() => new ProfilePage("rewards")));

        // The avatar stays in column 0 by default, info takes the star column and badges take the
        // last auto column.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 22, Margin = new Avalonia.Thickness(28, 0, 28, 24), VerticalAlignment = VerticalAlignment.Bottom };
        grid.Children.Add(avatar);
        Grid.SetColumn(info, 1);
        grid.Children.Add(info);
        Grid.SetColumn(badges, 2);
        grid.Children.Add(badges);

        // Fixed 260-unit height with clipping; the banner is layered under the grid, which sits at
        // the bottom.
        return new Border
        {
            Classes = { "card" }, Padding = new Avalonia.Thickness(0), Height = 260, ClipToBounds = true,
            Child = new Panel { Children = { ProfileKit.Banner(Cosmetics.Equipped("banner", unlocked)), grid } },
        };
    }

    // ── achievements: sets across, achievements beneath ────────────────

    private static Control AchievementsView(List<Achievement> all)
    {
        // Sets returns (set, all) pairs. If the remembered set is no longer present, the selection
        // falls back to the "modlaunch" set.
        var sets = Achievements.Sets(all);
        if (!sets.Any(s => s.set == _set)) _set = "modlaunch";
        // Sets are one click: picking one shows its achievements beneath.
        var columns = new WrapPanel();
        foreach (var (key, m) in sets)
        {
            var active = key == _set;
            int d = m.Count(a => a.Done);
            // The "modlaunch" set shows the app icon; any other set key is looked up as a game
            // through AppState.Game to get its cover art.
            var badge = key == "modlaunch"
                ? new Border
                {
                    Width = 34, Height = 34, CornerRadius = new CornerRadius(10), Background = UiHelpers.Res("BrandSoft"),
                    Child = new Image { Source = Images.Asset("icon.png", 64), Width = 22, Height = 22 },
                }
                : new Border
                {
                    Width = 34, Height = 34, CornerRadius = new CornerRadius(10), ClipToBounds = true,
                    Child = UiHelpers.GameImage(AppState.Game(key).Def, 120, Stretch.UniformToFill, ModLaunch.Core.Images.Art.Cover),
                };
            // The count turns the good colour only when every achievement in the set is done. An
            // empty set shows 0 / 0, which also counts as complete.
            var text = UiHelpers.Col(1,
                new TextBlock { Text = Achievements.SetName(key), FontWeight = FontWeight.SemiBold, FontSize = 13, MaxWidth = 150, TextTrimming = TextTrimming.CharacterEllipsis },
                new TextBlock { Text = $"{d} / {m.Count}", FontSize = 11.5, Foreground = d == m.Count ? UiHelpers.Res("Good") : UiHelpers.Res("Muted") });
            text.VerticalAlignment = VerticalAlignment.Center;
            var col = new Border
            {
                Classes = { "card" },
                Padding = new Avalonia.Thickness(8, 7, 14, 7), Margin = new Avalonia.Thickness(0, 0, 8, 8),
                CornerRadius = new CornerRadius(14),
                BorderBrush = active ? UiHelpers.Res("Brand") : UiHelpers.Res("Line"),
                BorderThickness = new Avalonia.Thickness(active ? 2 : 1),
                Background = active ? UiHelpers.Res("BrandSoft") : UiHelpers.Res("Surface"),
                Child = UiHelpers.Row(10, badge, text),
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            var k = key;
            // Selecting a set rebuilds whichever page is current, which is this page when the
            // click comes from it.
            StoreKit.OnClick(col, () => { _set = k; MainWindow.Current?.CurrentPage?.Build(); });
            columns.Children.Add(col);
        }

        // First requires a set keyed _set; the fallback above makes this hold as long as the
        // "modlaunch" set is in the list.
        var current = sets.First(s => s.set == _set).all;
        var grid = new UniformGrid { Columns = 3 };
        // Done achievements come first, then the rest by progress descending, so nearly complete
        // ones lead the unfinished part.
        foreach (var a in current.OrderByDescending(a => a.Done).ThenByDescending(a => a.Progress))
            grid.Children.Add(AchCard(a));

        var opened = current.Count(a => a.Done);
        var header = UiHelpers.Row(10,
            UiHelpers.Text(Achievements.SetName(_set), "h2"),
            Tags2.Tag($"{opened} / {current.Count}", UiHelpers.Res("BrandSoft"), UiHelpers.Res("Brand2"), 11.5));
        // The hint follows the header for game sets only.
        if (_set != "modlaunch") header.Children.Add(UiHelpers.Text(I18n.T("v99.set.hint"), "small muted"));

        return UiHelpers.Col(14, columns, header, grid);
    }

    private static Control AchCard(Achievement a)
    {
        // TierColor gives a colour string. It is parsed here for the tinted background and the
        // glow, and passed to Hex for borders and text.
        var tier = ProfileKit.TierColor(a.Tier);
        var col = Color.Parse(tier);
        // Done badges get a tier tint at alpha 50 and a tier border, and epic or legend ones also
        // glow. The icon name is resolved by reflection as a static field of Icons, falling back
        // to the star when no such field holds a string.
        var badge = new Border
        {
            Width = 52, Height = 52, CornerRadius = new CornerRadius(16),
            Background = a.Done ? new SolidColorBrush(Color.FromArgb(50, col.R, col.G, col.B)) : UiHelpers.Res("Surface3"),
            BorderBrush = a.Done ? UiHelpers.Hex(tier) : Brushes.Transparent, BorderThickness = new Avalonia.Thickness(1.5),
            BoxShadow = a.Done && a.Tier is "epic" or "legend" ? BoxShadows.Parse($"0 0 18 0 {Tags2.Alpha(col, 120)}") : default,
            Child = UiHelpers.Icon(typeof(Icons).GetField(a.Icon)?.GetValue(null) as string ?? Icons.Star, 24, a.Done ? UiHelpers.Hex(tier) : UiHelpers.Res("Faint")),
            VerticalAlignment = VerticalAlignment.Top,
        };

        var tierText = new TextBlock
        {
            Text = I18n.T($"v99.tier.{a.Tier}") + " · " + a.Xp + " XP",
            FontSize = 11, FontWeight = FontWeight.Bold, Foreground = UiHelpers.Hex(tier),
        };
        // Have is capped at Need, so 12 of 10 shows as 10 / 10; done items show the done label
        // instead.
        var body = UiHelpers.Col(4,
            UiHelpers.Text(a.Title, "h3"),
            UiHelpers.Text(a.Desc, "small muted", wrap: true),
            new ProgressBar { Minimum = 0, Maximum = 1, Value = a.Progress, Height = 4, Margin = new Avalonia.Thickness(0, 2) },
            UiHelpers.Row(8, tierText, UiHelpers.Text(a.Done ? I18n.T("v98.ach.done") : $"{Math.Min(a.Have, a.Need)} / {a.Need}", "small muted")));

        // What it pays — so a locked item has a visible reason to chase
        if (a.Reward is { } r)
        {
            body.Children.Add(UiHelpers.Row(6,
                UiHelpers.Icon(Icons.Star, 12, a.Done ? UiHelpers.Res("Good") : UiHelpers.Res("Faint")),
                new TextBlock
                {
                    Text = Cosmetics.KindName(r.Kind) + " «" + Cosmetics.Name(r) + "»",
                    FontSize = 12, Foreground = a.Done ? UiHelpers.Res("Good") : UiHelpers.Res("Muted"),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                }));
        }

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 14 };
        grid.Children.Add(badge);
        Grid.SetColumn(body, 1);
        grid.Children.Add(body);

        // Done items are full colour, to-do ones dim — not hidden, so the
        // player always sees the whole collection they can still earn.
        return new Border
        {
            Classes = { "card" }, Padding = new Avalonia.Thickness(16),
            Margin = new Avalonia.Thickness(0, 0, 12, 12),
            Opacity = a.Done ? 1 : 0.80,
            Child = grid,
        };
    }

    // ── rewards, with the real thing rendered in full ──────────────────

    private static Control Rewards(List<Achievement> all, HashSet<string> unlocked)
    {
        var name = ProfileKit.PlayerName();
        // We show what a reward IS, by category, the way a store does it.
        var root = UiHelpers.Col(18);
        root.Children.Add(UiHelpers.Text(I18n.T("v99.rewards.text"), "muted", wrap: true));
        // Catalog yields (reward, achievement) pairs. Each kind in Cosmetics.Shelves becomes one
        // section, in that order.
        var catalog = Cosmetics.Catalog(all);
        foreach (var kind in Cosmetics.Shelves)
        {
            // Unlocked rewards sort first: OrderByDescending on the bool puts true before false
            // and keeps catalog order within each group. Kinds with no rewards are skipped.
            var shelf = catalog.Where(x => x.r.Kind == kind).OrderByDescending(x => unlocked.Contains(x.r.Key)).ToList();
            if (shelf.Count == 0) continue;
            int have = shelf.Count(x => unlocked.Contains(x.r.Key));
            var grid = new WrapPanel();
            // Fill receives one factory per card rather than already built controls.
            UiHelpers.Fill(grid, shelf.Select<(Reward, Achievement), Func<Control>>(x => () => RewardCard(x.Item1, x.Item2, unlocked, name)).ToList(), 8, 8);
            root.Children.Add(UiHelpers.Col(10, UiHelpers.Row(10, UiHelpers.Text(I18n.T($"v99.kind.{kind}.many"), "h2"), Tags2.Tag($"{have} / {shelf.Count}", UiHelpers.Res("Surface3"), null, 11.5)), grid));
        }
        return root;
    }

    private static Control RewardCard(Reward r, Achievement from, HashSet<string> unlocked, string name)
    {
        // on can only be true for a reward the player owns.
        bool got = unlocked.Contains(r.Key), on = got && Cosmetics.IsOn(r, unlocked);
        var preview = ProfileKit.Preview(r, name);
        preview.HorizontalAlignment = HorizontalAlignment.Center;
        // Locked rewards are still previewed, at 40% opacity.
        if (!got) preview.Opacity = .40;

        var title = new TextBlock { Text = Cosmetics.Name(r), FontWeight = FontWeight.SemiBold, FontSize = 13.5, TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Center };
        // Level-road rewards show their level. Other locked rewards name the achievement that
        // grants them (empty when there is none). Owned rewards show that achievement's title, or
        // the starter text when no achievement is attached.
        var why = new TextBlock
        {
            Text = LevelRoad.LevelOf(r) is int lv ? I18n.T(got ? "v16.road.got" : "v16.road.locked", ("n", lv))
                : !got ? I18n.T("v99.rewards.locked", ("ach", from?.Title ?? ""))
                : from != null ? from.Title : I18n.T("v99.rewards.starter"),
            FontSize = 11.5, Foreground = UiHelpers.Res("Muted"), TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // a config is applied at once, while look / sound / badge are worn or shown.
        var action = !got ? (Control)UiHelpers.Row(6, UiHelpers.Icon(Icons.Lock, 13, UiHelpers.Res("Faint")), UiHelpers.Text(I18n.T("v99.rewards.closed"), "small muted"))
            : r.Kind == "config" ? UiHelpers.Button(on ? I18n.T("v17.cb.on") : I18n.T("v10.set.apply"), () =>
            {
                // Clicking a config that is already on does nothing. Otherwise it toggles the
                // config and confirms with a toast without rebuilding, so the button label changes
                // only on the next build.
                if (on) return;
                Cosmetics.Toggle(r);   // one setting per choice → apply straight away
                MainWindow.Current?.Toast(I18n.T("v17.cb.applied", ("name", Cosmetics.Name(r))));
            }, on ? "" : "primary", on ? Icons.Check : null)
            : UiHelpers.Button(on ? I18n.T(r.Kind == "badge" ? "v99.rewards.remove" : "v99.rewards.on") : I18n.T(r.Kind == "badge" ? "v99.rewards.show" : "v99.rewards.wear"),
                () => { if (on && r.Kind != "badge") return; Cosmetics.Toggle(r); MainWindow.Current?.CurrentPage?.Build(); MainWindow.Current?.RefreshAccount(); },
                on ? "" : "primary", on ? Icons.Check : null);
        // For the other kinds above, a second click on something already worn is ignored, while
        // badges toggle off; both paths then rebuild the page and refresh the account display.
        action.HorizontalAlignment = HorizontalAlignment.Center;

        // The preview sits in a fixed 70-unit slot, so cards line up whatever the preview's size.
        var stack = UiHelpers.Col(8, new Border { Height = 70, Child = preview }, title, why, action);
        // The brand border marks rewards currently in use.
        return new Border
        {
            Classes = { "card" }, Width = 196, Padding = new Avalonia.Thickness(14, 16), Margin = new Avalonia.Thickness(0, 0, 12, 12),
            BorderBrush = on ? UiHelpers.Res("Brand") : UiHelpers.Res("Line"), BorderThickness = new Avalonia.Thickness(on ? 2 : 1),
            Child = stack,
        };
    }

    // ── your replay ──────────────────────────────────────────────────────────

    private static Control Replay()
    {
        // The first byGame entry's milliseconds set the full bar width. The floor of 1 keeps an
        // empty list or a zero entry from dividing by zero.
        var (total, sessions, byGame) = Achievements.Replay();
        var max = Math.Max(1, byGame.Count > 0 ? byGame[0].ms : 1);

        // The builds stat counts AiBuilds.All(), a different source from the BuildTime list on the
        // builds tab.
        var col = UiHelpers.Col(12,
            UiHelpers.Row(8, UiHelpers.Icon(Icons.Chart, 18, UiHelpers.Res("Brand2")), UiHelpers.Text(I18n.T("v98.replay"), "h2")),
            UiHelpers.Row(28, Tags2.Stat(total.ToString(), I18n.T("v98.replay.hours"), null, 26), Tags2.Stat(sessions.ToString(), I18n.T("v98.replay.sessions"), null, 26),
                Tags2.Stat(AiBuilds.All().Count.ToString(), I18n.T("v98.replay.builds"), null, 26)));

        if (byGame.Count == 0) col.Children.Add(UiHelpers.Text(I18n.T("v98.replay.empty"), "muted", wrap: true));
        foreach (var (g, ms) in byGame)
        {
            // The bar is 520 units at the reference and at least 8 units: 1 h against a 4 h
            // reference gives 130.
            var bar = new Border
            {
                Height = 8, CornerRadius = new CornerRadius(4), HorizontalAlignment = HorizontalAlignment.Left,
                Background = UiHelpers.Hex(g.Def.Accent), Width = Math.Max(8, 520.0 * ms / max),
            };
            var art = new Border
            {
                Width = 36, Height = 36, CornerRadius = new CornerRadius(9), ClipToBounds = true,
                Child = UiHelpers.GameImage(g.Def, 120, Stretch.UniformToFill, ModLaunch.Core.Images.Art.Cover),
            };
            var text = UiHelpers.Col(4, UiHelpers.Row(8, UiHelpers.Text(g.Def.Name, ""), UiHelpers.Text(PlayTime.Format(ms), "small muted")), bar);
            text.VerticalAlignment = VerticalAlignment.Center;
            col.Children.Add(UiHelpers.Row(12, art, text));
        }
        return UiHelpers.Card(col, 24);
    }

    /// Plays keep count while you're away — say so, gently, once.
    public static void AnnounceNew()
    {
        // TakeNew is called before the window check, so when there is no window its result is not
        // toasted.
        var fresh = Achievements.TakeNew();
        var win = MainWindow.Current;
        // When level rolls over, the road has new rewards to offer
        if (win != null)
        {
            var lv = Achievements.Level(Achievements.All()).level;
            var next = LevelRoad.Fresh(lv);
            // The road toast fires only when the last fresh entry's level is above the stored
            // roadToast. That level is stored and saved before the toast, so the same level is not
            // announced again on later calls.
            if (next is { Count: > 0 } && JsonExt.Long(JsonExt.Obj(Settings.Data, "profile"), "roadToast") < next[^1].Level)
            {
                JsonExt.Obj(Settings.Data, "profile")["roadToast"] = next[^1].Level;
                Settings.Save();
                win.Toast(I18n.T("v16.road.toast", ("level", next[^1].Level), ("n", next.Count)));
            }
        }
        // No achievement toasts are shown without new achievements or a window.
        if (fresh.Count == 0 || win == null) return;
        // At most two named toasts, then one summary: five new achievements give two names and a
        // "3 more" toast.
        foreach (var a in fresh.Take(2))
            win.Toast(I18n.T("v99.unlocked", ("name", a.Title)) + (a.Reward is { } r ? " · " + Cosmetics.KindName(r.Kind) + " «" + Cosmetics.Name(r) + "»" : ""));
        if (fresh.Count > 2) win.Toast(I18n.T("v99.unlocked.more", ("n", fresh.Count - 2)));
    }
}
