/*
 * Holds a result: an ok flag, its findings and a changes string.
 */
namespace ModLaunch.Creator;

public sealed record Verdict(bool Ok, List<Finding> Findings, string Changes)
{
    /// <summary>
    /// True only when Ok and every finding is "info"; an empty list counts as clean.
    /// </summary>
    public bool Clean => Ok && Findings.All(f => f.Level == "info");
}
