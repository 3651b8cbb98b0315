/*
 * Builds the profile cosmetics as Avalonia controls: avatar frames, banners, title pills,
 * milestone badges and reward previews. Each cosmetic id is split by Cosmetics.Split into a family
 * and an argument. The family picks a colour or art path, and the "game" family uses the argument
 * to look up a game in AppState.Games. Public builders fall back to the equipped cosmetic when
 * given no id. Preview sends each reward kind to the matching builder, so new kinds default to a
 * badge.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ModLaunch.Core;
using ModLaunch.Features;
using ModLaunch.Social;

namespace ModLaunch.Views;

/// <summary>Shared profile visuals — frames, banners, titles, badges and the avatar.</summary>
public static class ProfileKit
{
    /// <summary>
    /// Spreads the given colours evenly along a top-left to bottom-right diagonal: three colours
    /// sit at offsets 0, 0.5 and 1. A single colour gets offset 0, which avoids dividing by zero
    /// when hex.Length - 1 is 0.
    /// </summary>
    static LinearGradientBrush Grad(params string[] hex)
    {
        var g = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative) };
        for (int i = 0; i < hex.Length; i++) g.GradientStops.Add(new GradientStop(Color.Parse(hex[i]), hex.Length == 1 ? 0 : (double)i / (hex.Length - 1)));
        return g;
    }

    /// <summary>
    /// Uses the accent of the game whose Def.Id matches. It falls back to #7C5CFF when no game
    /// matches or that game has no accent.
    /// </summary>
    static string GameAccent(string game) => AppState.Games.FirstOrDefault(g => g.Def.Id == game)?.Def.Accent ?? "#7C5CFF";
    /// <summary>
    /// Mixes the colour toward white with weight 0.45 and returns the mixed colour as a string, so
    /// it can go straight back into Grad.
    /// </summary>
    static string Lighter(string hex) => Look.Mix(Color.Parse(hex), Colors.White, 0.45).ToString();

    /// <summary>The avatar ring brush for a frame id.</summary>
    public static IBrush FrameBrush(string id)
    {
        // For "game" frames the second part of the id is the game id. Other families ignore it.
        var (fam, arg) = Cosmetics.Split(id);
        // Unknown families use the app's "Brand" resource instead of a gradient. For "game", the
        // accent is looked up three times to build a lighter, base and darkened stop; the dark
        // stop mixes 0.35 toward black.
        return fam switch
        {
            "bronze" => Grad("#F0B07A", "#CD7F32", "#7A4419"),
            "silver" => Grad("#FFFFFF", "#C3CAD6", "#6F7888"),
            "gold" => Grad("#FFF1B0", "#FFC93C", "#C27C0E"),
            "neon" => Grad("#19D3F5", "#7C5CFF", "#FF3D81"),
            "flame" => Grad("#FFE066", "#FF8A1F", "#E8290B"),
            "holo" => Grad("#9BF6FF", "#BDB2FF", "#FFC6FF", "#CAFFBF"),
            "steel" => Grad("#F4F7FA", "#9FB0C2", "#3A4A5C"),
            "ruby" => Grad("#FF9AA8", "#E0115F", "#7A0A2E"),
            "emerald" => Grad("#A8F5C8", "#1FB56A", "#0B5A33"),
            "sapphire" => Grad("#A9C8FF", "#2F6BFF", "#122E7A"),
            "amethyst" => Grad("#E2C4FF", "#9B5CFF", "#4A1F8C"),
            "obsidian" => Grad("#6B6F80", "#1B1D26", "#000000"),
            "prism" => Grad("#FF5A5F", "#F5C542", "#3FCB7E", "#3CC8E6", "#9B7BFF"),
            "lava" => Grad("#FFD36B", "#FF5A1F", "#8A1000"),
            "ice" => Grad("#FFFFFF", "#9BE7FF", "#3A8DC8"),
            "royal" => Grad("#FFE9A8", "#C9A227", "#5A2A82"),
            "cosmic" => Grad("#FF7AF5", "#7C5CFF", "#19D3F5", "#0A0F2C"),
            "game" => Grad(Lighter(GameAccent(arg)), GameAccent(arg), Look.Mix(Color.Parse(GameAccent(arg)), Colors.Black, 0.35).ToString()),
            _ => UiHelpers.Res("Brand"),
        };
    }

    /// <summary>
    /// Gives a coloured box shadow only to the families listed below. Bronze, silver, steel,
    /// obsidian and any unknown family get no glow.
    /// </summary>
    static BoxShadows FrameGlow(string id)
    {
        var (fam, arg) = Cosmetics.Split(id);
        string? c = fam switch
        {
            "holo" => "#BDB2FF", "gold" => "#FFC93C", "neon" => "#7C5CFF", "flame" => "#FF8A1F",
            "game" => GameAccent(arg), "prism" => "#F5C542", "lava" => "#FF5A1F", "ice" => "#9BE7FF",
            "royal" => "#C9A227", "cosmic" => "#7C5CFF",
            "ruby" => "#E0115F", "emerald" => "#1FB56A", "sapphire" => "#2F6BFF", "amethyst" => "#9B5CFF",
            _ => null,
        };
        // The shadow has no offset, blur 22 and spread 2, in the family colour at alpha 150. A
        // null colour returns the default BoxShadows, which draws nothing.
        return c is null ? default : BoxShadows.Parse($"0 0 22 2 {Tags2.Alpha(Color.Parse(c), 150)}");
    }

    /// <summary>A circular avatar wearing the given frame (60px+ shows the glow).</summary>
    public static Control Avatar(string name, double size, string? frame = null, double ring = 0)
    {
        // A null frame means the user's equipped frame, so callers can omit it for the current
        // player.
        frame ??= Cosmetics.Equipped("frame");
        // With no ring given, the ring width is size/16 with a floor of 2. For example, size 64
        // gives 4 and size 24 gives 2.
        ring = ring > 0 ? ring : Math.Max(2, size / 16);
        // Removes both ring widths and the inner border's 1px padding on each side. At size 64
        // with ring 4, the picture is 54px.
        double inner = size - ring * 2 - 2;
        // The frame brush fills the outer circle, and its padding exposes only a ring of it. The
        // glow is applied only at 60px and above.
        var halo = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size / 2), Padding = new Thickness(ring),
            Background = FrameBrush(frame), BoxShadow = size >= 60 ? FrameGlow(frame) : default };
        // Radius inner/2 + 1 matches the inner border's full width (inner plus 2px padding), so it
        // stays a true circle. At size 64 that is 28 on a 56px border.
        halo.Child = new Border
        {
            CornerRadius = new CornerRadius(inner / 2 + 1),
            Padding = new Thickness(1),
            Background = UiHelpers.Res("Surface"),
            Child = UiHelpers.Thumb(null, name, inner, inner / 2, 160, true),
        };
        return halo;
    }

    /// <summary>A profile banner. A `game:id` renders that game's art.</summary>
    public static Control Banner(string? id = null)
    {
        // A null id means the equipped banner.
        id ??= Cosmetics.Equipped("banner");
        var (b, arg) = Cosmetics.Split(id);
        // A game banner whose game is not found falls through to the switch below. "game" is not a
        // case there, so it gets the default accent gradient.
        if (b == "game")
        {
            var g = AppState.Games.FirstOrDefault(g => g.Def.Id == arg);
            if (g is not null)
            {
                // The hero art fills the panel, and a ShadeUp overlay is drawn on top of it.
                var grid = new Avalonia.Controls.Panel();
                grid.Children.Add(UiHelpers.GameImage(g.Def, 1280, Stretch.UniformToFill, Images.Art.Hero));
                grid.Children.Add(new Border { Background = Tags2.ShadeUp(0.2, 220) });
                return grid;
            }
        }
        // Banner families not listed here, including an empty id, use the theme accent. It blends
        // 0.55 toward pink at the 0.6 stop and ends in near-black.
        IBrush bg = b switch
        {
            "aurora"   => Grad("#0B3D3A", "#1FB58F", "#5A3BD6"),
            "sunset"   => Grad("#FF7A59", "#E83E8C", "#3B1D6E"),
            "midnight" => Grad("#0A0F2C", "#1B2A6B", "#0B0D17"),
            "vault"    => Grad("#1A1430", "#3B2A7A", "#0C0A14"),
            "forge"    => Grad("#2B1A0E", "#B4541A", "#0E0B09"),
            "ocean"    => Grad("#04263D", "#0E7FA6", "#06121F"),
            "forest"   => Grad("#0C2414", "#2E7D4F", "#081108"),
            "ember"    => Grad("#2A0B05", "#C2410C", "#120604"),
            "nebula"   => Grad("#1A0B33", "#7B2FBF", "#E83E8C"),
            "glacier"  => Grad("#0B2233", "#5FB4D9", "#E6F6FF"),
            "synth"    => Grad("#2B0B3F", "#FF2E97", "#19D3F5"),
            "dawn"     => Grad("#3B1D4A", "#FF8A5C", "#FFD27A"),
            "void"     => Grad("#000000", "#14121F", "#3B2A7A"),
            "neon"     => Grad("#04040C", "#00E5A8", "#7C5CFF"),
            "cosmos"   => Grad("#050818", "#283A8C", "#B04BE0", "#050818"),
            _          => new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Tags2.Accent, 0),
                    new GradientStop(Look.Mix(Tags2.Accent, Color.Parse("#E83E8C"), 0.55), 0.6),
                    new GradientStop(Color.Parse("#14121F"), 1),
                },
            },
        };
        // Panel children draw in order, so the scanlines and then the shade overlay sit above the
        // gradient.
        var panel = new Avalonia.Controls.Panel();
        panel.Children.Add(new Border { Background = bg });
        panel.Children.Add(Tags2.Scanlines());
        panel.Children.Add(new Border { Background = Tags2.ShadeUp(0.45, 170) });
        return panel;
    }

    /// <summary>A title pill in its real rarity colors.</summary>
    public static Control Title(string? id = null, double size = 12)
    {
        // A null id means the equipped title.
        id ??= Cosmetics.Equipped("title");
        var (fam, arg) = Cosmetics.Split(id);
        // The casts on the first arm fix the tuple type as (IBrush, IBrush), which all the other
        // arms must convert to. Families sharing a tier share colours, and unknown families get
        // the purple-to-pink default.
        var (bg, fg) = fam switch
        {
            "master" => ((IBrush)Grad("#FFE08A", "#E0A21B"), (IBrush)UiHelpers.Hex("#2A1A00")),
            "game" => (Grad(GameAccent(arg), Lighter(GameAccent(arg))), Brushes.White),
            "newbie" => ((IBrush)new SolidColorBrush(Color.FromArgb(46, 255, 255, 255)), Brushes.White),
            "opener" => (Grad("#2A2140", "#7B5CFF"), Brushes.White),
            "regular" or "explorer" or "tinkerer" => (Grad("#2B3A55", "#4C8DFF"), Brushes.White),
            "veteran" or "curator" or "architect" => (Grad("#0E5A44", "#3FCB7E"), Brushes.White),
            "virtuoso" or "pathfinder" or "grandmaster" => (Grad("#5A2A82", "#FF6FB1"), Brushes.White),
            "legend" => (Grad("#FFE08A", "#FF8A1F", "#E0115F"), Brushes.White),
            _ => (Grad("#7C5CFF", "#FF3D81"), Brushes.White),
        };
        // CornerRadius 999 rounds the ends fully at any height. The label comes from
        // Cosmetics.Name for the full id, including its game argument.
        return new Border
        {
            Background = bg, CornerRadius = new CornerRadius(999), Padding = new Thickness(10, 3), HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock { Text = Cosmetics.Name(new Reward("title", id)), FontSize = size, FontWeight = FontWeight.Bold, Foreground = fg },
        };
    }

    /// <summary>A milestone badge.</summary>
    public static Control Badge(string id, double size = 40, bool locked = false)
    {
        var (kind, arg) = Cosmetics.Split(id);
        Control? shape = null;
        // A game badge shows that game's cover clipped to a circle. If the game is not found,
        // shape stays null and the generic drawing below is used.
        if (kind == "game")
        {
            var g = AppState.Games.FirstOrDefault(x => x.Def.Id == arg);
            if (g is not null)
            {
                shape = new Border { CornerRadius = new CornerRadius(size / 2), ClipToBounds = true, Child = UiHelpers.GameImage(g.Def, 160, Stretch.UniformToFill, Images.Art.Cover) };
            }
        }
        if (shape is null)
        {
            var d = new Border { CornerRadius = new CornerRadius(size / 2) };
            // Unknown kinds, including a "game" whose game was not found, get the blue default
            // gradient.
            d.Background = kind switch
            {
                "heart" => Grad("#FF7AA8", "#E83E8C"),
                "case" => Grad("#9B82FF", "#4A2FD0"),
                "build" => Grad("#5BE3A8", "#168A63"),
                "comet" or "star" or "planet" => Grad("#FFD86B", "#F29A1F"),
                "bolt" or "rocket" => Grad("#FF8A5C", "#E8290B"),
                "music" or "potion" or "gem" or "infinity" => Grad("#C69BFF", "#7C3AED"),
                "anvil" or "sword" or "shield" or "key" or "compass" => Grad("#9FB0C2", "#3A4A5C"),
                "moon" => Grad("#3A4A7A", "#0A0F2C"),
                "crown" or "phoenix" => Grad("#FFE08A", "#E0A21B"),
                "dragon" => Grad("#5BE3A8", "#0E6B4A"),
                "controller" => Grad("#5AA9FF", "#7C5CFF"),
                _ => Grad("#5AA9FF", "#2D5BD8"),
            };
            // Picks the path geometry for the icon by kind. Unknown kinds use the default path.
            string shapeData = kind switch
            {
                "heart" => "M20.84 4.61a5.5 5.5 0 0 0-7.78 0L12 5.67l-1.06-1.06a5.5 5.5 0 0 0-7.78 7.78l1.06 1.06L12 21.23l7.78-7.78 1.06-1.06a5.5 5.5 0 0 0 0-7.78z",
                "case" => "M21 16V8a2 2 0 0 0-1-1.73l-7-4a2 2 0 0 0-2 0l-7 4A2 2 0 0 0 3 8v8a2 2 0 0 0 1 1.73l7 4a2 2 0 0 0 2 0l7-4A2 2 0 0 0 21 16z M3.3 7L12 12l8.7-5 M12 22V12",
                "build" => "M6 2h12 M6 22h12 M7 2v4l5 6-5 6v4 M17 2v4l-5 6 5 6v4",
                "comet" or "star" => "M12 2l3.09 6.26L22 9.27l-5 4.87 1.18 6.88L12 17.77l-6.18 3.25L7 14.14 2 9.27l6.91-1.01z",
                "bolt" => "M13 2L3 14h9l-1 8 10-12h-9l1-8z",
                "gem" or "potion" => "M12 3l1.9 5.8L20 11l-6.1 2.2L12 19l-1.9-5.8L4 11l6.1-2.2z",
                "rocket" => "M12 2c1 3.5 5 6 5 11a5 5 0 0 1-10 0c0-2.5 1.2-4 2.5-5.5.3 1.5 1 2.5 2.5 3 0-3-1-5.5 0-8.5z",
                "anvil" or "shield" => "M12 22s8-4 8-10V5l-8-3-8 3v7c0 6 8 10 8 10z",
                "crown" => "M8 21h8 M12 17v4 M7 4h10v5a5 5 0 0 1-10 0z M17 5h3v2a3 3 0 0 1-3 3 M7 5H4v2a3 3 0 0 0 3 3",
                "dragon" or "phoenix" => "M12 2c1 3.5 5 6 5 11a5 5 0 0 1-10 0c0-2.5 1.2-4 2.5-5.5.3 1.5 1 2.5 2.5 3 0-3-1-5.5 0-8.5z",
                "infinity" => "M16 3h5v5 M4 20 21 3 M21 16v5h-5 M15 15l6 6 M4 4l5 5",
                "planet" or "compass" => "M12 22a10 10 0 1 0 0-20 10 10 0 0 0 0 20z M2 12h20 M12 2a15.3 15.3 0 0 1 4 10 15.3 15.3 0 0 1-4 10 15.3 15.3 0 0 1-4-10 15.3 15.3 0 0 1 4-10z",
                "controller" => "M6 11h4 M8 9v4 M15 12h.01 M18 10h.01 M17.32 5H6.68a4 4 0 0 0-3.978 3.59c-.006.052-.01.101-.017.152C2.604 9.416 2 14.456 2 16a3 3 0 0 0 3 3c1 0 1.5-.5 2-1l1.414-1.414A2 2 0 0 1 9.828 16h4.344a2 2 0 0 1 1.414.586L17 18c.5.5 1 1 2 1a3 3 0 0 0 3-3c0-1.545-.604-6.584-.685-7.258-.007-.05-.011-.1-.017-.151A4 4 0 0 0 17.32 5z",
                "music" => "M9 18V5l12-2v13 M6 21a3 3 0 1 0 0-6 3 3 0 0 0 0 6z M18 19a3 3 0 1 0 0-6 3 3 0 0 0 0 6z",
                "key" => "M21 2l-2 2m-7.61 7.61a5.5 5.5 0 1 1-7.78 7.78 5.5 5.5 0 0 1 7.78-7.78zm0 0L15.5 7.5m0 0l3 3L22 7l-3-3m-3.5 3.5L19 4",
                "sword" => "M3.5 7.5l4-4 4 4-4 4z M9.5 9.5L20.5 20.5 M17 3l4 4-2.5 2.5-4-4z M16.5 7.5L6 18 M6 18l-2.5 2.5",
                "moon" => "M12 2l3.09 6.26L22 9.27l-5 4.87 1.18 6.88L12 17.77l-6.18 3.25L7 14.14 2 9.27l6.91-1.01z",
                _ => "M12 22a10 10 0 1 0 0-20 10 10 0 0 0 0 20z M12 6v6l4 2",
            };
            // The icon is drawn white at 46% of the badge size, so a 40px badge has an icon about
            // 18px across.
            d.Child = UiHelpers.Icon(shapeData, size * 0.46, Brushes.White, false);
            shape = d;
        }
        // Every badge gets the same gold ring. Its width is size/14 with a floor of 2, so 56px
        // gives 4 and 40px gives about 2.86.
        var ring = new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(size / 2),
            Padding = new Thickness(Math.Max(2, size / 14)),
            Background = Grad("#FFF1B0", "#E0A21B", "#8C5A00"),
            Child = shape,
            Opacity = locked ? 0.35 : 1,
        };
        // The tooltip names the badge from its full id.
        ToolTip.SetTip(ring, Cosmetics.Name(new Reward("badge", id)));
        return ring;
    }

    /// <summary>Tier color for a challenge/tier-up.</summary>
    public static string TierColor(string tier) => tier switch
    {
        "legend" => "#FF5AD1", "epic" => "#F2B84B", "rare" => "#5AA9FF", _ => "#9AA3B2",
    };

    /// <summary>A live preview of any reward.</summary>
    public static Control Preview(Reward r, string name)
    {
        // Each preview is sized to about 64px tall so previews line up in a row. A badge or any
        // kind not listed falls to the default branch and renders as a 56px badge.
        switch (r.Kind)
        {
            case "frame":
                // Passes the reward's frame id explicitly, so the preview shows that frame rather
                // than the equipped one. The ring is forced to 5 instead of the 4 that 64px would
                // give by default.
                return Avatar(name, 64, r.Id, 5);
            case "banner":
                return new Border { Width = 150, Height = 64, CornerRadius = new CornerRadius(12), ClipToBounds = true, Child = Banner(r.Id) };
            case "title":
                // The fixed 64px outer border with a centred inner border keeps the pill
                // vertically centred at the same height as the other previews.
                return new Border { Height = 64, Child = new Border { VerticalAlignment = VerticalAlignment.Center, Child = Title(r.Id, 13) } };
            case "config":
                return ConfigShot(r.Id, 112);
            default:
                return Badge(r.Id, 56);
        }
    }

    /// <summary>A creator recipe's face thumbnail.</summary>
    public static Control ConfigShot(string id, double width)
    {
        // Height keeps a 228:132 aspect ratio. At width 112 that is about 64.8px, close to the
        // other preview heights.
        var b = CreatorBuilds.Find(id);
        // An unknown recipe id still yields an empty box of the same size, so the layout does not
        // shift.
        if (b is null) return new Border { Width = width, Height = width * 132 / 228 };
        return new Viewbox { Width = width, Height = width * 132 / 228, Stretch = Stretch.Uniform, Child = SettingsPage.MiniScreen(CreatorBuilds.Config(b)) };
    }

    public static string PlayerName()
    {
        var a = Account.Get();
        // A signed-in user shows their name, then their email if there is no name. If both are
        // null, or the user is signed out, the localized player placeholder is used.
        return a.SignedIn ? (a.Name ?? a.Email ?? I18n.T("v93.feed.player")) : I18n.T("v93.feed.player");
    }
}
