using System.Runtime.CompilerServices;

namespace ModLaunch.Tests;

static class DataDir
{
    /// <summary>Every test run keeps its data in a fresh folder, as --selfcheck does.</summary>
    [ModuleInitializer]
    internal static void Fresh() => Environment.SetEnvironmentVariable("MODLAUNCH_DATA",
        Directory.CreateTempSubdirectory("modlaunch-self-").FullName);

    /// <summary>A fresh temp folder for one test.</summary>
    internal static string Temp() => Directory.CreateTempSubdirectory("modlaunch-self-").FullName;
}
