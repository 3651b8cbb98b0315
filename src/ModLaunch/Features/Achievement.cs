using ModLaunch.Core;

namespace ModLaunch.Features;

/// <summary>Something newly unlocked, ready to be announced once.</summary>
/// <remarks>
/// Declared ahead of <see cref="Achievement"/>, which carries one of these.
/// </remarks>
public sealed record Reward(string Kind, string Id)
{
    /// <summary>The form stored between runs: kind, colon, identifier, unambiguous because kinds have no colon.</summary>
    public string Key => Kind + ":" + Id;
}

/// <summary>
/// One thing a person can accomplish with this program.
/// </summary>
/// <remarks>
/// Several sets share the one record, because the cause of a seal differs while the form does not.
/// <c>modlaunch</c> is the program's own set and the default.
/// </remarks>
public sealed record Achievement(string Id, string Icon, long Have, long Need, string Tier, string Set = "modlaunch",
                                 Reward? Reward = null, string Slot = "")
{
    /// <summary>
    /// A seal counts as done once Have reaches Need, so a Need of zero or less is done from the
    /// start.
    /// </summary>
    public bool Done => Have >= Need;
    /// <summary>
    /// Gives a 0..1 fraction, so Have 3 of Need 4 is 0.75 and overshooting clamps to 1. A Need of
    /// zero or less reports full and never reaches the division.
    /// </summary>
    public double Progress => Need > 0 ? Math.Clamp((double)Have / Need, 0, 1) : 1;
    /// <summary>Rarer achievements are worth more experience: common 100, rare 250, epic 500, legend 1000.</summary>
    public int Xp => Tier switch { "legend" => 1000, "epic" => 500, "rare" => 250, _ => 100 };

    /// <summary>The name of this seal in the current language's catalogue, keyed by id.</summary>
    public string Title => Achievements.Text(this, "");
    /// <summary>The description of this seal in the current language's catalogue.</summary>
    public string Desc => Achievements.Text(this, ".d");
}
