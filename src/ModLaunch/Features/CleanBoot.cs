using ModLaunch.Core;

namespace ModLaunch.Features;

/// <summary>A clean start: what an earlier vanilla session left aside goes back, the registry follows the disk, and
/// entries whose files are gone are dropped. With the setting "cleanBoot" it runs before every Play.</summary>
public static class CleanBoot
{
    public static bool On => Settings.Data.Bool("cleanBoot");

    public static void Run(GameState g, bool quiet)
    {
        if (Vanilla.IsParked(g.Def.Id) && !Vanilla.GameProcessRunning(g.Def)) Vanilla.Unpark(g.Def);
        g.Refresh();
        if (g.Registry is not { } reg) return;
        reg.Reconcile();
        var gone = reg.List().Where(m => m.Bool("missing")).Select(m => m.Str("rel") ?? m.Str("id") ?? "").ToList();
        foreach (var rel in gone) reg.Remove(rel);
        if (!quiet) Views.MainWindow.Current?.Toast(I18n.T("clean.done", ("n", gone.Count)));
    }
}
