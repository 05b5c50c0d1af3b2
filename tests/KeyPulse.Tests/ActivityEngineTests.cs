using KeyPulse.Core.Settings;
using KeyPulse.Core.Statistics;

namespace KeyPulse.Tests;

public sealed class ActivityEngineTests
{
    /// <summary>
    /// 14:30 local, so every hourly assertion reads index 14.
    /// </summary>
    private static readonly DateTime Observed = new(2026, 9, 10, 14, 30, 0);
    private static readonly DisplayArea Display = new("main", 0, 0, 3200, 1800);

    private static ActivityEngine Engine(AppSettings? settings = null, Func<UserOptions, UserOptions>? options = null)
    {
        var engine = new ActivityEngine();
        settings ??= new AppSettings();
        // Options are copied with "with" before the callback runs, so the defaults passed in are
        // left unchanged.
        engine.Configure(settings with { Options = options?.Invoke(settings.Options with { }) ?? settings.Options });
        return engine;
    }

    /// <summary>
    /// Down, then up 0.1 s later: one counted press and one hold sample.
    /// </summary>
    private static void Press(ActivityEngine engine, int vk, double seconds, string app = "", bool injected = false)
    {
        engine.Key(vk, true, seconds, Observed, injected, app);
        engine.Key(vk, false, seconds + .1, Observed, injected, app);
    }

    /// <summary>
    /// Every click lands at y = 100 on the main display. Only the button, x and the time vary.
    /// </summary>
    private static void Click(ActivityEngine engine, int button, int x, double seconds, string app = "")
        => engine.Click(button, x, 100, seconds, Observed, Display, .5, 8, 8, false, app);

    private static ActivityTotals Totals(ActivityEngine engine)
    {
        var totals = new ActivityTotals();
        foreach (var snapshot in engine.Snapshot()) totals.Add(snapshot.Totals);
        return totals;
    }

    [Fact]
    public void SmokeFixtureGivesItsExpectedTotals()
    {
        var engine = Engine();
        // Letter n of the alphabet is pressed 2n times, so A gets 2, Z gets 52, and the total is 2
        // × 351 = 702.
        for (int key = 'A'; key <= 'Z'; key++)
            for (int count = 0; count < (key - 'A' + 1) * 2; count++)
            {
                engine.Key(key, true, count, Observed);
                engine.Key(key, false, count + .1, Observed);
            }
        var one = new DisplayArea("QA left display", -1920, 0, 1920, 1080);
        var two = new DisplayArea("QA right display", 0, 0, 2560, 1440);
        // Even clicks are left clicks on display one and odd clicks are right clicks on display
        // two, 100 each.
        for (int click = 0; click < 200; click++)
            engine.Click(click % 2, click % 2 == 0 ? -1200 + click * 3 : 400 + click * 2, 250 + click, 100 + click, Observed, click % 2 == 0 ? one : two, .5, 8, 8);

        var snapshot = Assert.Single(engine.Snapshot());
        var totals = snapshot.Totals;
        Assert.Equal((702L, 200L, 100L, 100L), (totals.Keys, totals.Clicks, totals.Left, totals.Right));
        Assert.Equal(52, totals.KeyCounts['Z']);
        // Left cells are the first 576 of an array and right cells the next 576.
        Assert.Equal(100, totals.ClickCells[one.Id].Take(ActivityTotals.CellsPerButton).Sum());
        Assert.Equal(100, totals.ClickCells[two.Id].Skip(ActivityTotals.CellsPerButton).Take(ActivityTotals.CellsPerButton).Sum());
        Assert.Equal(200, totals.HourlyClicks[14]);
        Assert.Equal((engine.SessionId, DateOnly.FromDateTime(Observed), "Default", engine.Revision), (snapshot.Session, snapshot.Day, snapshot.Profile, snapshot.Revision));
    }

    [Fact]
    public void EachFilterDropsItsEvents()
    {
        // Presses A once with the given app and injected flag, then returns the summed key count.
        long Keys(ActivityEngine engine, bool injected = false, string app = "")
        {
            Press(engine, 65, 1, app, injected);
            return Totals(engine).Keys;
        }

        Assert.Equal(0, Keys(Engine(new AppSettings { IsPaused = true })));
        Assert.Equal(0, Keys(Engine(new AppSettings { KeyboardEnabled = false })));
        Assert.Equal(0, Keys(Engine(options: o => o with { IgnoreInjected = true }), injected: true));
        Assert.Equal(1, Keys(Engine(options: o => o with { IgnoreInjected = false }), injected: true));
        // Exclusion ignores case and an .exe suffix: "NOTES" matches notes.exe and "vault.exe"
        // matches Vault.
        Assert.Equal(0, Keys(Engine(options: o => o with { ExcludedApps = "notes.exe; Vault" }), app: "NOTES"));
        Assert.Equal(0, Keys(Engine(options: o => o with { ExcludedApps = "notes.exe; Vault" }), app: "vault.exe"));
        Assert.Equal(1, Keys(Engine(options: o => o with { ExcludedApps = "notes.exe; Vault" }), app: "editor"));

        var arcade = Engine();
        arcade.SetArcade(true);
        Assert.Equal(0, Keys(arcade));
        var included = Engine(new AppSettings { IncludeArcadeInput = true });
        included.SetArcade(true);
        Assert.Equal(1, Keys(included));

        var mouseOff = Engine(new AppSettings { MouseEnabled = false });
        Click(mouseOff, 0, 10, 1);
        mouseOff.Move(5, 5, 1, Observed);
        mouseOff.Move(50, 50, 2, Observed);
        mouseOff.Scroll(3, 2, Observed);
        // With the mouse off, clicks, moves and scrolls all leave no snapshot at all.
        Assert.Empty(mouseOff.Snapshot());

        var heatmapOff = Engine(new AppSettings { ClickHeatmapEnabled = false });
        Click(heatmapOff, 0, 10, 1);
        var totals = Totals(heatmapOff);
        Assert.Equal(1, totals.Left);
        // With the heatmap off the click is still counted, but no cells and no display are stored.
        Assert.Empty(totals.ClickCells);
        Assert.Empty(totals.Displays);
    }

    [Fact]
    public void ProfileRuleRoutesAnAppAndLimitsItsModules()
    {
        var engine = Engine(new AppSettings { ApplicationUsageEnabled = true }, o => o with
        {
            Profile = "Home",
            ProfileRules = "Work|code.exe|keyboard\r\nGames|game\r\nBroken line"
        });

        // "Code" routes to Work through code.exe. Work lists only keyboard, so the click in
        // code.exe adds nothing to Work. Games lists no modules and records both keys and clicks.
        // The app "other" matches no rule and stays in Home.
        Press(engine, 65, 1, "Code");
        Click(engine, 0, 10, 2, "code.exe");
        Press(engine, 66, 3, "game.exe");
        Click(engine, 0, 10, 4, "game.exe");
        Press(engine, 67, 5, "other");

        var profiles = engine.Snapshot().ToDictionary(x => x.Profile, x => x.Totals);
        Assert.Equal(["Games", "Home", "Work"], profiles.Keys.Order());
        Assert.Equal((1L, 0L), (profiles["Work"].Keys, profiles["Work"].Clicks));
        Assert.Equal((1L, 1L, 1), (profiles["Games"].Keys, profiles["Games"].Clicks, profiles["Games"].ClickCells.Count));
        Assert.Equal(1, profiles["Home"].Keys);
        Assert.Empty(profiles["Work"].ApplicationSwitches);
        Assert.Equal(1, profiles["Games"].ApplicationSwitches["game"]);
    }

    [Fact]
    public void AutoRepeatIsNotCountedAndHoldTimeNeedsHoldDurations()
    {
        var engine = Engine(options: o => o with { HoldDurations = true });
        // Repeated downs before an up are auto-repeat. This hold runs 1 to 1.75 = 750 ms, and the
        // later press adds 100 ms, giving 850 ms over 2 samples.
        engine.Key(65, true, 1, Observed);
        engine.Key(65, true, 1.5, Observed);
        engine.Key(65, true, 1.6, Observed);
        engine.Key(65, false, 1.75, Observed);
        Press(engine, 65, 3);

        var totals = Totals(engine);
        Assert.Equal(2, totals.Keys);
        Assert.Equal(2, totals.HoldSamples[65]);
        Assert.Equal(850, totals.HoldMilliseconds[65], 6);

        var without = Engine(options: o => o with { HoldDurations = false });
        Press(without, 65, 1);
        Assert.Empty(Totals(without).HoldSamples);
    }

    [Fact]
    public void GapsSplitIntoActiveAndIdleTimeAtIdleSeconds()
    {
        var engine = Engine(new AppSettings { ApplicationUsageEnabled = true }, o => o with { IdleSeconds = 10 });

        // Gaps of 4, 2 and 3 s are at most 10 and count as active (9 s). The 26 s gap is idle. Key
        // 69 arrives at 31, after 32, and adds nothing, and the move's gap is measured from 31.
        // The longest run is 2 + 0 + 3 = 5 s. Typing is the keyboard part, 4 + 2 = 6 s. Each gap
        // goes to the app of the event that ends it: editor 6 s, browser 3 s.
        engine.Key(65, true, 0, Observed, app: "editor");
        engine.Key(66, true, 4, Observed, app: "editor");
        engine.Key(67, true, 30, Observed, app: "editor");
        engine.Key(68, true, 32, Observed, app: "editor");
        engine.Key(69, true, 31, Observed, app: "editor");
        engine.Move(0, 0, 34, Observed, app: "browser");

        var totals = Totals(engine);
        Assert.Equal(9, totals.ActiveSeconds);
        Assert.Equal(26, totals.IdleSeconds);
        Assert.Equal(6, totals.TypingSeconds);
        Assert.Equal(5, totals.LongestActiveSeconds);
        Assert.Equal(9, totals.HourlyActivity[14]);
        Assert.Equal((6.0, 3.0), (totals.ApplicationSeconds["editor"], totals.ApplicationSeconds["browser"]));
        Assert.Equal((1L, 1L), (totals.ApplicationSwitches["editor"], totals.ApplicationSwitches["browser"]));
    }

    [Fact]
    public void MovesAddDistanceAndSpeed()
    {
        var engine = Engine();

        engine.Move(0, 0, 1, Observed);
        // 50 px in 0.1 s gives 500 px/s. The third move covers no distance, so the current speed
        // drops to 0.
        engine.Move(30, 40, 1.1, Observed);
        engine.Move(30, 40, 1.2, Observed);

        var totals = Totals(engine);
        Assert.Equal(50, totals.Pixels, 6);
        Assert.Equal(50, totals.HourlyDistance[14], 6);
        Assert.Equal(500, totals.PeakSpeed, 6);
        Assert.Equal(500, totals.HourlyPeakSpeed[14], 6);
        Assert.Equal(0, engine.CurrentSpeed);
    }

    [Fact]
    public void DoubleClickNeedsBothTheTimeAndTheRectangle()
    {
        var engine = Engine();

        // Only the pair at 1 and 1.4 (4 px apart) counts. The click at 1.5 follows a completed
        // pair, 2.5 is too late, 2.6 is 16 px away, and 2.7 uses another button.
        Click(engine, 0, 100, 1);
        Click(engine, 0, 104, 1.4);
        Click(engine, 0, 104, 1.5);
        Click(engine, 0, 104, 2.5);
        Click(engine, 0, 120, 2.6);
        Click(engine, 1, 120, 2.7);

        Assert.Equal(1, Totals(engine).DoubleClicks);
    }

    [Fact]
    public void ClearStartsANewSessionWhileRevisionKeepsRising()
    {
        var engine = Engine();
        Press(engine, 65, 1);
        var session = engine.SessionId;
        var revision = engine.Revision;

        engine.Clear();
        Assert.Empty(engine.Snapshot());
        Press(engine, 66, 2);

        var snapshot = Assert.Single(engine.Snapshot());
        Assert.NotEqual(session, engine.SessionId);
        Assert.Equal(engine.SessionId, snapshot.Session);
        // After Clear the session day is today, not the observed day.
        Assert.Equal(DateOnly.FromDateTime(DateTime.Now), engine.SessionDay);
        Assert.True(snapshot.Revision > revision);
        Assert.Equal(1, snapshot.Totals.Keys);
    }

    [Fact]
    public void RemoveBeforeDropsOnlyTheDaysBeforeTheCutoff()
    {
        var engine = Engine();
        var cutoff = DateOnly.FromDateTime(Observed);
        // Keys are dated from two days before the cutoff through one day after.
        for (var day = -2; day <= 1; day++) engine.Key(65 + day, true, 10 + day, Observed.AddDays(day));

        engine.RemoveBefore(cutoff);

        Assert.Equal([cutoff, cutoff.AddDays(1)], engine.Snapshot().Select(x => x.Day).Order());
    }

    [Fact]
    public void SnapshotIsACopyThatLaterEventsDoNotChange()
    {
        var engine = Engine();
        Click(engine, 0, 10, 1);
        var before = Assert.Single(engine.Snapshot());

        Click(engine, 0, 10, 5);
        // Writing into the copy must not reach the engine's own cells.
        before.Totals.ClickCells["main"][0] = 99;

        Assert.Equal(1, before.Totals.Left);
        var after = Assert.Single(engine.Snapshot());
        Assert.Equal((2L, 2L), (after.Totals.Left, after.Totals.ClickCells["main"].Sum()));
        Assert.True(after.Revision > before.Revision);
    }
}
