/*
 * Draws the Minecraft page around the build in Mc.Active, rebuilding its whole content in Build
 * whenever the tab, the query or Mc's state changes. Tab buttons and most actions change a field
 * or Mc and then call Build again, and while the page is on screen Mc.Changed posts a Build to the
 * UI thread. The Modrinth search, the release list and server pings start as unawaited tasks that
 * fill their placeholders after Build has returned. Play, IconDialog and ExportDialog are public
 * and static and take the build as an argument.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ModLaunch.Core;
using ModLaunch.Features;
using ModLaunch.Minecraft;
using ModLaunch.Sources;

namespace ModLaunch.Views;

/// <summary>
/// Minecraft: the active build with what it holds and Play (through the Minecraft Launcher, with the build as its
/// profile), and tabs for the build's mods, Modrinth's catalogue, the builds (new, import, link, export, activate,
/// delete), its servers, its settings and its log.
/// </summary>
public sealed class MinecraftPage : Page
{
    /// <summary>
    /// Tab ids in bar order; the empty id is the home overview, labelled with the mc.tab.home key.
    /// </summary>
    static readonly string[] Tabs = ["", "mods", "catalog", "builds", "servers", "settings", "log"];

    /// <summary>
    /// Which tab Build draws; the tab bar, Search and the overview's New button change it.
    /// </summary>
    string tab;
    /// <summary>
    /// Trimmed search text handed to the Modrinth search; empty until Search is called.
    /// </summary>
    string query = "";
    readonly string sub;

    public MinecraftPage(string tab, string sub = "")
    {
        // An unknown tab id falls back to the overview, so Build's switch only sees ids from Tabs.
        this.tab = Tabs.Contains(tab) ? tab : "";
        this.sub = sub;
        // The subscription lasts only while the page is in the visual tree, so a page that has
        // been navigated away from stops rebuilding on changes.
        AttachedToVisualTree += (_, _) => Mc.Changed += OnChanged;
        DetachedFromVisualTree += (_, _) => Mc.Changed -= OnChanged;
    }

    /// <summary>
    /// Post queues Build on the UI thread whichever thread raised Changed, since Build replaces
    /// controls.
    /// </summary>
    void OnChanged() => Avalonia.Threading.Dispatcher.UIThread.Post(Build);

    public override string Title => "Minecraft";
    public override string? GameId => "minecraft";
    public override string? SearchHint => I18n.T("mc.search");

    /// <summary>
    /// Any search jumps to the catalogue tab and runs with the new text at once.
    /// </summary>
    public override void Search(string text)
    {
        query = text.Trim();
        tab = "catalog";
        Build();
    }

    public override void Build()
    {
        var i = Mc.Active;
        var root = new StackPanel { Spacing = 16, Margin = new Thickness(28, 8, 28, 34) }.Fit(1100);
        root.Children.Add(UiHelpers.TabBar([.. Tabs.Select(Tab)]));
        // Without an active build only the builds and home tabs draw; every other tab shows the
        // no-build text, so the i! arms are only reached with a build. Overview handles the null
        // itself.
        root.Children.Add(i is null && tab is not ("builds" or "") ? UiHelpers.Text(I18n.T("mc.noBuild"), "muted", wrap: true) : tab switch
        {
            "mods" => Mods(i!),
            "catalog" => Catalog(i!),
            "builds" => Builds(),
            "servers" => Servers(i!),
            "settings" => SettingsTab(i!),
            "log" => Log(i!),
            _ => Overview(i),
        });
        // The new tree replaces the old one, so anything held only in old controls, such as
        // half-typed text, is dropped on each Build.
        Content = new ScrollViewer { Content = root };
    }

    Button Tab(string id)
    {
        var b = UiHelpers.Button(I18n.T("mc.tab." + (id == "" ? "home" : id)), () => { tab = id; Build(); }, "tab");
        if (tab == id) b.Classes.Add("active");
        return b;
    }

    /// <summary>The loader's first letter on its colour.</summary>
    public static Control LoaderBadge(string loader, double size) => new Border
    {
        Width = size, Height = size, CornerRadius = new CornerRadius(size / 4),
        Background = UiHelpers.Hex(loader switch { "fabric" => "#DBB98A", "quilt" => "#9C6BD6", "neoforge" => "#D7742F", "forge" => "#3F4A5C", _ => "#5D9C35" }),
        Child = new TextBlock
        {
            Text = Mc.LoaderName(loader)[..1], FontSize = size * 0.55, FontWeight = FontWeight.Bold, Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        },
    };

    /// <summary>Starts the build through the Minecraft Launcher, with it as the launcher's selected profile; with no
    /// build yet the builds tab opens.</summary>
    public static void Play(McInstance? i)
    {
        // With no build, Play opens a fresh page on the builds tab instead of starting anything.
        if (i is null)
        {
            MainWindow.Current?.Navigate(() => new MinecraftPage("builds"));
            return;
        }
        try
        {
            // The build becomes active and its launcher profile is synced before the launcher
            // process starts, so the launcher finds it as the selected profile.
            Mc.Active = i;
            McProfiles.Sync(i, true);
            // The launcher is started by executable name: MinecraftLauncher.exe on Windows,
            // minecraft-launcher elsewhere.
            Launcher.Start(AppState.Game("minecraft"), OperatingSystem.IsWindows() ? "MinecraftLauncher.exe" : "minecraft-launcher");
            MainWindow.Current?.Toast(I18n.T("games.started", ("game", i.Name)));
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            // A Win32Exception shows the mc.noLauncher text; the other caught types show their own
            // message, both as an error toast. Other exception types are not caught here.
            MainWindow.Current?.Toast(e is System.ComponentModel.Win32Exception ? I18n.T("mc.noLauncher") : e.Message, true);
        }
    }

    // --- the active build --------------------------------------------------------------------

    Control Overview(McInstance? i)
    {
        if (i is null)
            return UiHelpers.Card(UiHelpers.Col(12, UiHelpers.Text(I18n.T("mc.noBuild"), "h2"),
                UiHelpers.Button(I18n.T("mc.new"), () => { tab = "builds"; Build(); }, "primary", Icons.Plus)), 24);
        // Play becomes Stop while Launcher reports the game running; both buttons rebuild the page
        // after acting.
        var running = Launcher.IsRunning("minecraft");
        // One stat per content kind from McContent.Count, in the order mods, resource packs,
        // shader packs, worlds.
        var stats = UiHelpers.Row(34, [.. new[] { "mod", "resourcepack", "shaderpack", "world" }.Select(k => Tags2.Stat(McContent.Count(i, k).ToString(), I18n.T("mc.kind." + k)))]);
        return UiHelpers.Card(UiHelpers.Col(16,
            UiHelpers.Row(14, LoaderBadge(i.Loader, 48), UiHelpers.Col(2, Tags2.Title(i.Name, 26), UiHelpers.Text(i.Label, "muted"))),
            UiHelpers.Text(UiHelpers.ShortPath(i.Dir), "small muted"),
            UiHelpers.Row(8,
                running ? UiHelpers.Button(I18n.T("games.stop"), () => { Launcher.Stop("minecraft"); Build(); }, "", "M6 6h12v12H6z")
                        : UiHelpers.Button(I18n.T("games.play"), () => { Play(i); Build(); }, "primary big", Icons.Play),
                UiHelpers.Button(I18n.T("games.openFolder"), () => Actions.OpenFolder(i.Dir), "ghost")),
            stats), 22);
    }

    Control Mods(McInstance i)
    {
        var col = UiHelpers.Col(8);
        var mods = McContent.List(i, "mod");
        if (mods.Count == 0) col.Children.Add(UiHelpers.Text(I18n.T("mc.noMods"), "muted"));
        foreach (var m in mods)
        {
            var toggle = new ToggleSwitch { IsChecked = m.Enabled, OnContent = "", OffContent = "", MinWidth = 0 };
            // Flipping the switch writes that file's enabled state at once and redraws the tab.
            toggle.IsCheckedChanged += (_, _) => { McContent.SetEnabled(i, m.File, toggle.IsChecked == true); Build(); };
            var remove = UiHelpers.Button(I18n.T("mods.remove"), () => { McContent.Remove(i, "mod", m.File); Build(); }, "ghost");
            var row = new DockPanel();
            DockPanel.SetDock(remove, Dock.Right);
            row.Children.Add(remove);
            row.Children.Add(UiHelpers.Row(10, toggle, UiHelpers.Col(2, UiHelpers.Text(m.Name, "h3"), UiHelpers.Text(m.File + " · " + GamePage.Size(m.Size), "small muted"))));
            col.Children.Add(UiHelpers.Card(row, 10));
        }
        return col;
    }

    Control Catalog(McInstance i)
    {
        // Builds whose Modded flag is false get the vanilla note instead of a search.
        if (!i.Modded) return UiHelpers.Text(I18n.T("mc.vanillaNoMods"), "muted", wrap: true);
        // The list starts as one placeholder that Fill replaces with results, the empty text or an
        // offline message.
        var list = UiHelpers.Col(10, StoreKit.Placeholder(double.NaN, 80));
        // Fill is not awaited: Catalog returns the list straight away and Fill updates the same
        // panel when the search ends.
        _ = Fill();
        return list;

        async Task Fill()
        {
            List<ModInfo> found;
            try { found = await McModrinth.Search(i, query); }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
            {
                list.Children.Clear();
                list.Children.Add(UiHelpers.Text(I18n.T("mods.offline", ("why", Jobs.Explain(e))), "muted", wrap: true));
                return;
            }
            list.Children.Clear();
            if (found.Count == 0) list.Children.Add(UiHelpers.Text(I18n.T("mods.empty"), "muted"));
            foreach (var m in found)
            {
                // Install runs as a background job named after the mod and the build; it reports a
                // download step, installs by Modrinth id with the job's cancellation token, then
                // calls Mc.Notify.
                var install = UiHelpers.Button(I18n.T("mods.install"), () => Jobs.Run(m.Name, i.Name, async (_, p, ct) =>
                {
                    p.Report(new Mods.InstallStep("dl.download", m.Name));
                    await McModrinth.Install(i, m.Id, ct);
                    Mc.Notify();
                }), "primary", Icons.Download);
                var row = new DockPanel();
                DockPanel.SetDock(install, Dock.Right);
                install.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(install);
                row.Children.Add(UiHelpers.Row(12, UiHelpers.Thumb(m.Icon, m.Name, 44, 10),
                    UiHelpers.Col(2, UiHelpers.Text(m.Name, "h3"), UiHelpers.Text(m.Author + " · " + I18n.T("mods.downloads", ("n", m.Downloads)), "small muted"),
                        new TextBlock { Text = m.Description, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, MaxLines = 2, MaxWidth = 700 })));
                list.Children.Add(UiHelpers.Card(row, 12));
            }
        }
    }

    // --- builds ------------------------------------------------------------------------------

    Control Builds()
    {
        // The new-build form always heads the list, followed by one card per build from
        // Mc.Instances.
        var col = UiHelpers.Col(10, NewForm());
        var active = Mc.Active;
        foreach (var b in Mc.Instances())
        {
            var buttons = UiHelpers.Row(6);
            // Builds are compared by Id; the active one shows a pill instead of Activate, and with
            // no active build every row gets Activate.
            if (b.Id != active?.Id) buttons.Children.Add(UiHelpers.Button(I18n.T("mc.activate"), () => { Mc.Active = b; Build(); }, ""));
            else buttons.Children.Add(StoreKit.Pill(I18n.T("mc.active"), UiHelpers.Res("Good")));
            buttons.Children.Add(UiHelpers.Button(I18n.T("mc.export"), () => ExportDialog(b), "ghost", Icons.Package));
            // Linked builds label this button unlink and others remove, but both call Mc.Delete.
            buttons.Children.Add(UiHelpers.Button(I18n.T(b.Linked ? "mc.unlink" : "mods.remove"), () => { Mc.Delete(b); Build(); }, "ghost"));
            var row = new DockPanel();
            DockPanel.SetDock(buttons, Dock.Right);
            row.Children.Add(buttons);
            var picture = new Button { Classes = { "ghost" }, Padding = new Thickness(0), Content = Picture(McIcons.Effective(b), 40) };
            ToolTip.SetTip(picture, I18n.T("mc.icon"));
            picture.Click += (_, _) => IconDialog(b);
            row.Children.Add(UiHelpers.Row(12, picture, LoaderBadge(b.Loader, 32), UiHelpers.Col(2, UiHelpers.Text(b.Name, "h3"),
                UiHelpers.Text(b.Label + (b.Linked ? " · " + I18n.T("mc.linked") : "") + " · " + I18n.T("games.mods", ("n", McContent.Count(b, "mod"))), "small muted"))));
            col.Children.Add(UiHelpers.Card(row, 10));
        }
        return col;
    }

    /// <summary>A new build: a name, a release from Mojang's list and a loader; or a pack or a folder to take.</summary>
    Control NewForm()
    {
        var name = new TextBox { Watermark = I18n.T("mc.name"), Width = 220 };
        var version = new ComboBox { MinWidth = 130, PlaceholderText = I18n.T("mc.version") };
        // SelectedIndex 1 preselects the second entry of Mc.Loaders.
        var loader = new ComboBox { MinWidth = 130, ItemsSource = Mc.Loaders.Select(Mc.LoaderName).ToList(), SelectedIndex = 1 };
        // The release list loads in the background; until it arrives the version box is empty, and
        // on a network failure or timeout its placeholder becomes mc.noVersions.
        _ = Versions();
        async Task Versions()
        {
            try
            {
                version.ItemsSource = (await McMeta.GameVersions()).Select(v => v.Id).ToList();
                version.SelectedIndex = 0;
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { version.PlaceholderText = I18n.T("mc.noVersions"); }
        }
        // Math.Max turns a missing selection (-1) into the first loader, so indexing Mc.Loaders
        // stays in range.
        string Loader() => Mc.Loaders[Math.Max(0, loader.SelectedIndex)];
        var create = UiHelpers.Button(I18n.T("mc.new"), async () =>
        {
            // Create does nothing until a release is selected, which also covers a list that
            // failed to load.
            if (version.SelectedItem is not string v) return;
            // A blank name is passed as an empty string; the loader version for the chosen release
            // and loader is awaited first, and the new build becomes active.
            Mc.Active = Mc.Create(name.Text ?? "", v, Loader(), await McMeta.LoaderVersion(v, Loader()));
            Build();
        }, "primary", Icons.Plus);
        var link = UiHelpers.Button(I18n.T("mc.link"), async () =>
        {
            // Linking needs both a selected release and a picked folder; cancelling the picker
            // changes nothing.
            if (version.SelectedItem is string v && await MainWindow.Current!.PickFolder(I18n.T("mc.link")) is { } dir) { Mc.Link(dir, v, Loader(), await McMeta.LoaderVersion(v, Loader())); Build(); }
        }, "ghost");
        var import = UiHelpers.Button(I18n.T("mc.import"), async () =>
        {
            if (await Pickers.AnyFile(MainWindow.Current!, I18n.T("mc.import")) is not { } file) return;
            // Importing runs as a job named after the file without its extension; the imported
            // build becomes active when the job finishes.
            Jobs.Run(Path.GetFileNameWithoutExtension(file), "Minecraft", async (_, p, ct) => Mc.Active = await McModrinth.Import(file, p, ct));
        }, "ghost", Icons.Download);
        return UiHelpers.Card(UiHelpers.Col(10, UiHelpers.Text(I18n.T("mc.newTitle"), "h3"), UiHelpers.Row(8, name, version, loader, create), UiHelpers.Row(8, import, link)), 14);
    }

    /// <summary>A build's picture (McIcons.Effective), its pixels kept sharp.</summary>
    static Control Picture(string key, double size)
    {
        IImage? source = null;
        // Keys starting with builtin: name shipped art: the 8-character prefix is cut off, so
        // builtin:x asks for the asset of x at 16 pixels. Other keys are treated as file paths.
        if (key.StartsWith("builtin:", StringComparison.Ordinal)) source = Images.Asset(McIcons.AssetName(key[8..]), 16);   // 16-pixel art
        else if (File.Exists(key))
            try { source = new Bitmap(key); }
            catch (Exception e) when (e is IOException or ArgumentException) { }
        // A missing file, or one that fails to load with the caught exceptions, leaves Source
        // null, so only the Surface3 background shows.
        var image = new Image { Source = source, Width = size, Height = size, Stretch = Stretch.Uniform };
        // No interpolation keeps the 16-pixel art blocky instead of blurred when stretched to 40
        // or 44.
        RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.None);
        return new Border { CornerRadius = new CornerRadius(8), ClipToBounds = true, Background = UiHelpers.Res("Surface3"), Child = image };
    }

    /// <summary>The picture dialog: one of the shipped pictures, one of the player's own, or back to the default.</summary>
    public static void IconDialog(McInstance i)
    {
        var w = MainWindow.Current;
        if (w is null) return;
        var grid = new WrapPanel();
        foreach (var name in McIcons.Builtin)
        {
            var pick = new Button { Classes = { "ghost" }, Padding = new Thickness(4), Margin = new Thickness(0, 0, 6, 6), Content = Picture("builtin:" + name, 44) };
            // The picture currently in effect for this build is marked active.
            if (McIcons.Effective(i) == "builtin:" + name) pick.Classes.Add("active");
            pick.Click += (_, _) => { w.CloseDialog(); McIcons.SetBuiltin(i, name); };
            grid.Children.Add(pick);
        }
        var own = UiHelpers.Button(I18n.T("mc.icon.own"), async () =>
        {
            if (await Pickers.AnyFile(w, I18n.T("mc.icon.own")) is not { } file) return;
            w.CloseDialog();
            // The chosen file goes through Guarded, so the caught exception types from SetCustom
            // become an error toast.
            Guarded(() => McIcons.SetCustom(i, file));
        }, "primary", Icons.Plus);
        w.Dialog(I18n.T("mc.icon") + " · " + i.Name, grid, own, UiHelpers.Button(I18n.T("mc.icon.reset"), () => { w.CloseDialog(); McIcons.Reset(i); }, "ghost"),
            UiHelpers.Button(I18n.T("common.close"), w.CloseDialog, "ghost"));
    }

    /// <summary>The export dialog: name, version and what goes in; the pack is written as a job, its result a toast.</summary>
    public static void ExportDialog(McInstance i)
    {
        var w = MainWindow.Current;
        if (w is null) return;
        var name = new TextBox { Text = i.Name };
        var version = new TextBox { Text = "1.0.0" };
        var summary = new TextBox { Watermark = I18n.T("mc.exp.summary") };
        CheckBox Box(string key, bool on) => new() { Content = I18n.T("mc.exp." + key), IsChecked = on };
        // Config, packs, options and servers start checked; worlds start unchecked.
        var (config, packs, worlds, options, servers) = (Box("config", true), Box("packs", true), Box("worlds", false), Box("options", true), Box("servers", true));
        var go = UiHelpers.Button(I18n.T("mc.export"), async () =>
        {
            // Null box texts fall back to the build's name, 1.0.0 and an empty summary.
            var o = new McExport.Options(name.Text ?? i.Name, version.Text ?? "1.0.0", summary.Text ?? "", config.IsChecked == true, packs.IsChecked == true,
                worlds.IsChecked == true, options.IsChecked == true, servers.IsChecked == true);
            // The suggested file is PackageName of the name, a dash, the version and .mrpack, so
            // version 1.0.0 ends in -1.0.0.mrpack. Cancelling the save dialog keeps the export
            // dialog open.
            if (await w.PickSaveFile(I18n.T("mc.export"), Creator.Projects.PackageName(o.Name) + "-" + o.Version + ".mrpack") is not { } target) return;
            w.CloseDialog();
            Jobs.Run(o.Name, "Minecraft", async (_, p, ct) =>
            {
                var r = await McExport.Export(i, o, target, p, ct);
                // The toast gives the linked and bundled counts and the pack size, and is posted
                // so it is shown from the UI thread whatever thread the job ends on.
                Avalonia.Threading.Dispatcher.UIThread.Post(() => w.Toast(I18n.T("mc.exp.done", ("linked", r.Linked), ("bundled", r.Bundled), ("size", GamePage.Size(r.Bytes)))));
            });
        }, "primary", Icons.Package);
        w.Dialog(I18n.T("mc.export") + " · " + i.Name, UiHelpers.Col(10, name, version, summary, config, packs, worlds, options, servers), go,
            UiHelpers.Button(I18n.T("common.close"), w.CloseDialog, "ghost"));
    }

    // --- servers, settings, log --------------------------------------------------------------

    Control Servers(McInstance i)
    {
        var col = UiHelpers.Col(8);
        var name = new TextBox { Watermark = I18n.T("mc.srv.name"), Width = 200 };
        var address = new TextBox { Watermark = I18n.T("mc.srv.address"), Width = 240 };
        col.Children.Add(UiHelpers.Card(UiHelpers.Row(8, name, address, UiHelpers.Button(I18n.T("mc.srv.add"), () =>
        {
            // A blank address adds nothing; a blank name falls back to the address.
            if ((address.Text ?? "").Trim() is not { Length: > 0 } a) return;
            Guarded(() => McServers.Add(i, (name.Text ?? "").Trim() is { Length: > 0 } n ? n : a, a));
            Build();
        }, "primary", Icons.Plus)), 12));
        var list = McServers.List(i);
        if (list.Count == 0) col.Children.Add(UiHelpers.Text(I18n.T("mc.srv.none"), "muted"));
        foreach (var s in list)
        {
            // In demo mode the status text stays empty and no ping is sent, so the dot keeps its
            // Surface3 colour.
            var state = UiHelpers.Text(Program.Demo ? "" : I18n.T("mc.srv.pinging"), "small muted");
            var dot = new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4), Background = UiHelpers.Res("Surface3") };
            col.Children.Add(UiHelpers.Card(UiHelpers.Row(10, dot, UiHelpers.Col(2, UiHelpers.Text(s.Name, "h3"), UiHelpers.Text(s.Address, "small muted")), state), 10));
            // Each server is pinged on its own unawaited task, and its result updates only that
            // row's dot and text.
            if (!Program.Demo) _ = Ping(s.Address, dot, state);
        }
        return col;
    }

    static async Task Ping(string address, Border dot, TextBlock state)
    {
        var p = await McServers.Ping(address, default);
        dot.Background = UiHelpers.Res(p.Online ? "Good" : "Bad");
        // Online rows show players and maximum, plus · and the message of the day when it is not
        // empty; otherwise the offline text.
        state.Text = p.Online ? I18n.T("mc.srv.online", ("n", p.Players), ("max", p.Max)) + (p.Motd == "" ? "" : " · " + p.Motd) : I18n.T("mc.srv.offline");
    }

    Control SettingsTab(McInstance i)
    {
        var name = new TextBox { Text = i.Name, Width = 260 };
        return UiHelpers.Card(UiHelpers.Col(12,
            UiHelpers.Text(I18n.T("mc.name"), "h3"),
            UiHelpers.Row(8, name, UiHelpers.Button(I18n.T("mc.rename"), () =>
            {
                // A blank name keeps the current one; either way the build is saved, its profile
                // synced with false, and Mc.Notify called.
                i.Name = (name.Text ?? "").Trim() is { Length: > 0 } n ? n : i.Name;
                Mc.Save(i);
                Guarded(() => McProfiles.Sync(i, false));
                Mc.Notify();
            }, "")),
            UiHelpers.Text(i.Label + " · " + UiHelpers.ShortPath(i.Dir), "small muted"),
            UiHelpers.Row(8,
                UiHelpers.Button(I18n.T("mc.profile"), () => { Guarded(() => McProfiles.Sync(i, true)); MainWindow.Current?.Toast(I18n.T("mc.profile.done")); }, "ghost"),
                UiHelpers.Button(I18n.T("games.openFolder"), () => Actions.OpenFolder(i.Dir), "ghost"))), 18);
    }

    /// <summary>
    /// Runs an action and turns the four caught exception types into an error toast; any other
    /// exception still reaches the caller.
    /// </summary>
    static void Guarded(Action a)
    {
        try { a(); }
        catch (Exception e) when (e is InvalidOperationException or IOException or System.Text.Json.JsonException or InvalidDataException) { MainWindow.Current?.Toast(e.Message, true); }
    }

    Control Log(McInstance i)
    {
        var path = Path.Combine(i.Dir, "logs", "latest.log");
        if (!File.Exists(path)) return UiHelpers.Text(I18n.T("log.none", ("path", UiHelpers.ShortPath(path))), "muted", wrap: true);
        // At most the last 300 lines of Logs.Tail are joined with newlines in a monospace font.
        return UiHelpers.Card(new SelectableTextBlock
        {
            Text = string.Join('\n', Logs.Tail(path).TakeLast(300)), FontFamily = new FontFamily("monospace"), FontSize = 12, TextWrapping = TextWrapping.Wrap,
        }, 12);
    }
}
