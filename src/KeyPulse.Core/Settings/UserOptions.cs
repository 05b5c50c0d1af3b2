namespace KeyPulse.Core.Settings;

public sealed record UserOptions
{
    public bool HoldDurations { get; set; }
    public bool IgnoreInjected { get; set; } = true;
    public bool Sound { get; set; }
    public bool StartWithWindows { get; set; }
    public string ExcludedApps { get; set; } = "";
    public string Profile { get; set; } = "Default";
    public string ProfileRules { get; set; } = "";
    public int IdleSeconds { get; set; } = 60;
    public int GridColumns { get; set; } = 32;
    public int GameSeconds { get; set; } = 60;
    public double Intensity { get; set; } = 1;
    public double HeatOpacity { get; set; } = 1;
    public double PixelsPerCm { get; set; }
    public double UiScale { get; set; } = 1;
    public double TargetRadius { get; set; }
    public double DifficultyScale { get; set; } = 1;
    public double Volume { get; set; } = .5;
    public string KeyboardLayout { get; set; } = "Full-size";
    public string KeyboardPalette { get; set; } = "Mint";
    public string MousePalette { get; set; } = "Ember";
    public string SurfaceColor { get; set; } = "";
    public string MovementPattern { get; set; } = "Bounce";
    public string PauseKey { get; set; } = "Escape";
    public string GameColor { get; set; } = "#71DFBF";
    public string DashboardLayout { get; set; } = "Keys:1,Clicks:1,Travel:1,Activity:2,Keyboard:2,Records:1,Arcade:1";
}
