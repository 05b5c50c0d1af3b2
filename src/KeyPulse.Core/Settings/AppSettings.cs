using System.Text.RegularExpressions;

namespace KeyPulse.Core.Settings;

public sealed record AppSettings
{
    private static readonly string[] Themes = ["Dark", "Light"];
    private static readonly string[] Accents = ["Mint", "Blue", "Violet"];
    private static readonly int[] RefreshIntervals = [1, 2, 5, 10, 30];
    private static readonly string[] Layouts = ["Full-size", "TKL", "75%", "60%"];
    private static readonly string[] Palettes = ["Mint", "Blue", "Violet", "Ember"];
    private static readonly string[] Patterns = ["Bounce", "Orbit", "Wave"];
    private static readonly int[] GridSizes = [8, 16, 32];

    public int Version { get; init; } = 1;
    public string Theme { get; init; } = "Dark";
    public string Accent { get; init; } = "Mint";
    public bool KeyboardEnabled { get; init; } = true;
    public bool MouseEnabled { get; init; } = true;
    public bool ClickHeatmapEnabled { get; init; } = true;
    public bool CloseToTray { get; init; } = true;
    public bool ReducedMotion { get; init; }
    public bool ApplicationUsageEnabled { get; init; }
    public bool IncludeArcadeInput { get; init; }
    public bool IsPaused { get; init; }
    public int RefreshSeconds { get; init; } = 2;
    public int RetentionDays { get; init; } = 365;
    public UserOptions Options { get; init; } = new();

    public AppSettings Normalize()
    {
        var defaults = new AppSettings();
        var fallback = defaults.Options;
        var source = Options ?? fallback;
        var options = source with
        {
            ExcludedApps = source.ExcludedApps ?? "",
            Profile = string.IsNullOrWhiteSpace(source.Profile) ? fallback.Profile : source.Profile.Trim(),
            ProfileRules = source.ProfileRules ?? "",
            IdleSeconds = Math.Clamp(source.IdleSeconds, 10, 600),
            GridColumns = GridSizes.Contains(source.GridColumns) ? source.GridColumns : fallback.GridColumns,
            GameSeconds = Math.Clamp(source.GameSeconds, 15, 600),
            Intensity = Clamp(source.Intensity, .2, 2, fallback.Intensity),
            HeatOpacity = Clamp(source.HeatOpacity, .1, 1, fallback.HeatOpacity),
            PixelsPerCm = Clamp(source.PixelsPerCm, 0, double.MaxValue, fallback.PixelsPerCm),
            UiScale = Clamp(source.UiScale, .8, 1.5, fallback.UiScale),
            TargetRadius = Clamp(source.TargetRadius, 0, 80, fallback.TargetRadius),
            DifficultyScale = Clamp(source.DifficultyScale, .5, 2, fallback.DifficultyScale),
            Volume = Clamp(source.Volume, 0, 1, fallback.Volume),
            KeyboardLayout = Choose(source.KeyboardLayout, Layouts, fallback.KeyboardLayout),
            KeyboardPalette = Choose(source.KeyboardPalette, Palettes, fallback.KeyboardPalette),
            MousePalette = Choose(source.MousePalette, Palettes, fallback.MousePalette),
            SurfaceColor = IsColor(source.SurfaceColor) ? source.SurfaceColor.Trim() : "",
            MovementPattern = Choose(source.MovementPattern, Patterns, fallback.MovementPattern),
            PauseKey = string.IsNullOrWhiteSpace(source.PauseKey) ? fallback.PauseKey : source.PauseKey.Trim(),
            GameColor = IsColor(source.GameColor) ? source.GameColor.Trim() : fallback.GameColor,
            DashboardLayout = string.IsNullOrWhiteSpace(source.DashboardLayout) ? fallback.DashboardLayout : source.DashboardLayout
        };
        return this with
        {
            Theme = Choose(Theme, Themes, defaults.Theme),
            Accent = IsColor(Accent) ? Accent.Trim() : Choose(Accent, Accents, defaults.Accent),
            RefreshSeconds = RefreshIntervals.Contains(RefreshSeconds) ? RefreshSeconds : defaults.RefreshSeconds,
            RetentionDays = Math.Clamp(RetentionDays, 7, 3650),
            Options = options
        };
    }

    private static double Clamp(double value, double minimum, double maximum, double fallback)
        => double.IsNaN(value) ? fallback : Math.Clamp(value, minimum, maximum);

    private static string Choose(string? value, string[] choices, string fallback)
        => choices.FirstOrDefault(choice => choice.Equals(value?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? fallback;

    private static bool IsColor(string? value)
        => value is not null && Regex.IsMatch(value.Trim(), "^#[0-9A-Fa-f]{6}$");
}
