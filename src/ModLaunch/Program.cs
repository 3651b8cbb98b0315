/*
 * Picks a run mode from the first argument and prepares the process before branching. --selfcheck,
 * and --demo when no non-empty data folder is already set, point MODLAUNCH_DATA at a fresh
 * temporary folder before settings, language and registrations are touched. Demo shots and
 * self-tests are found by reflection over the assembly. Each one runs, prints an ok or FAIL line,
 * and a tally follows, with exit code 1 when any failed. An unknown argument prints the usage and
 * returns 2.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Headless;
using ModLaunch.Core;
using ModLaunch.Creator;
using ModLaunch.Games;
using ModLaunch.Views;

namespace ModLaunch;

/// <summary>
/// The start. No argument: the window. <c>--selfcheck</c>: every [SelfTest], no window. <c>--demo [outDir]</c>:
/// the demo shots, headless. <c>--gen-steam [output]</c>: the Steam catalogue snapshot.
/// </summary>
public static class Program
{
    /// <summary>Demo data instead of the real services; Screenshot: the run renders the demo shots.</summary>
    public static bool Demo, Screenshot;

    [STAThread]
    public static int Main(string[] args)
    {
        var mode = args.FirstOrDefault() ?? "";
        var self = mode == "--selfcheck" ? Directory.CreateTempSubdirectory("modlaunch-self-").FullName : null;
        if (self is not null) Environment.SetEnvironmentVariable("MODLAUNCH_DATA", self);
        if (mode == "--demo" && Environment.GetEnvironmentVariable("MODLAUNCH_DATA") is not { Length: > 0 })
            Environment.SetEnvironmentVariable("MODLAUNCH_DATA", Directory.CreateTempSubdirectory("modlaunch-demo-").FullName);
        // Russian is used when no language is set.
        I18n.Set(Settings.Data.Str("lang") ?? "ru");
        Pieces.Register();
        UnityCompiler.Register();
        switch (mode)
        {
            case "--selfcheck":
                // The temporary data folder is deleted even when the tests throw; an IOException
                // while deleting is ignored and the tests' exit code stands.
                try { return SelfCheck(); }
                finally { try { Directory.Delete(self!, true); } catch (IOException) { } }
            case "--demo":
                return DemoRun(args.ElementAtOrDefault(1) ?? "demo-shots");
            case "--gen-steam":
                // The catalogue generator's task is waited on synchronously, and its result
                // becomes the exit code.
                return SteamCatalog.Generate(args).GetAwaiter().GetResult();
            case "":
                return App().StartWithClassicDesktopLifetime(args);
            default:
                Console.Error.WriteLine($"ModLaunch: unknown argument {mode}. Use --selfcheck, --demo [outDir] or --gen-steam [output].");
                return 2;
        }
    }

    static AppBuilder App() => AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace();

    /// <summary>Every [DemoShots] method, headless with Skia, in one window; a shot that throws is reported and the rest go on.</summary>
    static int DemoRun(string outDir)
    {
        Demo = Screenshot = true;
        Directory.CreateDirectory(outDir);
        // Demo games are added only when no real game was detected.
        if (!AppState.Games.Any(g => g.Status == Detect.Found)) Core.Demo.Games();   // a data folder of its own: the demo's games
        // Skia rendering with UseHeadlessDrawing off makes the shots real pixels;
        // SetupWithoutStarting starts no lifetime, so the window below is driven directly from
        // this method.
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .WithInterFont().SetupWithoutStarting();
        var window = new MainWindow();
        window.Show();
        var shots = new Shots(window, outDir);
        shots.Pump(300);
        int passed = 0, failed = 0;
        // Types are sorted by full name and methods by metadata token within each type, so the
        // shots run in the same order every time.
        foreach (var shot in typeof(Program).Assembly.GetTypes().OrderBy(t => t.FullName)
                     .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                         .Where(m => m.IsDefined(typeof(DemoShotsAttribute))).OrderBy(m => m.MetadataToken)))
            try
            {
                // Each shot is a static method handed the shared Shots; a successful shot has its
                // open dialog closed so the next one starts without it.
                shot.Invoke(null, [shots]);
                window.CloseDialog();
                Console.WriteLine($"ok    {shot.Name}");
                passed++;
            }
            catch (Exception e)
            {
                // Invoke wraps a shot's exception in TargetInvocationException, so the inner one
                // is reported.
                var inner = (e as TargetInvocationException)?.InnerException ?? e;
                Console.WriteLine($"FAIL  {shot.Name}: {inner.GetType().Name}: {inner.Message}");
                failed++;
            }
        Console.WriteLine($"{passed} passed, {failed} failed");
        return failed > 0 ? 1 : 0;
    }

    /// <summary>Every [SelfTest] method of the program, in a fixed order.</summary>
    public static List<MethodInfo> SelfTests() =>
    [.. typeof(Program).Assembly.GetTypes()
        .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
        .Where(m => m.IsDefined(typeof(SelfTestAttribute)) && m.ReturnType == typeof(string) && m.GetParameters().Length == 0)
        .OrderBy(m => m.DeclaringType!.FullName).ThenBy(m => m.Name)];

    /// <summary>Runs one self-test; what it throws comes out unwrapped.</summary>
    public static string RunSelfTest(MethodInfo test)
    {
        try { return (string)test.Invoke(null, null)!; }
        catch (TargetInvocationException e) when (e.InnerException is { } inner)
        {
            // ExceptionDispatchInfo rethrows the test's own exception with its original stack
            // trace, so callers see it unwrapped.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(inner);
            throw;
        }
    }

    static int SelfCheck()
    {
        int passed = 0, failed = 0;
        // Only static, parameterless [SelfTest] methods returning string are run; SelfTests passes
        // over any other marked method.
        foreach (var test in SelfTests())
            try
            {
                // The string a test returns is printed after its name as its result.
                Console.WriteLine($"ok    {test.Name}: {RunSelfTest(test)}");
                passed++;
            }
            catch (Exception e)
            {
                Console.WriteLine($"FAIL  {test.Name}: {e.GetType().Name}: {e.Message}");
                failed++;
            }
        Console.WriteLine($"{passed} passed, {failed} failed");
        return failed > 0 ? 1 : 0;
    }
}
