/*
 * Builds the widget studio dialog, which either adds a new widget or edits an existing one, with a
 * form on the left and a scaled card preview on the right. OpenStudio keeps the working entry and
 * a private copy of its options in local variables. Every input writes into them and redraws the
 * preview, and nothing reaches Widgets until Add, Save or Remove is pressed. The input helpers
 * take a getter or start value plus a setter, so they never touch Widgets themselves.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ModLaunch.Core;
using ModLaunch.Games;

namespace ModLaunch.Views;

/// <summary>The widget studio: the gallery that adds a widget, and one widget's size, options and look, each beside
/// a live preview of the card.</summary>
public sealed partial class HomePage
{
    /// <summary>Index -1: the gallery, which adds the picked kind (<paramref name="kind"/> picked first) at
    /// <paramref name="slot"/> (-1: at the end). Else that widget's size, options and look.</summary>
    public void OpenStudio(int index, int slot = -1, string? kind = null)
    {
        var entries = Widgets.Entries();
        // Nothing opens without a main window or when the index is past the list. A negative index
        // builds a fresh entry for kind, falling back to the first catalog kind when kind is null
        // or unknown.
        if (MainWindow.Current is not { } w || index >= entries.Count) return;
        var e = index >= 0 ? entries[index] : Fresh(Widgets.Find(kind ?? "") ?? Widgets.Catalog[0]);
        // The options are copied, so edits stay local until Save and Cancel simply drops the copy.
        var opts = new Dictionary<string, string>(e.Opts);
        var preview = new Border { Width = 300, Height = 260 };
        var left = new StackPanel { Spacing = 14 };
        // Each preview gets its own copy of opts, so later edits cannot change a card that is
        // already drawn.
        void Show() => preview.Child = Preview(e with { Opts = new Dictionary<string, string>(opts) });
        void Fill()
        {
            left.Children.Clear();
            var k = Widgets.Find(e.Id)!;
            // Picking another kind replaces the entry with a fresh one, clears the options and
            // rebuilds the whole form, because sizes and options differ per kind.
            if (index < 0) left.Children.Add(Gallery(e.Id, picked => { e = Fresh(picked); opts.Clear(); Fill(); }));
            left.Children.Add(Field(I18n.T("v12w.opt.size"), Choices([.. Widgets.SizesOf(k)], z => I18n.T("v12w.size." + z), () => e.Size, z => { e = e with { Size = z }; Show(); })));
            // Options and look are offered only for an existing widget; the gallery picks just the
            // kind and size.
            if (index >= 0)
            {
                foreach (var o in k.Options) left.Children.Add(Option(o));
                left.Children.Add(UiHelpers.Text(I18n.T("v12w.look"), "h3"));
                // Look options whose key the kind already declares are skipped, so no key is shown
                // twice.
                foreach (var o in Widgets.Look.Where(l => k.Options.All(x => x.Key != l.Key))) left.Children.Add(Option(o));
            }
            Show();
        }
        Control Option(Widgets.Opt o)
        {
            // An option that is not set yet reads its default, so the inputs start on the value
            // the widget would use.
            string Get() => opts.TryGetValue(o.Key, out var v) ? v : o.Default;
            void Set(string v) { opts[o.Key] = v; Show(); }
            // The "tint" choice is drawn as swatches. An "opacity" value v is labelled "v %", and
            // other choices use translated labels.
            Control input = o.Type switch
            {
                "choice" when o.Key == "tint" => Swatches(Get, Set),
                "choice" => Choices(o.Choices, v => o.Key == "opacity" ? v + " %" : I18n.T($"v12w.opt.{o.Key}.{v}"), Get, Set),
                "toggle" => Toggle(Get() == "1", on => Set(on ? "1" : "0")),
                "game" => GamePick(Get(), e.Id is "continue" or "game" or "playtime", Set),
                _ => Typed(Get(), o.Key == "text", Set),
            };
            return Field(I18n.T("v12w.opt." + o.Key), input);
        }
        // The form is filled before the dialog opens, which also draws the first preview.
        Fill();
        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 22 };
        body.Children.Add(new ScrollViewer { MaxHeight = 560, Content = left, Padding = new Thickness(0, 0, 12, 0) });
        var side = UiHelpers.Col(10, UiHelpers.Text(I18n.T("v12w.preview"), "small muted"), preview);
        Grid.SetColumn(side, 1);
        body.Children.Add(side);
        var cancel = UiHelpers.Button(I18n.T("common.cancel"), w.CloseDialog, "ghost");
        if (index < 0)
            w.Dialog(I18n.T("v12w.gallery"), body, 940, cancel,
                UiHelpers.Button(I18n.T("v12w.add"), () => { w.CloseDialog(); Widgets.Add(e.Id, e.Size, slot); }, "primary", Icons.Plus));
        else
            w.Dialog(I18n.T("v12w.studio", ("name", KindName(e.Id))), body, 940,
                UiHelpers.Button(I18n.T("v12w.remove"), () => { w.CloseDialog(); Widgets.Remove(index); }, "ghost", "M6 6l12 12 M18 6L6 18"), cancel,
                UiHelpers.Button(I18n.T("common.save"), () => { w.CloseDialog(); Widgets.Update(index, e.Size, opts); }, "primary", Icons.Check));
    }

    /// <summary>
    /// A fresh entry takes the kind's first size and starts with no options, so every option reads
    /// its default.
    /// </summary>
    static Widgets.Entry Fresh(Widgets.Kind k) => new(k.Id, k.Sizes[0], new Dictionary<string, string>());

    static Control Field(string label, Control input) => UiHelpers.Col(6, UiHelpers.Text(label, "small muted"), input);

    /// <summary>The card at its size in the grid, scaled down to fit the preview.</summary>
    static Control Preview(Widgets.Entry e)
    {
        // The card is sized as in the grid: w cells plus w-1 gaps wide, and rows of 0.78 cell
        // rounded. For example, cell 100 and gap 10 make a two-by-one card 210 wide and 78 high.
        // The Viewbox only shrinks it, never enlarges it.
        var (w, h) = Widgets.Cells(e.Size);
        double cell = Widgets.CellSize, gap = Widgets.GapSize, row = Math.Round(cell * .78);
        var card = Card(e);
        card.Width = w * cell + (w - 1) * gap;
        card.Height = h * row + (h - 1) * gap;
        return new Viewbox { Child = card, StretchDirection = StretchDirection.DownOnly, VerticalAlignment = VerticalAlignment.Top };
    }

    /// <summary>Every kind the grid can show, with what it does; the picked one is marked.</summary>
    static Control Gallery(string picked, Action<Widgets.Kind> pick)
    {
        var tiles = new WrapPanel();
        foreach (var k in Widgets.Catalog)
        {
            var text = UiHelpers.Col(2, UiHelpers.Text(KindName(k.Id), "strong"), UiHelpers.Text(I18n.T("v12w.kind." + k.Id + ".d"), "tiny muted", wrap: true));
            var icon = UiHelpers.Icon(IconOf(k.Id), 20, UiHelpers.Res("Brand2"));
            icon.VerticalAlignment = VerticalAlignment.Top;
            icon.Margin = new Thickness(0, 2, 10, 0);
            DockPanel.SetDock(icon, Dock.Left);
            var tile = UiHelpers.Card(new DockPanel { Children = { icon, text } }, 10);
            tile.Width = 182;
            tile.Height = 78;
            tile.Margin = new Thickness(0, 0, 8, 8);
            // The picked kind's tile is marked with the brand border and background.
            if (k.Id == picked)
            {
                tile.BorderBrush = UiHelpers.Res("Brand");
                tile.Background = UiHelpers.Res("BrandSoft");
            }
            // A click hands the kind back to the caller, which rebuilds the form, so the mark is
            // not moved here.
            StoreKit.OnClick(tile, () => pick(k));
            tiles.Children.Add(tile);
        }
        return tiles;
    }

    /// <summary>Chips of values, the current one marked; picking one sets it and moves the mark.</summary>
    static WrapPanel Choices(string[] values, Func<string, string> label, Func<string> get, Action<string> set)
    {
        var row = new WrapPanel();
        void Fill()
        {
            row.Children.Clear();
            foreach (var v in values)
            {
                // Each click sets the value and then rebuilds the chips, so the mark follows what
                // get() now returns.
                var b = Chip(label(v), v == get(), () => { set(v); Fill(); });
                b.Margin = new Thickness(0, 0, 6, 6);
                row.Children.Add(b);
            }
        }
        Fill();
        return row;
    }

    /// <summary>The tints as round swatches, auto in the accent.</summary>
    static WrapPanel Swatches(Func<string> get, Action<string> set)
    {
        var row = new WrapPanel();
        void Fill()
        {
            row.Children.Clear();
            foreach (var t in Widgets.Tints)
            {
                var dot = new Border
                {
                    Width = 26, Height = 26, CornerRadius = new CornerRadius(13), Margin = new Thickness(0, 0, 8, 8),
                    Background = new SolidColorBrush(TintOf(t)), BorderBrush = UiHelpers.Res(t == get() ? "Text" : "Line"),
                    BorderThickness = new Thickness(t == get() ? 3 : 1)
                };
                ToolTip.SetTip(dot, I18n.T("v12w.opt.tint." + t));
                // A click sets the tint and redraws the swatches so the thick border moves.
                StoreKit.OnClick(dot, () => { set(t); Fill(); });
                row.Children.Add(dot);
            }
        }
        Fill();
        return row;
    }

    static Control Toggle(bool on, Action<bool> set)
    {
        var box = new ToggleSwitch { IsChecked = on, OnContent = I18n.T("v12w.on"), OffContent = I18n.T("v12w.off") };
        // A null IsChecked counts as off.
        box.IsCheckedChanged += (_, _) => set(box.IsChecked == true);
        return box;
    }

    static Control Typed(string text, bool lines, Action<string> set)
    {
        // Multi-line input is used only for the "text" option. Every entry is capped at 400
        // characters, and each keystroke is stored at once.
        var box = new TextBox { Text = text, AcceptsReturn = lines, TextWrapping = TextWrapping.Wrap, MinHeight = lines ? 90 : 0, MaxLength = 400 };
        box.TextChanged += (_, _) => set(box.Text ?? "");
        return box;
    }

    /// <summary>The found games (and with <paramref name="steam"/> the installed Steam ones); empty is the widget's own pick.</summary>
    static Control GamePick(string value, bool steam, Action<string> set)
    {
        // The first item has an empty id, which stands for the widget's own pick.
        var items = new List<(string Id, string Name)> { ("", I18n.T("v12w.opt.game.auto")) };
        items.AddRange(Mine().Select(g => (g.Def.Id, g.Def.Name)));
        if (steam) items.AddRange(SteamLibrary.Installed.Select(a => ("steam:" + a.AppId, a.Name + " · Steam")));
        // A stored value that matches none of the listed games is kept as an extra item named by
        // its raw id, so it stays selected instead of being lost.
        if (items.All(i => i.Id != value)) items.Add((value, value));
        var box = new ComboBox { MinWidth = 320, ItemsSource = items.Select(i => i.Name).ToList(), SelectedIndex = items.FindIndex(i => i.Id == value) };
        // The items and the ComboBox list share indices, so SelectedIndex maps straight back to an
        // id. A negative index, meaning nothing is selected, is ignored.
        box.SelectionChanged += (_, _) => { if (box.SelectedIndex >= 0) set(items[box.SelectedIndex].Id); };
        return box;
    }
}
