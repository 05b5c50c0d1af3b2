namespace KeyPulse.Core.Statistics;

/// <summary>
/// One day's sums for one profile, as written and read by IStatisticsStore.
/// </summary>
public sealed record DailyAggregate(
    DateOnly Day,
    string Profile,
    long KeyPresses,
    long LeftClicks,
    long RightClicks,
    long MiddleClicks,
    double DistancePixels,
    long ScrollSteps,
    double ActiveSeconds);
