using System.Globalization;
using System.Text.Json;
using KeyPulse.Core.Statistics;
using KeyPulse.Infrastructure.DataStorage;

namespace KeyPulse.Tests;

public sealed class StatisticsExportTests
{
    private static readonly DateOnly Day = new(2026, 7, 8);

    [Fact]
    public void CsvCollapsesSessionsPerDayAndProfileAndEscapesProfiles()
    {
        ActivitySnapshot[] snapshots =
        [
            new("one", Day.AddDays(1), "=SUM(A1)", 1, new ActivityTotals { Keys = 4 }),
            new("one", Day, "a\"b", 1, new ActivityTotals { Keys = 1, Left = 2, Pixels = 1.5 }),
            new("two", Day, "a\"b", 3, new ActivityTotals { Keys = 2, Right = 1, IdleSeconds = 30 })
        ];

        // Rows end in CRLF, so the final line break leaves an empty last element: header, two
        // rows, empty.
        var lines = StatisticsExport.Csv(snapshots).Split("\r\n");

        Assert.Equal(4, lines.Length);
        // Two sessions on the same day and profile merge: keys 1+2. The embedded quote is doubled
        // inside quotes.
        Assert.Equal("2026-07-08,\"a\"\"b\",3,2,1,0,0,1.5,0,0,30", lines[1]);
        Assert.Equal("2026-07-09,\"'=SUM(A1)\",4,0,0,0,0,0,0,0,0", lines[2]);
        Assert.Equal("", lines[3]);
    }

    [Fact]
    public void CsvWritesGregorianDaysUnderAnotherCalendar()
    {
        var culture = CultureInfo.CurrentCulture;
        // Thai culture defaults to the Buddhist calendar. The date must still come out as the
        // Gregorian ISO day.
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        try
        {
            var csv = StatisticsExport.Csv([new("one", Day, "Default", 1, new ActivityTotals { Keys = 1 })]);

            Assert.StartsWith("2026-07-08,", csv.Split("\r\n")[1]);
        }
        finally
        {
            // Restoring the culture keeps it from leaking into other tests on this thread.
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void JsonHoldsTheSnapshotsAndGames()
    {
        var totals = new ActivityTotals { Keys = 9 };
        totals.KeyCounts[65] = 9;

        var json = StatisticsExport.Json([new("one", Day, "Default", 2, totals)], [new GameResult { Id = "g", Game = "Aim Frenzy", Score = 40 }]);

        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        Assert.Equal(1, root.GetProperty("schema").GetInt32());
        var snapshot = root.GetProperty("snapshots")[0];
        Assert.Equal("2026-07-08", snapshot.GetProperty("Day").GetString());
        // Dictionary keys serialize as JSON property names, so key 65 is read as "65".
        Assert.Equal(9, snapshot.GetProperty("Totals").GetProperty("KeyCounts").GetProperty("65").GetInt64());
        Assert.Equal(40, root.GetProperty("games")[0].GetProperty("Score").GetInt64());
    }
}
