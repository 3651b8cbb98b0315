/*
 * Checks the profile features against the shared Settings.Data object. Achievement announcements
 * are tracked in a "seen" list in the profile, and the level road in a "roadSeen" number. Worn
 * cosmetics are read back from the profile only if they are unlocked. Tests that need a clean
 * start remove the whole "profile" node first.
 */
using System.Text.Json.Nodes;
using ModLaunch.Core;
using ModLaunch.Features;
using Xunit;

namespace ModLaunch.Tests;

/// <summary>Achievements announced once, the level road and what the profile wears.</summary>
public class ProfileTests
{
    /// <summary>
    /// Builds an earned achievement with 1 of 1; the same constructor with 0 of 1 gives the locked
    /// one in WornCosmeticsMustBeUnlocked.
    /// </summary>
    static Achievement Done(string id, string tier = "common", Reward? reward = null) => new(id, "Star", 1, 1, tier, "modlaunch", reward);

    [Fact]
    public void NewAchievementsAreAnnouncedOnceAndNotOnTheFirstRun()
    {
        Settings.Data.Remove("profile");
        // With no profile, the first call records the ids as seen but returns none of them.
        Assert.Empty(Achievements.TakeNew([Done("a")]));                                      // a new setup: nothing is "new"
        Assert.Equal(["b"], Achievements.TakeNew([Done("a"), Done("b")]).Select(a => a.Id));
        Assert.Empty(Achievements.TakeNew([Done("a"), Done("b")]));
        // The seen list holds every id announced or recorded so far, in the order met.
        Assert.Equal(["a", "b"], JsonExt.Arr(Settings.Data.Obj("profile"), "seen").Select(n => n!.GetValue<string>()));
    }

    [Fact]
    public void TheRoadGivesOneRewardALevelAndEachCreatorBuildAtItsLevel()
    {
        // Range(2, 49) is levels 2 to 50: one road step for each level after the first.
        Assert.Equal(Enumerable.Range(2, 49), LevelRoad.Road.Select(x => x.Level));
        Assert.Equal([10, 20, 30, 40, 50], LevelRoad.Bonus.Select(x => x.Level));
        foreach (var b in CreatorBuilds.All)
            Assert.Equal(new Reward("config", b.Id), LevelRoad.Road.Single(x => x.Level == b.Level).Reward);
        var all = LevelRoad.Road.Concat(LevelRoad.Bonus).Select(x => x.Reward).ToList();
        // No reward appears twice on the road or the bonus list, and none is also given by an
        // achievement.
        Assert.Equal(all.Count, all.Distinct().Count());
        var fromAchievements = Achievements.Global().Select(a => a.Reward).OfType<Reward>().ToHashSet();
        Assert.DoesNotContain(all, fromAchievements.Contains);
        Assert.Equal(10, LevelRoad.LevelOf(LevelRoad.Bonus[0].Reward));
        Assert.Equal(10, LevelRoad.Unlocked(10).Count);                                       // levels 2..10 and the bonus on 10

        // With the road seen up to 8, reaching 10 makes fresh the road steps 9 and 10 and the
        // bonus on 10; at 8, nothing is fresh.
        Settings.Data.Obj("profile")["roadSeen"] = 8;
        Assert.Equal([9, 10, 10], LevelRoad.Fresh(10).Select(x => x.Level));
        Assert.Empty(LevelRoad.Fresh(8));
    }

    [Fact]
    public void WornCosmeticsMustBeUnlocked()
    {
        Settings.Data.Remove("profile");
        // 4 legendary achievements: 4000 XP, level 14, so the road up to 14 is open too
        var all = new List<Achievement> { Done("x", "legend", new("frame", "bronze")), Done("y", "legend"), Done("z", "legend"), Done("w", "legend"),
            new("locked", "Star", 0, 1, "common", "modlaunch", new("frame", "gold")) };
        var unlocked = Cosmetics.Unlocked(all);
        Assert.Contains("frame:basic", unlocked);
        Assert.Contains("frame:bronze", unlocked);
        Assert.DoesNotContain("frame:gold", unlocked);
        Assert.Contains(LevelRoad.Road.Single(x => x.Level == 14).Reward.Key, unlocked);
        Assert.DoesNotContain(LevelRoad.Road.Single(x => x.Level == 15).Reward.Key, unlocked);

        // Toggle writes the reward's id under its kind in the profile.
        Cosmetics.Toggle(new Reward("frame", "bronze"));
        Assert.Equal("bronze", Settings.Data.Obj("profile").Str("frame"));
        Assert.Equal("bronze", Cosmetics.Equipped("frame", unlocked));
        Settings.Data.Obj("profile")["frame"] = "gold";
        Assert.Equal("basic", Cosmetics.Equipped("frame", unlocked));                       // not earned: the basic one

        var badges = new HashSet<string> { "badge:a", "badge:b", "badge:c", "badge:d" };
        Settings.Data.Obj("profile")["badges"] = new JsonArray("a", "b", "c", "d");
        // Four unlocked badges are stored, but only the first three in stored order are shown.
        Assert.Equal(["a", "b", "c"], Cosmetics.Badges(badges));                              // three on show
    }
}
