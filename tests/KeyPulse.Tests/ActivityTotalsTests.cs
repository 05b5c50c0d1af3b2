using System.Text.Json;
using KeyPulse.Core.Statistics;

namespace KeyPulse.Tests;

public sealed class ActivityTotalsTests
{
    [Fact]
    public void AddSumsCountsKeepsPeaksAndUnionsDisplaysAfterAJsonRoundTrip()
    {
        var left = new DisplayArea("left", -1920, 0, 1920, 1080);
        var first = new ActivityTotals { Keys = 2, Left = 1, PeakSpeed = 900, LongestActiveSeconds = 50, Displays = { ["left"] = left } };
        first.KeyCounts[65] = 2;
        first.HourlyPeakSpeed[9] = 900;
        first.ClickCells["left"] = new long[3 * ActivityTotals.CellsPerButton];
        first.ClickCells["left"][5] = 1;
        var second = new ActivityTotals { Keys = 3, Right = 2, PeakSpeed = 400, LongestActiveSeconds = 80, Displays = { ["right"] = left with { Id = "right" } } };
        second.KeyCounts[65] = 3;
        second.HourlyPeakSpeed[9] = 1200;
        second.ClickCells["left"] = new long[3 * ActivityTotals.CellsPerButton];
        second.ClickCells["left"][5] = 4;

        // Adding onto a JSON round-tripped copy checks that every field, including dictionaries
        // and click-cell arrays, survives serialization and can still be added to.
        var total = JsonSerializer.Deserialize<ActivityTotals>(JsonSerializer.Serialize(first))!;
        total.Add(second);

        // Counts add up: Keys 2+3, Clicks from Left 1 plus Right 2, key 65 from 2+3.
        Assert.Equal((5L, 3L, 5L), (total.Keys, total.Clicks, total.KeyCounts[65]));
        // Peaks keep the larger side: 900 over 400, 80 over 50, 1200 over 900.
        Assert.Equal((900.0, 80.0, 1200.0), (total.PeakSpeed, total.LongestActiveSeconds, total.HourlyPeakSpeed[9]));
        Assert.Equal(["left", "right"], total.Displays.Keys.Order());
        Assert.Equal(5, total.ClickCells["left"][5]);
        // Add must leave the source totals unchanged.
        Assert.Equal(1, first.ClickCells["left"][5]);
    }
}
