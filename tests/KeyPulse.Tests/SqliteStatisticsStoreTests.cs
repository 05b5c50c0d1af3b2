using KeyPulse.Core.Statistics;
using KeyPulse.Infrastructure.DataStorage;
using Microsoft.Data.Sqlite;

namespace KeyPulse.Tests;

public sealed class SqliteStatisticsStoreTests
{
    private static readonly DateOnly Day = new(2026, 3, 4);

    private static DailyAggregate Row(DateOnly day, string profile = "Default", long keys = 10)
        => new(day, profile, keys, 2, 1, 0, 12.5, 3, 60);

    [Fact]
    public async Task BatchAddsToStoredSums()
    {
        using var folder = new TemporaryFolder();
        var store = new SqliteStatisticsStore(folder.File("keypulse.db"));
        await store.InitializeAsync();
        // Initializing twice must be harmless.
        await store.InitializeAsync();

        await store.AddBatchAsync([Row(Day, keys: 120)]);
        // A row for the same day and profile adds onto the stored sums. Another profile gets its
        // own row.
        await store.AddBatchAsync([Row(Day, keys: 30), Row(Day, "Work")]);

        var rows = await store.ReadAsync(Day, Day);
        Assert.Equal(2, rows.Count);
        // Keys 120+30, and every other column doubled: 2 to 4, 12.5 to 25, 60 to 120.
        Assert.Equal(new DailyAggregate(Day, "Default", 150, 4, 2, 0, 25, 6, 120), rows[0]);
        Assert.Equal(Row(Day, "Work"), rows[1]);
    }

    [Fact]
    public async Task OneBadRowRejectsTheWholeBatch()
    {
        using var folder = new TemporaryFolder();
        var store = new SqliteStatisticsStore(folder.File("keypulse.db"));
        await store.InitializeAsync();

        // The valid first row must not be written either. The empty read below shows nothing was
        // stored.
        await Assert.ThrowsAsync<ArgumentException>(() => store.AddBatchAsync([Row(Day), Row(Day, keys: -1)]));
        await Assert.ThrowsAsync<ArgumentException>(() => store.AddBatchAsync([Row(Day, " ")]));
        await Assert.ThrowsAsync<ArgumentException>(() => store.AddBatchAsync([Row(Day) with { DistancePixels = double.NaN }]));

        Assert.Empty(await store.ReadAsync(Day, Day));
    }

    [Fact]
    public async Task ReadReturnsTheRangeInDayOrderAndRefusesAReversedRange()
    {
        using var folder = new TemporaryFolder();
        var store = new SqliteStatisticsStore(folder.File("keypulse.db"));
        await store.InitializeAsync();
        // Inserted out of order, with days on both sides of the range.
        await store.AddBatchAsync([Row(Day.AddDays(2)), Row(Day), Row(Day.AddDays(5)), Row(Day.AddDays(-1))]);

        var rows = await store.ReadAsync(Day, Day.AddDays(2));

        // Both ends of the range are included, and rows come back sorted by day.
        Assert.Equal([Day, Day.AddDays(2)], rows.Select(x => x.Day));
        await Assert.ThrowsAsync<ArgumentException>(() => store.ReadAsync(Day, Day.AddDays(-1)));
    }

    [Fact]
    public async Task NewerDatabaseVersionIsRefused()
    {
        using var folder = new TemporaryFolder();
        var path = folder.File("keypulse.db");
        // Without pooling, disposing closes the file before the store opens it and the folder is
        // deleted.
        using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString()))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // A schema version ahead of what the store accepts.
            command.CommandText = "PRAGMA user_version=2;";
            command.ExecuteNonQuery();
        }

        await Assert.ThrowsAsync<InvalidDataException>(() => new SqliteStatisticsStore(path).InitializeAsync());
    }
}
