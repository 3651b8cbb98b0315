using System.Diagnostics;

namespace ModLaunch.Views;

/// <summary>What the buttons of many pages do.</summary>
public static class Actions
{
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
