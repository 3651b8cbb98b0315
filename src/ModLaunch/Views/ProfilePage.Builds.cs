/*
 * Builds the profile's builds tab, exports achievements and build history, and renders a shareable
 * image. BuildsView reads BuildTime.All() once, shows the totals, then adds one BuildRow per build
 * (up to 40), with every bar scaled against the first entry's time. SaveAll gets a documents
 * folder from SaveDir and writes both the Export JSON and a PNG from SaveCard. SaveCard lays out
 * ShareCard off-screen and renders it to a bitmap. Export and ShareCard both take level and points
 * from Achievements.Level and the builds from BuildTime.All().
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ModLaunch.Core;
using ModLaunch.Features;
using ModLaunch.Games;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace ModLaunch.Views;

public sealed partial class ProfilePage
{
    /// One card per build: how long you've played it, where it stands on
    /// the road to “a whole life”, and the bar that shows it sized against the
    /// build you've poured the most time into.
    private static Control BuildsView()
    {
        // Read once and reused for the totals, the empty check and the rows, so every figure on
        // this tab comes from the same list.
        var builds = BuildTime.All();
        var all = builds.Sum(b => b.TotalMs);
        // The hours stat divides the summed milliseconds by whole numbers, so it truncates:
        // 5,400,000 ms shows as 1. The third stat counts builds with at least one hour played.
        var root = UiHelpers.Col(10,
            UiHelpers.Row(10, UiHelpers.Icon(Icons.Journey, 18, UiHelpers.Res("Brand2")), UiHelpers.Text(I18n.T("v11.bt.title"), "h2")),
            UiHelpers.Text(I18n.T("v11.bt.lead"), "muted", wrap: true),
            UiHelpers.Row(28,
                Tags2.Stat((all / 3600000).ToString(), I18n.T("v11.bt.stat.hours"), null, 26),
                Tags2.Stat(builds.Count.ToString(), I18n.T("v11.bt.stat.builds"), null, 26),
                Tags2.Stat(builds.Count(b => b.Hours >= 1).ToString(), I18n.T("v11.bt.stat.lived"), null, 26)));

        // The header card always comes first; either the empty message or the build rows are
        // appended below it.
        var col = UiHelpers.Col(12, UiHelpers.Card(root, 22));
        if (builds.Count == 0)
        {
            col.Children.Add(UiHelpers.Card(UiHelpers.Text(I18n.T("v11.bt.empty"), "muted", wrap: true), 20));
            return col;
        }
        // The first build's time is the full-width reference for every bar. Math.Max keeps it at
        // least 1, so the width division in BuildRow never divides by zero, even when that build
        // has 0 ms.
        var max = Math.Max(1, builds[0].TotalMs);
        // Only the first 40 builds get rows; the header stats above still count all of them.
        foreach (var b in builds.Take(40)) col.Children.Add(BuildRow(b, max));
        return col;
    }

    private static Control BuildRow(BuildPlay b, long max)
    {
        // A build whose game id is not in the catalog gets a neutral brick icon instead of cover
        // art. Further down, the raw game id stands in for the game name and the brand colour for
        // the bar.
        var g = GameCatalog.ById(b.Game);
        var art = g != null
            ? new Border
            {
                Width = 52, Height = 52, CornerRadius = new CornerRadius(12), ClipToBounds = true,
                Child = UiHelpers.GameImage(g, 160, Stretch.UniformToFill, Images.Art.Cover),
            }
            : new Border
            {
                Width = 52, Height = 52, CornerRadius = new CornerRadius(12), Background = UiHelpers.Res("Surface2"),
                Child = UiHelpers.Icon(Icons.Bricks, 20, UiHelpers.Res("Muted")),
            };

        // Milestone gives the next milestone and its hour target. A next value at or beyond
        // Milestones.Length is treated below as every milestone passed.
        var (next, target) = BuildTime.Milestone(b);
        var tags = UiHelpers.Row(6);
        if (b.Mods > 0) tags.Children.Add(StoreKit.Pill(I18n.T("v11.bt.mods", ("n", b.Mods))));
        if (b.Running) tags.Children.Add(Tags2.Tag(I18n.T("v11.bt.now"), UiHelpers.Res("Good"), UiHelpers.Res("OnBrand"), 11));

        // Optional facts, each added only when it has a value. They are joined with " · " after
        // the game name; with none, the line is just the name.
        var line = new List<string>();
        if (b.Sessions > 0) line.Add(I18n.T("v11.bt.sessions", ("n", b.Sessions)));
        if (b.LongestMs > 0) line.Add(I18n.T("v11.bt.longest", ("time", PlayTime.Format(b.LongestMs))));
        if (b.Last is { } last) line.Add(I18n.T("v11.bt.last", ("ago", UiHelpers.Ago(last))));

        // the road of milestones — filled ones are what this build has lived
        var road = UiHelpers.Row(6);
        foreach (var m in BuildTime.Milestones)
        {
            // A milestone counts as reached once Hours is at least its value, so exactly 10 hours
            // fills the 10-hour pill.
            var done = b.Hours >= m;
            road.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(999), Padding = new Avalonia.Thickness(8, 2),
                Background = done ? UiHelpers.Res("BrandSoft") : UiHelpers.Res("Surface2"),
                Child = new TextBlock
                {
                    Text = I18n.T("v11.bt.h", ("n", m)), FontSize = 11, FontWeight = FontWeight.SemiBold,
                    Foreground = done ? UiHelpers.Res("Brand2") : UiHelpers.Res("Faint"),
                },
            });
        }
        // Fraction toward the next target, clamped to 0–1. For example, 3 hours toward a 10-hour
        // target gives 0.3, shown as 30 because the int cast truncates. Once every milestone is
        // reached the value is fixed at 1 and the text switches to the all-done message.
        var pct = next >= BuildTime.Milestones.Length ? 1 : Math.Clamp(b.Hours / target, 0, 1);

        // The bar is 420 units wide at the reference time and scales linearly, with an 8-unit
        // floor so tiny builds stay visible: 2 h against a 10 h reference gives 84.
        var meta = UiHelpers.Col(6,
            UiHelpers.Row(8, UiHelpers.Text(b.Name, "h3"), tags),
            UiHelpers.Text((g?.Name ?? b.Game) + (line.Count > 0 ? " · " + string.Join(" · ", line) : ""), "small muted"),
            new Border { Height = 6, CornerRadius = new CornerRadius(3), Background = g == null ? UiHelpers.Res("Brand") : UiHelpers.Hex(g.Accent), HorizontalAlignment = HorizontalAlignment.Left, Width = Math.Max(8, 420.0 * b.TotalMs / max) },
            road);

        var right = UiHelpers.Col(2,
            new TextBlock { Text = PlayTime.Format(b.TotalMs), FontFamily = Tags2.Display, FontSize = 22, FontWeight = FontWeight.Bold, Foreground = UiHelpers.Res("Text"), HorizontalAlignment = HorizontalAlignment.Right },
            UiHelpers.Text(next >= BuildTime.Milestones.Length ? I18n.T("v11.bt.allDone") : I18n.T("v11.bt.next", ("n", target), ("p", (int)(pct * 100))), "small muted"));
        right.VerticalAlignment = VerticalAlignment.Center;
        // Cast assumes both children of right are TextBlocks and would throw otherwise. Only the
        // second one, the milestone text, needs right alignment here, because the first sets it
        // inline.
        right.Children.Cast<TextBlock>().Last().HorizontalAlignment = HorizontalAlignment.Right;

        // Right is added first and docked right, so the last child (the art-and-meta row) fills
        // the remaining width under DockPanel's default last-child fill.
        var dock = new DockPanel();
        DockPanel.SetDock(right, Dock.Right);
        dock.Children.Add(right);
        var row = UiHelpers.Row(14, art, meta);
        dock.Children.Add(row);
        return new Border { Classes = { "card" }, Padding = new Avalonia.Thickness(16, 14), Child = dock };
    }

    private static string SaveDir()
    {
        // Safety: never write into C:\WINDOWS\system32 — that was a real bug when
        // the app launched without a working directory.
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // An empty Documents path falls back to the user profile folder.
        if (docs == "") docs = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // CreateDirectory creates any missing levels, also succeeds when the folder already
        // exists, and returns its full path. The last folder name is localised, so it follows the
        // UI language.
        return Directory.CreateDirectory(Path.Combine(docs, "ModLaunch", I18n.T("v11.bt.folder"))).FullName;
    }

    /// The achievements + build history as one document — simple JSON anyone can
    /// open, archive in git, or feed to their own tools.
    public static JsonObject Export(List<Achievement> all)
    {
        // Only the level and the points into it are exported; the third value from Level is
        // discarded.
        var (level, into, _) = Achievements.Level(all);
        var ach = new JsonArray();
        foreach (var a in all)
            ach.Add(new JsonObject
            {
                ["id"] = a.Id, ["set"] = a.Set, ["title"] = a.Title, ["tier"] = a.Tier,
                ["done"] = a.Done, ["have"] = a.Have, ["need"] = a.Need, ["reward"] = a.Reward?.Key,
            });
        // Timestamps use the round-trip "o" format and hours are rounded to two decimals. A
        // missing First or Last becomes JSON null.
        var builds = new JsonArray();
        foreach (var b in BuildTime.All())
            builds.Add(new JsonObject
            {
                ["game"] = b.Game, ["gameName"] = GameCatalog.ById(b.Game)?.Name ?? b.Game,
                ["build"] = b.Name, ["mods"] = b.Mods, ["hours"] = Math.Round(b.Hours, 2),
                ["sessions"] = b.Sessions, ["first"] = b.First?.ToString("o"), ["last"] = b.Last?.ToString("o"),
            });
        // Only games with a play-time record and a positive total appear, keyed by game id.
        var games = new JsonObject();
        foreach (var g in AppState.Games)
        {
            var p = PlayTime.Get(g.Def.Id);
            if (p != null && p.TotalMs > 0)
                games[g.Def.Id] = new JsonObject { ["name"] = g.Def.Name, ["hours"] = Math.Round(p.TotalMs / 3_600_000.0, 2), ["sessions"] = p.Sessions };
        }
        // The profile settings object is deep-cloned because a JsonNode can have only one parent.
        // Attaching the live node from Settings.Data would throw instead of copying it.
        return new JsonObject
        {
            ["app"] = "ModLaunch", ["version"] = Http.Version, ["saved"] = DateTime.UtcNow.ToString("o"),
            ["player"] = ProfileKit.PlayerName(), ["level"] = level, ["xp"] = into,
            ["done"] = all.Count(a => a.Done), ["total"] = all.Count,
            ["achievements"] = ach, ["builds"] = builds, ["games"] = games,
            ["cosmetics"] = JsonExt.Obj(Settings.Data, "profile").DeepClone(),
        };
    }

    /// Writes the JSON and the card side by side for today, then opens the folder.
    private static async Task SaveAll(List<Achievement> all)
    {
        var win = MainWindow.Current;
        try
        {
            var dir = SaveDir();
            // The stamp uses the local date, so saves on the same day overwrite the same pair of
            // files.
            var stamp = DateTime.Now.ToString("yyyy-MM-dd");
            var json = Export(all).ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
            await File.WriteAllTextAsync(Path.Combine(dir, "modlaunch-" + stamp + ".json"), json);
            // The card is written after the JSON. If either step throws one of the caught
            // exception types, the remaining steps are skipped and the message appears as an error
            // toast.
            SaveCard(all, Path.Combine(dir, "modlaunch-" + stamp + ".png"));
            win?.Toast(I18n.T("v11.bt.saved", ("dir", dir)));
            // Opening the folder is skipped when Program.Screenshot is set.
            if (!Program.Screenshot) Actions.OpenFolder(dir);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            win?.Toast(e.Message, true);
        }
    }

    /// Write a 1200×630 card — a banner, your level, and your builds — ready to
    /// post anywhere. Rendered off-screen so no page has to be on display.
    public static void SaveCard(List<Achievement> all, string path)
    {
        var card = ShareCard(all);
        var size = new Avalonia.Size(1200, 630);
        // A control outside a window gets no layout pass, so the card is measured and arranged at
        // the target size here; that gives the render sizes and positions to draw.
        card.Measure(size);
        card.Arrange(new Avalonia.Rect(size));
        // At 96 DPI one layout unit is one pixel, so 1200×630 units fill the 1200×630 bitmap
        // exactly.
        using var bmp = new RenderTargetBitmap(new PixelSize(1200, 630), new Avalonia.Vector(96, 96));
        bmp.Render(card);
        bmp.Save(path);
    }

    private static Control ShareCard(List<Achievement> all)
    {
        var (level, into, _) = Achievements.Level(all);
        var name = ProfileKit.PlayerName();
        var white = Brushes.White;
        // White at alpha 200 of 255, used for secondary text on the darkened banner.
        var faint = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255));

        var head = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 26 };
        // A picture reads as the person, not a category.
        head.Children.Add(ProfileKit.Avatar(name, 132, null, 7));
        var who = new StackPanel { Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        who.Children.Add(CreateText(name, 46, white, FontWeight.Bold, true));
        who.Children.Add(CreateText(I18n.T("v98.level", ("n", level), ("xp", into)) + " · " + I18n.T("v98.ach.count", ("done", all.Count(a => a.Done)), ("all", all.Count)), 20, faint));
        head.Children.Add(who);

        var builds = new StackPanel { Spacing = 14 };
        builds.Children.Add(CreateText(I18n.T("v11.bt.title").ToUpper(I18n.Culture), 15, faint, FontWeight.Bold));
        // The top three builds, in the order BuildTime.All() returns them. With none, a short
        // empty message takes the place of the rows.
        var top = BuildTime.All().Take(3).ToList();
        if (top.Count == 0) builds.Children.Add(CreateText(I18n.T("v11.bt.empty.short"), 20, faint));
        foreach (var b in top)
        {
            // Hours are docked right and added first, so the name column fills the rest and trims
            // with an ellipsis rather than running under the hours.
            var row = new DockPanel();
            var hours = CreateText(PlayTime.Format(b.TotalMs), 26, white, FontWeight.Bold, true);
            DockPanel.SetDock(hours, Dock.Right);
            row.Children.Add(hours);
            row.Children.Add(new StackPanel { Spacing = 2, Children = { CreateText(b.Name, 24, white, FontWeight.SemiBold), CreateText(GameCatalog.ById(b.Game)?.Name ?? b.Game, 16, faint) } });
            builds.Children.Add(row);
        }

        var brand = CreateText("ModLaunch", 18, faint, FontWeight.Bold, true);
        brand.HorizontalAlignment = HorizontalAlignment.Right;
        // Child order matters: the brand is docked to the bottom, the head to the top, and builds,
        // as the last child, fills the space between.
        var stack = new DockPanel { Margin = new Avalonia.Thickness(56, 48) };
        DockPanel.SetDock(brand, Dock.Bottom);
        stack.Children.Add(brand);
        DockPanel.SetDock(head, Dock.Top);
        stack.Children.Add(head);
        builds.Margin = new Avalonia.Thickness(0, 40, 0, 0);
        stack.Children.Add(builds);

        // The share card speaks your own look, not our default.
        // banner at the size you chose, then a scrim so the white text still reads
        return new Panel
        {
            Width = 1200, Height = 630,
            Children = { ProfileKit.Banner(Cosmetics.Equipped("banner", null)), new Border { Background = new SolidColorBrush(Color.FromArgb(110, 0, 0, 0)) }, stack },
        };
    }

    /// <summary>
    /// Shared text factory: text is trimmed with an ellipsis when too long, and display switches
    /// from the default font to the display font.
    /// </summary>
    internal static TextBlock CreateText(string text, double size, IBrush brush, FontWeight weight = FontWeight.Normal, bool display = false)
        => new TextBlock
        {
            Text = text, FontSize = size, Foreground = brush, FontWeight = weight,
            TextTrimming = TextTrimming.CharacterEllipsis, FontFamily = display ? Tags2.Display : FontFamily.Default,
        };
}
