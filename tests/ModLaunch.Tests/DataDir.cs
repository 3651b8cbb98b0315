using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(ModLaunch.Tests.DataDir))]
// One app for the run, as the program has: its UI thread is the session's (see Fresh).
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]
// Settings is one object for the whole program: tests that change it run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ModLaunch.Tests;

/// <summary>
/// The Avalonia test application, and the setup every test in the assembly shares.
/// </summary>
static class DataDir
{
    /// <summary>Every test run keeps its data in a fresh folder, as --selfcheck does, and has the pieces and the
    /// in-process compiler that Program.Main registers in every mode.</summary>
    [ModuleInitializer]
    internal static void Fresh()
    {
        // The module initializer runs before any test code, so nothing can read or write the real
        // data folder first.
        Environment.SetEnvironmentVariable("MODLAUNCH_DATA", Directory.CreateTempSubdirectory("modlaunch-self-").FullName);
        Creator.Pieces.Register();
        Creator.UnityCompiler.Register();
        // The app starts on the session's thread as soon as this returns, before a plain test or a background task
        // can read Dispatcher.UIThread first and become Avalonia's UI thread.
        Task.Run(() => HeadlessUnitTestSession.GetOrStartForAssembly(typeof(DataDir).Assembly).Dispatch(() => { }, default));
    }

    /// <summary>A fresh temp folder for one test.</summary>
    internal static string Temp() => Directory.CreateTempSubdirectory("modlaunch-self-").FullName;

    /// <summary>The app as the window runs it, on the headless platform with Skia.</summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false }).WithInterFont();
}
