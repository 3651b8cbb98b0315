/*
 * Turns a mod script into a canvas of editable blocks and writes every change back as the whole
 * script text. The constructor and Refresh parse text from `_read` into an XBlockDoc, and Render
 * rebuilds the entire control tree from that doc. Edits change XBlock objects in place, then
 * Commit serializes `_doc.Code()`, remembers it in `_last` and hands it to `_write`, re-rendering
 * only when the structure changed. `_selected` and `_cursor` decide where palette inserts land,
 * while the static `_dragBlock` and `DragTemplate` carry a drag's payload from StartDrag to the
 * Slot drop handlers. Every Render clears and refills `_views`, and Highlight and Mark depend on
 * it, so they only reach blocks built by the latest Render.
 */
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ModLaunch.Core;
using ModLaunch.Creator;
using ModScriptX;

namespace ModLaunch.Views;

/// <summary>
/// The Blockly canvas: a wall of blocks you click to build a mod. Mutates an
/// <see cref="XBlockDoc"/> in place and calls back with the whole script after
/// every edit; branch arms sit inside their block and every block is draggable
/// between any arm, hook or the mod itself.
/// </summary>
public sealed partial class BlockCanvas : UserControl
{
    /// <summary>
    /// Source of the current script text, read at construction and on every Refresh.
    /// </summary>
    private readonly Func<string> _read;
    /// <summary>
    /// Receives the complete serialized script after each Commit, never a partial edit.
    /// </summary>
    private readonly Action<string> _write;
    /// <summary>
    /// Event names the host reports. They label hook-picker entries with a "none" suffix when
    /// missing, and they limit which hook stamps More offers.
    /// </summary>
    private readonly Func<IReadOnlyCollection<string>> _events;
    /// <summary>
    /// Run by the button on the parse-error card that Broken builds.
    /// </summary>
    private readonly Action _showCode;
    /// <summary>
    /// Maps each rendered block, by reference, to its card border and its hidden error line, so
    /// Highlight and Mark can restyle a block without a rebuild. Render clears it first, so only
    /// blocks in the current tree have entries.
    /// </summary>
    private readonly Dictionary<XBlock, (Border Border, TextBlock Error)> _views = new();
    /// <summary>
    /// Horizontal scrolling is off, so the content is held to the viewport width and the WrapPanel
    /// rows wrap instead of widening.
    /// </summary>
    private readonly ScrollViewer _scroll = new() { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };

    /// <summary>
    /// Replaced as a whole whenever Refresh sees new text. Selection, cursor lists and `_views`
    /// keys all point into this instance.
    /// </summary>
    private XBlockDoc _doc;
    /// <summary>
    /// The last text either read or written. Refresh compares against it to tell an outside change
    /// from the echo of its own Commit.
    /// </summary>
    private string _last;
    /// <summary>
    /// Selected block. Insert falls back to the position right after it when `_cursor` is unusable.
    /// </summary>
    private XBlock? _selected;
    /// <summary>
    /// Index is an insertion position from 0 to List.Count. The list must belong to the current
    /// `_doc`, which Insert checks with Valid before using it.
    /// </summary>
    private (List<XBlock> List, int Index)? _cursor;      // where the next builder block lands
    /// <summary>
    /// Palette id of an in-flight drag of a new block, or null when an existing block is being
    /// dragged. It is static because StartDrag is static and clears it when the drag ends.
    /// </summary>
    internal static string? DragTemplate;
    /// <summary>
    /// The existing block being dragged, set by a grip's begin callback and cleared in StartDrag's
    /// finally block.
    /// </summary>
    private static XBlock? _dragBlock;
    /// <summary>
    /// Data-format key put on every drag. Slot drop targets react only to drags that carry it.
    /// </summary>
    internal const string DragFormat = "modlaunch/modx-block";
    /// <summary>
    /// The argument is true for redo (Ctrl+Y or Ctrl+Shift+Z) and false for undo. OnKey calls
    /// Refresh afterwards so the canvas picks up the restored text.
    /// </summary>
    public Action<bool>? Undo;                            // Ctrl+Z / Ctrl+Y while editing here

    public BlockCanvas(Func<string> read, Action<string> write,
                       Func<IReadOnlyCollection<string>> events, Action showCode)
    {
        // The callbacks are stored before any parsing because Render, which runs below, already
        // calls `_events` when it builds hook pickers.
        _read = read; _write = write; _events = events; _showCode = showCode;
        // Parses once up front. If the text is broken, `_doc.Error` is set and Render shows only
        // the error card.
        _last = read(); _doc = XBlockDoc.Parse(_last);
        // Needed so Select's Focus() call makes the canvas the target of keyboard input that
        // reaches OnKey.
        Focusable = true;
        // Drag crosshairs over blocks, the blueprint grid behind them.
        Content = new Panel { Children = { new HubLook.Blueprint(), _scroll } };
        // Bubble routing lets keys pressed inside child controls reach OnKey unless something
        // already handled them.
        AddHandler(KeyDownEvent, OnKey, Avalonia.Interactivity.RoutingStrategies.Bubble);
        // Builds the first view. Until Render runs, `_scroll` has no content.
        Render();
    }

    public void Refresh()
    {
        var code = _read();
        // Reading the text back right after a Commit gives exactly `_last`, so no reparse happens
        // and the live controls survive.
        if (code == _last) return;                        // our own edit came back
        _last = code; _doc = XBlockDoc.Parse(code);
        // The old selection and cursor list belong to the discarded doc, so both are dropped
        // rather than left pointing at dead blocks.
        _selected = null; _cursor = null;
        Render();
    }

    private void Commit(bool rebuild)
    {
        // Always serializes the whole doc, so a change to one field rewrites the full script.
        var code = _doc.Code();
        // `_last` is set before `_write`, so a host that calls Refresh from inside `_write` gets
        // an early return.
        _last = code; _write(code);
        // Text edits pass false so the focused TextBox keeps its caret. Structural changes pass
        // true because the tree must be rebuilt.
        if (rebuild) Render();
    }

    // --- pieces --------------------------------------------------------

    /// <summary>One colour per behaviour — the canvas reads at a glance.</summary>
    internal static string Hue(string kind) => kind switch
    {
        "hook" => "#F5B94A",
        "let" or "set" or "add" or "op" => "#FF8C42",
        "if" => "#36C2E0",
        "for" or "while" or "break" or "continue" => "#4CC38A",
        "say" or "log" => "#9B7BFF",
        "call" or "fn" or "return" => "#FF6FB1",
        "use" => "#F5B94A",
        "note" => "#8A93A6",
        _ => "#6B7385",
    };

    /// <summary>Stroke-drawn, Fluent-style pictures — never emoji.</summary>
    internal static string IconOf(string kind) => kind switch
    {
        "hook" => "M13 2L3 14h9l-1 8 10-12h-9l1-8z",
        "let" => "M16.5 9.4l-9-5.19 M21 16V8a2 2 0 0 0-1-1.73l-7-4a2 2 0 0 0-2 0l-7 4A2 2 0 0 0 3 8v8a2 2 0 0 0 1 1.73l7 4a2 2 0 0 0 2 0l7-4A2 2 0 0 0 21 16z M3.27 6.96L12 12.01l8.73-5.05 M12 22.08V12",
        "set" => "M12 20h9 M16.5 3.5a2.12 2.12 0 0 1 3 3L7 19l-4 1 1-4z",
        "add" => "M12 5v14 M5 12h14",
        "op" => "M4 21v-7 M4 10V3 M12 21v-9 M12 8V3 M20 21v-5 M20 12V3 M1 14h6 M9 8h6 M17 16h6",
        "if" => "M16 3h5v5 M4 20 21 3 M21 16v5h-5 M15 15l6 6 M4 4l5 5",
        "for" or "while" => "M23 4v6h-6 M20.49 15a9 9 0 1 1-2.12-9.36L23 10",
        "say" => "M21 15a2 2 0 0 1-2 2H7l-4 4V5a2 2 0 0 1 2-2h14a2 2 0 0 1 2 2z",
        "log" => "M8 6h13 M8 12h13 M8 18h13 M3 6h.01 M3 12h.01 M3 18h.01",
        "call" => "M6 3l14 9-14 9z",
        "return" => "M3 7v6h6 M21 17a9 9 0 0 0-15-6.7L3 13",
        "break" => "M6 6h12v12H6z",
        "continue" => "M5 12h14 M12 5l7 7-7 7",
        "fn" => "M16 18l6-6-6-6 M8 6l-6 6 6 6",
        "note" => "M12 22a10 10 0 1 0 0-20 10 10 0 0 0 0 20z M12 16v-4 M12 8h.01",
        "use" => "M16.5 9.4l-9-5.19 M21 16V8a2 2 0 0 0-1-1.73l-7-4a2 2 0 0 0-2 0l-7 4A2 2 0 0 0 3 8v8a2 2 0 0 0 1 1.73l7 4a2 2 0 0 0 2 0l7-4A2 2 0 0 0 21 16z M3.27 6.96L12 12.01l8.73-5.05 M12 22.08V12",
        "native" => "M12 2L2 7l10 5 10-5-10-5z M2 17l10 5 10-5 M2 12l10 5 10-5",
        _ => "M16 18l6-6-6-6 M8 6l-6 6 6 6",
    };

    /// <summary>
    /// Order sets the order of entries in the comparison picker. Op is the exact text written into
    /// the condition, and Key is only the display label.
    /// </summary>
    private static readonly (string Op, string Key)[] Compare =
    {
        ("<", "v21.cmp.lt"), (">", "v21.cmp.gt"), ("==", "v21.cmp.eq"), ("!=", "v21.cmp.ne"),
        ("<=", "v21.cmp.le"), (">=", "v21.cmp.ge"),
    };

    /// <summary>
    /// Parses a hex colour string into a Color. Fill, Solid, Ink and the gradients all go through
    /// it.
    /// </summary>
    private static Color C(string hex) => Color.Parse(hex);
    /// <summary>Translucent tint — the tint shows on any backdrop.</summary>
    private static IBrush Fill(string hex, byte a) { var c = C(hex); return new SolidColorBrush(Color.FromArgb(a, c.R, c.G, c.B)); }
    /// <summary>
    /// Opaque version of a hue, used for the left band on each block.
    /// </summary>
    private static IBrush Solid(string hex) => new SolidColorBrush(C(hex));
    /// <summary>The block colour as a color of <i>writing</i>: the deep shade on light cream.</summary>
    private static IBrush Ink(string hex) => Look.IsLight ? new SolidColorBrush(Look.Mix(C(hex), Colors.Black, 0.45)) : Solid(hex);

    /// <summary>Splits "move {target} by {amount}" into label / {field} pairs.</summary>
    private static IEnumerable<(bool IsField, string Text)> Format(string key)
    {
        // Splitting on a capturing group keeps the placeholders. For example "move {target} by
        // {amount}" splits into "move ", "{target}", " by ", "{amount}", "", which yields
        // (false,"move"), (true,"target"), (false,"by"), (true,"amount"), and the blank tail is
        // dropped.
        foreach (var part in Regex.Split(I18n.T(key), @"(\{\w+\})"))
            if (part.StartsWith('{') && part.EndsWith('}'))
                yield return (true, part[1..^1]);
            else if (part.Trim() != "")
                yield return (false, part.Trim());
    }

    /// <summary>
    /// MaxWidth 420 stops a long value from stretching a row. The min argument lets short slots
    /// shrink, for example 34 for the chance percentage.
    /// </summary>
    private static TextBox Field(string text, string watermark, bool mono = true, double min = 38)
    {
        // AcceptsReturn is false, so every block field is single-line. Only the native hat turns
        // it back on.
        return new TextBox
        {
            Text = text, Watermark = watermark, MinWidth = min, MaxWidth = 420, MinHeight = 26,
            Padding = new Thickness(9, 3), FontSize = 12.5, FontFamily = mono ? HubLook.Mono : FontFamily.Default,
            VerticalAlignment = VerticalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(13), BorderThickness = new Thickness(1),
            AcceptsReturn = false,
            // A hole drilled into the block, not a white form box.
            Background = Look.IsLight ? new SolidColorBrush(Color.FromArgb(235, 255, 255, 255)) : new SolidColorBrush(Color.FromArgb(150, 6, 8, 14)),
            BorderBrush = Look.IsLight ? new SolidColorBrush(Color.FromArgb(40, 0, 0, 0)) : new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
        };
    }

    /// <summary>A text slot that writes straight back into the block.</summary>
    private TextBox Bind(XBlock b, string key, string watermark, bool mono = true, Action<string>? also = null)
    {
        // The indexer supplies the field's current value as the box's starting text.
        var box = Field(b[key], watermark, mono);
        // Fires on every keystroke, so the script is rewritten as the user types.
        box.TextChanged += (_, _) =>
        {
            if (box.Text == b[key]) return;               // Load-time set, not an edit
            // A null box text is stored as an empty string, never as null.
            b[key] = box.Text ?? "";
            // The extra callback sees the new value after the block field is already updated and
            // before the script is committed.
            also?.Invoke(box.Text ?? "");
            // Commit without rebuilding, because a rebuild would replace this TextBox in the
            // middle of typing.
            Commit(false);
        };
        return box;
    }

    /// <summary>
    /// Builds a picker over (tag, label) pairs. Tags are what get written back, and labels are only
    /// shown.
    /// </summary>
    private static ComboBox Pick(IEnumerable<(string Tag, string Label)> items, string value, Action<string> changed)
    {
        var combo = new ComboBox
        {
            MinHeight = 26, Padding = new Thickness(10, 2), FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Center, CornerRadius = new CornerRadius(13),
        };
        // Each tag is stored on its item so the selection can be mapped back to the value to
        // write.
        foreach (var (tag, label) in items) combo.Items.Add(new ComboBoxItem { Content = label, Tag = tag });
        // If no tag equals the value, the first item is shown but nothing is written. An unknown
        // op therefore displays as the first choice until the user picks one.
        combo.SelectedItem = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == value)
                             ?? combo.Items.OfType<ComboBoxItem>().FirstOrDefault();
        // The handler is attached after the initial selection is set, so building the picker never
        // fires `changed`.
        combo.SelectionChanged += (_, _) =>
        {
            // `value` is a captured local updated on each change, so picking the already-current
            // tag again calls nothing.
            if (combo.SelectedItem is ComboBoxItem { Tag: string tag } && tag != value) { value = tag; changed(tag); }
        };
        return combo;
    }

    /// <summary>
    /// Plain label text used between fields in a block's sentence. `bold` switches SemiBold off for
    /// units such as the percent sign.
    /// </summary>
    private static TextBlock Word(string text, IBrush? color = null, bool bold = true)
        => new() { Text = text, FontSize = 13, FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal,
                   VerticalAlignment = VerticalAlignment.Center, Foreground = color ?? UiHelpers.Res("Text"),
                   Margin = new Thickness(0, 0, 2, 0) };

    // --- one block's editor -------------------------------------------

    /// <summary>The "if" sentence: chance / comparison / raw text.</summary>
    private IEnumerable<Control> Condition(Func<string> get, Action<string> set)
    {
        // Trimmed comparison skips writes that only change surrounding whitespace.
        void Apply(string next)
        {
            if (next.Trim() == get().Trim()) return;
            set(next);
            // Commit without rebuilding keeps the condition's text boxes alive while the user
            // types.
            Commit(false);
        }
        // The editor shape is picked from the trimmed text by three tests in order: chance, then
        // comparison, then raw text.
        var text = get().Trim();
        // For example "chance(10)" matches with group 1 = "10". The number then gets its own small
        // field.
        var ch = Regex.Match(text, @"^chance\((.+)\)$");
        if (ch.Success)
        {
            // The captured percentage is the field's text, with "10" as the placeholder when the
            // field is empty.
            var n = Field(ch.Groups[1].Value, "10", true, 34);
            // Each keystroke rebuilds the full "chance(n)" text around the trimmed field value.
            n.TextChanged += (_, _) => Apply($"chance({(n.Text ?? "").Trim()})");
            return new Control[] { Word(I18n.T("v21.b.chance")), n, Word("%", null, false) };
        }
        // Two-character operators come before one-character ones, so "gold <= 5" splits as "gold",
        // "<=", "5". Quotes on the left and any comparison characters on the right are rejected,
        // so "a < b < c" falls through to the raw editor.
        var cmp = Regex.Match(text, @"^([^""<>=!]+?)\s*(<=|>=|==|!=|<|>)\s*([^<>=!]+)$");
        if (cmp.Success)
        {
            var a = Field(cmp.Groups[1].Value.Trim(), "a", true, 38);
            // `op` is reassigned by the picker below, and Put reads whichever operator was chosen
            // last.
            var op = cmp.Groups[2].Value;
            var b = Field(cmp.Groups[3].Value.Trim(), "b", true, 38);
            // Rebuilds the condition with single spaces around the operator, so "health<20" is
            // written back as "health < 20" after the first edit.
            void Put() => Apply($"{(a.Text ?? "").Trim()} {op} {(b.Text ?? "").Trim()}");
            a.TextChanged += (_, _) => Put(); b.TextChanged += (_, _) => Put();
            // Picker entries come from Compare, and the current operator decides the initial
            // selection.
            var pick = Pick(Compare.Select(x => (x.Op, I18n.T(x.Key))), op, v => { op = v; Put(); });
            return new Control[] { a, pick, b };
        }
        var box = Field(text, "health < 20");             // "-2 < 0", dice formulas
        // Whatever doesn't match, for example "a and b", is edited as one free-text condition.
        box.TextChanged += (_, _) => Apply(box.Text ?? "");
        return new Control[] { box };
    }

    /// <summary>The sentence of one block — its fields read inline in the row.</summary>
    private Control Line(XBlock b)
    {
        // One hue per kind drives the icon colour here and the card colours in View.
        var hue = Hue(b.Kind);
        // A WrapPanel lets long sentences break onto more lines within the canvas width.
        var row = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        // Every piece of the sentence gets the same spacing before being appended.
        void Add(Control c) { c.Margin = new Thickness(0, 2, 6, 2); row.Children.Add(c); }

        // The icon is drawn in the Ink shade so it stays readable on light themes.
        Add(UiHelpers.Icon(IconOf(b.Kind), 15, Ink(hue)));

        // Picks the sentence template by kind. A "for" is a counted repeat when it has a "from"
        // field, otherwise an each-loop over a source. Any other kind gets null.
        var template = b.Kind switch
        {
            "let" => "v21.b.let", "set" => "v21.b.set", "add" => "v21.b.add",
            "op" => "v21.b.op", "say" => "v21.b.say", "log" => "v21.b.log",
            "call" => "v21.b.call", "return" => "v21.b.return", "while" => "v21.b.while",
            "if" => "v21.b.if",
            "for" => b.F.ContainsKey("from") ? "v21.b.repeat" : "v21.b.each",
            "break" => "v21.b.break", "continue" => "v21.b.continue", "fn" => "v21.b.fn",
            _ => null,
        };
        if (template is null)                             // raw: its own text, editable
        {
            // Notes are edited as prose: proportional font, italic, with a hint. Other unknown
            // kinds are edited as monospaced code.
            var note = b.Kind == "note";
            Add(Word(I18n.T(note ? "v21.b.note" : "v21.b.raw"), Ink(hue)));
            // For both notes and raw blocks the "text" field holds the content.
            var box = Bind(b, "text", note ? I18n.T("v21.b.note.hint") : "code", !note);
            // A wider minimum than normal fields, since this box is the whole block.
            box.MinWidth = 220;
            if (note) box.FontStyle = FontStyle.Italic;
            Add(box);
            return row;
        }
        // Every {field} in the translated sentence becomes an inline editor, so word order follows
        // the translation.
        foreach (var (isField, text) in Format(template))
        {
            if (!isField) { Add(Word(text)); continue; }
            switch (text)
            {
                case "cond":
                    // The getter and setter wrap the block's "cond" field, so Condition stays
                    // independent of which object holds the text.
                    foreach (var c in Condition(() => b["cond"], v => b["cond"] = v)) Add(c);
                    break;
                case "op":
                    // Only -=, *= and /= are offered. Any other stored op shows as the first
                    // entry, as described in Pick.
                    Add(Pick(new[] { ("-=", I18n.T("v21.op.sub")), ("*=", I18n.T("v21.op.mul")), ("/=", I18n.T("v21.op.div")) },
                             b["op"], v => { b["op"] = v; Commit(false); }));
                    break;
                case "message":
                    // When PlainText is true the message is edited as prose in the "text" field.
                    // Otherwise it is a code expression in "expr".
                    Add(b.PlainText ? Bind(b, "text", I18n.T("v21.b.say.hint"), false)
                                    : Bind(b, "expr", "\"text\""));
                    break;
                default:
                    // Sample values shown in empty fields. Field names not listed get an empty
                    // watermark.
                    var watermark = text switch
                    {
                        "name" => "gold", "target" => "gold", "value" => "10", "var" => "i",
                        "from" => "1", "to" => "3", "source" => "items",
                        "expr" => "my_command()", "params" => "a, b", _ => "",
                    };
                    // The placeholder name from the template is used directly as the block's field
                    // key.
                    Add(Bind(b, text, watermark));
                    break;
            }
        }
        return row;
    }

    /// <summary>Grab handle + hover actions around a block's content.</summary>
    private Control Header(XBlock b, Control content, bool hat = false)
    {
        // Two bumps Scratch-style so the cue still reads against the bright
        // amber bar.
        var grip = new Border { Width = 16, Cursor = new Cursor(StandardCursorType.SizeAll), Background = Brushes.Transparent,
                                VerticalAlignment = VerticalAlignment.Stretch,
                Child = new TextBlock { Text = "⋮⋮", FontSize = 12, LetterSpacing = -3,
                                Foreground = hat ? new SolidColorBrush(Color.FromArgb(170, 255, 255, 255)) : UiHelpers.Res("Faint"),
                                VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center } };
        // Tooltip for the grip handle.
        ToolTip.SetTip(grip, I18n.T("v21.b.drag"));
        // The begin callback marks this block as the drag payload and clears any palette template,
        // so drop handlers treat it as a move.
        StartDrag(grip, () => { _dragBlock = b; DragTemplate = null; });

        // Hidden with Opacity rather than IsVisible, so the buttons keep their space and the row
        // doesn't shift on hover.
        var acts = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Opacity = 0,
                                    VerticalAlignment = VerticalAlignment.Center };
        // Each action is a small icon button. Hat caps get white icons, other blocks get muted
        // ones.
        Button Act(string icon, string tip, Action run)
        {
            var b2 = new Button { Classes = { "icon", "ghost" }, Width = 24, Height = 24, Padding = new Thickness(0),
                Content = UiHelpers.Icon(icon, 12, hat ? Brushes.White : UiHelpers.Res("Muted")) };
            ToolTip.SetTip(b2, I18n.T(tip));
            // The click is marked handled so it goes no further up the tree.
            b2.Click += (_, e) => { e.Handled = true; run(); };
            return b2;
        }
        // Hat caps get no up/down buttons.
        if (!hat)
        {
            // Moves one step up within the same list. Move does nothing at the top.
            acts.Children.Add(Act("M12 19V5 M5 12l7-7 7 7", "v21.b.up", () => Move(b, -1)));
            acts.Children.Add(Act("M6 9l6 6 6-6", "v21.b.down", () => Move(b, +1)));
        }
        // Hooks and piece uses have no copy button. Duplicate also refuses them.
        if (b.Kind is not ("hook" or "use")) acts.Children.Add(Act("M9 9h13v13H9z M5 15H4a2 2 0 0 1-2-2V4a2 2 0 0 1 2-2h9a2 2 0 0 1 2 2v1", "v21.b.copy", () => Duplicate(b)));
        // Every block and hat gets a delete button.
        acts.Children.Add(Act("M3 6h18 M19 6l-1 14a2 2 0 0 1-2 2H8a2 2 0 0 1-2-2L5 6 M10 11v6 M14 11v6 M9 6V4a1 1 0 0 1 1-1h4a1 1 0 0 1 1 1v2", "v21.b.delete", () => Delete(b)));

        // With LastChildFill, the grip docks left, the actions dock right, and the sentence takes
        // the remaining width because it is added last.
        var strip = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(grip, Dock.Left); DockPanel.SetDock(acts, Dock.Right);
        strip.Children.Add(grip); strip.Children.Add(acts); strip.Children.Add(content);
        // A transparent background, unlike none, makes the whole strip hit-testable, including the
        // gaps between controls.
        var outer = new Border { Background = Brushes.Transparent, Child = strip };
        outer.PointerEntered += (_, _) => acts.Opacity = 1;
        outer.PointerExited += (_, _) => acts.Opacity = 0;
        // Presses that start inside a text box or picker are left to that control. A press
        // anywhere else selects the block.
        outer.PointerPressed += (_, e) => { if (InField(e.Source)) return; Select(b); };
        return outer;
    }

    /// <summary>Controls keep their own clicks/drags; the block behind gets the rest.</summary>
    private static bool InField(object? source)
        => source is Visual v && (v is TextBox or ComboBox
               || v.FindAncestorOfType<TextBox>() is not null
               || v.FindAncestorOfType<ComboBox>() is not null);

    /// <summary>Turns a pointer drag on the handle into a block drag once it has moved a few pixels.</summary>
    internal static void StartDrag(Control handle, Action begin)
    {
        // Press position. Null means no drag is pending.
        Point? down = null;
        handle.PointerPressed += (_, e) =>
        {
            // Only a left-button press arms the drag.
            if (e.GetCurrentPoint(handle).Properties.IsLeftButtonPressed) down = e.GetPosition(handle);
        };
        // Releasing before the threshold cancels, so an ordinary click never starts a drag.
        handle.PointerReleased += (_, _) => down = null;
        // Async because DoDragDrop is awaited while the drag runs.
        handle.PointerMoved += async (_, e) =>
        {
            // Requires both an armed press and a still-held left button.
            if (down is not { } start || !e.GetCurrentPoint(handle).Properties.IsLeftButtonPressed) return;
            var at = e.GetPosition(handle);
            // Uses Manhattan distance. For example, moving 2 px right and 1 px down sums to 3,
            // which is under 4, so it is still treated as a click.
            if (Math.Abs(at.X - start.X) + Math.Abs(at.Y - start.Y) < 4) return;
            // Disarmed first, so move events that arrive during the drag can't start a second one.
            down = null;
            // Runs before DoDragDrop so the static payload is set before any DragOver handler asks
            // Accepts.
            begin();
            var data = new DataObject();
            // The data object only carries the format marker. The actual block or template is in
            // the static fields.
            data.Set(DragFormat, "block");
            try
            {
                // Both effects are offered, but Slot only ever answers Move or None.
                await DragDrop.DoDragDrop(e, data, DragDropEffects.Copy | DragDropEffects.Move);
            }
            finally
            {
                // Cleared whether the drag dropped, was cancelled or threw, so a later drag never
                // sees stale payload.
                DragTemplate = null;
                _dragBlock = null;
            }
        };
    }

    /// <summary>One block as displayed — body blocks and hats share it.</summary>
    private Control View(XBlock b)
    {
        // Hue of the block kind, shared by the tint, border, band and arm rail.
        var hue = Hue(b.Kind);
        // Hidden until Mark writes a problem into it.
        var error = new TextBlock { FontSize = 12, Foreground = UiHelpers.Res("Bad"),
                                    TextWrapping = TextWrapping.Wrap, IsVisible = false,
                                    Margin = new Thickness(22, 2, 8, 4) };

        // Filled by one of the two layouts below and then styled the same way.
        Border card;
        // Containers take a C shape: header row, body arm, then a head and arm for each elif, then
        // an else head and arm.
        if (b.Kind is "if" or "while" or "for")
        {
            var stack = new StackPanel
            {
                // The box over its C, not a row beside it.
                Children =
                {
                    new Border { Padding = new Thickness(4, 5, 6, 5), Child = Header(b, Line(b)) },
                    Arm(b.Body, hue),
                },
            };
            // Each elif head gets its own condition editor bound to `branch.Cond`, laid out like
            // the main header but without a grip or actions.
            foreach (var branch in b.Elifs)
            {
                var head = new WrapPanel { Children = {
                    new Border { Width = 16 },
                    UiHelpers.Icon("M16 3h5v5 M4 20 21 3 M21 16v5h-5 M15 15l6 6 M4 4l5 5", 14, Ink(hue)),
                    Word($" {I18n.T("v21.b.elif")} "),
                }};
                // These controls are placed straight into the head, so they get the same margin
                // that Line's Add applies.
                foreach (var c in Condition(() => branch.Cond, v => branch.Cond = v))
                { c.Margin = new Thickness(0, 2, 6, 2); head.Children.Add(c); }
                stack.Children.Add(new Border { Padding = new Thickness(4, 3, 6, 3), Child = head });
                stack.Children.Add(Arm(branch.Body, hue));
            }
            // An else arm appears only when the Else list exists, even if it is empty, in which
            // case it shows the empty placeholder.
            if (b.Else is { } els)
            {
                stack.Children.Add(new Border { Padding = new Thickness(20, 4, 6, 4),
                    Child = UiHelpers.Row(6, UiHelpers.Icon("M16 3h5v5 M4 20 21 3 M21 16v5h-5 M15 15l6 6 M4 4l5 5", 14, Ink(hue)), Word(I18n.T("v21.b.else"))) });
                stack.Children.Add(Arm(els, hue));
            }
            // The error line sits below all arms in a container.
            stack.Children.Add(error);
            stack.Children.Add(new Border { Height = 10 });   // the bottom cap of the C
            // The card has no padding, so arms reach the edges.
            card = new Border { Child = stack };
        }
        else
        {
            // Non-container blocks are just the header row with the error line under it.
            card = new Border { Padding = new Thickness(4, 5, 6, 5),
                Child = new StackPanel { Children = { Header(b, Line(b)), error } } };
        }
        // The Blockly look on a dark paper: tinted body, full-colour edge, a
        // band down the left side.
        card.CornerRadius = new CornerRadius(9);
        // Light and dark themes use slightly different tint alphas.
        card.Background = Fill(hue, Look.IsLight ? (byte)34 : (byte)38);
        // Alpha 112 must match Highlight's unselected, error-free border, or deselecting a block
        // would change its look.
        card.BorderBrush = Fill(hue, 112);
        card.BorderThickness = new Thickness(1);
        card.HorizontalAlignment = HorizontalAlignment.Stretch;

        // Not hit-testable, so presses on the band reach the card underneath.
        var band = new Border { Width = 4, CornerRadius = new CornerRadius(9, 0, 0, 9),
                                Background = Solid(hue), HorizontalAlignment = HorizontalAlignment.Left,
                                IsHitTestVisible = false };
        // A Panel stacks the band on top of the card's left edge.
        var blockView = new Panel { Children = { card, band } };
        // Registered by block reference so Select, Mark and Reveal can find this card without
        // walking the tree.
        _views[b] = (card, error);
        // Reapplies the selection border on blocks rebuilt by Render.
        if (b == _selected) Highlight(b, true);
        return blockView;
    }

    /// <summary>
    /// Builds a nested list under a container or hat, with a tinted rail on the left.
    /// </summary>
    private Control Arm(List<XBlock> list, string hue)
    {
        // A fixed 14 px rail column beside a column for the list.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("14,*"), Margin = new Thickness(4, 0, 8, 0) };
        // The rail border is placed in column 0 by default.
        grid.Children.Add(new Border { Background = Fill(hue, 85), CornerRadius = new CornerRadius(3), Margin = new Thickness(4, 0, 6, 0) });
        // Recursion happens here: List calls View, View calls Arm for containers, and Arm calls
        // List again.
        var body = List(list);
        Grid.SetColumn(body, 1);
        grid.Children.Add(body);
        return grid;
    }

    private StackPanel List(List<XBlock> list)
    {
        // Slots and blocks alternate in one vertical stack.
        var stack = new StackPanel();
        for (var i = 0; i < list.Count; i++)
        {
            // Slot i sits before block i. For a list [A,B] the stack is Slot0, A, Slot1, B, Slot2.
            stack.Children.Add(Slot(list, i));
            stack.Children.Add(View(list[i]));
        }
        // The end of each list is a line under its blocks.
        stack.Children.Add(Slot(list, list.Count, list.Count == 0));
        // An empty list produces a single large placeholder slot at index 0.
        return stack;
    }

    private Control Slot(List<XBlock> list, int index, bool empty = false)
    {
        // Lit only when the cursor names this exact list object and this exact index.
        var on = _cursor is { List: var l, Index: var at } && ReferenceEquals(l, list) && at == index;
        // Thin line shown when this slot is the cursor or a valid drop target.
        var line = new Border { Height = 3, CornerRadius = new CornerRadius(2),
                                Background = on ? HubLook.Premium() : Brushes.Transparent,
                                VerticalAlignment = VerticalAlignment.Center,
                                Margin = new Thickness(6, 0) };
        // Normal gaps show only the line.
        Control body = line;
        // Empty lists get a taller dashed-style box instead, whose text differs for the mod's top
        // list.
        if (empty)
        {
            body = new Border
            {
                Height = 34, CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 2),
                BorderThickness = new Thickness(1), BorderBrush = on ? HubLook.Premium() : UiHelpers.Res("Faint"),
                Background = on ? Fill("#F5B94A", 24) : Brushes.Transparent,
                Child = UiHelpers.Text(ReferenceEquals(list, _doc.Items) ? I18n.T("v21.b.emptyTop") : I18n.T("v21.b.empty"), "small muted"),
            };
            ((Border)body).Child!.HorizontalAlignment = HorizontalAlignment.Center;
            ((Border)body).Child!.VerticalAlignment = VerticalAlignment.Center;
        }
        // A 10 px tall hit zone for normal gaps, and 38 px around the placeholder.
        var drop = new Border { MinHeight = empty ? 38 : 10, Background = Brushes.Transparent, Child = body,
                                Cursor = new Cursor(StandardCursorType.Hand) };
        // Drops are only received where AllowDrop is set.
        DragDrop.SetAllowDrop(drop, true);
        // Answers Move only when the drag carries DragFormat and Accepts allows the kind here.
        // Otherwise it refuses and nothing lights up.
        drop.AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            e.DragEffects = e.Data.Contains(DragFormat) && Accepts(list, DragTemplate, _dragBlock)
                                ? DragDropEffects.Move : DragDropEffects.None;
            if (e.DragEffects != DragDropEffects.None)
            {
                if (body is Border bd && empty) bd.BorderBrush = HubLook.Premium();
                else line.Background = HubLook.Premium();
            }
        }, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
        // Restores the idle look. The line stays lit if this slot is the cursor.
        drop.AddHandler(DragDrop.DragLeaveEvent, (_, _) =>
        {
            if (body is Border bd && empty) bd.BorderBrush = UiHelpers.Res("Faint");
            else if (!on) line.Background = Brushes.Transparent;
        }, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
        // Drops without the block format are ignored.
        drop.AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            if (!e.Data.Contains(DragFormat)) return;
            // The statics are captured now because StartDrag clears them when DoDragDrop returns,
            // which can happen before the posted callback runs.
            var moving = _dragBlock; var template = DragTemplate;
            // (Re)building during DoDragDrop aborts it — dock on release.
            Dispatcher.UIThread.Post(() => Drop(list, index, template, moving));
        }, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
        // Clicking a gap makes it the insertion point and clears the selection.
        drop.PointerPressed += (_, _) =>
        {
            _cursor = (list, index); _selected = null;
            Render();                                     // cursor out, selection dim
        };
        return drop;
    }

    /// <summary>The mod's top takes variables, notes, hooks and functions; any other list takes the body blocks.</summary>
    private bool Accepts(List<XBlock> list, string? template, XBlock? moving)
    {
        // Kind comes from the moving block, else from the template's block. "hook:" and "piece:"
        // ids have no template, so their kind is null.
        var kind = moving?.Kind ?? (template is null ? null : Template(template)?.Kind);
        // With no kind, only hook and piece ids are allowed. Any other unknown id is refused
        // everywhere.
        if (kind is null) return template?.StartsWith("hook:") == true || template?.StartsWith("piece:") == true;
        if (moving is not null && Inside(moving, list)) return false;    // never inside itself
        // For example, a "say" dragged to the top list is refused, and an "fn" dragged into a hook
        // body is refused.
        return ReferenceEquals(list, _doc.Items)
            ? kind is "let" or "note" or "raw" or "hook" or "fn"         // comments sit loose
            : kind is not ("hook" or "fn" or "use" or "native");
    }

    /// <summary>Inside its own body — including an if's elif/else arms, which are
    /// lists too but aren't in Body.</summary>
    private static bool Inside(XBlock b, List<XBlock> list)
        => ReferenceEquals(b.Body, list) || b.Elifs.Any(e => ReferenceEquals(e.Body, list))
           || ReferenceEquals(b.Else, list)
           || b.Body.Concat(b.Elifs.SelectMany(e => e.Body)).Concat(b.Else ?? new()).Any(c => Inside(c, list));

    /// <summary>
    /// Runs after the drag has ended, either as a move of an existing block or as placement of a
    /// new one.
    /// </summary>
    private void Drop(List<XBlock> list, int index, string? template, XBlock? moving)
    {
        if (moving is not null)                           // a block being moved
        {
            // Checked again because the doc may have changed between the drag-over and this posted
            // call.
            if (!Accepts(list, null, moving)) return;
            // If no list in the doc holds the block, nothing happens.
            var owner = _doc.Owner(moving); if (owner is null) return;
            // The original position is needed to correct the index below.
            var from = owner.IndexOf(moving);
            owner.RemoveAt(from);
            // Example: in [A,B,C], dragging A to slot 3 removes it, leaving [B,C], and index
            // becomes 2, so the result is [B,C,A].
            if (ReferenceEquals(owner, list) && from < index) index--;   // dropping below a lifted block
            // Clamping keeps the insert in range even if the index no longer fits the list.
            list.Insert(Math.Clamp(index, 0, list.Count), moving);
            // The moved block is selected, and the next insert goes right after it.
            _selected = moving; _cursor = (list, list.IndexOf(moving) + 1);
            // Rebuild, because the tree shape changed.
            Commit(true);
        }
        else if (template is not null) Place(template, (list, index));
    }

    // --- palette -------------------------------------------------------

    /// <summary>Fresh blocks for the palette and the clicks that extend a script.</summary>
    internal static XBlock? Template(string id) => id switch
    {
        "say" => XBlock.New("say", ("text", I18n.T("v21.t.say"))),
        "log" => XBlock.New("log", ("text", "debug: {gold}")),
        "set" => XBlock.New("set", ("target", "gold"), ("value", "100")),
        "add" => XBlock.New("add", ("target", "gold"), ("value", "10")),
        "op" => XBlock.New("op", ("target", "enemy_damage"), ("op", "*="), ("value", "2")),
        "let" => XBlock.New("let", ("name", "bonus"), ("value", "50")),
        "if" => XBlock.New("if", ("cond", "health < 20")),
        "ifelse" => new Func<XBlock>(() => { var b = XBlock.New("if", ("cond", "gold > 100")); b.Else = new(); return b; })(),
        "chance" => XBlock.New("if", ("cond", "chance(10)")),
        "repeat" => XBlock.New("for", ("var", "i"), ("from", "1"), ("to", "3")),
        "while" => XBlock.New("while", ("cond", "gold < 100")),
        "each" => XBlock.New("for", ("var", "item"), ("source", "[1, 2, 3]")),
        "fn" => XBlock.New("fn", ("name", "my_command"), ("params", "")),
        "call" => XBlock.New("call", ("expr", "my_command()")),
        "return" => XBlock.New("return", ("value", "")),
        "break" => XBlock.New("break"),
        "continue" => XBlock.New("continue"),
        "note" => XBlock.New("note", ("text", I18n.T("v21.t.note"))),
        _ => null,
    };

    /// <summary>Inside the selected script (after it), else at the last
    /// click, else inside the first hook — and the added block is
    /// selected, so the next click lands after <i>it</i>: a script is a
    /// sequence of clicks.</summary>
    public void Insert(string template)
    {
        // Hook and piece ids ignore the cursor. Place sends them to AddHook or AddPiece.
        if (template.StartsWith("hook:") || template.StartsWith("piece:")) { Place(template, default); return; }
        // Unknown ids are dropped silently.
        if (Template(template) is null) return;
        // Priority order: the cursor, if its list is still in this doc; else right after the
        // selected block; else no position.
        var at = _cursor is { } c && Valid(c.List) ? c
               : _selected is { } sel && _doc.Owner(sel) is { } owner
                 ? ((List<XBlock> List, int Index)?)(owner, owner.IndexOf(sel) + 1) : default;
        // If that list refuses this kind, for example an "fn" inside a hook body, the position is
        // dropped and Place picks the default.
        if (at is { } p && !Accepts(p.List, template, null)) at = null;
        // Place handles a null position by using the first hook.
        Place(template, at);
    }

    /// <summary>
    /// True for the top list and for any body, else or elif list of a block from `_doc.All()`.
    /// Lists from a replaced doc fail this check.
    /// </summary>
    private bool Valid(List<XBlock> list)
        => ReferenceEquals(list, _doc.Items)
           || _doc.All().Any(b => ReferenceEquals(b.Body, list) || ReferenceEquals(b.Else, list)
                                  || b.Elifs.Any(e => ReferenceEquals(e.Body, list)));

    private void Place(string template, (List<XBlock> List, int Index)? at)
    {
        // Strips the 5-character "hook:" prefix to get the event name.
        if (template.StartsWith("hook:")) { AddHook(template[5..]); return; }
        // Strips the 6-character "piece:" prefix to get the piece name.
        if (template.StartsWith("piece:")) { AddPiece(template[6..]); return; }
        // Insert has already filtered out unknown ids, and the ids passed in from Drop and More
        // come from the palette.
        var b = Template(template)!;
        if (b.Kind == "fn")                               // functions live beside the mod
        {
            // Searches for a free function name, starting at suffix 2.
            var name = "my_command"; var n = 2;
            while (_doc.Items.Any(x => x.Kind == "fn" && x["name"] == name)) name = $"my_command_{n++}";
            // Functions are always appended to the top list, whatever position was given.
            b["name"] = name; _doc.Items.Add(b);
        }
        else
        {
            // Nowhere newer to go — the first hook, else a fresh start hook.
            if (at is null)
            {
                // With no position, the first hook in doc order is used. If there is none, a hook
                // for FirstEvent is created.
                var hook = _doc.Items.FirstOrDefault(x => x.Kind == "hook") ?? _doc.AddHook(FirstEvent);
                // The block goes to the end of that hook's body.
                at = (hook.Body, hook.Body.Count);
            }
            var (list, i) = at.Value;
            // Clamping protects against an index beyond the list's current length.
            list.Insert(Math.Clamp(i, 0, list.Count), b);
        }
        // The new block becomes the selection, so the next click continues from it.
        _selected = b;
        // A container afterwards fills first (a repeat wants work inside it);
        // anything else continues the script the block just joined.
        _cursor = b.Container ? (b.Body, 0) : _doc.Owner(b) is { } owner ? (owner, owner.IndexOf(b) + 1) : null;
        // The rebuild must happen before Reveal, because the new block's view only exists after
        // Render.
        Commit(true);
        // Scrolls the new block into view after layout.
        Reveal(b);
    }

    public void AddHook(string ev)
    {
        // Reuses the existing hook for this event, so there is at most one hook per event.
        var h = _doc.Hook(ev) ?? _doc.AddHook(ev);
        // The next palette click lands at the end of this hook's body.
        _selected = h; _cursor = (h.Body, h.Body.Count);
        // Rebuild so the new hat appears and More drops this event's stamp.
        Commit(true);
        Reveal(h);
    }

    /// <summary>Stand a piece on the shelf.</summary>
    public void AddPiece(string name)
    {
        // Matches through Same, so different spellings of one piece count as the same use.
        var existing = _doc.Items.FirstOrDefault(x => x.Kind == "use" && Same(x["name"], name));
        if (existing is not null)
        {
            // Only the selection changes, so the view is re-rendered without a Commit or any write
            // to the script.
            _selected = existing; Render(); Reveal(existing);
            return;
        }
        // A new use starts with an empty settings string.
        var use = XBlock.New("use", ("name", name), ("settings", ""));
        // After the last `use` so the shelf grows by reading order; a fresh
        // mod's first use lands above hooks and code.
        var last = _doc.Items.FindLastIndex(x => x.Kind == "use");
        // Finds where hats start, so a first use can go above them.
        var first = _doc.Items.FindIndex(x => x.Kind is "hook" or "fn" or "native");
        // Example: [let, hook] with no use inserts at 1, before the hook. [use, hook] inserts at
        // 1, after the existing use. With neither, it goes at the end.
        _doc.Items.Insert(last >= 0 ? last + 1 : first >= 0 ? first : _doc.Items.Count, use);
        _selected = use; Commit(true);
        // A toast confirms the addition, if a main window exists.
        MainWindow.Current?.Toast(I18n.T("v21.piece.added", ("name", name)), false);
    }

    private static bool Same(string? a, string? b)
    {
        // An exact case-insensitive name match is enough.
        if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return true;
        var pa = Pieces.Find(a); var pb = Pieces.Find(b);    // "Double gold" == double-gold
        // Otherwise both names must resolve to pieces with the same Name. Two unknown names never
        // match.
        return pa is not null && pb is not null && pa.Name == pb.Name;
    }

    /// <summary>Scroll a freshly built block into view, so new work isn't
    /// left off-screen below.</summary>
    private void Reveal(XBlock b)
        => Dispatcher.UIThread.Post(() =>
        {
            // Background priority runs this after pending layout. Blocks not in `_views` are
            // skipped.
            if (_views.TryGetValue(b, out var v)) v.Border.BringIntoView();
        }, DispatcherPriority.Background);

    // --- selection & editing ------------------------------------------

    private void Select(XBlock b)
    {
        // Only borders are restyled, with no rebuild, so open editors stay intact.
        var prev = _selected;
        // The previously selected block loses its outline before the new one gets it.
        if (prev is not null && prev != b) Highlight(prev, false);
        // Updates the field and the new block's border together.
        _selected = b; Highlight(b, true);
        // Clicking a block makes its script the insertion point, right after it.
        if (_doc.Owner(b) is { } owner) _cursor = (owner, owner.IndexOf(b) + 1);
        // Focus moves to the canvas so Delete, Ctrl+D and Alt+arrows reach OnKey.
        Focus();
    }

    private void Highlight(XBlock b, bool on)
    {
        // Blocks without a rendered view are ignored.
        if (!_views.TryGetValue(b, out var v)) return;
        // The selection outline contrasts with the theme. Unselected blocks show red while an
        // error is visible, otherwise the default border with alpha 112 from View.
        v.Border.BorderBrush = on ? (Look.IsLight ? Brushes.Black : Brushes.White)
                                  : v.Error.IsVisible ? UiHelpers.Res("Bad") : Fill(Hue(b.Kind), 112);
        // The selected outline is thicker, 1.5 instead of 1.
        v.Border.BorderThickness = new Thickness(on ? 1.5 : 1);
    }

    private void Move(XBlock b, int by)
    {
        // Blocks that no list holds are ignored.
        var list = _doc.Owner(b); if (list is null) return;
        // Swaps with a neighbour in the same list only. Moving across lists needs a drag.
        var i = list.IndexOf(b); var j = i + by;
        // Out of range at either end of the list, so nothing happens.
        if (j < 0 || j >= list.Count) return;
        (list[i], list[j]) = (list[j], list[i]);
        // Rebuild so the new order appears, keeping the moved block selected.
        _selected = b; Commit(true);
    }

    private void Duplicate(XBlock b)
    {
        var list = _doc.Owner(b); if (list is null || b.Kind is "hook" or "use") return;   // one hook per event, one use per piece
        // The copy is flagged Dirty and inserted as a separate block.
        var copy = b.Clone(); copy.Dirty = true;
        // Function copies get a "_2" suffix, for example my_command becomes my_command_2.
        if (copy.Kind == "fn") copy["name"] = b["name"] + "_2";
        // The copy goes directly after the original.
        list.Insert(list.IndexOf(b) + 1, copy);
        _selected = copy; Commit(true);
    }

    private void Delete(XBlock b)
    {
        // Blocks that no list holds are ignored.
        var list = _doc.Owner(b); if (list is null) return;
        var i = list.IndexOf(b); list.Remove(b);
        // The selection passes to the block that took the deleted one's place, else the one above.
        // Deleting B from [A,B,C] selects C. Deleting C from [A,B,C] selects B.
        _selected = i < list.Count ? list[i] : i > 0 ? list[i - 1] : null;
        // The cursor sits at the gap the block left behind.
        _cursor = (list, Math.Min(i, list.Count));
        Commit(true);
    }

    private void OnKey(object? sender, KeyEventArgs e)
    {
        // A focused text field owns its editing keys.
        if (e.Source is TextBox || e.Handled) return;
        // Ctrl is read once for the Ctrl+D and Ctrl+Z/Y checks.
        var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        // Editing keys apply only while a block is selected.
        if (_selected is { } b)
        {
            if (e.Key is Key.Delete or Key.Back && !InField(e.Source)) { Delete(b); e.Handled = true; return; }   // a picker keeps its keys
            // Ctrl+D copies the selected block. Duplicate refuses hooks and uses.
            if (ctrl && e.Key == Key.D) { Duplicate(b); e.Handled = true; return; }
            // Alt+Up and Alt+Down move the block one step in its list.
            if (e.KeyModifiers.HasFlag(KeyModifiers.Alt) && e.Key is Key.Up or Key.Down)
            { Move(b, e.Key == Key.Up ? -1 : 1); e.Handled = true; return; }
        }
        // Works with or without a selection. Y, or Z with Shift, means redo. Refresh then reparses
        // only if the text actually changed.
        if (ctrl && e.Key is Key.Z or Key.Y) { Undo?.Invoke(e.Key == Key.Y || e.KeyModifiers.HasFlag(KeyModifiers.Shift)); Refresh(); e.Handled = true; }
    }

    // --- squiggles -----------------------------------------------------

    public void Mark(IEnumerable<(int Line, string Text, bool Warning)> issues)
    {
        // Clears every error line and resets borders first, so marks from an earlier call don't
        // linger.
        foreach (var (b, (border, error)) in _views) { error.IsVisible = false; Highlight(b, b == _selected); }
        // Lines of 0 or less are skipped. Sorting on Warning puts errors first, so an error claims
        // a block's single error line before any warning.
        foreach (var (line, text, warning) in issues.Where(i => i.Line > 0).OrderBy(i => i.Warning))
        {
            // A block that is already showing a message keeps the first one.
            if (_doc.At(line) is not { } b || !_views.TryGetValue(b, out var v) || v.Error.IsVisible) continue;
            // The message gets a prefix marking it as a warning or an error.
            v.Error.Text = (warning ? "⚠ " : "✕ ") + text;
            v.Error.Foreground = warning ? UiHelpers.Res("Warn") : UiHelpers.Res("Bad");
            v.Error.IsVisible = true;
            // Only errors turn the border red, and never on the selected block, whose selection
            // outline wins.
            if (!warning && b != _selected) v.Border.BorderBrush = UiHelpers.Res("Bad");
        }
    }

    // --- the whole canvas ----------------------------------------------

    private void Render()
    {
        // Cleared first, so stale blocks from the old tree can't be restyled.
        _views.Clear();
        var root = new StackPanel { Spacing = 18, Margin = new Thickness(28, 22, 28, 40),
                                    MaxWidth = 980, HorizontalAlignment = HorizontalAlignment.Left };

        // A broken script shows only the error card. `_views` stays empty, so Mark has nothing to
        // mark.
        if (_doc.Error is { } bad) { root.Children.Add(Broken(bad)); _scroll.Content = root; return; }

        // Header line with the block and piece counts.
        root.Children.Add(Top());
        // The piece shelf always comes right after the header.
        root.Children.Add(Shelf());

        // Top-level blocks that are not hats or uses get their own panel, and the panel is left
        // out when there are none.
        if (_doc.Items.Where(b => b.Kind is not ("hook" or "fn" or "native" or "use")).ToList() is { Count: > 0 } loose)
            root.Children.Add(Stack(I18n.T("v21.b.vars"), "#FF8C42", "M16.5 9.4l-9-5.19 M21 16V8a2 2 0 0 0-1-1.73l-7-4a2 2 0 0 0-2 0l-7 4A2 2 0 0 0 3 8v8a2 2 0 0 0 1 1.73l7 4a2 2 0 0 0 2 0l7-4A2 2 0 0 0 21 16z M3.27 6.96L12 12.01l8.73-5.05 M12 22.08V12", TopList()));

        // Hats render in document order.
        var hooks = _doc.Items.Where(b => b.Kind is "hook" or "fn" or "native").ToList();
        // With no hats at all, the Start() content is shown instead.
        if (hooks.Count == 0) root.Children.Add(Start());

        foreach (var h in hooks) root.Children.Add(Hat(h));

        // Stamps for unused hooks and a new-function button always close the canvas.
        root.Children.Add(More());
        // Replacing the scroll content swaps the whole tree in one step.
        _scroll.Content = root;
    }

    private Control Broken(string error)
    {
        // The error text is turned into a display message, tagged with the failing line.
        var reason = CreatorPage.LxMsg(new Diag(_doc.ErrorLine, error, false));
        return new Border { Classes = { "card" }, Padding = new Thickness(22, 18), MaxWidth = 620,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = UiHelpers.Col(10,
                UiHelpers.Row(10, UiHelpers.Icon("M10.29 3.86L1.82 18a2 2 0 0 0 1.71 3h16.94a2 2 0 0 0 1.71-3L13.71 3.86a2 2 0 0 0-3.42 0z M12 9v4 M12 17h.01", 18, UiHelpers.Res("Warn")), UiHelpers.Text(I18n.T("v21.b.broken"), "h3")),
                UiHelpers.Text(I18n.T("v21.b.broken.text", ("line", _doc.ErrorLine), ("error", reason)), "muted", wrap: true),
                UiHelpers.Button(I18n.T("v21.view.code"), _showCode, "primary", "M16 18l6-6-6-6 M8 6l-6 6 6 6"))
        };
    }

    private Control Top()
    {
        // Counts every block from `_doc.All()` except hooks, functions and uses.
        var count = _doc.All().Count(b => b.Kind is not ("hook" or "fn" or "use"));
        var chips = UiHelpers.Row(8,
            Chip("M3 3h7v7H3z M14 3h7v7h-7z M3 14h7v7H3z M14 14h7v7h-7z", I18n.T("v21.b.count", ("n", count))),
            Chip("M16.5 9.4l-9-5.19 M21 16V8a2 2 0 0 0-1-1.73l-7-4a2 2 0 0 0-2 0l-7 4A2 2 0 0 0 3 8v8a2 2 0 0 0 1 1.73l7 4a2 2 0 0 0 2 0l7-4A2 2 0 0 0 21 16z M3.27 6.96L12 12.01l8.73-5.05 M12 22.08V12", I18n.T("v21.b.pieces", ("n", _doc.Items.Count(x => x.Kind == "use")))));
        var lead = UiHelpers.Text(I18n.T("v21.b.lead"), "small muted", wrap: true);
        lead.VerticalAlignment = VerticalAlignment.Center;
        // The chips dock right, and the lead text fills the rest.
        DockPanel.SetDock(chips, Dock.Right);
        chips.Margin = new Thickness(16, 0, 0, 0);
        return new DockPanel { Children = { chips, lead } };
    }

    /// <summary>
    /// A small rounded label with an icon and monospaced text.
    /// </summary>
    private static Control Chip(string icon, string text)
        => new Border { BorderBrush = HubLook.Edge, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(9, 3), Background = HubLook.Raised,
            Child = UiHelpers.Row(6, UiHelpers.Icon(icon, 12, UiHelpers.Res("Muted")), HubLook.MonoText(text, 11, UiHelpers.Res("Text"))) };

    /// <summary>
    /// A titled panel with a shadow, used for the loose-block group and for native hats.
    /// </summary>
    private static Control Stack(string title, string hue, string icon, Control body)
        => new Border { Background = HubLook.Panel, BorderBrush = HubLook.Edge, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 10, 12, 8),
            BoxShadow = new BoxShadows(new BoxShadow { OffsetY = 6, Blur = 22, Color = Color.FromArgb(Look.IsLight ? (byte)18 : (byte)60, 0, 0, 0) }),
            Child = UiHelpers.Col(6, UiHelpers.Row(8, UiHelpers.Icon(icon, 14, Ink(hue)), HubLook.Eyebrow(title, Ink(hue))), body) };

    /// <summary>Loose var-sets directly under stack — children of the top level.</summary>
    private Control TopList()
    {
        // Slots here use real indices into `_doc.Items`, so a drop lands at the right place among
        // the hats and uses.
        var stack = new StackPanel();
        var list = _doc.Items;
        // The cursor line belongs under the last loose block, not under the hooks.
        int lastIndex = -1;
        // Hats and uses are skipped, but their indices still count.
        for (var i = 0; i < list.Count; i++)
        {
            if (list[i].Kind is "hook" or "fn" or "native" or "use") continue;
            stack.Children.Add(Slot(list, i));
            stack.Children.Add(View(list[i]));
            lastIndex = i;
        }
        // The last slot sits right after the last loose block. For [use, let, hook] the slots are
        // at 1 and 2, so a drop lands before the hook.
        stack.Children.Add(Slot(list, lastIndex + 1));
        return stack;
    }

    /// <summary>A hook or function — a coloured cap over its body. Raw code
    /// block gets fields too: name + params for fn, the wrapped source for native.</summary>
    private Control Hat(XBlock h)
    {
        // Native blocks get one multi-line source box, with no grip, actions or arm.
        if (h.Kind == "native")
        {
            var raw = Field(h["text"], "", min: 300);
            raw.AcceptsReturn = true; raw.CornerRadius = new CornerRadius(6);
            // Skips text set while building. Commit without rebuilding so typing isn't
            // interrupted.
            raw.TextChanged += (_, _) => { if (raw.Text != h["text"]) { h["text"] = raw.Text ?? ""; Commit(false); } };
            // The title shows the block's language, normalized when ModxDoc recognizes it and raw
            // otherwise.
            var nativeBlock = Stack(I18n.T("v21.b.native", ("lang", XStudio.Lang(ModxDoc.NormalizeLang(h["lang"]) ?? h["lang"]))),
                "#6B7385", "M12 2L2 7l10 5 10-5-10-5z M2 17l10 5 10-5 M2 12l10 5 10-5", raw);
            // Registers controls that are never added to the tree, so lookups find an entry but
            // nothing visible changes.
            _views[h] = (new Border(), new TextBlock());
            return nativeBlock;
        }
        var hue = Hue(h.Kind);
        var row = new WrapPanel();
        void Add(Control c) { c.Margin = new Thickness(0, 2, 8, 2); row.Children.Add(c); }
        // Hooks and functions get different white icons on the cap.
        Add(UiHelpers.Icon(h.Kind == "hook" ? "M13 2L3 14h9l-1 8 10-12h-9l1-8z" : "M16 18l6-6-6-6 M8 6l-6 6 6 6", 17, Brushes.White));
        if (h.Kind == "hook")
        {
            Add(new TextBlock { Text = I18n.T("v21.b.when"), FontSize = 15, FontWeight = FontWeight.Bold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center });
            // Read once for the whole picker.
            var events = _events();
            // Every known event is listed in EventOrder order. Events missing from EventOrder get
            // index -1 and sort first. Events the host doesn't report get a "none" note.
            Add(Pick(ModxDoc.Events.OrderBy(e => Array.IndexOf(EventOrder, e))
                                .Select(e => (e, I18n.T("v21.ev." + e) + (events.Contains(e) ? "" : "  ·  " + I18n.T("v21.ev.none")))),
                          h["event"], v => { h["event"] = v; Commit(true); }));
        }
        else
        {
            Add(new TextBlock { Text = I18n.T("v21.b.fnTitle"), FontSize = 15, FontWeight = FontWeight.Bold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center });
            // Name and params are bound text fields that commit without rebuilding.
            Add(Bind(h, "name", "my_command"));
            Add(new TextBlock { Text = "(", FontSize = 15, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center });
            Add(Bind(h, "params", "a, b"));
            Add(new TextBlock { Text = ")", FontSize = 15, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center });
        }
        var c = C(hue);
        // The cap's gradient darkens the hue by 18% at the top-left and 42% at the bottom-right.
        var cap = new Border { CornerRadius = new CornerRadius(12, 12, 4, 4), Padding = new Thickness(8, 8, 8, 8),
            Background = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops = { new GradientStop(Look.Mix(c, Colors.Black, 0.18), 0),
                                  new GradientStop(Look.Mix(c, Colors.Black, 0.42), 1) } },
            Child = Header(h, row, hat: true) };
        // The hat's error line, shown between the cap and the body.
        var error = new TextBlock { FontSize = 12, Foreground = UiHelpers.Res("Bad"), TextWrapping = TextWrapping.Wrap,
                                    IsVisible = false, Margin = new Thickness(12, 4, 8, 0) };
        // A hat is real code: the arm under it is where its body goes.
        var wrap = new Border { Background = HubLook.Panel, BorderBrush = Fill(hue, 96), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), BoxShadow = new BoxShadows(new BoxShadow { OffsetY = 8, Blur = 26, Color = Color.FromArgb(Look.IsLight ? (byte)22 : (byte)70, 0, 0, 0) }),
            Child = UiHelpers.Col(0, cap, error, new Border
            {
                Padding = new Thickness(4, 6, 4, 8),
                Child = Arm(h.Body, hue),
            })
        };
        // The whole hat frame is what Highlight outlines and Reveal scrolls to.
        _views[h] = (wrap, error);
        // Reapplies the selection outline after a rebuild.
        if (h == _selected) Highlight(h, true);
        return wrap;
    }

    /// <summary>The hooks not yet written, as one-click stamps, plus a new function.</summary>
    private Control More()
    {
        var row = new WrapPanel();
        // Events that already have a hook.
        var used = _doc.Items.Where(x => x.Kind == "hook").Select(x => x["event"]).ToHashSet();
        // Offers only events that are in EventOrder, reported by the host, and not yet used.
        foreach (var ev in EventOrder.Where(e => _events().Contains(e) && !used.Contains(e)))
        {
            // Each stamp calls AddHook for its event.
            var b = UiHelpers.Button(I18n.T("v21.b.when") + " " + I18n.T("v21.ev." + ev), () => AddHook(ev), "ghost", "M12 5v14 M5 12h14");
            b.Margin = new Thickness(0, 0, 8, 8); row.Children.Add(b);
        }
        // Place with "fn" appends a uniquely named function to the top list.
        var fn = UiHelpers.Button(I18n.T("v21.p.fn"), () => Place("fn", null), "ghost", "M16 18l6-6-6-6 M8 6l-6 6 6 6");
        fn.Margin = new Thickness(0, 0, 8, 8); row.Children.Add(fn);
        return row;
    }

    // --- PIECES: the shelf of add-ons the mod uses ---------------------

    /// <summary>One card per piece in use, then a button that adds another.</summary>
    private Control Shelf()
    {
        var cards = new WrapPanel();
        // One card per use, in document order.
        foreach (var use in _doc.Items.Where(x => x.Kind == "use")) cards.Children.Add(Card(use));
        var add = new Button
        {
            Classes = { "ghost" }, Width = 150, MinHeight = 92, Margin = new Thickness(0, 0, 12, 12),
            HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
            BorderBrush = Fill("#F5B94A", 128), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
            Content = UiHelpers.Col(4, UiHelpers.Icon("M12 5v14 M5 12h14", 18, Ink("#F5B94A")), UiHelpers.Text(I18n.T("v21.piece.add"), "small strong")),
        };
        // The cast assumes Col returns a StackPanel. It centres the icon and label.
        foreach (var child in ((StackPanel)add.Content).Children) child.HorizontalAlignment = HorizontalAlignment.Center;
        // The menu passes the chosen piece title to AddPiece.
        add.Flyout = PieceMenu(AddPiece);
        cards.Children.Add(add);
        return UiHelpers.Col(8,
            UiHelpers.Row(8,
                UiHelpers.Icon("M16.5 9.4l-9-5.19 M21 16V8a2 2 0 0 0-1-1.73l-7-4a2 2 0 0 0-2 0l-7 4A2 2 0 0 0 3 8v8a2 2 0 0 0 1 1.73l7 4a2 2 0 0 0 2 0l7-4A2 2 0 0 0 21 16z M3.27 6.96L12 12.01l8.73-5.05 M12 22.08V12", 14, Ink("#F5B94A")),
                HubLook.Eyebrow(I18n.T("v21.piece.shelf"), Ink("#F5B94A")),
                UiHelpers.Text(I18n.T("v21.piece.shelf.hint"), "small muted")),
            cards);
    }

    /// <summary>Bought pieces first, then the free ones, then the way to the market.</summary>
    internal static MenuFlyout PieceMenu(Action<string> add)
    {
        // Every known piece, split below into paid and free.
        var all = Pieces.All();
        var items = new List<object>();
        // Paid pieces come first, each labelled with its seller.
        foreach (var piece in all.Where(p => !p.Free))
        {
            items.Add(Ctx.Item(piece.Title + "  ·  " + piece.Seller, "M16.5 9.4l-9-5.19 M21 16V8a2 2 0 0 0-1-1.73l-7-4a2 2 0 0 0-2 0l-7 4A2 2 0 0 0 3 8v8a2 2 0 0 0 1 1.73l7 4a2 2 0 0 0 2 0l7-4A2 2 0 0 0 21 16z M3.27 6.96L12 12.01l8.73-5.05 M12 22.08V12", () => add(piece.Title)));
        }
        // This separator appears only when at least one paid piece exists.
        if (items.Count > 0) items.Add("-");
        foreach (var piece in all.Where(p => p.Free))
        {
            items.Add(Ctx.Item(piece.Title, piece.Icon, () => add(piece.Title)));
        }
        // There is always a separator before the market entry.
        items.Add("-");
        items.Add(Ctx.Item(I18n.T("v21.piece.market"), "M6 2L3 6v14a2 2 0 0 0 2 2h14a2 2 0 0 0 2-2V6l-3-4z M3 6h18 M16 10a4 4 0 0 1-8 0",
            () => MainWindow.Current?.Navigate(MarketPage.CodePieces)));
        return Ctx.Menu(items.ToArray());
    }

    /// <summary>A piece in use: its badge, who it's from, and its settings as fields.</summary>
    private Control Card(XBlock use)
    {
        // A use whose name resolves to no piece still gets a card, with a fallback colour, a
        // warning icon and a "missing" label.
        var piece = Pieces.Find(use["name"]);
        var color = piece?.Color ?? "#FF5A5F";
        var badge = new Border
        {
            Width = 40, Height = 40, CornerRadius = new CornerRadius(10), VerticalAlignment = VerticalAlignment.Top,
            Background = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops = { new GradientStop(C(color), 0),
                                  new GradientStop(Look.Mix(C(color), Colors.Black, 0.45), 1) } },
            Child = UiHelpers.Icon(piece?.Icon ?? "M10.29 3.86L1.82 18a2 2 0 0 0 1.71 3h16.94a2 2 0 0 0 1.71-3L13.71 3.86a2 2 0 0 0-3.42 0z M12 9v4 M12 17h.01", 19, Brushes.White),
        };
        // The source line reads missing, free, or bought from a named seller.
        var by = piece is null ? I18n.T("v21.piece.missing")
               : piece.Free ? I18n.T("v21.piece.byFree")
               : I18n.T("v21.piece.bought", ("seller", piece.Seller));
        var title = UiHelpers.Col(2,
            new TextBlock { Text = use["name"], FontSize = 14, FontWeight = FontWeight.Bold,
                            TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 170 },
            UiHelpers.Text(by, "small", null, piece is null ? UiHelpers.Res("Bad") : UiHelpers.Res("Muted")));
        var remove = new Button { Classes = { "icon", "ghost" }, Width = 24, Height = 24, Padding = new Thickness(0),
            Content = UiHelpers.Icon("M18 6L6 18 M6 6l12 12", 11, UiHelpers.Res("Faint")),
            VerticalAlignment = VerticalAlignment.Top };
        ToolTip.SetTip(remove, I18n.T("v21.piece.remove"));
        // Removing goes through Delete, so selection and cursor move as for any block.
        remove.Click += (_, _) => Delete(use);

        var head = new DockPanel();
        DockPanel.SetDock(badge, Dock.Left); DockPanel.SetDock(remove, Dock.Right);
        badge.Margin = new Thickness(0, 0, 10, 0);
        head.Children.Add(badge); head.Children.Add(remove); head.Children.Add(title);
        var body = UiHelpers.Col(8, head);

        // The description is shown only when it is non-empty.
        if (piece?.About is { Length: > 0 })
            body.Children.Add(UiHelpers.Text(piece.About, "small muted", wrap: true));

        if (piece?.Settings is { Count: > 0 })
        {
            // Current setting values, keyed by name, used to fill the fields.
            var values = XBlock.ParseSettings(use["settings"]).ToDictionary(s => s.Item1, s => s.Item2);
            foreach (var (key, hint) in piece.Settings)
            {
                var box = Field(values.GetValueOrDefault(key) ?? "", hint, true, 60);
                box.TextChanged += (_, _) =>
                {
                    // Keeps the other keys in order and moves this key to the end, or drops it
                    // when blank. For example, "a = 1, b = 2" with a edited to 3 becomes "b = 2, a
                    // = 3".
                    var rest = XBlock.ParseSettings(use["settings"]).Where(s => s.Item1 != key).ToList();
                    if ((box.Text ?? "").Trim() != "") rest.Add((key, box.Text!.Trim()));
                    var text = string.Join(", ", rest.Select(s => s.Item1 + " = " + s.Item2));
                    // Skips commits when the rebuilt text is unchanged.
                    if (text == use["settings"]) return;
                    use["settings"] = text;
                    Commit(false);
                };
                var label = I18n.T("v21.set." + key);
                // If the translation lookup just returns its own key, the raw setting name is
                // shown instead.
                label = label != "v21.set." + key ? label : key;
                var line = new DockPanel();
                var caption = UiHelpers.Text(label, "small");
                caption.VerticalAlignment = VerticalAlignment.Center;
                DockPanel.SetDock(box, Dock.Right);
                line.Children.Add(box); line.Children.Add(caption);
                body.Children.Add(line);
            }
        }

        var error = new TextBlock { FontSize = 12, Foreground = UiHelpers.Res("Bad"), TextWrapping = TextWrapping.Wrap,
                                    IsVisible = false };
        body.Children.Add(error);
        var card = new Border
        {
            Width = 260, Margin = new Thickness(0, 0, 12, 12), Padding = new Thickness(12, 12, 8, 12),
            CornerRadius = new CornerRadius(12),
            Background = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops = { new GradientStop(Color.FromArgb(Look.IsLight ? (byte)48 : (byte)38, 245, 185, 74), 0),
                                  new GradientStop(Color.FromArgb(8, 245, 185, 74), 1) } },
            BorderBrush = Fill("#F5B94A", 144), BorderThickness = new Thickness(1),
            Child = body,
        };
        // The tooltip includes the piece's line as given by `Pieces.Line`.
        ToolTip.SetTip(card, I18n.T("v21.piece.tip", ("line", Pieces.Line(use["name"], null))));
        // Pressing the card selects the use, except when the press starts in a settings field.
        card.PointerPressed += (_, e) => { if (!InField(e.Source)) Select(use); };
        // Registered so Highlight and Mark can outline this card.
        _views[use] = (card, error);
        if (use == _selected) Highlight(use, true);
        return card;
    }

    [SelfTest]
    private static string BlocksBuildAMod()
    {
        // Builds real controls, so it is skipped without a running application.
        if (Application.Current is null) return "skipped (no UI in --selfcheck)";
        var code = "mod \"Kid\"\nengine renpy\n";
        // The write callback updates the local, so every later read sees the latest commit.
        var c = new BlockCanvas(() => code, t => code = t, () => new[] { "ready", "start", "load", "tick" }, () => { });

        c.Insert("say");                                   // first click: a bare "start" hook + say
        c.Insert("chance");                                // next click continues that same script
        c.Insert("add");
        c.Insert("hook:tick");                             // one hook per event — a second one is never stamped
        c.Insert("repeat");
        c.Insert("log");
        c.Insert("piece:Double gold");
        c.Insert("piece:Double gold");                     // second click is a no-op
        c.Insert("let");
        // The result must parse as a valid mod.
        var doc = ModxDoc.Parse(code);
        if (!doc.Ok) throw new Exception("built mod has errors: " + doc.Diags[0].Message + "\n" + code);
        // A single-statement if keeps the source inline; only its kind matters.
        if (doc.Hooks.Single(h => h.Event == "start").Body.Select(s => s.Kind).FirstOrDefault(k => k == "if") is null)
            throw new Exception("no if in start:\n" + code);
        // Exactly one tick hook must exist, holding the repeat and log blocks.
        var tick = doc.Hooks.Single(h => h.Event == "tick");
        if (!tick.Body.Any(s => s.Kind == "for") || !tick.Body.Any(s => s.Kind == "log"))
            throw new Exception("tick: " + string.Join(",", tick.Body.Select(s => s.Kind)));
        // Adding the same piece twice must leave a single use.
        if (doc.Uses.Count != 1) throw new Exception("piece added twice:\n" + code);

        var d = XBlockDoc.Parse(code);                     // what every later canvas sees
        // The block model must see exactly the two hooks, start and tick.
        if (d.Error is not null || d.Items.Count(b => b.Kind == "hook") != 2) throw new Exception("blocks: " + d.Error);

        // Move, delete, and every edit sticks in the mod.
        c.Refresh();
        // Refresh returned early because the text matched `_last`, so `_doc` is still the same
        // instance the canvas built.
        var say = c._doc.All().First(b => b.Kind == "say");
        // Select first, as a click would, then delete through the normal path.
        c.Select(say); c.Delete(say);
        if (XBlockDoc.Parse(code).Hook("start").Body.Any(b => b.Kind == "say") || !ModxDoc.Parse(code).Ok)
            throw new Exception("delete:\n" + code);

        return "palette clicks build a valid mod: events, if, repeat, piece once, delete";
    }
    /// <summary>
    /// Event display order. It sets the hook-picker order, and only events listed here get stamps
    /// in More.
    /// </summary>
    private static readonly string[] EventOrder = { "start", "load", "tick", "ready" };
}
