/*
 * Converts plain-text style configs made of "key value" lines into launcher settings, and converts
 * the current settings back into such text. Built-in configs are inline text that goes through the
 * same Parse as the files in the configs folder. All merges both kinds, and ById also resolves
 * creator-build ids. Apply writes every recognised command into Settings.Data, clears leftovers of
 * the previously applied config, saves, and then refreshes the look and widgets. Capture and
 * SaveCurrent write a file that Read and Import can load again.
 */
namespace ModLaunch.Core;

using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

using Avalonia.Media;

using ModLaunch.Social;

/// <summary>
/// Конфиг = текстовый файл со строками «ключ значение», как autoexec.cfg в CS2. Можно открыть в
/// любом редакторе, поделиться файлом и подхватить его обратно. Прочитанный конфиг раскладывается
/// в те же поля настроек, что и встроенные стили.
/// </summary>
public static class Configs
{
    public const string Ext = ".mlstyle";

    /// <summary>
    /// Maps each Look colour key to a command named "color_" plus the lowercased key, so a key
    /// Surface2 becomes color_surface2. Capture reads it forward, Preview iterates it, and Apply
    /// searches it by value.
    /// </summary>
    static readonly Dictionary<string, string> ColorCommand =
        Look.ColorKeys.ToDictionary(k => k, k => "color_" + k.ToLowerInvariant());

    /// <summary>
    /// Maps config commands to boolean settings keys. Apply sets these with On and flags a full UI
    /// recompose whenever one is written or removed.
    /// </summary>
    static readonly Dictionary<string, string> Prefs = new()
    {
        ["smooth_scroll"] = "smoothScroll", ["compact_lists"] = "compactLists", ["status_bar"] = "statusBar",
        ["splash"] = "splash", ["toast_on_done"] = "toastOnDone", ["fx_install"] = "installFx", ["fx_mod_open"] = "modOpenFx",
        ["mature"] = "mature",
    };

    /// <summary>Команды конфига.</summary>
    public static readonly IReadOnlyCollection<string> Commands =
        new HashSet<string>(["name", "author", "about", "theme", "accent", "font", "radius", "backdrop",
            "scale", "fx_scanlines", "fx_vignette", "anim", "anim_open", "anim_launch", "home_hero", "headings", "glow", "widget",
            "widget_grid", .. ColorCommand.Values, .. Prefs.Keys]);

    /// <summary>
    /// Creates the folder on every access, so callers never see a missing directory.
    /// </summary>
    public static string Dir => Directory.CreateDirectory(Path.Combine(Paths.DataDir, "configs")).FullName;
    /// <summary>
    /// Holds the id of the last applied or saved config: a bare id for built-ins, or "file:" plus
    /// the file name for files.
    /// </summary>
    public static string? CurrentId => Settings.Data.Str("config");
    /// <summary>
    /// The Name and About from parsing are replaced by localized strings keyed on the id, so a name
    /// command in built-in text has no effect.
    /// </summary>
    static UiConfig Make(string id, string author, string text) =>
        Parse(text, id) with { Id = id, Name = I18n.T("v10.cfg." + id), About = I18n.T("v10.cfg." + id + ".d"), Author = author, BuiltIn = true };

    /// <summary>
    /// Builds a fresh list on each call, which lets All append to it without touching other
    /// callers.
    /// </summary>
    public static List<UiConfig> BuiltIn() =>
    [
        Make("pro", "ModLaunch", @"theme slate
accent ""#3B82F6""
font Inter
headings ui
radius normal
glow 0
fx_scanlines 0
fx_vignette 0
anim_open calm
anim_launch off
home_hero stage
widget continue m
widget builds s
widget playtime s
widget friends m
widget attention s
widget autopilot s
widget downloads m"),
        Make("modlaunch", "ModLaunch", @"theme store
accent ""#7B5CFF""
font Onest
radius normal
fx_scanlines 0
fx_vignette 0
anim_open calm
anim_launch calm
home_hero stage
widget continue m
widget clock s
widget level s
widget autopilot s
widget streak s
widget friends m
widget tip m"),
        Make("retro", "ModLaunch", @"// Экран старого монитора: янтарь на чёрном, строки развёртки, квадратные углы.
theme custom
color_bg ""#0B0A06""
color_rail ""#080704""
color_layer ""#100E08""
color_surface ""#17140B""
color_surface2 ""#1F1B0F""
color_surface3 ""#2A2414""
color_line ""#3A3118""
color_text ""#FFD58A""
color_muted ""#C9A35C""
color_faint ""#8A6F3A""
accent ""#FFB000""
font Consolas
radius sharp
fx_scanlines 1
fx_vignette 1
anim_open calm
anim_launch calm
home_hero stage
widget clock m
widget continue m
widget playtime s
widget level s
widget tip m
widget autopilot s
widget streak s"),
        Make("minimal", "ModLaunch", @"// Ничего лишнего: графит, один белый акцент, без картинки на главной.
theme graphite
accent ""#FFFFFF""
font Onest
radius normal
fx_scanlines 0
fx_vignette 0
anim_open calm
anim_launch calm
home_hero compact
widget continue m
widget clock s
widget playtime s
widget autopilot s
widget level s"),
        Make("neon", "ModLaunch", @"theme jet
accent ""#FF2E88""
font Onest
radius round
fx_scanlines 0
fx_vignette 1
anim_open calm
anim_launch calm
home_hero stage
widget continue l
widget level s
widget streak s
widget friends m
widget clock s
widget playtime s"),
        Make("paper", "ModLaunch", @"theme snow
accent ""#D7262E""
font Onest
radius normal
fx_scanlines 0
fx_vignette 0
anim_open calm
anim_launch calm
home_hero stage
widget continue m
widget clock s
widget level s
widget tip m
widget playtime s
widget autopilot s"),
        Make("terminal", "ModLaunch", @"// Зелёный терминал.
theme custom
color_bg ""#020803""
color_rail ""#010502""
color_layer ""#041006""
color_surface ""#071A0B""
color_surface2 ""#0B2411""
color_surface3 ""#103018""
color_line ""#164220""
color_text ""#9BFFB0""
color_muted ""#5FD47A""
color_faint ""#3A8A4E""
accent ""#33FF66""
font Consolas
radius sharp
fx_scanlines 1
fx_vignette 1
anim_open calm
anim_launch calm
home_hero compact
widget clock m
widget autopilot s
widget playtime s
widget continue m
widget tip m"),
        Make("synthwave", "ModLaunch", @"// Закат восьмидесятых.
theme custom
color_bg ""#120A1F""
color_rail ""#0E0718""
color_layer ""#170D27""
color_surface ""#1F1233""
color_surface2 ""#29183F""
color_surface3 ""#35204F""
color_line ""#43295F""
color_text ""#FBE7FF""
color_muted ""#C9A4D9""
color_faint ""#8A6A9C""
accent ""#FF6AD5""
font Onest
radius round
fx_scanlines 1
fx_vignette 1
anim_open calm
anim_launch calm
home_hero stage
widget continue l
widget clock s
widget streak s
widget level s
widget playtime s"),
    ];

    public static List<UiConfig> All()
    {
        // Built-ins always come first, followed by files sorted case-insensitively by path.
        var list = BuiltIn();
        try
        {
            foreach (var f in Directory.EnumerateFiles(Dir, "*" + Ext).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                // Read returns null for unreadable or oversized files, so they are skipped. A
                // failing directory enumeration is swallowed and the built-ins are still returned.
                var c = Read(f);
                if (c is not null) list.Add(c);
            }
        }
        catch { }
        return list;
    }

    public static UiConfig? ById(string id)
    {
        // All rereads the configs folder on each lookup. Only ids with the "creator:" prefix are
        // routed to creator builds instead.
        if (!id.StartsWith("creator:")) return All().FirstOrDefault(x => x.Id == id);
        var b = CreatorBuilds.Find(id); // сборки публикуют свои конфиги
        return b is null ? null : CreatorBuilds.Config(b);
    }

    public static UiConfig? Read(string path)
    {
        try
        {
            var text = File.ReadAllText(path);
            // Files longer than 64,000 characters are rejected outright.
            if (text.Length > 64_000) return null;
            var c = Parse(text, Path.GetFileNameWithoutExtension(path));
            // The id uses the file name with its extension, matching what SaveCurrent stores under
            // "config". Without a name command, the title falls back to the file name without its
            // extension.
            return c with { Id = "file:" + Path.GetFileName(path), File = path };
        }
        catch { return null; }
    }

    public static UiConfig Parse(string text, string fallbackName)
    {
        var lines = new List<(string K, string V)>();
        // Removing CR first makes CRLF and LF files split into the same lines.
        foreach (var line0 in text.Replace("\r", "").Split('\n'))
        {
            var line = line0.Trim();
            // A "//" inside quotes is kept, so name "A // B" keeps its whole title while the rest
            // of the line after an unquoted "//" is dropped.
            var cut = IndexOfComment(line);
            if (cut >= 0) line = line[..cut].Trim();
            if (line == "") continue;
            // The key runs up to the first space or tab and is lowercased. The rest of the line,
            // trimmed, is the value.
            var sp = line.IndexOfAny([' ', '\t']);
            var key = (sp < 0 ? line : line[..sp]).Trim().ToLowerInvariant();
            var val = sp < 0 ? "" : line[(sp + 1)..].Trim();
            // A fully quoted value loses only its outer quotes, so "#3B82F6" becomes #3B82F6.
            // Otherwise every quote character is deleted, so an unbalanced "abc becomes abc.
            if (val.Length >= 2 && val[0] == '"' && val[^1] == '"') val = val[1..^1];
            else val = val.Replace("\"", "");
            // Keys over 40 characters are dropped and values are cut to 200 characters. Duplicate
            // keys are all kept in order, which repeated widget lines rely on.
            if (key.Length is > 0 and <= 40) lines.Add((key, val.Length > 200 ? val[..200] : val));
        }
        // The last occurrence wins. For a missing key the default tuple has a null V, which
        // becomes "".
        string Get(string k) => lines.LastOrDefault(l => l.K == k).V ?? "";
        var name = Get("name");
        var title = name.Length > 0 ? name : fallbackName;
        return new UiConfig(title, title, Get("author"), Get("about"), lines);
    }

    static int IndexOfComment(string line)
    {
        var str = false;
        // Stops one character early because a comment needs two slashes. Each quote toggles the
        // in-string state.
        for (var i = 0; i < line.Length - 1; i++)
        {
            if (line[i] == '"') str = !str;
            else if (!str && line[i] == '/' && line[i + 1] == '/') return i;
        }
        return -1;
    }

    /// <summary>
    /// With apply false, settings are still changed and saved, but the look, widgets and UI are not
    /// refreshed.
    /// </summary>
    public static void Apply(UiConfig c, bool apply = true)
    {
        var s = Settings.Data;
        var colors = new JsonObject();
        var recompose = false;
        // С прошлого конфига могло остаться то, чего в новом нет.
        if (CurrentId is { } cur && cur != c.Id && ById(cur) is { } old)
            foreach (var (k, _) in old.Lines)
                if (c.Get(k) is null)
                {
                    // Only prefs, anim, scale and backdrop are removed when the new config omits
                    // them. Other keys keep whatever value they had before.
                    if (Prefs.TryGetValue(k, out var sk)) { s.Remove(sk); recompose = true; }
                    else if (k == "anim") s.Remove("animations");
                    else if (k == "scale") s.Remove("uiScale");
                    else if (k == "backdrop") s.Remove("backdrop");
                }
        // Lines are handled in order, so a later duplicate overrides an earlier one.
        foreach (var (key, val) in c.Lines)
        {
            // When a case guard fails, for example radius huge, control leaves the switch and the
            // line is ignored unless it is a pref or colour command.
            switch (key)
            {
                // The theme is stored unchecked here. The custom-palette step below validates it
                // when picking a base theme.
                case "theme":
                    s["theme"] = val;
                    continue;
                // Only the seven-character #RRGGBB form is accepted, and it is stored uppercased.
                case "accent" when val.StartsWith('#') && val.Length == 7 && Color.TryParse(val, out _):
                    s["accent"] = val.ToUpperInvariant();
                    continue;
                case "font" when Look.Fonts.Contains(val):
                    s["font"] = val;
                    continue;
                case "radius" when Look.Radii.Contains(val):
                    s["radius"] = val;
                    continue;
                case "backdrop" when Look.Backdrops.Contains(val):
                    s["backdrop"] = val;
                    continue;
                case "scale" when val == "auto":
                    s["uiScale"] = "auto";
                    continue;
                // Invariant culture makes "1.25" parse regardless of locale. Values outside
                // 0.7–1.6 are ignored.
                case "scale" when double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var scale) && scale is >= 0.7 and <= 1.6:
                    s["uiScale"] = scale;
                    continue;
                case "fx_scanlines":
                    s["fxScanlines"] = On(val);
                    continue;
                case "fx_vignette":
                    s["fxVignette"] = On(val);
                    continue;
                case "anim":
                    s["animations"] = On(val);
                    continue;
                case "anim_open" when val is "calm" or "classic" or "off":
                    s["gameOpenStyle"] = val;
                    continue;
                case "anim_launch" when val is "calm" or "off":
                    s["launchFx"] = val;
                    continue;
                case "home_hero" when val is "stage" or "compact" or "off":
                    s["homeHero"] = val;
                    continue;
                case "headings" when val is "ui" or "wide":
                    s["headings"] = val;
                    continue;
                case "glow" when double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var glow) && glow is >= 0 and <= 1:
                    s["glow"] = glow;
                    continue;
            }
            // Colour commands are found by reverse lookup. When nothing matches, FirstOrDefault
            // yields a pair with a null Key, the pattern fails, and the line is ignored.
            if (Prefs.TryGetValue(key, out var pk)) { s[pk] = On(val); recompose = true; }
            else if (ColorCommand.FirstOrDefault(x => x.Value == key).Key is { } colorKey && Color.TryParse(val, out _)) colors[colorKey] = val;
        }
        // The palette is built only from this config's colour lines and replaces customPalette
        // wholesale. With theme jet plus colour lines, jet becomes customBase. Otherwise the
        // previous base, or "store" if there is none, is used.
        if (s.Str("theme") == "custom" || colors.Count > 0)
        {
            s["customBase"] = (s.Str("theme") is { Length: > 0 } cb && cb != "custom" && Look.Themes.Contains(cb)) ? cb : s.Str("customBase") ?? "store";
            s["customPalette"] = colors;
            s["theme"] = "custom";
        }
        // Omitting headings or glow resets them to wide and 1 rather than keeping the previous
        // values.
        if (c.Get("headings") is null) s["headings"] = "wide";
        if (c.Get("glow") is null) s["glow"] = 1;
        // Unparseable widget lines are dropped. If none are valid, the current widget layout
        // stays.
        var entries = c.WidgetLines().Select(Widgets.Parse).OfType<Widgets.Entry>().ToList();
        if (entries.Count > 0) Widgets.SetEntries(entries);
        // widget_grid roomy wide sets widgetCell to roomy and widgetGap to wide. Each value is
        // checked against its own allowed set.
        if (c.Get("widget_grid") is { } grid && grid.Split(' ', StringSplitOptions.RemoveEmptyEntries) is [var dens, .. var rest])
        {
            if (Widgets.Densities.Contains(dens)) s["widgetCell"] = dens;
            if (rest is [var gap, ..] && Widgets.Gaps.Contains(gap)) s["widgetGap"] = gap;
        }
        // The config id is stored before saving, so CurrentId reflects this config during the
        // refresh that follows.
        s["design"] = "store"; s["config"] = c.Id;
        Settings.Save();
        if (!apply) return;
        Look.Apply(); Widgets.Notify();
        // Only a changed boolean pref triggers the whole-UI notification.
        if (recompose) AppState.Notify(); // рецепт оболочки менялся — перекомпоновать весь UI
    }

    /// <summary>
    /// Matching is exact and Parse does not lowercase values, so True or ON count as off.
    /// </summary>
    static bool On(string v) => v is "1" or "true" or "on" or "yes";

    /// <summary>Снимок текущих настроек в виде конфига.</summary>
    public static string Capture(string name, string? author = null)
    {
        var s = Settings.Data;
        var sb = new StringBuilder();
        sb.AppendLine("// ModLaunch config — " + name);
        sb.AppendLine("// Каждая строка — команда «ключ значение», как autoexec.cfg в CS2. Можно править в Блокноте.");
        // Quotes are stripped from the name and author so the quoted value parses back intact.
        sb.AppendLine($"name \"{name.Replace("\"", "")}\"");
        if (!string.IsNullOrWhiteSpace(author)) sb.AppendLine($"author \"{author.Replace("\"", "")}\"");
        sb.AppendLine("theme " + Look.Theme);
        // Colour lines are written only for the custom theme, where Apply turns them into the
        // palette.
        if (Look.Theme == "custom")
            foreach (var (key, cmd) in ColorCommand)
                sb.AppendLine($"{cmd} \"{Look.Current[key]}\"");
        sb.AppendLine($"accent \"{Look.Accent}\"");
        sb.AppendLine($"font \"{Look.Font}\"");
        sb.AppendLine("radius " + Look.Radius);
        sb.AppendLine("backdrop " + (s.Str("backdrop") ?? "plain"));
        // Invariant culture keeps the decimal point that Apply's parsing expects.
        sb.AppendLine("scale " + (Look.AutoScale ? "auto" : Look.Scale.ToString(CultureInfo.InvariantCulture)));
        sb.AppendLine("fx_scanlines " + (Look.Scanlines ? 1 : 0));
        sb.AppendLine("fx_vignette " + (Look.Vignette ? 1 : 0));
        sb.AppendLine("anim " + (Look.Animations ? 1 : 0));
        sb.AppendLine("anim_open " + (s.Str("gameOpenStyle") ?? "calm"));
        sb.AppendLine("anim_launch " + (s.Str("launchFx") ?? "calm"));
        sb.AppendLine("home_hero " + (s.Str("homeHero") ?? "stage"));
        sb.AppendLine("headings " + (Look.WideHeadings ? "wide" : "ui"));
        sb.AppendLine("glow " + Look.Glow.ToString(CultureInfo.InvariantCulture));
        // Prefs that are unset in settings are not written, so they stay unset after the file is
        // applied again.
        foreach (var (key, sk) in Prefs)
            if (s[sk] is not null) sb.AppendLine($"{key} {(s.Bool(sk) ? 1 : 0)}");
        sb.AppendLine($"widget_grid {Widgets.Density} {Widgets.Gap}");
        foreach (var e in Widgets.Entries()) sb.AppendLine("widget " + Widgets.Format(e));
        return sb.ToString();
    }

    /// <summary>Сохранить текущие настройки как новый конфиг.</summary>
    public static string SaveCurrent(string name)
    {
        // Invalid file-name characters become "_", and an empty result becomes "config". An
        // existing file with the same name is overwritten.
        var safe = new string((name.Trim().Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch)).ToArray());
        if (safe == "") safe = "config";
        var file = Path.Combine(Dir, safe + Ext);
        File.WriteAllText(file, Capture(name.Trim() == "" ? safe : name.Trim(), Account.SignedIn ? Account.Get().Name : null));
        // Matches the id Read assigns, so ById and CurrentId resolve the saved file.
        Settings.Data["config"] = "file:" + Path.GetFileName(file);
        Settings.Save();
        return file;
    }

    /// <summary>Скопировать файл конфига в папку конфигов и применить его.</summary>
    public static UiConfig? Import(string path)
    {
        var c = Read(path);
        // Configs with no lines at all are refused.
        if (c is null || c.Lines.Count == 0) return null;
        var dest = Path.Combine(Dir, Path.GetFileName(path));
        // The copy is skipped when source and destination are the same path, compared
        // case-insensitively. An existing same-named file in the folder is overwritten.
        try { if (!Path.GetFullPath(dest).Equals(Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)) File.Copy(path, dest, true); }
        catch { dest = path; }   // не скопировался — применяем сам импортируемый файл, а не тот, что мешал
        // Rereading makes Id and File point at the copy. The first read is the fallback if the
        // reread fails.
        var imported = Read(dest) ?? c;
        Apply(imported);
        return imported;
    }

    public static void Delete(UiConfig c)
    {
        // Built-in and creator configs have no File and cannot be deleted.
        if (c.File is null) return;
        try { File.Delete(c.File); } catch { }
        // Only the selection is cleared. Settings applied from the deleted config remain in place.
        if (CurrentId == c.Id)
        {
            Settings.Data.Remove("config");
            Settings.Save();
        }
    }

    /// <summary>Палитра, акцент, строки развёртки и скругление конфига — для карточки предпросмотра.</summary>
    public static (Dictionary<string, string> Palette, string Accent, bool Scanlines, string Radius) Preview(UiConfig c)
    {
        // An unknown theme, including custom, falls back to the store palette before the colour
        // commands are overlaid.
        var theme = c.Get("theme") ?? "store";
        var palette = new Dictionary<string, string>(Look.Palette(Look.Themes.Contains(theme) ? theme : "store"));
        foreach (var (key, cmd) in ColorCommand)
            if (c.Get(cmd) is { } color && Color.TryParse(color, out _)) palette[key] = color;
        // The accent must be seven characters and parse as a colour; otherwise the current accent
        // is shown.
        var accent = c.Get("accent") is { Length: 7 } a && Color.TryParse(a, out _) ? a : Look.Accent;
        return (palette, accent, On(c.Get("fx_scanlines") ?? "0"), c.Get("radius") ?? "normal");
    }

    /// <summary>
    /// Checks CRLF input, a full-line comment, a "//" kept inside quotes and a trailing comment
    /// removed. It also expects a widget line without a size to report "s" and widget style options
    /// to survive parsing.
    /// </summary>
    [SelfTest]
    static string ConfigsRoundTrip()
    {
        var c = Parse("// comment\r\nname \"Мой // стиль\"\r\ntheme custom\r\ncolor_bg \"#101010\" // trailing\r\naccent #FF0000\r\nwidget clock m\r\nwidget level\r\nwidget friends xl style=glass;corner=soft\r\nwidget_grid roomy wide", "x");
        if (c.Name != "Мой // стиль" || c.Get("color_bg") != "#101010" || c.Get("accent") != "#FF0000")
            throw new Exception("parse: " + string.Join(";", c.Lines));
        if (c.Widgets() is not [("clock", "m"), ("level", "s"), _])
            throw new Exception("widgets");
        var third = c.WidgetLines().Select(Widgets.Parse).ElementAtOrDefault(2);
        if (third is null || third.Size != "xl" || third.Get("style") != "glass" || third.Get("corner") != "soft" || c.Get("widget_grid") != "roomy wide")
            throw new Exception("widget look in configs");
        // Every built-in config must yield at least five lines.
        if (BuiltIn().Any(b => b.Lines.Count < 5)) throw new Exception("built-in config is empty");
        return $"cfg parsed, {BuiltIn().Count} built-in configs";
    }
}
