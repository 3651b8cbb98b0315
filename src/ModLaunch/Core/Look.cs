/*
 * Reads the app's look from Settings.Data, falling back to defaults for any missing or unknown
 * value, and turns it into a palette, accent-derived colours, a font, a corner radius and a scale.
 * Brushes lives for the whole run: Paint recolours the same brush objects in place, so anything
 * already showing one follows the change without being rebound. Brush fills that dictionary lazily
 * on first use. Apply repaints it, copies the brushes and accent shades into the application's
 * resources, and raises Changed. SetTheme and SetStyle write Settings, save it, then call Apply.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;

namespace ModLaunch.Core;

/// <summary>
/// The look of the app: theme palette, accent, font, corner radius, backdrop, scale and screen effects, all read from
/// Settings. The brushes are one shared instance per key (UiHelpers.Res hands them out), so Apply repaints
/// everything that shows them.
/// </summary>
public static class Look
{
    /// <summary>
    /// Raised at the end of Apply, after the brushes and application resources already hold the new
    /// look.
    /// </summary>
    public static event Action? Changed;

    /// <summary>The palette keys a theme sets; a config names them color_&lt;key&gt;.</summary>
    public static readonly string[] ColorKeys = ["Bg", "Rail", "Layer", "Surface", "Surface2", "Surface3", "Line", "Text", "Muted", "Faint"];

    // bg rail layer surface surface2 surface3 line text muted faint
    static readonly Dictionary<string, string> Palettes = new()
    {
        ["store"] = "#0E0F16 #0A0B11 #12131C #181A25 #20222F #2A2D3D #2E3142 #F2F3F8 #A6A9BC #6C7086",
        ["slate"] = "#0F141B #0B0F14 #131922 #19212C #212A37 #2B3646 #2F3A4A #E8EDF3 #9AA7B8 #66748A",
        ["graphite"] = "#131313 #0E0E0E #171717 #1E1E1E #262626 #313131 #353535 #F0F0F0 #A3A3A3 #6B6B6B",
        ["jet"] = "#050506 #020203 #0A0A0C #111114 #18181C #212126 #26262C #F5F5F7 #A1A1AA #63636B",
        ["cyber"] = "#070B14 #04070E #0B1120 #101829 #162136 #1E2B45 #22304D #E6F1FF #8FA8C8 #5B7291",
        ["rose"] = "#170C13 #11080E #1D0F18 #251420 #2F1A29 #3B2234 #43283B #FCEFF5 #C9A0B6 #8C6479",
        ["ocean"] = "#06131A #040E13 #0A1A22 #0F222C #152C38 #1C3847 #213F4F #E3F6F8 #8EB3BD #5A7E88",
        ["crimson"] = "#160A0B #100607 #1C0D0F #251215 #30181B #3D1F23 #452428 #FBEDEA #C8A09A #8C625C",
        ["olive"] = "#101209 #0B0D06 #15180C #1C2011 #242917 #2E341E #343B22 #F0F3E3 #AEB594 #747B5C",
        ["snow"] = "#F6F7FA #ECEEF3 #FFFFFF #FFFFFF #F1F3F7 #E6E9F0 #DCE0E8 #14161F #5B6072 #8B90A1",
        ["mint"] = "#F1FAF7 #E4F3EE #FAFEFC #FFFFFF #EAF6F1 #DCEFE7 #CFE5DC #10201B #4D6A60 #7F988F",
        ["sky"] = "#F0F6FD #E2EDF9 #F8FBFF #FFFFFF #E9F1FB #DAE6F5 #CCDCEF #0F1B2B #4E6280 #8193AC",
        ["blossom"] = "#FCF3F6 #F6E6EC #FFF9FB #FFFFFF #F8EBF0 #F0DCE4 #E8CFD9 #2A1119 #7A5563 #A88A96",
    };

    /// <summary>
    /// Built from the palette keys, so adding a palette adds a theme; "custom" is accepted by Theme
    /// but is not in this list.
    /// </summary>
    public static readonly string[] Themes = [.. Palettes.Keys];
    public static readonly string[] Fonts = ["Inter", "Onest", "Consolas", "Bahnschrift"];
    public static readonly string[] Radii = ["sharp", "normal", "round"];
    public static readonly string[] Backdrops = ["plain", "soft", "grid", "aurora"];

    /// <summary>Ready-made looks: a theme with its accent.</summary>
    public static readonly (string Id, string Name)[] Styles = [("dark", "Dark"), ("redwhite", "Red and white"), ("blackgreen", "Black and green")];
    /// <summary>
    /// Keys match the ids in Styles; SetStyle does nothing for an id missing here.
    /// </summary>
    static readonly Dictionary<string, (string Theme, string Accent)> StyleLooks = new()
    {
        ["dark"] = ("store", "#7B5CFF"), ["redwhite"] = ("snow", "#D7262E"), ["blackgreen"] = ("jet", "#22C55E"),
    };

    /// <summary>
    /// One brush per colour key, created once and only recoloured afterwards; every access is made
    /// under a lock on this dictionary.
    /// </summary>
    static readonly Dictionary<string, SolidColorBrush> Brushes = [];

    static JsonObject S => Settings.Data;

    /// <summary>
    /// A missing or unknown theme name reads as "store"; "custom" is the only accepted value that
    /// is not a palette key.
    /// </summary>
    public static string Theme => S.Str("theme") is { } t && (t == "custom" || Palettes.ContainsKey(t)) ? t : "store";
    /// <summary>
    /// Only seven-character values that parse are kept, so "#RRGGBB" works while a short form such
    /// as "#abc" falls back to the default accent.
    /// </summary>
    public static string Accent => S.Str("accent") is { Length: 7 } a && Color.TryParse(a, out _) ? a : "#7B5CFF";
    public static string Font => S.Str("font") is { } f && Fonts.Contains(f) ? f : "Inter";
    public static string Radius => S.Str("radius") is { } r && Radii.Contains(r) ? r : "normal";
    /// <summary>
    /// Automatic whenever uiScale is absent or holds something that is not a number, such as a
    /// string.
    /// </summary>
    public static bool AutoScale => S["uiScale"] is not JsonValue v || !v.TryGetValue<double>(out _);
    /// <summary>
    /// A stored scale is clamped, so 2.0 becomes 1.6 and 0.5 becomes 0.7.
    /// </summary>
    public static double Scale => AutoScale ? 1 : Math.Clamp(S.Double("uiScale", 1), 0.7, 1.6);
    public static bool Scanlines => S.Bool("fxScanlines");
    public static bool Vignette => S.Bool("fxVignette");
    public static bool Animations => S.Bool("animations", true);
    /// <summary>
    /// Wide headings stay on unless the setting is exactly "ui", including when it is unset.
    /// </summary>
    public static bool WideHeadings => S.Str("headings") != "ui";
    /// <summary>
    /// Defaults to 1; values outside 0 to 1 are clamped to the nearer end.
    /// </summary>
    public static double Glow => Math.Clamp(S.Double("glow", 1), 0, 1);
    public static bool Mature => S.Bool("mature");
    public static bool Studio => S.Str("design") == "studio";

    /// <summary>The palette on screen: the theme's, with a custom theme's own colours over its base.</summary>
    public static Dictionary<string, string> Current
    {
        get
        {
            // Palette builds a new dictionary on each call, so the custom branch below can
            // overwrite entries without touching the stored palettes.
            if (Theme != "custom") return Palette(Theme);
            // An unknown customBase falls back to "store" inside Palette.
            var p = Palette(S.Str("customBase") ?? "store");
            // Only entries whose key is a palette key and whose value parses as a colour replace
            // the base colour; anything else is ignored.
            foreach (var (k, v) in S.Obj("customPalette"))
                if (p.ContainsKey(k) && Color.TryParse(v?.ToString(), out _)) p[k] = v!.ToString();
            return p;
        }
    }

    /// <summary>
    /// A background brighter than half luma counts as light; the same test decides the theme
    /// variant and the light/dark branches in Paint.
    /// </summary>
    public static bool IsLight => Luma(Color.Parse(Current["Bg"])) > 0.5;

    /// <summary>The look's font, with Inter (shipped with the app) behind the ones a system may lack.</summary>
    public static FontFamily Display => new(Font switch
    {
        "Consolas" => "Consolas, Cascadia Mono, DejaVu Sans Mono, monospace",
        "Inter" => "fonts:Inter#Inter",
        var font => font + ", fonts:Inter#Inter"
    });

    /// <summary>
    /// Pairs the ten ColorKeys with the ten space-separated colours in order; an unknown theme gets
    /// the "store" string.
    /// </summary>
    public static Dictionary<string, string> Palette(string theme) =>
        ColorKeys.Zip((Palettes.GetValueOrDefault(theme) ?? Palettes["store"]).Split(' ')).ToDictionary(x => x.First, x => x.Second);

    /// <summary>
    /// Linear blend per channel, alpha included; t = 0 gives a, t = 1 gives b. The byte cast
    /// truncates: a channel of 100 blended toward 255 at 0.15 gives 123.25, stored as 123.
    /// </summary>
    public static Color Mix(Color a, Color b, double t) => Color.FromArgb(
        (byte)(a.A + (b.A - a.A) * t), (byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));

    /// <summary>
    /// Weighted brightness from 0 for black to 1 for white; green weighs most and blue least.
    /// </summary>
    static double Luma(Color c) => (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255;

    /// <summary>The shared brush of a colour key (palette keys, Brand, Brand2, BrandSoft, OnBrand, Good, Warn, Bad).</summary>
    public static SolidColorBrush Brush(string key)
    {
        // Apply locks the same dictionary, so a lookup cannot see a half-finished repaint.
        lock (Brushes)
        {
            // The first request paints every key, so brushes can be handed out before Apply has
            // ever run.
            if (Brushes.Count == 0) Paint();
            // An unknown key gets a transparent brush that is stored, so later calls for that key
            // return the same instance; Paint never recolours it.
            return Brushes.TryGetValue(key, out var b) ? b : Brushes[key] = new SolidColorBrush(Colors.Transparent);
        }
    }

    public static void SetTheme(string theme)
    {
        // Any string is stored; the Theme getter turns an unknown one into "store".
        S["theme"] = theme;
        Settings.Save();
        Apply();
    }

    public static void SetStyle(string style)
    {
        // An unknown style returns before anything is written or saved.
        if (!StyleLooks.TryGetValue(style, out var look)) return;
        S["theme"] = look.Theme;
        S["accent"] = look.Accent;
        // Setting design to "store" turns Studio off along with the new theme and accent.
        S["design"] = "store";
        Settings.Save();
        Apply();
    }

    /// <summary>Repaints the shared brushes and the app's resources from Settings, then tells the window.</summary>
    public static void Apply()
    {
        // Recolours the existing brushes, so controls bound to them update without being rebound.
        lock (Brushes) Paint();
        // With no running application only the shared brushes are repainted; Changed is still
        // raised.
        if (Application.Current is { } app)
        {
            app.RequestedThemeVariant = IsLight ? ThemeVariant.Light : ThemeVariant.Dark;
            var accent = Color.Parse(Accent);
            app.Resources["SystemAccentColor"] = accent;
            // Three steps of 0.15, 0.30 and 0.45 toward white for the Light shades and toward
            // black for the Dark ones.
            for (var i = 1; i <= 3; i++)
            {
                app.Resources[$"SystemAccentColorLight{i}"] = Mix(accent, Colors.White, 0.15 * i);
                app.Resources[$"SystemAccentColorDark{i}"] = Mix(accent, Colors.Black, 0.15 * i);
            }
            // Resources receive the same brush instances Brush hands out, so both paths show one
            // colour.
            foreach (var (k, b) in Brushes) app.Resources[k] = b;
            app.Resources["Radius"] = CornerRadius;
            app.Resources["UiFont"] = Display;
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// "sharp" gives 2, "round" gives 14, and "normal" or anything else gives 8.
    /// </summary>
    public static CornerRadius CornerRadius => new(Radius switch { "sharp" => 2, "round" => 14, _ => 8 });

    /// <summary>
    /// Callers hold the lock on Brushes while this runs.
    /// </summary>
    static void Paint()
    {
        var p = Current;
        var light = Luma(Color.Parse(p["Bg"])) > 0.5;
        foreach (var k in ColorKeys) Set(k, Color.Parse(p[k]));
        var accent = Color.Parse(Accent);
        Set("Brand", accent);
        // The second brand colour moves toward black by 0.15 on light backgrounds and toward white
        // by 0.25 on dark ones, keeping contrast with the background.
        Set("Brand2", light ? Mix(accent, Colors.Black, 0.15) : Mix(accent, Colors.White, 0.25));
        // The accent's own RGB with a fixed low alpha, slightly lower on light backgrounds.
        Set("BrandSoft", Color.FromArgb(light ? (byte)0x26 : (byte)0x33, accent.R, accent.G, accent.B));
        // Text on the accent turns dark once the accent's luma passes 0.62; otherwise it stays
        // white.
        Set("OnBrand", Luma(accent) > 0.62 ? Color.Parse("#0B0B0F") : Colors.White);
        Set("Good", Color.Parse(light ? "#16A34A" : "#34D399"));
        Set("Warn", Color.Parse(light ? "#D97706" : "#FBBF24"));
        Set("Bad", Color.Parse(light ? "#DC2626" : "#F87171"));

        // Recolouring in place keeps each brush's identity, which is what lets already-shown
        // controls repaint.
        void Set(string key, Color c)
        {
            if (Brushes.TryGetValue(key, out var b)) b.Color = c;
            else Brushes[key] = new SolidColorBrush(c);
        }
    }
}
