/*
 * Finds the loader pack in the game's Thunderstore community, first in a default browse and then
 * by searching "BepInExPack". It downloads the pack's zip, works out which folder inside it holds
 * BepInEx/, and unpacks from that folder into the game's path.
 */
using System.IO.Compression;
using ModLaunch.Core;
using ModLaunch.Mods;
using ModLaunch.Sources;

namespace ModLaunch.Features;

/// <summary>Puts a game's mod loader into its folder: the community's BepInExPack from Thunderstore, the pack's
/// own folder (the one that holds BepInEx/) unpacked over the game's.</summary>
public sealed class LoaderInstaller
{
    public async Task Install(GameDef game, string path, IProgress<InstallStep> progress, CancellationToken ct)
    {
        if (game.Community is null) throw new InvalidOperationException(I18n.T("loader.noSource", ("loader", game.LoaderName)));
        var pack = (await Catalog.Browse(game, new Query(), ct)).Mods.FirstOrDefault(m => Installer.IsLoader(game, m.Id))
                   ?? (await Catalog.Browse(game, new Query("BepInExPack"), ct)).Mods.FirstOrDefault(m => Installer.IsLoader(game, m.Id))
                   ?? throw new InvalidOperationException(I18n.T("loader.noSource", ("loader", game.LoaderName)));
        var zip = await Installer.Download(pack.Id, pack.Version, pack.Name, progress, ct);
        string prefix;
        using (var archive = ZipFile.OpenRead(zip))
        {
            var core = archive.Entries.Select(e => e.FullName.Replace('\\', '/')).FirstOrDefault(n => n.Contains("BepInEx/"))
                       ?? throw new InvalidDataException(I18n.T("loader.badPack", ("name", pack.Name)));
            // The prefix is everything before "BepInEx/" in the first matching entry. For example,
            // "BepInExPack/BepInEx/core/a.dll" gives "BepInExPack/", and a root-level "BepInEx/…"
            // gives "".
            prefix = core[..core.IndexOf("BepInEx/", StringComparison.Ordinal)];
        }
        // The archive is already closed here, so Extract opens the zip on its own.
        Installer.Extract(zip, path, prefix, progress, pack.Name, ct);
    }
}
