namespace ModLaunch.Features;

/// <summary>The one-click backups at the chosen place that hold a game (its mod list or saves): their files. The
/// account's documents are a network call, so the cloud lists nothing here.</summary>
public static class Backups
{
    public static List<string> List(string gameId) =>
        OneClickBackup.Targets().FirstOrDefault(t => t.Id == OneClickBackup.CurrentId) is { Kind: not "cloud", Folder: { } folder }
            ? [.. OneClickBackup.ListFolder(OneClickBackup.CurrentId, folder).Where(e => e.Games.Contains(gameId)).Select(e => e.File!)]
            : [];
}
