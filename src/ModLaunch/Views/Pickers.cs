using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace ModLaunch.Views;

/// <summary>The system's file dialogs.</summary>
public static class Pickers
{
    /// <summary>One existing file, or null when the person cancels.</summary>
    public static async Task<string?> AnyFile(Window w, string title)
    {
        var files = await w.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = title, AllowMultiple = false });
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }
}
