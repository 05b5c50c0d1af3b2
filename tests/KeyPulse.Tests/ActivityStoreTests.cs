using System.Globalization;
using KeyPulse.Core.Statistics;
using KeyPulse.Infrastructure.DataStorage;

namespace KeyPulse.Tests;

public sealed class ActivityStoreTests : IDisposable
{
    private static readonly DateOnly Day = new(2026, 5, 6);
    private readonly TemporaryFolder folder = new();

    public void Dispose() => folder.Dispose();

    private async Task<ActivityStore> OpenAsync()
    {
        var path = folder.File("keypulse.db");
        // MaintainAsync and ClearAsync also delete from daily_activity, which ActivityStore never
        // creates, so the statistics store initializes the same file first.
        await new SqliteStatisticsStore(path).InitializeAsync();
        var store = new ActivityStore(path);
        await store.InitializeAsync();
        return store;
    }

    private static ActivitySnapshot Snapshot(DateOnly day, long revision, long keys)
        => new("session", day, "Default", revision, new ActivityTotals { Keys = keys });

    [Fact]
    public async Task HigherRevisionReplacesASnapshotAndALowerOneIsIgnored()
    {
        var store = await OpenAsync();

        await store.SaveAsync([Snapshot(Day, 5, 50)]);
        await store.SaveAsync([Snapshot(Day, 7, 70)]);
        // Revision 6 arrives after 7 and is ignored, so 7 and 70 remain.
        await store.SaveAsync([Snapshot(Day, 6, 60)]);

        var stored = Assert.Single(await store.ReadAsync(Day, Day));
        Assert.Equal((7L, 70L), (stored.Revision, stored.Totals.Keys));
    }

    [Fact]
    public async Task ExistingGameIdIsDroppedAndGamesComeNewestFirst()
    {
        var store = await OpenAsync();

        await store.SaveGameAsync(new GameResult { Id = "a", Day = Day, Game = "Aim Frenzy", Score = 1 });
        await store.SaveGameAsync(new GameResult { Id = "a", Day = Day, Game = "Aim Frenzy", Score = 2 });
        await store.SaveGameAsync(new GameResult { Id = "b", Day = Day.AddDays(-1), Game = "Aim Frenzy" });
        // WeakKeys survives the round trip through the JSON payload.
        await store.SaveGameAsync(new GameResult { Id = "c", Day = Day, Game = "Keyboard Invaders", WeakKeys = { ["f"] = 3 } });

        var games = await store.GamesAsync();
        Assert.Equal(["c", "a", "b"], games.Select(x => x.Id));
        Assert.Equal(1, games[1].Score);
        Assert.Equal(3, games[0].WeakKeys["f"]);
    }

    [Fact]
    public async Task MaintainKeepsTheCutoffDayAndClearEmptiesEverything()
    {
        var store = await OpenAsync();
        await store.SaveAsync([Snapshot(Day.AddDays(-1), 1, 1), Snapshot(Day, 1, 2)]);
        await store.SaveGameAsync(new GameResult { Id = "old", Day = Day.AddDays(-1) });
        await store.SaveGameAsync(new GameResult { Id = "new", Day = Day });

        await store.MaintainAsync(Day);

        Assert.Equal([Day], (await store.ReadAsync(Day.AddDays(-9), Day)).Select(x => x.Day));
        Assert.Equal(["new"], (await store.GamesAsync()).Select(x => x.Id));

        await store.ClearAsync();

        Assert.Empty(await store.ReadAsync(Day.AddDays(-9), Day));
        Assert.Empty(await store.GamesAsync());
        Assert.Equal("ok", await store.IntegrityAsync());
    }

    [Fact]
    public async Task RetentionUnderTheThaiCalendarKeepsTodaysDailySums()
    {
        var store = await OpenAsync();
        var statistics = new SqliteStatisticsStore(folder.File("keypulse.db"));
        var culture = CultureInfo.CurrentCulture;
        // The Thai culture uses the Buddhist calendar. Days formatted with the current culture
        // would carry another year, and the cutoff would then compare wrongly.
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        try
        {
            await statistics.AddBatchAsync([new(Day.AddDays(-40), "Default", 1, 0, 0, 0, 0, 0, 0), new(Day, "Default", 2, 0, 0, 0, 0, 0, 0)]);

            // The 40-day-old row falls before the 30-day cutoff and must go, while today's row
            // stays.
            await store.MaintainAsync(Day.AddDays(-30));

            Assert.Equal([(Day, 2L)], (await statistics.ReadAsync(Day.AddDays(-60), Day)).Select(x => (x.Day, x.KeyPresses)));
        }
        finally
        {
            // Restored even when an assertion fails, so later tests run under the original
            // culture.
            CultureInfo.CurrentCulture = culture;
        }
    }
}
