namespace KeyPulse.Core.Statistics;

/// <summary>
/// Running counters for one session, day and profile. Add merges another set into this one: counts
/// and times are summed, while peaks keep the larger value.
/// </summary>
public sealed class ActivityTotals
{
    /// <summary>Click cells per display: three buttons (left, right, middle) of 32 × 18 cells, row-major.</summary>
    public const int Columns = 32, Rows = 18, CellsPerButton = Columns * Rows;

    public long Keys { get; set; }
    public long Left { get; set; }
    public long Right { get; set; }
    public long Middle { get; set; }
    public long DoubleClicks { get; set; }
    /// <summary>
    /// Always derived from the three button counts, so it cannot disagree with them.
    /// </summary>
    public long Clicks => Left + Right + Middle;
    public double Pixels { get; set; }
    public double Scroll { get; set; }
    public double ActiveSeconds { get; set; }
    public double IdleSeconds { get; set; }
    public double TypingSeconds { get; set; }
    public double PeakSpeed { get; set; }
    public double LongestActiveSeconds { get; set; }
    /// <summary>
    /// Keyed by the key code given to the engine. HoldMilliseconds divided by HoldSamples gives the
    /// mean hold, e.g. 850 / 2 = 425 ms.
    /// </summary>
    public Dictionary<int, long> KeyCounts { get; set; } = [];
    public Dictionary<int, long> HoldSamples { get; set; } = [];
    public Dictionary<int, double> HoldMilliseconds { get; set; } = [];
    public Dictionary<string, DisplayArea> Displays { get; set; } = [];
    /// <summary>
    /// Keyed by display id, as in Displays. Each array holds 3 × 576 = 1728 cells: left, then
    /// right, then middle, each row-major.
    /// </summary>
    public Dictionary<string, long[]> ClickCells { get; set; } = [];
    /// <summary>
    /// Indexed by hour of day, 0 to 23. Add reads 24 entries from both sides.
    /// </summary>
    public double[] HourlyActivity { get; set; } = new double[24];
    public double[] HourlyDistance { get; set; } = new double[24];
    public double[] HourlyPeakSpeed { get; set; } = new double[24];
    public double[] HourlyClicks { get; set; } = new double[24];
    public Dictionary<string, double> ApplicationSeconds { get; set; } = [];
    public Dictionary<string, long> ApplicationSwitches { get; set; } = [];

    public void Add(ActivityTotals other)
    {
        Keys += other.Keys;
        Left += other.Left;
        Right += other.Right;
        Middle += other.Middle;
        DoubleClicks += other.DoubleClicks;
        Pixels += other.Pixels;
        Scroll += other.Scroll;
        ActiveSeconds += other.ActiveSeconds;
        IdleSeconds += other.IdleSeconds;
        TypingSeconds += other.TypingSeconds;
        // Peaks are maxima, so merging several sessions never inflates them.
        PeakSpeed = Math.Max(PeakSpeed, other.PeakSpeed);
        LongestActiveSeconds = Math.Max(LongestActiveSeconds, other.LongestActiveSeconds);
        Sum(KeyCounts, other.KeyCounts);
        Sum(HoldSamples, other.HoldSamples);
        Sum(HoldMilliseconds, other.HoldMilliseconds);
        Sum(ApplicationSeconds, other.ApplicationSeconds);
        Sum(ApplicationSwitches, other.ApplicationSwitches);
        // The first geometry seen for an id is kept, and later ones are ignored.
        foreach (var (id, display) in other.Displays) Displays.TryAdd(id, display);
        foreach (var (id, cells) in other.ClickCells)
        {
            // A missing display starts as a full-size array, even when the source array is
            // shorter.
            if (!ClickCells.TryGetValue(id, out var mine)) ClickCells[id] = mine = new long[3 * CellsPerButton];
            // Only the overlapping length is added, so arrays of different sizes do not throw.
            for (var i = 0; i < Math.Min(mine.Length, cells.Length); i++) mine[i] += cells[i];
        }
        for (var hour = 0; hour < 24; hour++)
        {
            HourlyActivity[hour] += other.HourlyActivity[hour];
            HourlyDistance[hour] += other.HourlyDistance[hour];
            HourlyPeakSpeed[hour] = Math.Max(HourlyPeakSpeed[hour], other.HourlyPeakSpeed[hour]);
            HourlyClicks[hour] += other.HourlyClicks[hour];
        }
    }

    /// <summary>
    /// Missing target keys start at zero. Only target is written.
    /// </summary>
    private static void Sum<TKey, TValue>(Dictionary<TKey, TValue> target, Dictionary<TKey, TValue> source)
        where TKey : notnull
        where TValue : System.Numerics.INumber<TValue>
    {
        foreach (var (key, value) in source) target[key] = target.GetValueOrDefault(key, TValue.Zero) + value;
    }
}
