namespace KeyPulse.Core.Statistics;

/// <summary>
/// Async store for daily aggregates. Every call takes an optional cancellation token.
/// </summary>
public interface IStatisticsStore
{
    Task InitializeAsync(CancellationToken cancellationToken = default);

    Task AddBatchAsync(IReadOnlyList<DailyAggregate> batch, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<DailyAggregate>> ReadAsync(DateOnly from, DateOnly through, CancellationToken cancellationToken = default);
}
