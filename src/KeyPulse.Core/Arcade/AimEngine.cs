using System.Globalization;
using KeyPulse.Core.Statistics;

namespace KeyPulse.Core.Arcade;

public sealed class AimTarget
{
    public double X { get; internal set; }
    public double Y { get; internal set; }
    public double Radius { get; internal set; }
    public double Age { get; internal set; }
    public double Life { get; internal set; }
    internal double CenterX, CenterY, VelocityX, VelocityY, Phase;
}

/// <summary>
/// Aim Frenzy on the 1000 × 500 board: targets appear, expire after their life, and score when
/// clicked. Endurance has no clock and ends when its lives are gone.
/// </summary>
public sealed class AimEngine
{
    private const double Width = 1000, Height = 500;
    private const int EnduranceLives = 3, MaximumTargets = 3;
    private const double Amplitude = 60;
    public static string[] Modes { get; } = ["Classic", "Moving Targets", "Endurance"];

    private readonly string mode;
    private readonly Difficulty difficulty;
    private readonly GameOptions rules;
    private readonly Random random = new();
    private readonly List<AimTarget> targets = [];
    private readonly List<double> reactions = [];
    private readonly double radius, life, interval, speed;
    private double elapsed, untilSpawn, straight, path, pathSinceHit;
    private (double X, double Y)? pointer, anchor;
    private int streak, bestStreak, escaped, lives = EnduranceLives;

    public AimEngine(string mode, Difficulty difficulty, GameOptions rules)
    {
        this.mode = Modes.Contains(mode) ? mode : Modes[0];
        this.difficulty = difficulty;
        this.rules = rules;
        var scale = Math.Clamp(rules.DifficultyScale, .5, 2);
        radius = rules.TargetRadius > 0 ? rules.TargetRadius : difficulty switch { Difficulty.Easy => 42, Difficulty.Hard => 22, _ => 32 };
        life = difficulty switch { Difficulty.Easy => 2.6, Difficulty.Hard => 1.3, _ => 1.9 } / scale;
        interval = difficulty switch { Difficulty.Easy => 1, Difficulty.Hard => .55, _ => .75 } / scale;
        speed = difficulty switch { Difficulty.Easy => 110, Difficulty.Hard => 240, _ => 170 } * scale;
        Spawn();
    }

    public IReadOnlyList<AimTarget> Targets => targets;
    public double Remaining => Endurance ? double.PositiveInfinity : Math.Max(0, rules.GameSeconds - elapsed);
    public long Score { get; private set; }
    public int Hits { get; private set; }
    public int Misses { get; private set; }
    public double Accuracy => Hits + Misses == 0 ? 0 : Hits * 100.0 / (Hits + Misses);
    public bool Finished => Endurance ? lives <= 0 : elapsed >= rules.GameSeconds;
    private bool Endurance => mode == "Endurance";
    private bool Moving => mode == "Moving Targets";
    /// <summary>Endurance speeds up by half of its starting pace every 30 seconds.</summary>
    private double Pace => Endurance ? 1 + elapsed / 60 : 1;

    public void Pointer(double x, double y)
    {
        if (pointer is { } last) pathSinceHit += Math.Sqrt(Math.Pow(x - last.X, 2) + Math.Pow(y - last.Y, 2));
        pointer = (x, y);
    }

    public bool Click(double x, double y)
    {
        if (Finished) return false;
        Pointer(x, y);
        var target = targets.FirstOrDefault(t => Math.Pow(x - t.X, 2) + Math.Pow(y - t.Y, 2) <= t.Radius * t.Radius);
        if (target is null)
        {
            Misses++;
            streak = 0;
            return false;
        }
        targets.Remove(target);
        Hits++;
        bestStreak = Math.Max(bestStreak, ++streak);
        reactions.Add(target.Age * 1000);
        Score += 100 + (long)(50 * Math.Max(0, 1 - target.Age / target.Life)) + 10 * Math.Min(streak, 10);
        // Efficiency compares the straight line between two hits with the path the pointer took.
        if (anchor is { } from)
        {
            straight += Math.Sqrt(Math.Pow(x - from.X, 2) + Math.Pow(y - from.Y, 2));
            path += pathSinceHit;
        }
        anchor = (x, y);
        pathSinceHit = 0;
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
            if (Moving) Move(target, seconds);
            if (target.Age < target.Life) continue;
            targets.Remove(target);
            escaped++;
            streak = 0;
            if (Endurance) lives--;
        }
        untilSpawn -= seconds;
        if (!Finished && (targets.Count == 0 || (untilSpawn <= 0 && targets.Count < MaximumTargets))) Spawn();
    }

    public GameResult Result(bool completed) => new()
    {
        Game = "Aim Frenzy",
        Mode = mode,
        Difficulty = difficulty.ToString(),
        Rules = rules.Describe(Endurance, rules.TargetRadius > 0 ? rules.TargetRadius.ToString("0.#", CultureInfo.InvariantCulture) : "preset", Moving ? rules.MovementPattern : null),
        Day = DateOnly.FromDateTime(DateTime.Now),
        Completed = completed,
        Score = Score,
        Correct = Hits,
        Errors = Misses,
        Escaped = escaped,
        Streak = bestStreak,
        Accuracy = Accuracy,
        ReactionMeanMs = reactions.Count == 0 ? 0 : reactions.Average(),
        ReactionBestMs = reactions.Count == 0 ? 0 : reactions.Min(),
        Seconds = elapsed,
        Efficiency = path > 0 ? Math.Min(1, straight / path) : 0
    };

    private void Spawn()
    {
        var margin = radius + (Moving && rules.MovementPattern is "Orbit" or "Wave" ? Amplitude : 0);
        var angle = random.NextDouble() * Math.PI * 2;
        var target = new AimTarget
        {
            Radius = radius,
            Life = life / Pace,
            CenterX = margin + random.NextDouble() * (Width - 2 * margin),
            CenterY = margin + random.NextDouble() * (Height - 2 * margin),
            VelocityX = Math.Cos(angle) * speed,
            VelocityY = Math.Sin(angle) * speed,
            Phase = angle
        };
        (target.X, target.Y) = (target.CenterX, target.CenterY);
        if (Moving) Move(target, 0);
        targets.Add(target);
        untilSpawn = interval / Pace;
    }

    private void Move(AimTarget target, double seconds)
    {
        var turn = speed / Amplitude * seconds;
        switch (rules.MovementPattern)
        {
            case "Orbit":
                target.Phase += turn;
                target.X = target.CenterX + Amplitude * Math.Cos(target.Phase);
                target.Y = target.CenterY + Amplitude * Math.Sin(target.Phase);
                break;
            case "Wave":
                target.CenterX = Bounce(target.CenterX + target.VelocityX * seconds, target.Radius, Width, ref target.VelocityX);
                target.Phase += turn;
                target.X = target.CenterX;
                target.Y = target.CenterY + Amplitude * Math.Sin(target.Phase);
                break;
            default:
                target.X = Bounce(target.X + target.VelocityX * seconds, target.Radius, Width, ref target.VelocityX);
                target.Y = Bounce(target.Y + target.VelocityY * seconds, target.Radius, Height, ref target.VelocityY);
                break;
        }
    }

    private static double Bounce(double position, double radius, double size, ref double velocity)
    {
        if (position < radius || position > size - radius) velocity = -velocity;
        return Math.Clamp(position, radius, size - radius);
    }
}
