/*
 * Holds a fixed table of config texts, each unlocked from a given player level, and turns them
 * into ordinary configs. Find looks a build up by its bare or prefixed id, and Config parses its
 * text and stamps it with a prefixed id, localized name, description and author. Apply applies a
 * build through Configs.Apply, but first saves the player's current config once, guarded by a flag
 * kept in Settings.Data. Two self-tests check the table: one checks levels, commands, themes,
 * fonts, widgets and strings, and the other checks that a later config clears the preference keys
 * a build set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ModLaunch.Core;

// Настройки от автора, открываемые по уровню игрока. Это обычные сборки настроек: они
// разбираются тем же Configs.Parse и применяются тем же Configs.Apply, поэтому не нужно ни
// нового формата, ни отдельного хранилища: разница между наградой и любой другой сборкой в том,
// что она открывается по уровню игрока.
public static class CreatorBuilds
{
    public sealed record Build(string Id, int Level, string Text);

    // Id — id сборки, Level — уровень, с которого она открыта, Text — строки config.
    // Уровни идут по возрастанию и не повторяются:
    //   3 · night
    //   6 · light
    //  10 · stream
    //  15 · studio
    //  20 · evening
    //  25 · field
    //  30 · morning
    //  40 · legend
    public static readonly Build[] All =
    {
        new("night", 3,
            "theme cyber\r\naccent \"#38BDF8\"\r\nfont Inter\r\nheadings ui\r\nradius normal\r\nglow 0.3\r\nbackdrop plain\r\nanim_open calm\r\nanim_launch off\r\nhome_hero compact\r\nstatus_bar 1\r\nwidget_grid normal tight\r\nwidget continue m style=tinted;tint=cyan\r\nwidget clock s style=glass;tint=cyan\r\nwidget playtime s tint=cyan\r\nwidget downloads m\r\nwidget rewards w tint=cyan\r\nwidget attention s"),
        new("light", 6,
            "theme graphite\r\naccent \"#22C55E\"\r\nfont Onest\r\nheadings ui\r\nradius sharp\r\nglow 0\r\nbackdrop plain\r\nanim 0\r\nanim_open off\r\nanim_launch off\r\nfx_scanlines 0\r\nfx_vignette 0\r\nhome_hero off\r\nsmooth_scroll 0\r\ncompact_lists 1\r\nsplash 0\r\nwidget_grid compact tight\r\nwidget continue m style=outline\r\nwidget downloads m style=outline\r\nwidget attention s style=outline\r\nwidget playtime s style=outline\r\nwidget autopilot s style=outline"),
        new("stream", 10,
            "theme rose\r\naccent \"#E11D74\"\r\nfont Onest\r\nheadings wide\r\nradius round\r\nglow 0.8\r\nbackdrop soft\r\nscale 1.1\r\nanim_open calm\r\nanim_launch calm\r\nhome_hero stage\r\nwidget_grid roomy normal\r\nwidget continue l style=tinted;tint=pink\r\nwidget level s tint=pink\r\nwidget streak s tint=pink\r\nwidget rewards w tint=pink\r\nwidget friends m style=glass"),
        new("studio", 15,
            "theme ocean\r\naccent \"#00C2A8\"\r\nfont Inter\r\nheadings ui\r\nradius normal\r\nglow 0\r\nbackdrop grid\r\nanim_open calm\r\nanim_launch off\r\nhome_hero compact\r\nstatus_bar 1\r\nwidget_grid normal normal\r\nwidget builds s tint=mint\r\nwidget playtime s tint=mint\r\nwidget note m style=tinted;tint=mint\r\nwidget continue m\r\nwidget downloads m\r\nwidget attention s"),
        new("evening", 20,
            "theme crimson\r\naccent \"#E8B84A\"\r\nfont Onest\r\nheadings wide\r\nradius round\r\nglow 0.6\r\nbackdrop soft\r\nanim_open calm\r\nanim_launch calm\r\nhome_hero stage\r\nwidget_grid normal normal\r\nwidget continue l style=glass;tint=yellow\r\nwidget clock s tint=yellow\r\nwidget level s tint=yellow\r\nwidget library m\r\nwidget playtime s tint=orange\r\nwidget rewards w tint=yellow"),
        new("field", 25,
            "theme olive\r\naccent \"#A3E635\"\r\nfont Bahnschrift\r\nheadings ui\r\nradius sharp\r\nglow 0.2\r\nbackdrop grid\r\nanim_open calm\r\nanim_launch calm\r\nhome_hero stage\r\ncompact_lists 1\r\nwidget_grid compact tight\r\nwidget continue m style=outline;tint=green\r\nwidget autopilot s tint=green\r\nwidget clock s style=outline;tint=green\r\nwidget attention s tint=green\r\nwidget playtime s tint=green\r\nwidget downloads m style=outline\r\nwidget streak s tint=green"),
        new("morning", 30,
            "theme mint\r\naccent \"#14B8A6\"\r\nfont Onest\r\nheadings ui\r\nradius round\r\nglow 0\r\nbackdrop plain\r\nanim_open calm\r\nanim_launch calm\r\nhome_hero stage\r\nwidget_grid roomy wide\r\nwidget continue m style=clear\r\nwidget clock s style=clear;tint=mint\r\nwidget note m style=tinted;tint=mint\r\nwidget rewards w style=clear"),
        new("legend", 40,
            "theme custom\r\ncolor_bg \"#0B0716\"\r\ncolor_rail \"#080512\"\r\ncolor_layer \"#100A1F\"\r\ncolor_surface \"#170F2B\"\r\ncolor_surface2 \"#201538\"\r\ncolor_surface3 \"#2B1C49\"\r\ncolor_line \"#3A2860\"\r\ncolor_text \"#F4EBFF\"\r\ncolor_muted \"#C2ADE0\"\r\ncolor_faint \"#8670A8\"\r\naccent \"#B79CFF\"\r\nfont Onest\r\nheadings wide\r\nradius round\r\nglow 1\r\nbackdrop aurora\r\nfx_scanlines 1\r\nfx_vignette 1\r\nanim_open classic\r\nanim_launch calm\r\nhome_hero stage\r\nwidget_grid normal normal\r\nwidget continue l style=glass;tint=violet\r\nwidget level s style=glass;tint=violet\r\nwidget streak s style=glass;tint=pink\r\nwidget rewards w style=glass;tint=violet\r\nwidget friends m style=glass\r\nwidget clock s style=glass;tint=cyan")
    };

    /// <summary>
    /// Marks ids of configs made here: Config puts it before the bare id, Apply checks CurrentId
    /// for it, and Find accepts ids with or without it.
    /// </summary>
    public const string Prefix = "creator:";

    /// <summary>
    /// Both "light" and "creator:light" return the level-6 build; any other id gives null.
    /// </summary>
    public static Build? Find(string id) => All.FirstOrDefault(b => b.Id == id || Prefix + b.Id == id);

    /// <summary>
    /// Parsing uses the bare id, then the record copy overrides Id and the texts. For "studio" that
    /// gives Id "creator:studio", Name from key "v99.config.studio" and About from
    /// "v17.cb.studio.d".
    /// </summary>
    public static UiConfig Config(Build b) => Configs.Parse(b.Text, b.Id) with
    {
        Id = Prefix + b.Id,
        Name = I18n.T("v99.config." + b.Id),
        About = I18n.T("v17.cb." + b.Id + ".d"),
        Author = I18n.T("v17.cb.author"),
        BuiltIn = true
    };

    // Открыта ли настройка на уровне level.
    public static bool Open(Build b, int level) => level >= b.Level;

    // Показать настройку: применить её вместо той, что сейчас на экране. Перед первой такой
    // сборкой запоминаем то, что было на экране, — игрок не теряет свою настройку молча.
    public static void Apply(Build b)
    {
        // A null CurrentId makes the left side true, the same as a non-creator config. Switching
        // from one creator build to another never saves, and neither does any call once "cbKept"
        // is set.
        if (Configs.CurrentId?.StartsWith(Prefix, StringComparison.Ordinal) != true
            && !Settings.Data.Bool("cbKept", false))
        {
            // A failing save is swallowed so the build is still applied.
            try { Configs.SaveCurrent(I18n.T("v17.cb.kept")); }
            catch { }
            // The flag is set even if the save failed, so the save is not retried while the key
            // stays in Settings.Data.
            Settings.Data["cbKept"] = true;
        }
        // Config(b) is rebuilt on every call, so Name, About and Author follow the current
        // language.
        Configs.Apply(Config(b), apply: true);
    }

    [SelfTest]
    static string CreatorBuildsAreValid()
    {
        // The current table gives 3, 6, 10, 15, 20, 25, 30, 40. That is distinct, ascending and
        // between 2 and 50, so it passes.
        var levels = All.Select(b => b.Level).ToList();
        if (levels.Distinct().Count() != All.Length
            || !levels.SequenceEqual(levels.OrderBy(x => x)) || levels[0] < 2 || levels[^1] > 50)
            throw new Exception("levels must be unique, ascending, inside the road");
        // Every key of every parsed line must be one of Configs.Commands.
        var known = new HashSet<string>(Configs.Commands);
        // This probe uses one common Russian string to tell whether strings are loaded. Without it
        // the per-language checks below are skipped, and the result says so.
        var stringsLoaded = I18n.Raw("ru", "common.cancel") != null;
        foreach (var b in All)
        {
            var c = Config(b);
            // When every key is known, FirstOrDefault returns the default element, whose Key is
            // null.
            var unknown = c.Lines.FirstOrDefault(l => !known.Contains(l.Key));
            if (unknown.Key != null) throw new Exception(b.Id + ": unknown command " + unknown.Key);
            // "custom" is allowed outside Look.Themes because the legend build sets theme custom
            // and gives its own color_ lines.
            var theme = c.Get("theme");
            if (theme != null && theme != "custom" && !Look.Themes.Contains(theme))
                throw new Exception(b.Id + ": theme " + theme);
            var font = c.Get("font");
            if (font != null && !Look.Fonts.Contains(font)) throw new Exception(b.Id + ": font " + font);
            // Each widget line must be accepted by Widgets.Parse; a null result fails the build.
            if (c.WidgetLines().Select(Widgets.Parse).Any(e => e == null))
                throw new Exception(b.Id + ": widget line");
            // Morning has four widget lines, exactly the minimum.
            if (c.Widgets().Count < 4) throw new Exception(b.Id + ": too few widgets");
            // Свои строки есть у каждого языка отдельно; проверяем, только если строки загружены.
            if (stringsLoaded)
                foreach (var l in new[] { "ru", "en" })
                foreach (var key in new[] { "v99.config." + b.Id, "v17.cb." + b.Id + ".d" })
                    if (I18n.Raw(l, key) == null) throw new Exception($"{b.Id}: no {l} string {key}");
        }
        // With the current table this reads "8 creator builds on levels 3, 6, 10, 15, 20, 25, 30,
        // 40; every command known".
        return $"{All.Length} creator builds on levels {string.Join(", ", levels)}; every command known"
            + (stringsLoaded ? "" : " (strings not loaded, skipped)");
    }

    // Настройка от автора не оседает в предпочтениях: следующая сборка убирает ключи, которые
    // поставила сборка от автора.
    [SelfTest]
    static string BuildsLeaveNoTrace()
    {
        // The test works on the live settings object, so a deep snapshot is taken for the finally
        // block to restore.
        var data = Settings.Data;
        var saved = data.DeepClone().AsObject();
        try
        {
            // Чистый лист, чтобы не зависеть от того, как выглядит машинный config.json сейчас.
            foreach (var k in new[] { "smoothScroll", "compactLists", "splash", "animations", "config" })
                data.Remove(k);
            // Light sets smooth_scroll 0, compact_lists 1 and anim 0. Each check's default is the
            // opposite of the expected value, so a key left unwritten also fails.
            Configs.Apply(Config(Find("light")!), apply: false);
            if (data.Bool("smoothScroll", true) || !data.Bool("compactLists", false)
                || data.Bool("animations", true))
                throw new Exception("«light» did not switch scrolling, compact lists and animations");
            // The built-in "modlaunch" config serves as the neutral next config; First throws if
            // it is absent, which fails the test.
            var neutral = Configs.BuiltIn().First(c => c.Id == "modlaunch");
            Configs.Apply(neutral, apply: false);
            // None of the four keys may remain after the neutral config is applied.
            if (data.ContainsKey("smoothScroll") || data.ContainsKey("compactLists")
                || data.ContainsKey("splash") || data.ContainsKey("animations"))
                throw new Exception("the next config kept the creator build's settings");
            return "a creator build's settings go back to normal with the next config";
        }
        finally
        {
            // Runs even when a check throws. Every key, including ones the test added, is removed
            // before the snapshot is copied back.
            foreach (var k in data.Select(x => x.Key).ToList()) data.Remove(k);
            // Each value is cloned again rather than taken out of the snapshot object.
            foreach (var (k, v) in saved) data[k] = v?.DeepClone();
            // Persists the restored state so the test leaves the settings as they were before it
            // ran.
            Settings.Save();
        }
    }
}
