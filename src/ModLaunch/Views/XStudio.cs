/*
 * Shows one ModScript X project as a page whose whole Content is rebuilt by Build from a few
 * fields: section, panel, working text, test values, last scan and last inject. _text is read from
 * disk on the first Build only and afterwards holds the edits, whether typed, made on the block
 * canvas, restored from history or changed by taking a Bridge target; only Save writes it back.
 * Edits refresh just the lower panel through ShowPanel, which reparses _text and fills the
 * _panelBody border that Build has just made, so Build must create that border before calling it.
 */
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ModLaunch.Core;
using ModLaunch.Creator;
using ModScriptX;

namespace ModLaunch.Views;

/// <summary>The ModScript X studio for one project. Sections: files (main.modx, saved with its history), bridge (what
/// the game folder runs on, and its target for the mod), blocks (the same mod as blocks), docs (the built-in functions
/// and the targets), settings (modscript.json, delete). Under them a panel: problems, output (a run on test values),
/// code (what the target writes) and inject (into the game folder and out again). A rebuild keeps section, panel, text.</summary>
public sealed class XStudio(string projectId, string section, string panel) : Page
{
    /// <summary>
    /// Only these names are accepted as the starting section and panel; they also set the order of
    /// the tabs.
    /// </summary>
    static readonly string[] Sections = ["files", "bridge", "blocks", "docs", "settings"];
    static readonly string[] Panels = ["problems", "output", "code", "inject"];

    /// <summary>The blocks the palette offers, in BlockCanvas's template ids.</summary>
    static readonly string[] Palette = ["say", "log", "set", "add", "op", "let", "if", "ifelse", "chance", "repeat", "while", "each", "fn", "call", "return", "break", "continue", "note"];

    /// <summary>
    /// An unknown name from the caller falls back: a section of "foo" opens files, and a panel of
    /// "foo" opens problems.
    /// </summary>
    string _section = Sections.Contains(section) ? section : "files";
    string _panel = Panels.Contains(panel) ? panel : "problems";
    /// <summary>
    /// Null until the first Build reads main.modx; from then on it is the unsaved working copy,
    /// kept across every rebuild.
    /// </summary>
    string? _text;
    /// <summary>
    /// Test values for the output panel, one assignment per line, kept in a field so edits outlive
    /// rebuilds.
    /// </summary>
    string _vars = "gold = 100\nhealth = 80\nwave = 3\nstreak = 4";
    /// <summary>
    /// Handed to CreatorPage.TryOut each time the output panel is built; as fields, the last run's
    /// lines and errors outlive a rebuild.
    /// </summary>
    readonly List<string> _output = [];
    readonly List<Diag> _errors = [];
    /// <summary>
    /// Set only by a Bridge scan and held in memory, so a new XStudio starts without it and shows
    /// the scan hint.
    /// </summary>
    BridgeReport? _report;
    /// <summary>
    /// The last inject, listed in the inject panel; eject clears it.
    /// </summary>
    InjectResult? _injected;
    /// <summary>
    /// Replaced on every Build, so ShowPanel writes into the one the current page shows.
    /// </summary>
    Border _panelBody = new();
    /// <summary>
    /// The canvas from the last blocks build; ShowPanel marks issues on it only while the blocks
    /// section is open.
    /// </summary>
    BlockCanvas? _canvas;

    public override string Title => XProjects.Get(projectId)?.Name ?? "ModScript X";

    /// <summary>The arena example as a project of its own (made once, then reused); its id.</summary>
    public static string DemoProject()
    {
        // Found by name, so the first project called Arena Waves is reused; once none has that
        // name, a new one is made.
        if (XProjects.List().FirstOrDefault(p => p.Name == "Arena Waves") is { } have) return have.Id;
        var p = XProjects.Create(new XForm("Arena Waves", "Gold for each arena wave, a bonus for a streak", "", null, "economy", "unity", "unity",
            ["start", "tick"], "ModLaunch", "1.0.0", "violet"));
        // The new project's main file is overwritten with the arena example right after creation.
        File.WriteAllText(p.Main, CreatorPage.ArenaExample());
        return p.Id;
    }

    /// <summary>The name people know a native language by.</summary>
    public static string Lang(string id) => id switch
    {
        "csharp" => "C#",
        "javascript" => "JavaScript",
        "gdscript" => "GDScript",
        "python" => "Python",
        "lua" => "Lua",
        _ => id,
    };

    /// <summary>
    /// The doc's engine line wins over the project's saved target; with neither, there is no
    /// target.
    /// </summary>
    static Target? TargetOf(XProject p, ModxDoc doc) => (doc.Engine ?? p.Target) is { } id ? Target.Find(id) : null;

    public override void Build()
    {
        if (XProjects.Get(projectId) is not { } p)
        {
            // A deleted or unknown project id still gets a framed page, holding only a message.
            Content = HubNav.Frame("available", "available", "ModScript X", UiHelpers.Text(I18n.T("xs.gone"), "muted"));
            return;
        }
        if (_text is null)
        {
            // A missing main file opens as empty text.
            _text = File.Exists(p.Main) ? File.ReadAllText(p.Main) : "";
            XHistory.Snap(p.Main, _text);                    // what was on disk stays restorable
        }
        // Parsed again on each Build for the lead line's target and version, and for the blocks
        // section's events.
        var doc = ModxDoc.Parse(_text);
        Control body = _section switch
        {
            "bridge" => BridgeSection(p),
            "blocks" => Blocks(p, doc),
            "docs" => Docs(),
            "settings" => SettingsSection(p),
            _ => Files(p),
        };
        // A tab click only changes the field and rebuilds, so the text and the other state carry
        // over.
        var tabs = UiHelpers.Row(22, [.. Panels.Select(id => Tab("xs.panel." + id, _panel == id, () => { _panel = id; Build(); }))]);
        // A fresh border is needed each time, because the old one belongs to the replaced Content;
        // ShowPanel fills it next.
        _panelBody = new Border();
        ShowPanel(p);
        var lower = UiHelpers.Card(UiHelpers.Col(12, tabs, _panelBody), 16);
        var save = UiHelpers.Button(I18n.T("common.save"), () => Save(p), "primary", "M19 21H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h11l5 5v11a2 2 0 0 1-2 2z M17 21v-8H7v8 M7 3v5h8");
        Content = HubNav.Frame("available", "available", p.Name, UiHelpers.Col(16, body, lower),
            sub: [.. Sections.Select(id => Tab("xs.section." + id, _section == id, () => { _section = id; Build(); }))], action: save,
            lead: $"ModScript X · {TargetOf(p, doc)?.Title ?? I18n.T("xs.noTarget")} · {doc.Version}");
    }

    static Button Tab(string key, bool on, Action go)
    {
        var b = UiHelpers.Button(I18n.T(key), go, "hub-tab");
        if (on) b.Classes.Add("active");
        return b;
    }

    /// <summary>
    /// Writes _text to disk first and then snapshots it, so the history gains the saved version;
    /// the rebuild redraws the history list with it.
    /// </summary>
    void Save(XProject p)
    {
        File.WriteAllText(p.Main, _text);
        XHistory.Snap(p.Main, _text!);
        MainWindow.Current?.Toast(I18n.T("xs.saved"));
        Build();
    }

    // ── sections ───────────────────────────────────────────────────────────────

    /// <summary>main.modx to edit, and its history: each snapshot against the text now, and a way back to it.</summary>
    Control Files(XProject p)
    {
        var box = CreatorPage.CodeBox(_text!, 440);
        box.TextChanged += (_, _) =>
        {
            // A null Text is stored as empty, so _text never goes back to null.
            _text = box.Text ?? "";
            // Only the problems panel follows typing live; the other panels keep what they showed
            // until they are built again.
            if (_panel == "problems") ShowPanel(p);
        };
        var history = UiHelpers.Col(2, HubLook.Eyebrow(I18n.T("xs.history")));
        foreach (var e in XHistory.List(p.Main))
        {
            // Each snapshot row shows how long ago it was taken and its local time; a click opens
            // its diff.
            var row = new Button { Classes = { "hub-row" }, Content = UiHelpers.Col(1, UiHelpers.Text(UiHelpers.Ago(e.At), "small strong"),
                HubLook.MonoText(e.At.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", I18n.Culture), 10.5)) };
            row.Click += (_, _) => ShowDiff(e);
            history.Children.Add(row);
        }
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,240"), ColumnSpacing = 16 };
        var side = UiHelpers.Card(new ScrollViewer { Content = history, MaxHeight = 440 }, 12);
        Grid.SetColumn(side, 1);
        grid.Children.Add(UiHelpers.Col(6, HubLook.MonoText("main" + ModxDoc.Extension, 11.5), box));
        grid.Children.Add(side);
        return grid;
    }

    void ShowDiff(XHistory.Entry e)
    {
        var w = MainWindow.Current;
        if (w is null) return;
        var old = XHistory.Read(e);
        var lines = UiHelpers.Col(0);
        // Diff takes the snapshot first and the working text second. Each line arrives tagged: '+'
        // is drawn in Good, '-' in Bad, and anything else in Muted.
        foreach (var (tag, line) in XHistory.Diff(old, _text!))
            lines.Children.Add(new TextBlock
            {
                Text = tag + " " + line, FontFamily = HubLook.Mono, FontSize = 12,
                Foreground = tag switch { '+' => UiHelpers.Res("Good"), '-' => UiHelpers.Res("Bad"), _ => UiHelpers.Res("Muted") },
            });
        // Restore replaces only the working text and rebuilds; the file on disk changes only when
        // Save is pressed.
        w.Dialog(I18n.T("xs.history.diff", ("when", UiHelpers.Ago(e.At))), new ScrollViewer { Content = lines, MaxHeight = 460 }, 760,
            UiHelpers.Button(I18n.T("common.close"), w.CloseDialog, "ghost"),
            UiHelpers.Button(I18n.T("xs.history.restore"), () => { _text = old; w.CloseDialog(); Build(); }, "primary"));
    }

    /// <summary>The game folder, what Bridge finds it runs on, and that target taken for the mod.</summary>
    Control BridgeSection(XProject p)
    {
        var path = new TextBox { Text = p.GamePath, Watermark = I18n.T("xs.bridge.path"), MinWidth = 460 };
        var browse = UiHelpers.Button(I18n.T("xs.form.browse"), async () =>
        {
            if (MainWindow.Current is { } w && await w.PickFolder(I18n.T("xs.bridge.path")) is { } f) path.Text = f;
        }, "ghost");
        var scan = UiHelpers.Button(I18n.T("xs.bridge.scan"), () =>
        {
            // The folder is trimmed and must exist; a blank or missing one shows an error toast
            // and leaves the report and project as they were.
            if (path.Text?.Trim() is not { Length: > 0 } dir || !Directory.Exists(dir)) { MainWindow.Current?.Toast(I18n.T("xs.form.noFolder"), true); return; }
            _report = Bridge.Scan(dir);
            // The path is stored on the project only after a successful scan; the inject panel
            // reads it from there.
            p.GamePath = dir;
            p.Save();
            Build();
        }, "primary", "M11 19a8 8 0 1 0 0-16 8 8 0 0 0 0 16z M21 21l-4.35-4.35");
        var col = UiHelpers.Col(14, UiHelpers.Row(8, path, browse, scan));
        // Until a scan has run on this page, the section offers only the folder row and a hint.
        if (_report is not { } r) return UiHelpers.Col(14, col, UiHelpers.Text(I18n.T("xs.bridge.hint"), "muted", wrap: true));

        var facts = UiHelpers.Col(8,
            UiHelpers.Row(10, UiHelpers.Text(r.Title, "h2"), StoreKit.Pill(I18n.T("xs.bridge.sure", ("n", r.Confidence)))));
        foreach (var clue in r.Evidence) facts.Children.Add(HubLook.MonoText("· " + clue, 11.5));
        // Loader text appears only when the report names a loader, worded as ready or not. The
        // hint turns Warn-coloured when the report names an anti-cheat.
        if (r.Loader is { } loader) facts.Children.Add(UiHelpers.Text(I18n.T(r.LoaderReady ? "xs.bridge.ready" : "xs.bridge.loader", ("loader", loader)), "small muted", wrap: true));
        if (r.Hint is { } hint) facts.Children.Add(UiHelpers.Text(hint, "small", null, UiHelpers.Res(r.AntiCheat is null ? "Muted" : "Warn"), true));
        // The take button appears only when Bridge maps the report to a target; otherwise the
        // xs.bridge.noCode note is shown.
        if (Bridge.TargetOf(r) is { } t)
            facts.Children.Add(UiHelpers.Button(I18n.T("xs.bridge.take", ("target", t.Title)), () =>
            {
                // Taking a target stores it and the engine on the project, then rewrites the
                // engine line in the working text. That text reaches disk only through Save.
                p.Target = t.Id;
                p.Engine = r.Engine;
                p.Save();
                _text = WithEngine(_text!, t.Id);
                MainWindow.Current?.Toast(I18n.T("xs.bridge.taken", ("target", t.Title)));
                Build();
            }, "primary"));
        else facts.Children.Add(UiHelpers.Text(I18n.T("xs.bridge.noCode"), "small muted", wrap: true));
        col.Children.Add(UiHelpers.Card(facts, 18));
        return col;
    }

    /// <summary>The mod's engine line set to <paramref name="id"/>, added under its mod line when it has none.</summary>
    static string WithEngine(string text, string id)
    {
        // Matches a whole line holding engine and one name made of letters, digits, _ or -, with
        // optional indent and # comment. Only the first such line is replaced, and the replacement
        // drops its indent and comment.
        var line = new Regex(@"(?m)^[ \t]*engine[ \t]+[\p{L}\w-]+[ \t]*(#.*)?$");
        if (line.IsMatch(text)) return line.Replace(text, "engine " + id, 1);
        var mod = Regex.Match(text, @"(?m)^mod\b.*$");
        // Without an engine line, the new line goes under the first line starting with mod, or
        // else at the very top. For example, "mod Arena\non start" with id unity becomes "mod
        // Arena\nengine unity\non start".
        return mod.Success ? text.Insert(mod.Index + mod.Length, "\nengine " + id) : "engine " + id + "\n" + text;
    }

    /// <summary>The canvas, and a palette of blocks to click in or drag, the hooks of the target and the pieces.</summary>
    Control Blocks(XProject p, ModxDoc doc)
    {
        // Hooks come from the target, or from ModxDoc.Events when there is none; the canvas and
        // the palette read this same list.
        var events = TargetOf(p, doc)?.Events ?? ModxDoc.Events;
        // The canvas reads and writes _text through these callbacks. Each write refreshes the
        // panel, and the last callback switches to the files section.
        var canvas = _canvas = new BlockCanvas(() => _text!, t => { _text = t; ShowPanel(p); }, () => events, () => { _section = "files"; Build(); })
            { Height = 640 };
        var palette = UiHelpers.Col(4, HubLook.Eyebrow(I18n.T("xs.palette")));
        foreach (var id in Palette)
        {
            // The ! expects every Palette id to have a template in BlockCanvas.
            var kind = BlockCanvas.Template(id)!.Kind;
            palette.Children.Add(PaletteItem(BlockCanvas.IconOf(kind), BlockCanvas.Hue(kind), I18n.T("v21.p." + id), id, () => canvas.Insert(id)));
        }
        palette.Children.Add(HubLook.Eyebrow(I18n.T("xs.palette.hooks")));
        foreach (var ev in events)
            palette.Children.Add(PaletteItem(BlockCanvas.IconOf("hook"), BlockCanvas.Hue("hook"), I18n.T("v21.b.when") + " " + I18n.T("v21.ev." + ev), "hook:" + ev, () => canvas.Insert("hook:" + ev)));
        // The button's click does nothing; its flyout carries the piece menu, which hands picks to
        // canvas.AddPiece.
        var pieces = UiHelpers.Button(I18n.T("v21.piece.add"), () => { }, "ghost", BlockCanvas.IconOf("use"));
        pieces.Flyout = BlockCanvas.PieceMenu(canvas.AddPiece);
        palette.Children.Add(pieces);

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("210,*"), ColumnSpacing = 16 };
        var frame = new Border { BorderBrush = HubLook.Edge, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), ClipToBounds = true, Child = canvas };
        Grid.SetColumn(frame, 1);
        grid.Children.Add(new ScrollViewer { Content = palette, MaxHeight = 640 });
        grid.Children.Add(frame);
        return grid;
    }

    /// <summary>A block in the palette: a click adds it where the canvas's cursor is, a drag puts it where it is dropped.</summary>
    static Control PaletteItem(string icon, string hue, string label, string template, Action add)
    {
        var item = new Border
        {
            Padding = new Thickness(10, 6), CornerRadius = new CornerRadius(6), Background = HubLook.Raised,
            BorderBrush = UiHelpers.Hex(hue), BorderThickness = new Thickness(3, 0, 0, 0),
            Child = UiHelpers.Row(8, UiHelpers.Icon(icon, 14, UiHelpers.Ink(hue)), UiHelpers.Text(label, "small")),
        };
        StoreKit.OnClick(item, add);
        // A drag start stores the template id in BlockCanvas.DragTemplate; for a hook this is
        // "hook:" plus the event.
        BlockCanvas.StartDrag(item, () => BlockCanvas.DragTemplate = template);
        return item;
    }

    /// <summary>The built-in functions with what they do, and every target with its language and events.</summary>
    static Control Docs()
    {
        var fns = UiHelpers.Col(10, HubLook.Eyebrow(I18n.T("xs.docs.functions")));
        foreach (var name in ModxDoc.Builtins)
        {
            var (sig, doc) = ModxInsight.BuiltinDoc(name);
            fns.Children.Add(UiHelpers.Col(2, HubLook.MonoText(sig, 12, HubLook.Cyan), UiHelpers.Text(doc, "small muted", wrap: true)));
        }
        var targets = UiHelpers.Col(10, HubLook.Eyebrow(I18n.T("xs.docs.targets")));
        foreach (var t in Target.All)
            targets.Children.Add(UiHelpers.Col(2, UiHelpers.Row(8, UiHelpers.Text(t.Title, "strong"), HubLook.MonoText("engine " + t.Id, 11)),
                UiHelpers.Text(I18n.T("xs.docs.target", ("lang", Lang(t.Language)), ("events", string.Join(", ", t.Events))), "small muted", wrap: true)));
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 16 };
        var left = UiHelpers.Card(fns, 16);
        var right = UiHelpers.Card(targets, 16);
        // Top alignment keeps each card at its own height instead of stretching it to the taller
        // one.
        left.VerticalAlignment = right.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(right, 1);
        grid.Children.Add(left);
        grid.Children.Add(right);
        return grid;
    }

    /// <summary>modscript.json: what the project is; and deleting it.</summary>
    Control SettingsSection(XProject p)
    {
        var name = new TextBox { Text = p.Name };
        var about = new TextBox { Text = p.About, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 64 };
        var author = new TextBox { Text = p.Author };
        var version = new TextBox { Text = p.Version, Width = 140, HorizontalAlignment = HorizontalAlignment.Left };
        var color = p.Color;
        // The picker writes into the local copy; the project colour changes only when Save is
        // pressed.
        var colors = CreatorPage.ColorPick(color, c => color = c);
        var save = UiHelpers.Button(I18n.T("common.save"), () =>
        {
            // A blank name or version keeps the old value, while about and author may be cleared
            // to empty.
            p.Name = name.Text?.Trim() is { Length: > 0 } n ? n : p.Name;
            p.About = about.Text?.Trim() ?? "";
            p.Author = author.Text?.Trim() ?? "";
            p.Version = version.Text?.Trim() is { Length: > 0 } v ? v : p.Version;
            p.Color = color;
            p.Save();
            MainWindow.Current?.Toast(I18n.T("xs.saved"));
            Build();
        }, "primary");
        var delete = UiHelpers.Button(I18n.T("cr.delete"), () =>
        {
            var w = MainWindow.Current;
            w?.Dialog(I18n.T("cr.delete.title", ("name", p.Name)), UiHelpers.Text(I18n.T("xs.delete.text", ("dir", p.Dir)), "muted", wrap: true),
                UiHelpers.Button(I18n.T("common.cancel"), w.CloseDialog, "ghost"),
                UiHelpers.Button(I18n.T("cr.delete"), () => { w.CloseDialog(); XProjects.Delete(p); w.Navigate(() => new CreatorPage("home")); }, "primary"));
        }, "ghost", "M3 6h18 M19 6l-1 14a2 2 0 0 1-2 2H8a2 2 0 0 1-2-2L5 6 M10 11v6 M14 11v6");
        return UiHelpers.Card(UiHelpers.Col(16,
            CreatorPage.Field(I18n.T("xs.form.name"), name), CreatorPage.Field(I18n.T("xs.form.about"), about),
            CreatorPage.Field(I18n.T("xs.form.author"), author), CreatorPage.Field(I18n.T("xs.form.version"), version),
            CreatorPage.Field(I18n.T("xs.form.color"), colors),
            HubLook.MonoText(Path.Combine(p.Dir, XProject.FileName), 11),
            UiHelpers.Row(8, save, delete)), 22).Fit(760);
    }

    // ── panels ─────────────────────────────────────────────────────────────────

    /// <summary>What the parser says and what the linter finds, line by line.</summary>
    IEnumerable<Diag> Issues(ModxDoc doc) =>
        doc.Diags.Concat(ModxInsight.Lint(ModxInsight.Read(_text!)).Select(i => new Diag(i.Line, i.Message, i.Warning))).OrderBy(d => d.Line);

    void ShowPanel(XProject p)
    {
        // Reparses the working text on each call, so the panel always reflects _text as it is now.
        var doc = ModxDoc.Parse(_text!);
        _panelBody.Child = _panel switch
        {
            "output" => Output(),
            "code" => Code(p, doc),
            "inject" => InjectPanel(p, doc),
            _ => Problems(doc),
        };
        // The canvas gets the same merged, line-sorted issues as the problems panel, with messages
        // passed through CreatorPage.LxMsg.
        if (_section == "blocks") _canvas?.Mark(Issues(doc).Select(i => (i.Line, CreatorPage.LxMsg(i), i.Warning)));
    }

    Control Problems(ModxDoc doc)
    {
        var issues = Issues(doc).ToList();
        // With no issue at all, the panel shows a single Good-coloured line.
        if (issues.Count == 0) return UiHelpers.Text(I18n.T("xs.problems.none"), "small", null, UiHelpers.Res("Good"));
        var col = UiHelpers.Col(4);
        foreach (var d in issues)
            col.Children.Add(UiHelpers.Row(10, HubLook.MonoText(I18n.T("cr.line", ("n", d.Line)), 11),
                UiHelpers.Text(CreatorPage.LxMsg(d), "small", null, UiHelpers.Res(d.Warning ? "Warn" : "Bad"), true)));
        return col;
    }

    /// <summary>The mod run on test values: what it said, the errors, and the game values after it.</summary>
    Control Output()
    {
        var vars = CreatorPage.CodeBox(_vars, 90);
        vars.Width = 260;
        // Test values are copied to the field on each keystroke, so a rebuild keeps them.
        vars.TextChanged += (_, _) => _vars = vars.Text ?? "";
        // TryOut returns the run button and the results view; the text and values reach it as
        // getters, not copies.
        var (run, shown) = CreatorPage.TryOut(() => _text!, () => _vars, _output, _errors);
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 16 };
        Grid.SetColumn(shown, 1);
        grid.Children.Add(UiHelpers.Col(8, UiHelpers.Text(I18n.T("cr.console.vars"), "small strong"), vars, run));
        grid.Children.Add(shown);
        return grid;
    }

    /// <summary>The files the mod's target writes for it.</summary>
    static Control Code(XProject p, ModxDoc doc)
    {
        // No code is shown without a target or while the doc has errors. A FormatException from
        // Emit is shown as its message instead of files.
        if (TargetOf(p, doc) is not { } t) return UiHelpers.Text(I18n.T("xs.code.noTarget"), "small muted", wrap: true);
        if (!doc.Ok) return UiHelpers.Text(I18n.T("xs.code.errors"), "small", null, UiHelpers.Res("Bad"), true);
        List<OutFile> files;
        // Emit gets no game folder here, because this is only a preview; Injector passes the real
        // folder.
        try { files = t.Emit(doc, null); }
        catch (FormatException e) { return UiHelpers.Text(e.Message, "small", null, UiHelpers.Res("Bad"), true); }
        var col = UiHelpers.Col(10);
        foreach (var d in doc.Diags) col.Children.Add(UiHelpers.Text(CreatorPage.LxMsg(d), "small", null, UiHelpers.Res(d.Warning ? "Warn" : "Bad"), true));
        // Binary outputs show only their size; text outputs show their full text, selectable and
        // unwrapped.
        foreach (var f in files)
            col.Children.Add(UiHelpers.Col(4, HubLook.Eyebrow(f.Path, HubLook.Cyan), f.Bytes is { } bytes
                ? UiHelpers.Text(GamePage.Size(bytes.Length), "small muted")
                : new SelectableTextBlock { Text = f.Text, FontFamily = HubLook.Mono, FontSize = 12, TextWrapping = TextWrapping.NoWrap }));
        return new ScrollViewer { Content = col, MaxHeight = 420, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
    }

    /// <summary>The mod into the game folder and out again; what went in is listed.</summary>
    Control InjectPanel(XProject p, ModxDoc doc)
    {
        if (p.GamePath is not { Length: > 0 } root || !Directory.Exists(root))
            return UiHelpers.Row(10, UiHelpers.Text(I18n.T("xs.inject.noPath"), "small muted"),
                UiHelpers.Button(I18n.T("xs.section.bridge"), () => { _section = "bridge"; Build(); }, "ghost"));
        // Whether this mod is in the folder is judged by its record file, the same
        // .modscript/<id>.json path that Injector writes.
        var inside = File.Exists(Path.Combine(root, ".modscript", doc.Id + ".json"));
        var inject = UiHelpers.Button(I18n.T("xs.inject.go"), () =>
        {
            _injected = Injector.Inject(_text!, root);
            // When files were written, the toast counts them. Otherwise it shows the target's
            // note, the first error or a fallback, and is flagged as an error.
            MainWindow.Current?.Toast(_injected.Files.Count > 0 ? I18n.T("xs.inject.done", ("n", _injected.Files.Count))
                : _injected.Note ?? _injected.Doc.Diags.Where(d => !d.Warning).Select(CreatorPage.LxMsg).FirstOrDefault() ?? I18n.T("xs.inject.none"), _injected.Files.Count == 0);
            // Only the panel is refreshed, and that rebuild sees the new record and enables eject.
            ShowPanel(p);
        }, "primary", "M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4 M7 10l5 5 5-5 M12 15V3");
        var eject = UiHelpers.Button(I18n.T("xs.inject.eject"), () =>
        {
            Injector.Eject(doc.Id, root);
            // Eject also clears the listed result, so the panel stops showing files that are gone.
            _injected = null;
            MainWindow.Current?.Toast(I18n.T("xs.inject.ejected"));
            ShowPanel(p);
        }, "ghost", "M17 8l-5-5-5 5 M12 3v12 M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4");
        // Eject stays disabled unless a record exists for this mod id.
        eject.IsEnabled = inside;
        var col = UiHelpers.Col(8, UiHelpers.Row(10, HubLook.MonoText(UiHelpers.ShortPath(root), 12, UiHelpers.Res("Text")), inject, eject),
            UiHelpers.Text(I18n.T(inside ? "xs.inject.in" : "xs.inject.out"), "small", null, UiHelpers.Res(inside ? "Good" : "Muted")));
        // The listed files come from the last inject on this page, with paths relative to the game
        // folder.
        if (_injected is { } r)
        {
            foreach (var f in r.Files) col.Children.Add(HubLook.MonoText("+ " + f, 11.5, UiHelpers.Res("Good")));
            if (r.Note is { } note) col.Children.Add(UiHelpers.Text(note, "small muted", wrap: true));
        }
        return col;
    }
}
