/*
 * Runs the demo screenshot routines that the [DemoShots] attribute marks. Most of them navigate
 * the shared window to a page, pump the UI for a set number of milliseconds so layout and loading
 * settle, and then save a named frame through Shots. Saving before pumping would capture a page
 * that has not rendered yet. Several routines first plant temporary state: seeded projects, demo
 * team lists in Social.Teams, widget keys in Settings.Data, a theme, or the profile's roadSeen
 * marker. The team and widget shots undo their state in a finally block. Scroll helpers find a
 * ScrollViewer on the current page and set a vertical offset before saving.
 */
using Avalonia;
using Avalonia.VisualTree;
using ModLaunch.Core;
using ModLaunch.Creator;
using ModLaunch.Features;
using ModLaunch.Social;

namespace ModLaunch.Views;

/// <summary>Демо-кадры: хаб создателя (проекты / консоль / команды / команда) и виджеты
/// главной. Вызываются через [DemoShots].</summary>
public static class V13Shots
{
    /// <summary>Тестовые проекты для кадров, если их меньше трёх.</summary>
    private static void SeedProjects()
    {
        // Returns as soon as three or more projects exist, so repeated runs do not pile up copies.
        // Otherwise all three templates are created, so two existing projects become five.
        if (Projects.List().Count >= 3) return;
        // Each id is used both as the template id and as the suffix of the localized name key,
        // e.g. "cr.ex.sdv-fish".
        foreach (string id in new[] { "sdv-seeds", "sdv-fish", "valheim-builder" })
            Projects.Create(I18n.T("cr.ex." + id), Templates.ById(id).Code);
    }

    /// <summary>Тестовая команда для демо-кадров: экран «Команда», приглашение и проект
    /// общей библиотеки. Данные чистит NoTeam.</summary>
    private static void DemoTeam()
    {
        // One timestamp is shared by all relative dates, so the teams' ages stay consistent with
        // each other, e.g. created 12 days ago and active 2 hours ago.
        var now = DateTime.UtcNow;
        // The same id-to-name map is passed to the first two teams, so member ids in both resolve
        // to these display names.
        var names = new Dictionary<string, string>
        {
            ["demo-me"] = "Максим", ["u2"] = "Lera", ["u3"] = "Kostya_dev",
            ["u4"] = "Sasha", ["u5"] = "Dima"
        };
        // "demo-me" appears as the id after the description and in the member list here. In
        // "invited" it appears only in the second id list, which matches that team being placed in
        // DemoInvites below.
        var mine = new Social.Team("demo1", "Valley Makers", "VLM", "green", "Моды для Stardew Valley: фермы, рыбалка и новые NPC.", "demo-me",
            new List<string> { "demo-me", "u2", "u3", "u4" }, names, new List<string> { "u5" }, "K7MPQ2XA",
            now.AddDays(-12), now.AddHours(-2));
        var other = new Social.Team("demo2", "Night Shift", "NS", "violet", "", "u3",
            new List<string> { "u3", "demo-me" }, names, new List<string>(), "", now.AddDays(-3), now.AddDays(-1));
        var invited = new Social.Team("demo3", "Heim Builders", "HB", "orange", "Строительство в Valheim.", "u9",
            new List<string> { "u9" }, new Dictionary<string, string> { ["u9"] = "Oleg" }, new List<string> { "demo-me" },
            "", now.AddDays(-1), now);
        // The demo data is handed over through these static properties and stays in place until
        // NoTeam sets them back to null.
        Social.Teams.DemoMine = new List<Social.Team> { mine, other };
        Social.Teams.DemoInvites = new List<Social.Team> { invited };
        // Keyed by team id, so only "demo1" has shared-library projects. The third project carries
        // an inline two-line script instead of template code.
        Social.Teams.DemoProjects = new Dictionary<string, List<Social.TeamProject>>
        {
            ["demo1"] = new()
            {
                new("sdv-fish", "Рыбалка без нервов", "stardew-valley", "1.3.0", "u2", "Lera",
                    Templates.ById("sdv-fish").Code, now.AddHours(-2)),
                new("sdv-seeds", "Семена круглый год", "stardew-valley", "2.0.1", "demo-me", "Максим",
                    Templates.ById("sdv-seeds").Code, now.AddDays(-1)),
                new("npc-alex", "Новый NPC: Алекс", "stardew-valley", "0.4.0", "u3", "Kostya_dev",
                    "mod \"Alex\"\ngame stardew-valley\n", now.AddDays(-4))
            }
        };
    }

    /// <summary>
    /// Nulls all three properties. This also clears DemoProjects after V13Hub5TeamEmpty, even
    /// though that shot never set it.
    /// </summary>
    private static void NoTeam() { Social.Teams.DemoMine = null; Social.Teams.DemoInvites = null; Social.Teams.DemoProjects = null; }

    /// <summary>Последние проекты: хаб стартует со списка проектов.</summary>
    [DemoShots]
    private static void V13Hub1Projects(Shots s)
    {
        // Seeding runs before navigation, so the home tab is built with at least three projects in
        // the list.
        SeedProjects();
        // Navigate receives a factory, so the page is constructed inside the call rather than
        // here.
        s.Window.Navigate(() => new CreatorPage("home"));
        s.Pump(900);
        s.Save("v13-1-projects");
    }

    /// <summary>Консоль хаба.</summary>
    [DemoShots]
    private static void V13Hub2Console(Shots s)
    {
        s.Window.Navigate(() => new CreatorPage("console"));
        s.Pump(1200);
        s.Save("v13-2-console");
    }

    /// <summary>Вкладка команд хаба.</summary>
    [DemoShots]
    private static void V13Hub3Commands(Shots s)
    {
        s.Window.Navigate(() => new CreatorPage("commands"));
        s.Pump(900);
        s.Save("v13-3-commands");
    }

    /// <summary>Вкладка «Команда»: карточка, состав, проекты общей библиотеки, приглашение.</summary>
    [DemoShots]
    private static void V13Hub4Team(Shots s)
    {
        // Runs outside the try, so only failures during navigation or saving are covered by the
        // NoTeam cleanup.
        DemoTeam();
        try
        {
            s.Window.Navigate(() => new CreatorPage("team"));
            s.Pump(1000);
            s.Save("v13-4-team");
        }
        finally { NoTeam(); }
    }

    /// <summary>Вкладка «Команда» без команд и приглашений.</summary>
    [DemoShots]
    private static void V13Hub5TeamEmpty(Shots s)
    {
        // Empty lists rather than null, since NoTeam uses null to clear the demo data.
        // DemoProjects keeps whatever value it already has.
        Social.Teams.DemoMine = new List<Social.Team>();
        Social.Teams.DemoInvites = new List<Social.Team>();
        try
        {
            s.Window.Navigate(() => new CreatorPage("team"));
            s.Pump(900);
            s.Save("v13-5-team-empty");
        }
        finally { NoTeam(); }
    }

    private static void Layout()
    {
        // Each entry is a widget kind, a size letter, then semicolon-separated key=value options;
        // e.g. "clock s style=tinted;tint=violet" is a clock of size s with two options.
        // Translated text is URI-escaped so a ';' or '=' inside it cannot split the option list.
        // Entry order matters: V13Widgets2Edit opens index 1 by position.
        Settings.Data["widgets"] = new System.Text.Json.Nodes.JsonArray(
            "game xl game=steam%3A1245620;corner=round",
            "clock s style=tinted;tint=violet",
            "level s style=glass;tint=orange;label=" + Uri.EscapeDataString(I18n.T("v13.shot.level")),
            "playtime w style=outline;tint=green",
            "streak t style=tinted;tint=red",
            "note s style=glass;tint=yellow;text=" + Uri.EscapeDataString(I18n.T("v12w.shot.note")),
            "builds s style=clear;caption=0",
            "continue m corner=square");
        Settings.Data["widgetGap"] = "wide";
    }

    /// <summary>
    /// Removes widgetCell as well, though Layout never sets it, so none of the three keys remains
    /// in Settings.Data after a widget shot.
    /// </summary>
    private static void Clean()
    {
        Settings.Data.Remove("widgets");
        Settings.Data.Remove("widgetGap");
        Settings.Data.Remove("widgetCell");
    }

    /// <summary>Виджеты на главной: плитки разной формы и размера, прокрутка к сетке.</summary>
    [DemoShots]
    private static void V13Widgets1Home(Shots s)
    {
        Layout();
        try
        {
            s.Window.Navigate(() => new HomePage());
            s.Pump(900);
            // Takes the first ScrollViewer in visual-tree order. If none is found, the frame is
            // saved unscrolled.
            var sv = s.Window.CurrentPage?.GetVisualDescendants().OfType<Avalonia.Controls.ScrollViewer>().FirstOrDefault();
            if (sv != null) sv.Offset = new Avalonia.Vector(0, 520);
            // A second pump lets the new offset render before the frame is saved.
            s.Pump(500);
            s.Save("v13-6-widgets");
        }
        finally { Clean(); }
    }

    /// <summary>Режим правки виджетов. Вторым кадром — выбранная плитка с её панелью внешнего вида.</summary>
    [DemoShots]
    private static void V13Widgets2Edit(Shots s)
    {
        Layout();
        try
        {
            // Edit mode is switched on before navigation so the page is built in that mode. The
            // finally block switches it off even if a step throws.
            HomePage.EditWidgets(true);
            s.Window.Navigate(() => new HomePage());
            s.Pump(900);
            var sv = s.Window.CurrentPage?.GetVisualDescendants().OfType<Avalonia.Controls.ScrollViewer>().FirstOrDefault();
            if (sv != null) sv.Offset = new Avalonia.Vector(0, 460);
            s.Pump(500);
            s.Save("v13-7-widgets-edit");
            // Плитка с индексом 1 — часы.
            (s.Window.CurrentPage as HomePage)?.OpenStudio(1);
            // The look panel gets its own pump before the second frame is taken.
            s.Pump(700);
            s.Save("v13-8-widget-look");
            // Closes the dialog opened by OpenStudio, so it is not left open when the finally
            // block resets edit mode and widgets.
            s.Window.CloseDialog();
        }
        finally { HomePage.EditWidgets(false); Clean(); }
    }
}

/// <summary>Демо-кадры: главная, страницы Steam-игр, заявки, магазин и хаб.</summary>
public static class V14Shots
{
    /// <summary>Главная.</summary>
    [DemoShots]
    private static void V14Home(Shots s)
    {
        s.Window.Navigate(() => new HomePage());
        s.Pump(1400);
        s.Save("v14-1-home");
    }

    /// <summary>Страница Steam-игры.</summary>
    [DemoShots]
    private static void V14Steam(Shots s)
    {
        // The page receives a numeric Steam app id; the installed and not-installed frames differ
        // only in the id passed.
        s.Window.Navigate(() => new SteamLibraryPage(1245620));
        s.Pump(1400);
        s.Save("v14-2-steam");
    }

    /// <summary>Страница Steam-игры, которая есть в библиотеке, но не установлена.</summary>
    [DemoShots]
    private static void V14SteamNotInstalled(Shots s)
    {
        s.Window.Navigate(() => new SteamLibraryPage(292030));
        s.Pump(1200);
        s.Save("v14-3-steam-owned");
    }

    /// <summary>Заявки.</summary>
    [DemoShots]
    private static void V14Commission(Shots s)
    {
        // Resets the commission panel before navigation, so the frame does not depend on state
        // left by earlier runs.
        CommissionPanel.Reset();
        s.Window.Navigate(() => new MarketPage("commission"));
        s.Pump(1600);
        s.Save("v14-4-commission");
    }

    /// <summary>Магазин.</summary>
    [DemoShots]
    private static void V14Store(Shots s)
    {
        s.Window.Navigate(() => new MarketPage("store"));
        s.Pump(1400);
        s.Save("v14-5-store");
    }

    /// <summary>Хаб создателя.</summary>
    [DemoShots]
    private static void V14Hub(Shots s)
    {
        s.Window.Navigate(() => new CreatorPage("home"));
        s.Pump(1000);
        s.Save("v14-6-hub");
    }
}

/// <summary>Демо-кадры: страница Minecraft по вкладкам, панель разработчика, студия с
/// нижними панелями и добавление игры.</summary>
public static class V15Shots
{
    /// <summary>Навигация и снимок.</summary>
    private static void Shot(Shots s, string name, Func<Views.Page> make, int ms = 1200)
    {
        // Shared helper: navigate, wait ms (1200 by default), then save under name.
        s.Window.Navigate(make);
        s.Pump(ms);
        s.Save(name);
    }

    /// <summary>Страница Minecraft.</summary>
    [DemoShots]
    private static void V15Mc(Shots s) => Shot(s, "v15-mc-1", () => new MinecraftPage(""));

    /// <summary>Вкладка «Моды».</summary>
    [DemoShots]
    private static void V15McMods(Shots s) => Shot(s, "v15-mc-2-mods", () => new MinecraftPage("mods"));

    /// <summary>Вкладка «Каталог».</summary>
    [DemoShots]
    private static void V15McCatalog(Shots s) => Shot(s, "v15-mc-3-catalog", () => new MinecraftPage("catalog"));

    /// <summary>Вкладка «Сборки».</summary>
    [DemoShots]
    private static void V15McBuilds(Shots s) => Shot(s, "v15-mc-4-builds", () => new MinecraftPage("builds"));

    /// <summary>Вкладка «Настройки».</summary>
    [DemoShots]
    private static void V15McSettings(Shots s) => Shot(s, "v15-mc-5-settings", () => new MinecraftPage("settings"));

    /// <summary>Панель разработчика в настройках.</summary>
    [DemoShots]
    private static void V15Panel(Shots s) => Shot(s, "v15-panel", () => new SettingsPage("panel"));

    private static void Studio(Shots s, string name, string panel)
    {
        // One demo project id is created first and captured by the factory below.
        string id = XStudio.DemoProject();
        // Always opens the "files" section; only the bottom panel varies between the four studio
        // frames.
        Shot(s, name, () => new XStudio(id, "files", panel), 1500);
    }

    /// <summary>Студия с панелью проблем.</summary>
    [DemoShots]
    private static void V15Studio(Shots s) => Studio(s, "v15-studio-1-problems", "problems");

    /// <summary>Студия с панелью вывода запуска.</summary>
    [DemoShots]
    private static void V15StudioRun(Shots s) => Studio(s, "v15-studio-2-run", "output");

    /// <summary>Студия с панелью кода.</summary>
    [DemoShots]
    private static void V15StudioCode(Shots s) => Studio(s, "v15-studio-3-code", "code");

    /// <summary>Студия с панелью внедрения.</summary>
    [DemoShots]
    private static void V15StudioInject(Shots s) => Studio(s, "v15-studio-4-inject", "inject");

    /// <summary>Экран добавления игры.</summary>
    [DemoShots]
    private static void V15Games(Shots s) => Shot(s, "v15-games", () => new AddGamePage(), 2500);
}

/// <summary>Демо-кадры: библиотека с поиском и главная с меткой новой игры.</summary>
public static class V151Shots
{
    /// <summary>Помечает новинкой первую найденную, ещё не запущенную игру (кроме Minecraft).</summary>
    private static void MarkNew()
    {
        // Picks the first detected game that has never been played and is not Minecraft.
        var f = AppState.Games.FirstOrDefault(x => x.Status == Detect.Found
            && PlayTime.Get(x.Def.Id).LastPlayed is null && !x.Def.IsMinecraft);
        // When no game qualifies, nothing is marked.
        if (f != null) NewGames.Mark(f.Def.Id);
        // Notify still runs in either case.
        AppState.Notify();
    }

    /// <summary>Прокрутка корневого ScrollViewer страницы до позиции y.</summary>
    private static void Scroll(Shots s, double y)
    {
        // Works only when the page's Content is itself a ScrollViewer, unlike the visual-tree
        // search used elsewhere. Otherwise it just pumps 300 ms.
        if (s.Window.CurrentPage?.Content is Avalonia.Controls.ScrollViewer sv) sv.Offset = new Avalonia.Vector(0, y);
        s.Pump(300);
    }

    /// <summary>Библиотека: верх страницы, каталог внизу и результат поиска.</summary>
    [DemoShots]
    private static void V151Library(Shots s)
    {
        MarkNew();
        s.Window.Navigate(() => new LibraryPage());
        s.Pump(2500);
        s.Save("v151-library-1");
        // 100000 is used as an offset beyond the page height to land at the bottom, where the
        // catalog sits.
        Scroll(s, 100000); s.Save("v151-library-2-catalog");
        // Search runs on the already open page. The second Scroll is needed because results change
        // the content height.
        s.Window.CurrentPage?.Search("hollow"); s.Pump(600);
        Scroll(s, 100000); s.Save("v151-library-3-search");
    }

    /// <summary>Главная: сначала с новинкой, затем после переключения.</summary>
    [DemoShots]
    private static void V151Home(Shots s)
    {
        MarkNew();
        s.Window.Navigate(() => new HomePage());
        s.Pump(1500);
        s.Save("v151-home-1-new");
        // The switch happens only when the current page is a HomePage; otherwise the second frame
        // repeats the first view.
        if (s.Window.CurrentPage is HomePage h) h.ShotSwitch();
        s.Pump(1500);
        s.Save("v151-home-2-switched");
    }
}

/// <summary>Демо-кадры: ИИ-сборки, награды, подборки на странице игры, анкета и студия.</summary>
public static class V16Shots
{
    private static void Shot(Shots s, string name, Func<Views.Page> make, int ms = 1200)
    {
        s.Window.Navigate(make);
        s.Pump(ms);
        s.Save(name);
    }

    /// <summary>ИИ-сборка: демо-результат и его просмотр.</summary>
    [DemoShots]
    private static void V16Ai(Shots s)
    {
        // Needs a detected, non-Minecraft game with an external catalog. If none exists, the
        // routine returns without saving any frame.
        var g = AppState.Games.FirstOrDefault(x => x.Status == Detect.Found && !x.Def.IsMinecraft && x.Def.HasExternalCatalog);
        if (g == null) return;
        // The async generation is blocked on synchronously, so the thread waits for the result
        // before any navigation.
        var r = AiBuilds.Generate(g, "красивая графика и удобный интерфейс, без читов", "beauty", 8, true,
            System.Threading.CancellationToken.None).GetAwaiter().GetResult();
        // The same result is handed over before each navigation, with -1 for the plain result
        // frame and 1 for the peek frame.
        AiBuildsPage.DemoResult(r, -1);
        Shot(s, "v16-ai-1-result", () => new AiBuildsPage("create"));
        AiBuildsPage.DemoResult(r, 1);
        Shot(s, "v16-ai-2-peek", () => new AiBuildsPage("create"), 1500);
    }

    /// <summary>Награды: отметка просмотренного уровня сдвигается на три назад — главная,
    /// окно получения и вкладка наград в профиле.</summary>
    [DemoShots]
    private static void V16Road(Shots s)
    {
        int lvl = RoadKit.Now().Item1;
        // Moves the seen marker three levels back, never below 1; e.g. level 10 gives 7 and level
        // 2 gives 1.
        Settings.Data.Obj("profile")["roadSeen"] = Math.Max(1, lvl - 3);
        Shot(s, "v16-road-1-home", () => new HomePage(), 1600);
        // Claim runs on the home page that is already shown. The pump lets its dialog appear
        // before the save, and CloseDialog removes it.
        RoadKit.Claim();
        s.Pump(900);
        s.Save("v16-road-2-claim");
        s.Window.CloseDialog();
        Shot(s, "v16-road-3-profile", () => new ProfilePage("rewards"));
    }

    /// <summary>Подборки и полный каталог на странице игры, каждый раз с прокруткой донизу.</summary>
    [DemoShots]
    private static void V16More(Shots s)
    {
        // Requires at least one pick as well as an external catalog, so both sections have
        // content.
        var g = AppState.Games.FirstOrDefault(x => x.Status == Detect.Found && x.Def.Picks.Length > 0 && x.Def.HasExternalCatalog);
        if (g == null) return;
        // The page is built up front instead of inside the factory, so the local scroll function
        // and ShowSection act on the same instance.
        var page = new GamePage(g.Def.Id, "catalog");
        // Scrolls only when the page content is a Panel whose first child is a ScrollViewer, but
        // pumps 500 ms either way.
        void scroll() { var box = (page.Content as Avalonia.Controls.Panel)?.Children; if (box is { Count: > 0 } && box[0] is Avalonia.Controls.ScrollViewer sv) sv.Offset = new Avalonia.Vector(0, 100000); s.Pump(500); }
        s.Window.Navigate(() => page);
        // ShowSection switches sections in place. Each switch gets 1400 ms to load before
        // scrolling to the bottom and saving.
        page.ShowSection("picks"); s.Pump(1400); scroll(); s.Save("v16-more-1-picks");
        page.ShowSection("all"); s.Pump(1400); scroll(); s.Save("v16-more-2-catalog");
    }

    /// <summary>Анкета в хабе создателя.</summary>
    [DemoShots]
    private static void V16Form(Shots s) => Shot(s, "v16-hub-1-form", () => CreatorPage.NewForm());

    /// <summary>Хаб проектов, затем разделы студии с разными нижними панелями и пересборка.</summary>
    [DemoShots]
    private static void V16Studio(Shots s)
    {
        // One demo project id is reused for the hub frame and all studio sections.
        string id = XStudio.DemoProject();
        Shot(s, "v16-hub-2-projects", () => new CreatorPage("home"));
        Shot(s, "v16-x-1-files", () => new XStudio(id, "files", "problems"), 1500);
        Shot(s, "v16-x-2-bridge", () => new XStudio(id, "bridge", "inject"));
        Shot(s, "v16-x-3-blocks", () => new XStudio(id, "blocks", "output"));
        Shot(s, "v16-x-4-docs", () => new XStudio(id, "docs", "code"));
        Shot(s, "v16-x-5-settings", () => new XStudio(id, "settings", "problems"));
        // Build is called on the last opened page, the settings section, and the result is saved
        // after 600 ms.
        s.Window.CurrentPage?.Build(); s.Pump(600); s.Save("v16-x-6-rebuilt");
    }
}

/// <summary>Демо-кадры: темы и акценты, сборки создателя на лестнице наград.</summary>
public static class V17Shots
{
    private static void Shot(Shots s, string name, Func<Views.Page> make, int ms = 1200)
    {
        s.Window.Navigate(make);
        s.Pump(ms);
        s.Save(name);
    }

    /// <summary>В самый низ прокрутки страницы: берём прокрутку с наибольшей высотой контента.</summary>
    private static void Bottom(Shots s)
    {
        // Chooses the ScrollViewer with the tallest Extent rather than the first one found, so
        // nested small scrollers are skipped.
        var sv = s.Window.CurrentPage?.GetVisualDescendants().OfType<Avalonia.Controls.ScrollViewer>().OrderByDescending(x => x.Extent.Height).FirstOrDefault();
        if (sv != null) sv.Offset = new Avalonia.Vector(0, 100000);
        s.Pump(600);
    }

    /// <summary>Главная в каждой из восьми тем и экран акцентов.
    /// Выбранная тема возвращается в конце.</summary>
    [DemoShots]
    private static void V17Themes(Shots s)
    {
        // The current theme is remembered, falling back to "store" when none is set; that fallback
        // is what gets written back if the key was absent.
        string prev = Settings.Data.Str("theme") ?? "store";
        foreach (var t in new[] { "ocean", "crimson", "cyber", "olive", "rose", "mint", "sky", "blossom" })
        {
            Look.SetTheme(t);
            Shot(s, "v17-theme-" + t, () => new HomePage(), 1300);
        }
        // The theme is restored before the accents frame, so that frame shows the user's own
        // theme.
        Look.SetTheme(prev);
        Shot(s, "v17-look-accents", () => new SettingsPage("look"));
    }

    /// <summary>Сборки создателя: настройки, полка наград в профиле, получение последней
    /// доступной по уровню сборки, две сборки на главной; в конце — встроенная конфигурация
    /// по умолчанию.</summary>
    [DemoShots]
    private static void V17Builds(Shots s)
    {
        Shot(s, "v17-cb-1-settings", () => new SettingsPage("look"));
        Shot(s, "v17-cb-2-profile", () => new ProfilePage("rewards"));
        Bottom(s); s.Save("v17-cb-3-shelf");
        int lvl = RoadKit.Now().Item1;
        // Takes the last entry in CreatorBuilds.All whose Level is at or below the current level.
        // When no entry qualifies, the claim frames are skipped.
        CreatorBuilds.Build? b = CreatorBuilds.All.LastOrDefault(x => x.Level <= lvl);
        if (b != null)
        {
            // Sets the seen marker one below the build's level, so that level counts as unseen;
            // e.g. Level 5 gives roadSeen 4.
            Settings.Data.Obj("profile")["roadSeen"] = b.Level - 1;
            Shot(s, "v17-cb-4-home", () => new HomePage(), 1500);
            RoadKit.Claim();
            s.Pump(900);
            s.Save("v17-cb-5-claim");
            s.Window.CloseDialog();
        }
        foreach (string id in new[] { "legend", "morning" })
        {
            // Each build is applied before its home frame; the second one replaces the first.
            CreatorBuilds.Apply(CreatorBuilds.Find(id));
            Shot(s, "v17-cb-6-" + id, () => new HomePage(), 1400);
        }
        // Ends by applying the built-in "modlaunch" configuration. First throws if that id is
        // missing, and no frame is saved after it.
        Configs.Apply(Configs.BuiltIn().First(c => c.Id == "modlaunch"), true);
        s.Pump(300);
    }
}
