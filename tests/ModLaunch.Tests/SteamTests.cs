using Xunit;
using ModLaunch.Games;

namespace ModLaunch.Tests;

/// <summary>Found games matched to the game directory.</summary>
public class SteamTests
{
    [Fact]
    public void DirMatcherMatchesFoundGamesByIdNameFolderAndWholeWords()
    {
        // eternal-doom has no app id and uses the same words as doom-eternal in a different order.
        var dir = new List<DirGame>(GameDirectory.Builtin)
        {
            new("killing-floor", "Killing Floor", 1250, "KillingFloor", null, null, null, null, [], null, 0, 0),
            new("doom-eternal", "DOOM Eternal", 782330, null, null, null, null, null, [], null, 0, 0),
            new("eternal-doom", "Eternal Doom Saga", 0, null, null, null, null, null, [], null, 0, 0),
        };
        var m = new DirMatcher(dir);
        // Found games without an app id are made as gog with id 0. Only the folder name of the
        // path is passed on.
        FoundGame Found(string name, string path, int appId = 0) => new(name, path, "", appId, appId > 0 ? "steam" : "gog", "unity");
        DirGame? Match(FoundGame f) => m.Match(f.AppId, f.Name, Path.GetFileName(f.Path));

        Assert.Equal("valheim", Match(Found("valheim-SteamLaunch", "/g/x", 892970))?.Key);            // app id first
        Assert.Equal("stardew-valley", Match(Found("StardewValley", "/gog/StardewValley"))?.Key);      // normed name
        Assert.Equal("hollow-knight", Match(Found("Hollow_Knight", "/g/hk"))?.Key);
        Assert.Equal("lethal-company", Match(Found("LC", "/g/Lethal Company"))?.Key);                  // folder
        // The name alone would match, but the found app id differs from the entry's id.
        Assert.Null(Match(Found("Subnautica", "/g/Subnautica", 848450)));                              // ids disagree
        Assert.Null(Match(Found("Killing Floor 2", "/g/kf2")));                                        // a number is another game
        // "Mod Edition" adds whole words after "Killing Floor". "Killing Floor 2" adds a number,
        // and that is treated as another game.
        Assert.Equal("killing-floor", Match(Found("Killing Floor Mod Edition", "/g/kfm"))?.Key);       // whole-word prefix
        Assert.Null(Match(Found("Teardown", "/g/Teardown")));
    }
}
