using KeyPulse.Core.Statistics;

namespace KeyPulse.Core.Arcade;

public sealed class InvaderTarget
{
    public string Text { get; internal set; } = "";
    public double X { get; internal set; }
    public double Y { get; internal set; }
    public int Progress { get; internal set; }
    internal double Age;
}

/// <summary>
/// Keyboard Invaders: characters or words descend the 1000 × 500 board and escape at the line at
/// y 475, which costs a life. The first correct letter locks a target until it is finished.
/// </summary>
public sealed class InvadersEngine
{
    private const double Line = 475;
    private const int StartingLives = 3, MaximumWeight = 5;
    private const double WaveSeconds = 20;
    private static readonly string[] Words =
    [
        "pulse", "key", "type", "mouse", "click", "focus", "swift", "arc", "wave", "laser", "orbit", "pixel",
        "quartz", "jump", "vivid", "zone", "frame", "glow", "shift", "spark", "north", "brave", "drift", "echo",
        "flux", "grid", "haste", "input", "joy", "knack", "lunar", "minor", "nova", "prism", "quick", "rally",
        "steady", "tempo", "unity", "vector", "whisk", "yield"
    ];
    public static string[] Modes { get; } = ["Classic", "Word Invaders", "Endurance"];

    private readonly string mode;
    private readonly Difficulty difficulty;
    private readonly GameOptions rules;
    private readonly Random random;
    private readonly IReadOnlyDictionary<char, int> weakKeys;
    private readonly string[] pool;
    private readonly List<InvaderTarget> targets = [];
    private readonly List<double> reactions = [];
    private readonly Dictionary<string, int> missed = [];
    private readonly double fall, interval;
    private InvaderTarget? locked;
    private double elapsed, untilSpawn;
    private int errors, escaped, streak, bestStreak, words;

    public InvadersEngine(string mode, Difficulty difficulty, GameOptions rules, Random? random, IReadOnlyDictionary<char, int> weakKeys)
    {
        this.mode = Modes.Contains(mode) ? mode : Modes[0];
        this.difficulty = difficulty;
        this.rules = rules;
        this.random = random ?? new Random();
        this.weakKeys = weakKeys;
        var scale = Math.Clamp(rules.DifficultyScale, .5, 2);
        var letters = "asdfghjklqwertyuiopzxcvbnm";
        pool = this.mode == "Word Invaders"
            ? Words
            : (difficulty switch { Difficulty.Easy => "asdfghjkl", Difficulty.Hard => letters + "0123456789;,./[]-=", _ => letters }).Select(c => c.ToString()).ToArray();
        fall = difficulty switch { Difficulty.Easy => 30, Difficulty.Hard => 65, _ => 45 } * scale;
        interval = difficulty switch { Difficulty.Easy => 1.8, Difficulty.Hard => 1, _ => 1.35 } / scale * (this.mode == "Word Invaders" ? 1.6 : 1);
        Spawn();
    }

    public IReadOnlyList<InvaderTarget> Targets => targets;
    public double Remaining => Endurance ? double.PositiveInfinity : Math.Max(0, rules.GameSeconds - elapsed);
    /// <summary>A timed run reports the last wave it played, also once its clock has run out.</summary>
    public int Wave => Math.Min(1 + (int)(elapsed / WaveSeconds), Endurance ? int.MaxValue : (int)Math.Ceiling(rules.GameSeconds / WaveSeconds));
    public int Lives { get; private set; } = StartingLives;
    public int Correct { get; private set; }
    public long Score { get; private set; }
    public double Accuracy => Correct + errors == 0 ? 0 : Correct * 100.0 / (Correct + errors);
    public bool Finished => Lives <= 0 || (!Endurance && elapsed >= rules.GameSeconds);
    private bool Endurance => mode == "Endurance";
    /// <summary>Each wave adds 15% of the first wave's pace to falling and spawning.</summary>
    private double Pace => 1 + .15 * (Wave - 1);

    public bool Type(char c)
    {
        if (Finished) return false;
        var target = locked ?? targets.Where(t => t.Text[0] == c).MaxBy(t => t.Y);
        if (target is null || target.Text[target.Progress] != c)
        {
            errors++;
            streak = 0;
            // The weak key is the one that was due: the locked target's next letter, else the
            // first letter of the lowest target.
            var due = target ?? targets.MaxBy(t => t.Y);
            if (due is not null)
            {
                var key = due.Text[due.Progress].ToString();
                missed[key] = missed.GetValueOrDefault(key) + 1;
            }
            return false;
        }
        if (target.Progress == 0) reactions.Add(target.Age * 1000);
        target.Progress++;
        Correct++;
        bestStreak = Math.Max(bestStreak, ++streak);
        Score += 10 * Wave;
        locked = target;
        if (target.Progress < target.Text.Length) return true;
        targets.Remove(target);
        locked = null;
        Score += 25 * target.Text.Length;
        if (target.Text.Length > 1) words++;
        if (targets.Count == 0) Spawn();
        return true;
    }

    public void Tick(double seconds)
    {
        if (Finished) return;
        elapsed += seconds;
        foreach (var target in targets.ToArray())
        {
            target.Age += seconds;
            target.Y += fall * Pace * seconds;
            if (target.Y < Line) continue;
            targets.Remove(target);
            if (locked == target) locked = null;
            escaped++;
            streak = 0;
            Lives--;
        }
        untilSpawn -= seconds;
        if (!Finished && (targets.Count == 0 || untilSpawn <= 0)) Spawn();
    }

    public GameResult Result(bool completed)
    {
        var minutes = elapsed / 60;
        return new GameResult
        {
            Game = "Keyboard Invaders",
            Mode = mode,
            Difficulty = difficulty.ToString(),
            Rules = rules.Describe(Endurance, null, null),
            Day = DateOnly.FromDateTime(DateTime.Now),
            Completed = completed,
            Score = Score,
            Correct = Correct,
            Errors = errors,
            Escaped = escaped,
            Streak = bestStreak,
            Wave = Wave,
            Accuracy = Accuracy,
            ReactionMeanMs = reactions.Count == 0 ? 0 : reactions.Average(),
            ReactionBestMs = reactions.Count == 0 ? 0 : reactions.Min(),
            Seconds = elapsed,
            Cpm = minutes > 0 ? Correct / minutes : 0,
            Wpm = minutes > 0 ? words / minutes : 0,
            WeakKeys = new Dictionary<string, int>(missed)
        };
    }

    /// <summary>
    /// Picks a text whose first letter no other target starts with, so the first key press locks
    /// one target only; weak keys from past runs raise a text's weight, up to five extra.
    /// </summary>
    private void Spawn()
    {
        var free = pool.Where(text => targets.All(t => t.Text[0] != text[0])).ToArray();
        var choices = free.Length > 0 ? free : pool;
        var weights = choices.Select(text => 1 + Math.Min(MaximumWeight, text.Distinct().Sum(c => weakKeys.GetValueOrDefault(c)))).ToArray();
        var pick = random.Next(weights.Sum());
        var index = 0;
        while (pick >= weights[index]) pick -= weights[index++];
        targets.Add(new InvaderTarget { Text = choices[index], X = 60 + random.NextDouble() * 880 });
        untilSpawn = interval / Pace;
    }
}
