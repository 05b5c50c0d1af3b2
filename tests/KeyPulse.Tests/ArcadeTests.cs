using KeyPulse.Core.Arcade;

namespace KeyPulse.Tests;

public sealed class AimEngineTests
{
    private static readonly GameOptions Rules = new(30, 0, 1, "Bounce");

    [Fact]
    public void HitMissAndExpiryEachChangeTheirCounts()
    {
        var aim = new AimEngine("Classic", Difficulty.Normal, Rules);
        var target = aim.Targets[0];
        // The 0.2 s wait before the hit becomes the 200 ms mean reaction checked below.
        aim.Tick(.2);

        // One pixel inside the radius from the centre still counts as a hit.
        Assert.True(aim.Click(target.X + target.Radius - 1, target.Y));
        Assert.False(aim.Click(-50, -50));
        var next = Assert.Single(aim.Targets);
        // Letting a target live out its whole Life removes it and counts it as escaped, not
        // missed.
        aim.Tick(next.Life);

        Assert.DoesNotContain(next, aim.Targets);
        // One hit and one miss give 50 % accuracy.
        Assert.Equal((1, 1, 50.0), (aim.Hits, aim.Misses, aim.Accuracy));
        var result = aim.Result(false);
        Assert.Equal((1, 1, 1), (result.Correct, result.Errors, result.Escaped));
        Assert.Equal(200, result.ReactionMeanMs, 6);
        Assert.True(aim.Score > 100);
    }

    [Fact]
    public void ClockEndsATimedRunButNotAnEnduranceRun()
    {
        var timed = new AimEngine("Classic", Difficulty.Easy, Rules);
        var endurance = new AimEngine("Endurance", Difficulty.Easy, Rules);
        // 350 ticks of 0.1 s is 35 s, enough for the timed run's clock to run out.
        for (var step = 0; step < 350; step++)
        {
            timed.Tick(.1);
            endurance.Tick(.1);
            // Every endurance target is clicked, so none escape and the run keeps going.
            foreach (var target in endurance.Targets.ToArray()) endurance.Click(target.X, target.Y);
        }

        Assert.True(timed.Finished);
        Assert.Equal(0, timed.Remaining);
        // A finished run refuses clicks, even on a target.
        Assert.False(timed.Click(timed.Targets[0].X, timed.Targets[0].Y));
        Assert.False(endurance.Finished);
        Assert.Equal(double.PositiveInfinity, endurance.Remaining);

        // With clicking stopped, escapes alone end the endurance run, after three of them.
        for (var step = 0; step < 200 && !endurance.Finished; step++) endurance.Tick(.1);
        Assert.True(endurance.Finished);
        Assert.Equal(3, endurance.Result(true).Escaped);
    }

    [Theory]
    [InlineData("Bounce")]
    [InlineData("Orbit")]
    [InlineData("Wave")]
    public void MovingTargetsMoveWithinTheBoard(string pattern)
    {
        var aim = new AimEngine("Moving Targets", Difficulty.Normal, Rules with { MovementPattern = pattern });
        // The same pattern in Classic mode must leave targets still. Only the moving mode applies
        // it.
        var still = new AimEngine("Classic", Difficulty.Normal, Rules with { MovementPattern = pattern });
        var target = aim.Targets[0];
        var start = (target.X, target.Y);
        var fixedStart = (still.Targets[0].X, still.Targets[0].Y);

        for (var step = 0; step < 10; step++)
        {
            aim.Tick(.1);
            still.Tick(.1);
            // Targets stay on a 1000 by 500 board with their whole radius inside it.
            Assert.InRange(target.X, target.Radius, 1000 - target.Radius);
            Assert.InRange(target.Y, target.Radius, 500 - target.Radius);
        }

        Assert.NotEqual(start, (target.X, target.Y));
        Assert.Equal(fixedStart, (still.Targets[0].X, still.Targets[0].Y));
    }

    [Fact]
    public void ResultCarriesTheRunsFiguresAndRules()
    {
        var aim = new AimEngine("Classic", Difficulty.Hard, Rules with { TargetRadius = 40 });
        var first = aim.Targets[0];
        aim.Pointer(first.X, first.Y);
        aim.Click(first.X, first.Y);
        var second = aim.Targets[0];
        // The pointer first goes straight up or down to the second target's row, then across. This
        // makes an L-shaped path |dx| + |dy| long.
        aim.Pointer(first.X, second.Y);
        aim.Click(second.X, second.Y);
        aim.Tick(1.5);

        var result = aim.Result(true);

        Assert.Equal(("Aim Frenzy", "Classic", "Hard", true), (result.Game, result.Mode, result.Difficulty, result.Completed));
        Assert.Equal((2, 2, 1.5, aim.Score), (result.Correct, result.Streak, result.Seconds, result.Score));
        Assert.Equal(40, first.Radius);
        var straight = Math.Sqrt(Math.Pow(second.X - first.X, 2) + Math.Pow(second.Y - first.Y, 2));
        // Efficiency is straight distance over path length. For dx 3 and dy 4 that is 5 / 7.
        Assert.Equal(straight / (Math.Abs(second.Y - first.Y) + Math.Abs(second.X - first.X)), result.Efficiency, 6);
        // Rules match despite a different difficulty and pattern. They differ on radius or game
        // length.
        Assert.Equal(result.Rules, new AimEngine("Classic", Difficulty.Easy, Rules with { TargetRadius = 40, MovementPattern = "Wave" }).Result(true).Rules);
        Assert.NotEqual(result.Rules, new AimEngine("Classic", Difficulty.Hard, Rules).Result(true).Rules);
        Assert.NotEqual(result.Rules, new AimEngine("Classic", Difficulty.Hard, Rules with { TargetRadius = 40, GameSeconds = 60 }).Result(true).Rules);
    }
}

public sealed class InvadersEngineTests
{
    private static readonly GameOptions Rules = new(60, 0, 1, "Bounce");
    private static readonly Dictionary<char, int> NoWeakKeys = [];

    /// <summary>
    /// A fixed seed makes target texts repeatable. No weak keys unless given.
    /// </summary>
    private static InvadersEngine Engine(string mode = "Classic", int seed = 1, IReadOnlyDictionary<char, int>? weak = null, GameOptions? rules = null)
        => new(mode, Difficulty.Normal, rules ?? Rules, new Random(seed), weak ?? NoWeakKeys);

    [Fact]
    public void TypingATargetsTextDestroysItAndCountsItsCharactersAndWords()
    {
        var game = Engine("Word Invaders");
        var target = game.Targets[0];
        // One destroyed target over 6 s (0.1 minute) gives 10 WPM and ten times its length in CPM.
        game.Tick(6);

        foreach (var c in target.Text) Assert.True(game.Type(c));

        Assert.DoesNotContain(target, game.Targets);
        Assert.Equal(target.Text.Length, game.Correct);
        var result = game.Result(true);
        Assert.Equal(("Keyboard Invaders", target.Text.Length, 100.0), (result.Game, result.Correct, result.Accuracy));
        Assert.Equal(10, result.Wpm, 6);
        Assert.Equal(target.Text.Length * 10, result.Cpm, 6);
    }

    [Fact]
    public void WrongKeyKeepsProgressAndRecordsTheWeakKey()
    {
        var game = Engine("Word Invaders");
        var target = game.Targets[0];

        Assert.True(game.Type(target.Text[0]));
        // Wrong keys count as errors but do not reset the target's progress.
        Assert.False(game.Type('#'));
        Assert.False(game.Type('#'));

        Assert.Equal(1, target.Progress);
        Assert.True(game.Type(target.Text[1]));
        var result = game.Result(false);
        Assert.Equal((2, 2), (result.Correct, result.Errors));
        // The misses are charged to the expected character, not to the key pressed.
        Assert.Equal(2, result.WeakKeys[target.Text[1].ToString()]);
        // Two correct out of four keystrokes gives 50 %.
        Assert.Equal(50, result.Accuracy);
    }

    [Fact]
    public void EscapeCostsALifeAndRunsEndOnLivesOrTheClock()
    {
        var game = Engine();
        var first = game.Targets[0];
        while (game.Targets.Contains(first)) game.Tick(.1);

        // A target escapes on reaching about Y 480, costing one of three lives.
        Assert.InRange(first.Y, 475, 485);
        Assert.Equal(2, game.Lives);
        Assert.Equal(1, game.Result(false).Escaped);

        var timed = Engine(rules: Rules with { GameSeconds = 40 });
        var endurance = Engine("Endurance", rules: Rules with { GameSeconds = 40 });
        // 41 s of ticks against a 40 s clock. Typing every target keeps all lives.
        for (var step = 0; step < 410; step++)
        {
            timed.Tick(.1);
            endurance.Tick(.1);
            foreach (var run in new[] { timed, endurance })
                foreach (var target in run.Targets.ToArray())
                    foreach (var c in target.Text) run.Type(c);
        }
        Assert.True(timed.Finished);
        Assert.Equal((3, 2), (timed.Lives, timed.Result(true).Wave));
        Assert.False(endurance.Finished);
        Assert.Equal(3, endurance.Lives);

        while (!endurance.Finished) endurance.Tick(.1);
        Assert.Equal(0, endurance.Lives);
        Assert.True(endurance.Result(true).Wave > 1);
    }

    [Fact]
    public void WavesSpeedUp()
    {
        var game = Engine("Endurance");
        game.Tick(.1);
        var early = game.Targets[0].Y;
        // Compares one tick's fall in wave 3 with the first target's Y after its first tick.
        game.Tick(40 - .1);
        var target = game.Targets.Last();
        var before = target.Y;
        game.Tick(.1);

        Assert.Equal(3, game.Wave);
        Assert.True(target.Y - before > early * 1.25);
    }

    [Fact]
    public void WeakKeysFromPastRunsComeUpMoreOften()
    {
        // Over 400 seeds, counts how often the first target is the single letter q.
        int Count(IReadOnlyDictionary<char, int> weak) => Enumerable.Range(0, 400).Count(seed => Engine(seed: seed, weak: weak).Targets[0].Text == "q");

        var plain = Count(NoWeakKeys);
        var weak = Count(new Dictionary<char, int> { ['q'] = 9 });

        Assert.True(weak > plain * 3, $"{weak} against {plain}");
    }
}
