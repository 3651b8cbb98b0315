/*
 * Drives the creator screens through the headless Avalonia app that DataDir starts. Each instance
 * points HOME at a fresh temp folder and removes the saved account; on Dispose it closes its
 * windows, restores HOME and puts the account back. The helpers act as a user would. Window opens
 * a MainWindow on a page, Click raises a button's click by its visible text, and Press sends a
 * real mouse press. Type sets the text and runs pending dispatcher jobs, and Until pumps the
 * dispatcher while it polls a condition.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ModLaunch.Core;
using ModLaunch.Creator;
using ModLaunch.Views;
using ModScriptX;
using Xunit;

namespace ModLaunch.Tests;

/// <summary>The Creator Hub: the new-project dialog, the studio's history, problems, palette and inject, a test in the
/// game to its verdict, the compiler's notes, the empty canvas, the command palette and the shop's wishlist tab.
/// ModScript X projects live in the user's Documents, so every test here has a home of its own; and every test runs
/// signed out, so no window it opens asks a service for the account.</summary>
public sealed class CreatorTests : IDisposable
{
    /// <summary>
    /// The HOME value and a deep copy of the account as they were before the test, kept so that
    /// Dispose can restore both.
    /// </summary>
    readonly string? _home = Environment.GetEnvironmentVariable("HOME");
    readonly System.Text.Json.Nodes.JsonNode? _account = Settings.Data["account"]?.DeepClone();
    /// <summary>
    /// Every window opened through Window, closed in Dispose.
    /// </summary>
    readonly List<Window> _windows = [];

    public CreatorTests()
    {
        var home = DataDir.Temp();
        Environment.SetEnvironmentVariable("HOME", home);
        // Stops the test early if XProjects.Root does not resolve under the new HOME.
        Assert.StartsWith(home, XProjects.Root);
        Settings.Data.Remove("account");
    }

    public void Dispose()
    {
        foreach (var w in _windows) w.Close();                                  // a closed window stops following the launcher and jobs
        Environment.SetEnvironmentVariable("HOME", _home);
        // The account is put back only if there was one before; otherwise it stays removed.
        if (_account is not null) Settings.Data["account"] = _account;
    }

    /// <summary>
    /// Navigate takes a page factory, and the layout pass after it lets tests find the page's
    /// controls at once.
    /// </summary>
    MainWindow Window(Func<Page> page)
    {
        var w = new MainWindow();
        _windows.Add(w);
        w.Show();
        w.Navigate(page);
        w.UpdateLayout();
        return w;
    }

    static Button Find(Visual root, string text)
    {
        (root as Avalonia.Layout.Layoutable)?.UpdateLayout();
        // Returns the first button that holds a TextBlock with exactly this text; First throws
        // InvalidOperationException when there is none, and that fails the test.
        return root.GetVisualDescendants().OfType<Button>().First(b => b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text));
    }

    /// <summary>
    /// Raises the routed Click event on the found button instead of simulating the pointer.
    /// </summary>
    internal static void Click(Visual root, string text) => Find(root, text).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>A real click with the mouse, for what takes clicks on the pointer rather than as a button.</summary>
    static void Press(Window w, Control c)
    {
        w.UpdateLayout();
        // The centre of the control, mapped into window coordinates, where the headless mouse
        // events are delivered.
        var at = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), w)!.Value;
        w.MouseDown(at, MouseButton.Left);
        w.MouseUp(at, MouseButton.Left);
    }

    internal static void Until(Func<bool> done, int seconds = 30)
    {
        // Polls every 20 ms and runs queued UI jobs in between, so that work posted back to the UI
        // thread can finish; on timeout it returns quietly and leaves the caller's assert to
        // report the failure.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !done() && DateTime.UtcNow < end; Thread.Sleep(20))
            Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Text put in a box as typing puts it: TextChanged comes after, from the dispatcher.</summary>
    internal static void Type(TextBox box, string text)
    {
        box.Text = text;
        Dispatcher.UIThread.RunJobs();
    }

    static TextBox Editor(MainWindow w)
    {
        w.UpdateLayout();
        // The code editor is taken to be the first TextBox on the current page that accepts
        // returns.
        return w.CurrentPage!.GetVisualDescendants().OfType<TextBox>().First(b => b.AcceptsReturn);
    }

    /// <summary>
    /// Only the name and the game folder vary between tests; every other form field is fixed.
    /// </summary>
    static XProject XMod(string name, string? gamePath = null) =>
        XProjects.Create(new XForm(name, "", "", gamePath, "messages", "renpy", "renpy", ["start"], "Me", "1.0.0", "blue"));

    [AvaloniaFact]
    public void NewProjectDialogMakesProjectsThatBuild()
    {
        // A zip laid out as a mod package, with a manifest and one plugin file, for the import
        // path.
        var zip = Path.Combine(DataDir.Temp(), "Extra_Slots.zip");
        ValheimStandIn.Zip(zip, ("manifest.json", """{"name":"Extra_Slots","version_number":"1.2.0","website_url":"","description":"More slots","dependencies":[]}"""),
            ("plugins/x.dll", "MZ not really a dll"));
        var w = Window(() => new CreatorPage("home"));
        // Project ids that exist before the dialog, so the projects made by this test can be told
        // apart.
        var before = Projects.List().Select(p => p.Id).ToHashSet();

        CreatorPage.ShowNewProject(new CreatorPage.NewProjectState { Source = "import", Game = "valheim" });
        Click(w, I18n.T("cr.new.create"));                                     // nothing chosen: said, nothing made
        Assert.NotNull(w.GetVisualDescendants().OfType<TextBlock>().FirstOrDefault(t => t.Text == I18n.T("cr.new.noPath")));
        Assert.Equal(before.Count, Projects.List().Count);
        // Closes the failed dialog before the next one is opened.
        w.CloseDialog();

        CreatorPage.ShowNewProject(new CreatorPage.NewProjectState { Source = "import", Game = "valheim", ImportPath = zip });
        Click(w, I18n.T("cr.new.create"));
        var imported = Assert.Single(Projects.List(), p => !before.Contains(p.Id));
        // The archive's contents land under the project's files folder with their paths kept.
        Assert.True(File.Exists(Path.Combine(imported.Dir, "files", "plugins", "x.dll")));
        Assert.IsType<CreatorPage>(w.CurrentPage);

        // A template project takes its name from the template's translated title.
        CreatorPage.ShowNewProject(new CreatorPage.NewProjectState { Source = "template", Game = "stardew-valley", TemplateId = "sdv-fish" });
        Click(w, I18n.T("cr.new.create"));
        var fish = Projects.List().Single(p => !before.Contains(p.Id) && p.Id != imported.Id);
        Assert.Equal(("stardew-valley", I18n.T("cr.ex.sdv-fish")), (fish.Game, fish.Name));
        Click(w, I18n.T("cr.build"));                                           // the editor it opened in builds it
        // The build runs in the background, so the test pumps the dispatcher until a build file
        // appears.
        Until(() => Projects.Builds(fish.Id).Count > 0);
        var built = Assert.Single(Projects.Builds(fish.Id));
        Assert.Equal(Projects.BuildsDir(fish.Id), built.DirectoryName);
        // After a build, the status computed from the project's metadata and last update time
        // reads "built".
        Assert.Equal("built", fish.Meta().Status(fish.Updated));
    }

    [AvaloniaFact]
    public void StudioSavesOneSnapshotPerChangeAndShowsProblemsByLine()
    {
        var p = XMod("History");
        var w = Window(() => new XStudio(p.Id, "files", "problems"));
        // Snapshots of the main file go to a folder under .history that is named after the file.
        var history = Path.Combine(p.Dir, ".history", "main" + ModxDoc.Extension);
        var before = Directory.GetFiles(history).Length;                       // what was on disk is kept

        var editor = Editor(w);
        Type(editor, editor.Text + "\n# one change\n");
        Click(w, I18n.T("common.save"));
        Click(w, I18n.T("common.save"));                                       // nothing changed since
        // Only the save that changed the text adds a snapshot; the second save, with nothing new,
        // adds none.
        Assert.Equal(before + 1, Directory.GetFiles(history).Length);
        Assert.EndsWith("# one change\n", File.ReadAllText(p.Main));
        var all = XHistory.List(p.Main);
        // List returns the newest snapshot first, so a diff from the oldest to the newest shows
        // the added line marked '+'.
        Assert.Contains(('+', "# one change"), XHistory.Diff(XHistory.Read(all[^1]), XHistory.Read(all[0])));

        editor = Editor(w);
        var line = editor.Text!.Split('\n').Length + 1;
        Type(editor, editor.Text + "\nhook jump {\n    say \"hi\"\n}\n");
        w.UpdateLayout();
        var shown = w.CurrentPage!.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        // The unknown event jump is reported on the hook's own line.
        var problem = ModxDoc.Parse(editor.Text).Diags.Single(d => d.Message.Contains("jump"));
        Assert.Equal(line, problem.Line);
        // The problems panel shows both the localized message and the label for that line.
        Assert.Contains(CreatorPage.LxMsg(problem), shown);
        Assert.Contains(I18n.T("cr.line", ("n", line)), shown);
    }

    [Fact]
    public void TwoSavesInOneMillisecondKeepBothSnapshots()
    {
        var file = Path.Combine(DataDir.Temp(), "main.modx");
        // 4000 ticks are 0.4 ms, so the two snapshots fall at 619 ms and 619.4 ms, within one
        // millisecond.
        var at = new DateTime(2025, 5, 1, 12, 0, 0, 619, DateTimeKind.Utc);
        XHistory.Snap(file, "a", at);
        XHistory.Snap(file, "b", at.AddTicks(4000));                          // the same millisecond, a later tick
        // Both snapshots are kept and listed newest first.
        Assert.Equal(["b", "a"], XHistory.List(file).Select(XHistory.Read));
    }

    [AvaloniaFact]
    public void PaletteSayAddsASayLine()
    {
        var p = XMod("Palette");
        var w = Window(() => new XStudio(p.Id, "blocks", "problems"));
        // Palette items are Borders whose child row holds the item's label; the say item is found
        // by its translated label.
        var say = w.CurrentPage!.GetVisualDescendants().OfType<Border>()
            .First(b => b.Child is StackPanel row && row.Children.OfType<TextBlock>().Any(t => t.Text == I18n.T("v21.p.say")));
        // Palette items take pointer presses rather than button clicks, so Press is used here.
        Press(w, say);
        Click(w, I18n.T("common.save"));
        var doc = ModxDoc.Parse(File.ReadAllText(p.Main));
        Assert.True(doc.Ok);
        Assert.Contains(doc.Hooks.SelectMany(h => h.Body), s => s.Kind == "say");
        // The added line carries the translated default text for say.
        Assert.Contains("say \"" + I18n.T("v21.t.say") + "\"", File.ReadAllText(p.Main));
    }

    [AvaloniaFact]
    public void StudioInjectsARenPyModAndEjectsIt()
    {
        // A game folder with renpy and game subfolders and a script holding a start label.
        var game = DataDir.Temp();
        Directory.CreateDirectory(Path.Combine(game, "renpy"));
        Directory.CreateDirectory(Path.Combine(game, "game"));
        File.WriteAllText(Path.Combine(game, "game", "script.rpy"), "label start:\n    return\n");
        var p = XMod("Kind Words", game);
        var w = Window(() => new XStudio(p.Id, "files", "inject"));
        // The injected file's name is built from the mod id parsed from the project's main file.
        var file = Path.Combine(game, "game", "modscript_" + ModxDoc.Parse(File.ReadAllText(p.Main)).Id + ".rpy");

        Click(w, I18n.T("xs.inject.go"));
        Assert.True(File.Exists(file));
        Assert.Contains("config.start_callbacks.append", File.ReadAllText(file));
        Click(w, I18n.T("xs.inject.eject"));
        // Eject removes the injected file and leaves no .modscript folder, while the game's own
        // script stays in place.
        Assert.False(File.Exists(file));
        Assert.False(Directory.Exists(Path.Combine(game, ".modscript")));
        Assert.True(File.Exists(Path.Combine(game, "game", "script.rpy")));
    }

    /// <summary>A test run launches the game, so it runs with a data folder of its own that is not a self-test's.</summary>
    [AvaloniaFact]
    public void TestInGameReachesItsVerdict()
    {
        // Returns early on Windows, because the launcher is a shell script made executable with
        // Unix file modes.
        if (OperatingSystem.IsWindows()) return;
        var data = Environment.GetEnvironmentVariable("MODLAUNCH_DATA");
        // The previous value is saved here and restored in finally.
        Environment.SetEnvironmentVariable("MODLAUNCH_DATA", Directory.CreateTempSubdirectory("modlaunch-playtest-").FullName);
        var g = AppState.Game("stardew-valley");
        try
        {
            // Two runs: exit code 0 must record a passing test and 3 a failing one, and both runs
            // must still reach the Done stage.
            foreach (var (exit, ok) in new[] { (0, true), (3, false) })
            {
                var dir = Directory.CreateTempSubdirectory("modlaunch-playtest-game-").FullName;
                File.WriteAllText(Path.Combine(dir, "StardewModdingAPI.dll"), "");
                var start = Path.Combine(dir, "StardewModdingAPI");
                // A launcher script that sleeps one second and exits with the chosen code, placed
                // next to an empty dll.
                File.WriteAllText(start, $"#!/bin/sh\nsleep 1\nexit {exit}\n");
                File.SetUnixFileMode(start, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                g.SetPath(dir);
                var p = Projects.Create("Calm fish", Templates.ById("sdv-fish").Code);

                Playtest.Start(p, File.ReadAllText(p.Script));
                Until(() => Playtest.For(p.Id) is { Active: false });
                var run = Playtest.For(p.Id)!;
                // The exit code decides the verdict, not the stage; if the stage is not Done, the
                // run's error is shown in the failure.
                Assert.True(run.Step == Playtest.Stage.Done, run.Error);
                // The mod is installed into Mods, in a folder named "[CP] " followed by the
                // project name.
                Assert.True(Directory.Exists(Path.Combine(dir, "Mods", "[CP] " + p.Name)));
                var note = p.Meta().LastTest!;
                Assert.Equal((ok, exit), (note.Ok, note.Exit));
                Assert.Equal(ok ? "tested" : "failed", p.Meta().Status(p.Updated));
            }
        }
        finally
        {
            // Clears the game path so that later tests do not find this temp folder.
            g.SetPath(null);
            Environment.SetEnvironmentVariable("MODLAUNCH_DATA", data);
        }
    }

    /// <summary>Test in game builds the script as Build does, from its file, so its imports are found.</summary>
    [AvaloniaFact]
    public void TestInGameBuildsAScriptThatImports()
    {
        var p = Projects.Create("Calm import", Templates.ById("sdv-fish").Code);
        // An empty file beside the script gives the import something to resolve.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(p.Script)!, "more.mls"), "");
        Playtest.Start(p, File.ReadAllText(p.Script) + "\nimport \"more.mls\"\n");
        Until(() => Playtest.For(p.Id) is { Active: false });
        Assert.Equal(I18n.T("cr.install.noGame"), Playtest.For(p.Id)!.Error);              // past Build, at the game
    }

    [Fact]
    public void CompilerNotesReadInTheUsersLanguage()
    {
        try
        {
            I18n.Set("en");
            var open = ModxDoc.Parse("mod \"Open\"\nhook start {\n    say \"hi\"\n").Diags.Single();
            Assert.Equal((2, "A block { is not closed"), (open.Line, CreatorPage.LxMsg(open)));
            // A message of the form key|argument is translated by its key with the argument filled
            // in; err.user passes its text through as it is.
            Assert.Equal("stop here", CreatorPage.LxMsg(new Diag(1, "err.user|stop here")));
            Assert.Equal("Unknown command jump", CreatorPage.LxMsg(new Diag(1, "err.unknown|jump")));
            // Text that is not a known key comes back unchanged, even when it contains a bar or
            // looks like a bare key.
            foreach (var plain in new[] { "unknown hook 'jump' (use ready, start, load, tick)", "a | b", "err.nothing" })
                Assert.Equal(plain, CreatorPage.LxMsg(new Diag(1, plain)));
            I18n.Set("ru");
            Assert.Equal("Блок { не закрыт", CreatorPage.LxMsg(open));
        }
        finally { I18n.Set("ru"); }
    }

    [AvaloniaFact]
    public void AnEmptyModStartsWithTheFirstHookItsEngineHas()
    {
        // For each event list, the empty canvas must offer a block for the first event, load or
        // start.
        foreach (var (events, want) in new[] { (new[] { "load", "tick" }, "load"), (new[] { "tick", "start" }, "start") })
        {
            var code = "mod \"Kid\"\nengine renpy\n";
            // The canvas reads and writes code through these closures, so the test sees the text
            // the canvas produces.
            var w = new Window { Content = new BlockCanvas(() => code, t => code = t, () => events, () => { }) };
            w.Show();
            Click(w, I18n.T("v21.b.when") + " " + I18n.T("v21.ev." + want));
            Assert.Equal(want, Assert.Single(ModxDoc.Parse(code).Hooks).Event);
            // Once a hook exists, the start prompt is gone.
            Assert.DoesNotContain(w.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == I18n.T("v21.b.start"));
            w.Close();
        }
    }

    [AvaloniaFact]
    public void BlocksBuildAModInTheWindow() =>
        Assert.StartsWith("palette clicks build", Program.RunSelfTest(Program.SelfTests().Single(m => m.Name == "BlocksBuildAMod")));

    [AvaloniaFact]
    public void CommandPaletteFindsAProjectAndOpensIt()
    {
        var p = Projects.Create("Palette probe", Templates.Apply(Templates.ById("sdv-fish"), "Palette probe", "stardew-valley", "Me"));
        var w = Window(() => new HomePage());
        // Ctrl+K opens the command palette.
        w.KeyPress(Key.K, RawInputModifiers.Control);
        w.UpdateLayout();
        // The palette's search box is found by its watermark.
        var box = w.GetVisualDescendants().OfType<TextBox>().Single(b => (string?)b.Watermark == I18n.T("cmd.hint"));
        Type(box, "nothing-is-called-this");
        w.UpdateLayout();
        Assert.Contains(w.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == I18n.T("cmd.none"));
        // A lowercase query still finds the project by its name.
        Type(box, "palette probe");
        Click(w, I18n.T("cmd.project", ("name", p.Name)));
        w.UpdateLayout();
        Assert.IsType<CreatorPage>(w.CurrentPage);
        Assert.Contains(w.CurrentPage!.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == p.Name);
        // Choosing a project opens it and closes the palette.
        Assert.DoesNotContain(w.GetVisualDescendants().OfType<TextBox>(), b => (string?)b.Watermark == I18n.T("cmd.hint"));
    }

    [AvaloniaFact]
    public void WishlistCountSitsOnTheWishlistTab()
    {
        // Adds a listing to the wishlist; finally toggles it again to take it off.
        MarketLocal.ToggleWish("probe-listing");
        try
        {
            var w = Window(() => new MarketPage("wishlist"));
            // The labels of the hub tabs, read from the first TextBlock inside each tab button.
            var labels = w.CurrentPage!.GetVisualDescendants().OfType<Button>().Where(b => b.Classes.Contains("hub-tab"))
                .Select(b => b.GetVisualDescendants().OfType<TextBlock>().FirstOrDefault()?.Text).ToList();
            // The wishlist tab shows the count after two spaces, and the more tab ends with a down
            // arrow.
            Assert.Contains(I18n.T("v93.mk.tab.wishlist") + "  " + MarketLocal.WishCount, labels);
            Assert.Contains(I18n.T("v13.hub.more") + "  ▾", labels);
        }
        finally { MarketLocal.ToggleWish("probe-listing"); }
    }
}
