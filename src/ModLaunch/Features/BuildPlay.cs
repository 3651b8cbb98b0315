/*
 * Immutable record of play statistics, storing durations in milliseconds and exposing total time
 * in hours.
 */
namespace ModLaunch.Features;

public sealed record BuildPlay(string Key, string Game, string Name, int Mods,
                               long TotalMs, int Sessions,
                               DateTime? First, DateTime? Last, long LongestMs,
                               bool Running)
{
    /// <summary>
    /// Dividing by 3,600,000 ms per hour, 5,400,000 ms gives 1.5 hours.
    /// </summary>
    public double Hours => TotalMs / 3_600_000.0;
}
