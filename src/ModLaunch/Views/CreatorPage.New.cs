/*
 * Builds two ways into the creator: a new-project dialog driven by a mutable NewProjectState, and
 * a ModScript X questionnaire. In the dialog, Show rebuilds the source chips, the name watermark
 * and the lower part from the state whenever a choice changes; TemplatePick and ImportPart get
 * Show as their callback and call it back after changing the state. Create turns the state into a
 * project; the dialog closes and the editor opens only when it returns, while the caught exception
 * kinds show their message in the dialog. The questionnaire gathers its fields into an XForm and
 * opens the new project in XStudio.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ModLaunch.Core;
using ModLaunch.Creator;
using ModScriptX;

namespace ModLaunch.Views;

public partial class CreatorPage
{
    /// <summary>Where the new-project dialog stands: what the project starts from (blank, template or import), for
    /// which game, which template, and the zip or folder to import.</summary>
    public sealed class NewProjectState
    {
        /// <summary>
        /// One of "blank", "template" or "import".
        /// </summary>
        public string Source { get; set; } = "blank";
        public string Game { get; set; } = "stardew-valley";
        /// <summary>
        /// Null until a template is picked; Show replaces it with the game's first template when it
        /// does not belong to the current game.
        /// </summary>
        public string? TemplateId { get; set; }
        /// <summary>
        /// A zip or folder path, typed or picked; null or "" means nothing to preview or import.
        /// </summary>
        public string? ImportPath { get; set; }
    }

    /// <summary>New project: blank, a template of the game, or another mod imported (a zip or a folder, previewed
    /// first); it opens in the editor.</summary>
    public static void ShowNewProject(NewProjectState state)
    {
        var w = MainWindow.Current;
        if (w is null) return;
        // Only games whose loader is SMAPI or BepInEx; the combo's items follow this list's order,
        // so an index selects a game here.
        var games = GameCatalog.All.Where(g => g.LoaderName is "SMAPI" or "BepInEx").ToList();
        var game = new ComboBox { ItemsSource = games.Select(g => g.Name).ToList(), MinWidth = 260 };
        var name = new TextBox { MinWidth = 260 };
        var sources = UiHelpers.Row(6);
        var part = new Border();
        var error = UiHelpers.Text("", "small", null, UiHelpers.Res("Bad"), true);

        void Show()
        {
            // A game missing from the list shows index 0; setting the index raises
            // SelectionChanged, which then moves state.Game to that game.
            game.SelectedIndex = Math.Max(0, games.FindIndex(g => g.Id == state.Game));
            sources.Children.Clear();
            foreach (var s in new[] { "blank", "template", "import" })
                sources.Children.Add(UiHelpers.Button(I18n.T("cr.new." + s), () => { state.Source = s; Show(); }, state.Source == s ? "chip active" : "chip"));
            var templates = TemplateIds.Where(id => Templates.ById(id).Game == state.Game).ToList();
            // Switching games drops a template of the other game and takes this game's first one,
            // or null when it has none.
            if (state.Source == "template" && !templates.Contains(state.TemplateId ?? "")) state.TemplateId = templates.FirstOrDefault();
            // The watermark shows the name Create uses when the box is left empty: the template's
            // title, or the default name for a blank project.
            name.Watermark = state.Source switch
            {
                "template" when state.TemplateId is { } id => I18n.T("cr.ex." + id),
                "import" => I18n.T("cr.new.nameImport"),
                _ => Templates.DefaultName(),
            };
            // Every change of choice clears the last error.
            error.Text = "";
            part.Child = state.Source switch
            {
                "template" => TemplatePick(state, templates, Show),
                "import" => ImportPart(state, Show),
                _ => UiHelpers.Text(I18n.T("cr.new.blank.text"), "small muted", wrap: true),
            };
        }
        game.SelectionChanged += (_, _) =>
        {
            // Show sets SelectedIndex itself, so this guard stops a selection it made from calling
            // Show again.
            if (game.SelectedIndex < 0 || games[game.SelectedIndex].Id == state.Game) return;
            state.Game = games[game.SelectedIndex].Id;
            Show();
        };
        Show();

        var create = UiHelpers.Button(I18n.T("cr.new.create"), () =>
        {
            try
            {
                // The trimmed name; "" lets Create pick one from the source.
                var p = Create(state, name.Text?.Trim() ?? "");
                // Only reached when Create returned; the dialog closes before the editor opens on
                // the new project.
                w.CloseDialog();
                w.Navigate(() => new CreatorPage("mine", p.Id));
            }
            catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException)
            {
                // Errors of these four kinds keep the dialog open with their message; other
                // exceptions are not caught here.
                error.Text = e.Message;
            }
        }, "primary");
        w.Dialog(I18n.T("cr.new.title"), UiHelpers.Col(14, sources,
                Field(I18n.T("cr.new.game"), game), Field(I18n.T("cr.new.name"), name), part, error),
            620, UiHelpers.Button(I18n.T("common.cancel"), w.CloseDialog, "ghost"), create);
    }

    internal static Control Field(string label, Control input) => UiHelpers.Col(6, UiHelpers.Text(label, "small strong"), input);

    /// <summary>The project colours (or the palette given) as swatches; a click picks one.</summary>
    internal static Control ColorPick(string color, Action<string> picked, IEnumerable<(string Name, IBrush Brush)>? palette = null)
    {
        // The chosen colour is a local copy updated on each click, so Fill can mark the active
        // swatch again; picked tells the caller.
        var row = UiHelpers.Row(8);
        void Fill()
        {
            row.Children.Clear();
            // Without a palette, the project colours are used, each brush made from its hex value.
            foreach (var (c, brush) in palette ?? XProjects.Colors.Select(x => (x.Name, UiHelpers.Hex(x.Hex))))
            {
                var b = UiHelpers.Button("", () => { color = c; picked(c); Fill(); }, color == c ? "chip active" : "chip", null, c);
                b.Content = new Border { Width = 18, Height = 18, CornerRadius = new CornerRadius(9), Background = brush };
                row.Children.Add(b);
            }
        }
        Fill();
        return row;
    }

    /// <summary>The templates made for the game, one of them picked.</summary>
    static Control TemplatePick(NewProjectState state, List<string> templates, Action changed)
    {
        // With no templates, Create later fails with the same message because TemplateId is null.
        if (templates.Count == 0) return UiHelpers.Text(I18n.T("cr.new.noTemplates"), "small muted", wrap: true);
        var col = UiHelpers.Col(6);
        foreach (var id in templates)
        {
            var b = UiHelpers.Button("", () => { state.TemplateId = id; changed(); }, "ghost");
            b.Content = UiHelpers.Col(2, UiHelpers.Text(I18n.T("cr.ex." + id), "strong"), UiHelpers.Text(I18n.T("cr.ex." + id + ".about"), "small muted", wrap: true));
            b.HorizontalAlignment = HorizontalAlignment.Stretch;
            b.HorizontalContentAlignment = HorizontalAlignment.Left;
            b.BorderThickness = new Thickness(1);
            // The picked template gets the brand border, the others a plain line.
            b.BorderBrush = state.TemplateId == id ? UiHelpers.Res("Brand2") : UiHelpers.Res("Line");
            col.Children.Add(b);
        }
        return col;
    }

    /// <summary>A zip or a folder to import, and what ProjectImport reads in it before anything is written.</summary>
    static Control ImportPart(NewProjectState state, Action changed)
    {
        // Only called from the dialog, which is built only when a window exists.
        var w = MainWindow.Current!;
        var path = new TextBox { Text = state.ImportPath, Watermark = I18n.T("cr.new.path") };
        // changed rebuilds this part, so it runs only when the text really differs from the stored
        // path.
        path.LostFocus += (_, _) => { if (path.Text != state.ImportPath) { state.ImportPath = path.Text; changed(); } };
        var zip = UiHelpers.Button(I18n.T("cr.new.zip"), async () =>
        {
            if (await Pickers.AnyFile(w, I18n.T("cr.new.zip")) is { } f) { state.ImportPath = f; changed(); }
        }, "", "M21 8v13H3V8 M1 3h22v5H1z M10 12h4");
        var folder = UiHelpers.Button(I18n.T("cr.new.folder"), async () =>
        {
            if (await w.PickFolder(I18n.T("cr.new.folder")) is { } f) { state.ImportPath = f; changed(); }
        }, "", "M22 19a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h5l2 3h9a2 2 0 0 1 2 2z");
        var col = UiHelpers.Col(10, path, UiHelpers.Row(8, zip, folder));
        // No path: only the inputs, no preview.
        if (state.ImportPath is not { Length: > 0 } source) return col;
        // ProjectImport.Read only reads the source; the preview shows kind, name, version, author,
        // file count and size, description, needed mods and warnings, which are localization keys.
        try
        {
            // A read error of these three kinds shows in red in place of the preview, and the
            // dialog stays usable.
            var m = ProjectImport.Read(source);
            var facts = UiHelpers.Col(4,
                UiHelpers.Row(8, StoreKit.Pill(ProjectImport.KindTitle(m.Kind)), UiHelpers.Text($"{m.Name} · {m.Version}" + (m.Author == "" ? "" : " · " + m.Author), "strong")),
                UiHelpers.Text(I18n.T("cr.new.files", ("n", m.Files.Count), ("size", GamePage.Size(m.Bytes))), "small muted"));
            if (m.About != "") facts.Children.Add(UiHelpers.Text(m.About, "small", wrap: true));
            if (m.Needs.Count > 0) facts.Children.Add(UiHelpers.Text(I18n.T("cr.new.needs", ("mods", string.Join(", ", m.Needs))), "small muted", wrap: true));
            foreach (var warning in m.Warnings) facts.Children.Add(UiHelpers.Text(I18n.T(warning), "small", null, UiHelpers.Res("Warn"), true));
            col.Children.Add(UiHelpers.Card(facts, 12));
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            col.Children.Add(UiHelpers.Text(e.Message, "small", null, UiHelpers.Res("Bad"), true));
        }
        return col;
    }

    /// <summary>The project the dialog describes; an empty name takes the source's own.</summary>
    static Project Create(NewProjectState s, string name)
    {
        var author = Templates.DefaultAuthor();
        switch (s.Source)
        {
            case "template":
                // No template picked throws InvalidOperationException, which the dialog shows as
                // its error.
                var t = Templates.ById(s.TemplateId ?? throw new InvalidOperationException(I18n.T("cr.new.noTemplates")));
                if (name == "") name = I18n.T("cr.ex." + t.Id);
                return Projects.Create(name, Templates.Apply(t, name, t.Game, author));
            case "import":
                // The import needs a path; the name is passed on even when empty.
                if (s.ImportPath is not { Length: > 0 } path) throw new InvalidOperationException(I18n.T("cr.new.noPath"));
                return ProjectImport.Create(path, name, s.Game, "");
            default:
                // Blank projects use the "blank" template for the chosen game, with the default
                // name when none is given.
                if (name == "") name = Templates.DefaultName();
                return Projects.Create(name, Templates.Apply(Templates.ById("blank"), name, s.Game, author));
        }
    }

    /// <summary>The questionnaire: what the mod is, for which game and engine, what it does and when; it becomes a
    /// ModScript X project that opens in the studio. Without an engine picked, the game folder's is taken.</summary>
    static Control Form()
    {
        var name = new TextBox { Watermark = I18n.T("xs.form.name.hint") };
        var about = new TextBox { Watermark = I18n.T("xs.form.about.hint"), AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MinHeight = 64 };
        var author = new TextBox { Text = Templates.DefaultAuthor() };
        var version = new TextBox { Text = "1.0.0", Width = 140, HorizontalAlignment = HorizontalAlignment.Left };
        // Index 0 is "other game" and gives the game id ""; index i selects GameCatalog.All[i -
        // 1].
        var games = new ComboBox { ItemsSource = new[] { I18n.T("xs.form.otherGame") }.Concat(GameCatalog.All.Select(g => g.Name)).ToList(), SelectedIndex = 0, MinWidth = 260 };
        var path = new TextBox { Watermark = I18n.T("xs.form.path.hint") };
        var browse = UiHelpers.Button(I18n.T("xs.form.browse"), async () =>
        {
            if (MainWindow.Current is { } w && await w.PickFolder(I18n.T("xs.form.path")) is { } f) path.Text = f;
        }, "ghost");
        // Index 0 means no engine picked; index i selects Target.All[i - 1].
        var target = new ComboBox { ItemsSource = new[] { I18n.T("xs.form.autoTarget") }.Concat(Target.All.Select(t => t.Title)).ToList(), SelectedIndex = 0, MinWidth = 260 };

        // The first kind is preselected; a click rebuilds the chips to mark the new one.
        var kind = XProjects.Kinds[0];
        var kinds = new WrapPanel();
        void Kinds()
        {
            kinds.Children.Clear();
            foreach (var k in XProjects.Kinds)
            {
                var b = UiHelpers.Button(I18n.T("xs.kind." + k), () => { kind = k; Kinds(); }, kind == k ? "chip active" : "chip");
                b.Margin = new Thickness(0, 0, 6, 6);
                kinds.Children.Add(b);
            }
        }
        Kinds();

        // One checkbox per event, only "start" checked at first; Tag carries the event id read
        // back on create.
        var events = ModxDoc.Events.Select(e => new CheckBox { Content = I18n.T("v21.ev." + e), IsChecked = e == "start", Tag = e }).ToList();
        var color = XProjects.Colors[0].Name;
        var colors = ColorPick(color, c => color = c);

        var error = UiHelpers.Text("", "small", null, UiHelpers.Res("Bad"), true);
        var create = UiHelpers.Button(I18n.T("xs.form.create"), () =>
        {
            var dir = path.Text?.Trim() is { Length: > 0 } d ? d : null;
            // A typed folder must exist; an empty box means no folder.
            if (dir is not null && !Directory.Exists(dir)) { error.Text = I18n.T("xs.form.noFolder"); return; }
            // Engine chosen by hand, else the one Bridge finds by scanning the folder, else null;
            // null reaches XForm as "generic" in one argument and as null in the next.
            var engine = target.SelectedIndex > 0 ? Target.All[target.SelectedIndex - 1].Id
                : dir is not null ? Bridge.TargetOf(Bridge.Scan(dir))?.Id : null;
            var picked = events.Where(c => c.IsChecked == true).Select(c => (string)c.Tag!).ToList();
            var p = XProjects.Create(new XForm(name.Text ?? "", about.Text ?? "", games.SelectedIndex > 0 ? GameCatalog.All[games.SelectedIndex - 1].Id : "",
                dir, kind, engine ?? "generic", engine, picked, author.Text ?? "", version.Text ?? "", color));
            // The project opens in the studio with its "files" and "problems" panes.
            Open(new XStudio(p.Id, "files", "problems"));
        }, "primary", "M12 5v14 M5 12h14");

        var form = UiHelpers.Col(16,
            Field(I18n.T("xs.form.name"), name), Field(I18n.T("xs.form.about"), about),
            Field(I18n.T("xs.form.game"), games),
            Field(I18n.T("xs.form.path"), UiHelpers.Row(8, path, browse)),
            Field(I18n.T("xs.form.target"), target),
            Field(I18n.T("xs.form.kind"), kinds),
            Field(I18n.T("xs.form.events"), UiHelpers.Row(14, [.. events])),
            Field(I18n.T("xs.form.author"), author), Field(I18n.T("xs.form.version"), version),
            Field(I18n.T("xs.form.color"), colors),
            error, create);
        // Set after the form is built so the path box is wider than the other fields.
        path.MinWidth = 420;
        return UiHelpers.Card(form, 22).Fit(760);
    }
}
