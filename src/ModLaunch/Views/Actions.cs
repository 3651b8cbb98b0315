using System.Diagnostics;
using ModLaunch.Core;
using ModLaunch.Features;

namespace ModLaunch.Views;

/// <summary>What the buttons of many pages do.</summary>
public static class Actions
{
    /// <summary>Starts the game from its own folder; Launcher watches it until it exits. What goes wrong is a toast.
    /// The vanilla, clean-boot and autopilot switches take effect with those features; quiet starts without a toast.</summary>
    public static void Play(GameState g, bool vanilla = false, bool cleanBoot = false, bool skipPilot = false, bool quiet = false)
    {
        try
        {
            Launcher.Start(g);
            if (!quiet) MainWindow.Current?.Toast(I18n.T("games.started", ("game", g.Def.Name)));
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or System.ComponentModel.Win32Exception)
        {
            MainWindow.Current?.Toast(e.Message, true);
        }
    }

    /// <summary>Shows a folder in the system's file manager.</summary>
    public static void OpenFolder(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception e) { MainWindow.Current?.Toast(e.Message, true); }
    }
}
