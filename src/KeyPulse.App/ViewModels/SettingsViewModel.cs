/*
 * Edits a working copy of the application settings for the settings page. The constructor copies
 * values from an AppSettings record, and Merge writes the edited values back onto whichever record
 * it is given. Load refreshes every field after an outside change, while SyncModules refreshes
 * only the three module toggles. SaveCommand runs the supplied save delegate and shows any failure
 * in Message.
 */
using KeyPulse.App.Mvvm;
using KeyPulse.Core.Settings;

namespace KeyPulse.App.ViewModels;

public sealed class SettingsViewModel : ObservableObject
{
    private string theme;
    private string accent;
    private string message = "Changes are saved only when you select Save preferences.";
    private bool keyboard, mouse, heatmap, closeToTray, reducedMotion;
    private int refreshSeconds;
    public string[] Themes { get; } = ["Dark", "Light"];
    public string[] Accents { get; } = ["Mint", "Blue", "Violet"];
    public UserOptions Options { get; private set; }
    public bool ApplicationUsage { get; set; }
    public bool IncludeArcade { get; set; }
    public int RetentionDays { get; set; }
    public int[] RefreshIntervals { get; } = [1, 2, 5, 10, 30];
    public string Theme { get => theme; set => Set(ref theme, value); }
    public string Accent { get => accent; set => Set(ref accent, value); }
    public bool Keyboard { get => keyboard; set => Set(ref keyboard, value); }
    public bool Mouse { get => mouse; set => Set(ref mouse, value); }
    public bool Heatmap { get => heatmap; set => Set(ref heatmap, value); }
    public bool CloseToTray { get => closeToTray; set => Set(ref closeToTray, value); }
    public bool ReducedMotion { get => reducedMotion; set => Set(ref reducedMotion, value); }
    public int RefreshSeconds { get => refreshSeconds; set => Set(ref refreshSeconds, value); }
    public string Message { get => message; set => Set(ref message, value); }
    public AsyncCommand SaveCommand { get; }
    public SettingsViewModel(AppSettings settings, Func<Task> save)
    {
        theme = settings.Theme; accent = settings.Accent;
        keyboard = settings.KeyboardEnabled; mouse = settings.MouseEnabled;
        heatmap = settings.ClickHeatmapEnabled; closeToTray = settings.CloseToTray;
        reducedMotion = settings.ReducedMotion; refreshSeconds = settings.RefreshSeconds;
        // `with { }` makes a shallow copy of the options record, so edits made through this editor
        // leave the caller's settings untouched until Merge.
        Options = settings.Options with { };
        ApplicationUsage = settings.ApplicationUsageEnabled;
        IncludeArcade = settings.IncludeArcadeInput;
        RetentionDays = settings.RetentionDays;
        // A failed save puts the error text in Message; the success text is set by the supplied
        // delegate.
        SaveCommand = new AsyncCommand(save, error => Message = "Could not save preferences: " + error.Message);
    }
    /// <summary>
    /// Merge starts from the record passed in, not the one seen at construction, so fields this
    /// editor doesn't cover keep their latest values; Options is copied again so the stored
    /// settings and the editor never share one instance.
    /// </summary>
    public AppSettings Merge(AppSettings current) => current with
    {
        Theme = Theme, Accent = Accent, KeyboardEnabled = Keyboard,
        MouseEnabled = Mouse, ClickHeatmapEnabled = Heatmap,
        CloseToTray = CloseToTray, ReducedMotion = ReducedMotion,
        RefreshSeconds = RefreshSeconds,
        Options = Options with { },
        ApplicationUsageEnabled = ApplicationUsage,
        IncludeArcadeInput = IncludeArcade,
        RetentionDays = RetentionDays
    };
    /// <summary>
    /// Only the module toggles are refreshed, so other unsaved edits on the page survive a toggle
    /// made elsewhere.
    /// </summary>
    public void SyncModules(AppSettings settings)
    {
        Keyboard = settings.KeyboardEnabled;
        Mouse = settings.MouseEnabled;
        Heatmap = settings.ClickHeatmapEnabled;
    }
    public void Load(AppSettings settings)
    {
        Theme = settings.Theme;
        Accent = settings.Accent;
        Keyboard = settings.KeyboardEnabled;
        Mouse = settings.MouseEnabled;
        Heatmap = settings.ClickHeatmapEnabled;
        CloseToTray = settings.CloseToTray;
        ReducedMotion = settings.ReducedMotion;
        RefreshSeconds = settings.RefreshSeconds;
        Options = settings.Options with { };
        ApplicationUsage = settings.ApplicationUsageEnabled;
        IncludeArcade = settings.IncludeArcadeInput;
        RetentionDays = settings.RetentionDays;
        // ApplicationUsage, IncludeArcade, RetentionDays and Options have no notifying setters, so
        // their new values are announced here.
        Raise(nameof(Options));
        Raise(nameof(ApplicationUsage));
        Raise(nameof(IncludeArcade));
        Raise(nameof(RetentionDays));
    }
}
