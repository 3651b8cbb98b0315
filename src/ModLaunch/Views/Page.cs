using Avalonia.Controls;

namespace ModLaunch.Views;

/// <summary>One screen of the main window. Build() (re)creates its content; the window calls it when it shows the page.</summary>
public abstract class Page : UserControl
{
    public virtual string Title => "";

    /// <summary>The hint of the window's search box; null hides the box.</summary>
    public virtual string? SearchHint => null;

    /// <summary>The game the page is about, if any.</summary>
    public virtual string? GameId => null;

    public virtual void Search(string text) { }

    /// <summary>Set once the window has shown the page's first Build; later Builds are redraws.</summary>
    public bool Shown { get; set; }

    public abstract void Build();
}
