using System.Text.Json;
using KeyPulse.Core.Settings;

namespace KeyPulse.Core.Statistics;

/// <summary>
/// Aggregates input events into totals per session, day and profile. The seconds argument of every
/// event is a monotonic clock used for durations only; observed gives the day and the hour.
/// </summary>
public sealed class ActivityEngine
{
    private const string KeyboardModule = "keyboard", MouseModule = "mouse", HeatmapModule = "heatmap", AppsModule = "apps";
    /// <summary>Speed is measured over at least 50 ms, so hook times a millisecond apart give no spikes.</summary>
    private const double SpeedWindowSeconds = .05;

    private readonly object gate = new();
    private readonly Dictionary<(DateOnly Day, string Profile), Bucket> buckets = [];
    private readonly Dictionary<int, (double Seconds, bool Counted)> pressed = [];
    private readonly Dictionary<int, (double Seconds, int X, int Y)> lastClicks = [];
    private AppSettings settings = new();
    private HashSet<string> excluded = new(StringComparer.OrdinalIgnoreCase);
    private List<ProfileRule> rules = [];
    private bool arcade;
    private double? lastEvent, lastKey;
    private double run;
    private string lastApp = "";
    private (int X, int Y)? lastPoint;
    private double? speedStart;
    private double speedDistance;

    public string SessionId { get; private set; } = NewSessionId();
    public DateOnly SessionDay { get; private set; } = DateOnly.FromDateTime(DateTime.Now);
    public long Revision { get; private set; }
    public double CurrentSpeed { get; private set; }

    public void Configure(AppSettings settings)
    {
        lock (gate)
        {
            this.settings = settings;
            excluded = settings.Options.ExcludedApps.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(ProcessName).ToHashSet(StringComparer.OrdinalIgnoreCase);
            rules = settings.Options.ProfileRules.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(line => line.Split('|', StringSplitOptions.TrimEntries))
                .Where(parts => parts.Length >= 2 && parts[0] != "" && parts[1] != "")
                .Select(parts => new ProfileRule(parts[0], ProcessName(parts[1]), parts.Length > 2 && parts[2] != ""
                    ? parts[2].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet(StringComparer.OrdinalIgnoreCase)
                    : null))
                .ToList();
        }
    }

    public void SetArcade(bool active)
    {
        lock (gate) arcade = active;
    }

    public void Key(int vk, bool down, double seconds, DateTime observed, bool injected = false, string app = "")
    {
        lock (gate)
        {
            // A down while the key is already down is auto-repeat.
            if (down && pressed.ContainsKey(vk)) return;
            var wasPressed = pressed.Remove(vk, out var press);
            var accepted = Accept(KeyboardModule, seconds, observed, injected, app);
            if (down) pressed[vk] = (seconds, accepted is not null);
            if (accepted is not { } context) return;
            var totals = context.Totals;
            if (down)
            {
                totals.Keys++;
                totals.KeyCounts[vk] = totals.KeyCounts.GetValueOrDefault(vk) + 1;
                if (lastKey is { } previous && seconds - previous <= settings.Options.IdleSeconds) totals.TypingSeconds += Math.Max(0, seconds - previous);
                lastKey = seconds;
            }
            else if (settings.Options.HoldDurations && wasPressed && press.Counted)
            {
                totals.HoldMilliseconds[vk] = totals.HoldMilliseconds.GetValueOrDefault(vk) + Math.Max(0, seconds - press.Seconds) * 1000;
                totals.HoldSamples[vk] = totals.HoldSamples.GetValueOrDefault(vk) + 1;
            }
        }
    }

    public void Click(int button, int x, int y, double seconds, DateTime observed, DisplayArea display, double doubleClickSeconds,
        int doubleClickWidth, int doubleClickHeight, bool injected = false, string app = "")
    {
        lock (gate)
        {
            if (button is < 0 or > 2 || Accept(MouseModule, seconds, observed, injected, app) is not { } context) return;
            var totals = context.Totals;
            if (button == 0) totals.Left++;
            else if (button == 1) totals.Right++;
            else totals.Middle++;
            totals.HourlyClicks[observed.Hour]++;
            // A double click needs the same button, the time and the rectangle centred on the
            // first click; a third click then starts a new pair.
            if (lastClicks.Remove(button, out var previous) && Math.Max(0, seconds - previous.Seconds) <= doubleClickSeconds
                && Math.Abs(x - previous.X) <= doubleClickWidth / 2.0 && Math.Abs(y - previous.Y) <= doubleClickHeight / 2.0)
                totals.DoubleClicks++;
            else lastClicks[button] = (seconds, x, y);
            if (!settings.ClickHeatmapEnabled || !Allows(context.Rule, HeatmapModule) || display.Width <= 0 || display.Height <= 0) return;
            totals.Displays[display.Id] = display;
            if (!totals.ClickCells.TryGetValue(display.Id, out var cells))
                totals.ClickCells[display.Id] = cells = new long[3 * ActivityTotals.CellsPerButton];
            var column = Math.Clamp((int)((long)(x - display.X) * ActivityTotals.Columns / display.Width), 0, ActivityTotals.Columns - 1);
            var row = Math.Clamp((int)((long)(y - display.Y) * ActivityTotals.Rows / display.Height), 0, ActivityTotals.Rows - 1);
            cells[button * ActivityTotals.CellsPerButton + row * ActivityTotals.Columns + column]++;
        }
    }

    public void Move(int x, int y, double seconds, DateTime observed, bool injected = false, string app = "")
    {
        lock (gate)
        {
            // The position follows every move, so a move after a filtered stretch adds no jump.
            var from = lastPoint;
            lastPoint = (x, y);
            if (Accept(MouseModule, seconds, observed, injected, app) is not { } context) return;
            if (speedStart is not { } since || seconds < since) speedStart = since = seconds;
            if (from is not { } start) return;
            var totals = context.Totals;
            var distance = Math.Sqrt(Math.Pow(x - start.X, 2) + Math.Pow(y - start.Y, 2));
            totals.Pixels += distance;
            totals.HourlyDistance[observed.Hour] += distance;
            speedDistance += distance;
            if (seconds - since < SpeedWindowSeconds) return;
            CurrentSpeed = speedDistance / (seconds - since);
            totals.PeakSpeed = Math.Max(totals.PeakSpeed, CurrentSpeed);
            totals.HourlyPeakSpeed[observed.Hour] = Math.Max(totals.HourlyPeakSpeed[observed.Hour], CurrentSpeed);
            speedStart = seconds;
            speedDistance = 0;
        }
    }

    public void Scroll(double notches, double seconds, DateTime observed, bool injected = false, string app = "")
    {
        lock (gate)
        {
            if (Accept(MouseModule, seconds, observed, injected, app) is { } context) context.Totals.Scroll += Math.Abs(notches);
        }
    }

    public IReadOnlyList<ActivitySnapshot> Snapshot()
    {
        lock (gate)
        {
            return buckets.Select(pair => new ActivitySnapshot(SessionId, pair.Key.Day, pair.Key.Profile, pair.Value.Revision,
                JsonSerializer.Deserialize<ActivityTotals>(JsonSerializer.Serialize(pair.Value.Totals))!)).ToArray();
        }
    }

    /// <summary>Drops the buckets of days before the cutoff, so retention is not undone by the next flush.</summary>
    public void RemoveBefore(DateOnly cutoff)
    {
        lock (gate)
        {
            foreach (var key in buckets.Keys.Where(key => key.Day < cutoff).ToList()) buckets.Remove(key);
        }
    }

    public void Clear()
    {
        lock (gate)
        {
            buckets.Clear();
            lastClicks.Clear();
            lastEvent = lastKey = speedStart = null;
            lastPoint = null;
            run = speedDistance = CurrentSpeed = 0;
            lastApp = "";
            SessionId = NewSessionId();
            SessionDay = DateOnly.FromDateTime(DateTime.Now);
        }
    }

    /// <summary>
    /// Applies the filters, picks the profile, and counts the gap since the previous accepted event
    /// as active time up to IdleSeconds and as idle time beyond it. Returns null for a dropped event.
    /// </summary>
    private (ActivityTotals Totals, ProfileRule? Rule)? Accept(string module, double seconds, DateTime observed, bool injected, string app)
    {
        var options = settings.Options;
        if (settings.IsPaused || (arcade && !settings.IncludeArcadeInput) || (injected && options.IgnoreInjected)) return null;
        var process = ProcessName(app);
        if (process != "" && excluded.Contains(process)) return null;
        var rule = rules.FirstOrDefault(x => x.Process.Equals(process, StringComparison.OrdinalIgnoreCase));
        var enabled = module == KeyboardModule ? settings.KeyboardEnabled : settings.MouseEnabled;
        if (!enabled || !Allows(rule, module)) return null;
        var key = (DateOnly.FromDateTime(observed), rule?.Profile ?? options.Profile);
        if (!buckets.TryGetValue(key, out var bucket)) buckets[key] = bucket = new Bucket();
        bucket.Revision = ++Revision;
        var totals = bucket.Totals;
        var apps = settings.ApplicationUsageEnabled && process != "" && Allows(rule, AppsModule);
        if (lastEvent is { } previous)
        {
            var gap = Math.Max(0, seconds - previous);
            if (gap <= options.IdleSeconds)
            {
                totals.ActiveSeconds += gap;
                totals.HourlyActivity[observed.Hour] += gap;
                run += gap;
                totals.LongestActiveSeconds = Math.Max(totals.LongestActiveSeconds, run);
                if (apps) totals.ApplicationSeconds[process] = totals.ApplicationSeconds.GetValueOrDefault(process) + gap;
            }
            else
            {
                totals.IdleSeconds += gap;
                run = 0;
            }
        }
        lastEvent = seconds;
        if (apps && !process.Equals(lastApp, StringComparison.OrdinalIgnoreCase))
            totals.ApplicationSwitches[process] = totals.ApplicationSwitches.GetValueOrDefault(process) + 1;
        lastApp = process;
        return (totals, rule);
    }

    private static bool Allows(ProfileRule? rule, string module) => rule?.Modules is not { } modules || modules.Contains(module);

    private static string ProcessName(string app)
    {
        var name = app.Trim();
        return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
    }

    private static string NewSessionId() => Guid.NewGuid().ToString("N");

    private sealed record ProfileRule(string Profile, string Process, HashSet<string>? Modules);

    private sealed class Bucket
    {
        public long Revision;
        public ActivityTotals Totals = new();
    }
}
