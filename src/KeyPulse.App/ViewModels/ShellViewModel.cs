/*
 * Central state for the main window. It holds the current AppSettings and builds the navigation
 * list and its pages. It routes settings changes through ChangeAsync, which normalizes the result,
 * reconfigures the activity service and theme, raises notifications, and then persists. Commands
 * wrap pause, refresh and navigation, and command failures appear in Notice.
 */
using KeyPulse.App.InputMonitoring;
using KeyPulse.App.Mvvm;
using KeyPulse.App.ThemeManager;
using KeyPulse.Core.Settings;
using KeyPulse.Core.Statistics;

namespace KeyPulse.App.ViewModels;

public sealed class ShellViewModel : ObservableObject
{
    private readonly ISettingsStore settingsStore;
    private readonly IStatisticsStore statistics;
    /// <summary>
    /// Serializes ChangeAsync calls so each change starts from the previous result and saves happen
    /// one at a time.
    /// </summary>
    private readonly SemaphoreSlim saveGate = new(1, 1);
    private AppSettings settings;
    private NavigationItem selected;
    private string notice = "Local aggregates only · no text or input sequences are stored";
    public DashboardViewModel Dashboard { get; } = new();
    public SettingsViewModel Preferences { get; }
    public IReadOnlyList<NavigationItem> Navigation { get; }
    public NavigationItem Selected
    {
        get => selected;
        set { if (Set(ref selected, value)) Raise(nameof(CurrentPage)); }
    }
    public object CurrentPage => Selected.Page;
    public AppSettings Settings => settings;
    public string DataPath { get; }
    public string Notice { get => notice; set => Set(ref notice, value); }
    /// <summary>
    /// Paused takes priority. Otherwise, with any module on, the status depends on whether the
    /// activity collector reports itself available, and a missing service counts as unavailable.
    /// </summary>
    public string Status => !settings.IsPaused
        ? settings.KeyboardEnabled || settings.MouseEnabled || settings.ApplicationUsageEnabled
            ? Activity?.Available == true ? "Tracking · local aggregates" : "Tracking unavailable · collector not started"
            : "All monitoring modules disabled"
        : "Paused · no collection";
    public string PauseLabel => !settings.IsPaused ? "Pause tracking" : "Resume tracking";
    public ActivityService? Activity { get; }
    public event EventHandler? SettingsChanged;
    public event EventHandler? AnalyticsUpdated;
    public AsyncCommand PauseCommand { get; }
    public AsyncCommand RefreshCommand { get; }
    public RelayCommand GoArcadeCommand { get; }
    public RelayCommand GoSettingsCommand { get; }

    public ShellViewModel(AppSettings settings, ISettingsStore settingsStore,
        IStatisticsStore statistics, string dataPath, ActivityService? activity = null)
    {
        this.settings = settings;
        this.settingsStore = settingsStore;
        this.statistics = statistics;
        DataPath = dataPath;
        Activity = activity;
        Preferences = new SettingsViewModel(settings, SavePreferencesAsync);
        Navigation =
        [
            new("\uE80F", "Dashboard", new AnalyticsPageModel("Dashboard", this)),
            new("\uE765", "Keyboard", new AnalyticsPageModel("Keyboard", this)),
            new("\uE962", "Mouse", new AnalyticsPageModel("Mouse", this)),
            new("\uE80A", "Heatmaps", new AnalyticsPageModel("Heatmaps", this)),
            new("\uE7FC", "Input Arcade", new ArcadePageModel(this)),
            new("\uE81C", "History", new AnalyticsPageModel("History", this)),
            new("\uE734", "Records", new AnalyticsPageModel("Records", this)),
            new("\uE713", "Settings", Preferences)
        ];
        selected = Navigation[0];
        PauseCommand = new AsyncCommand(TogglePauseAsync, ReportError);
        RefreshCommand = new AsyncCommand(RefreshAsync, ReportError);
        // These indexes must stay aligned with the order of the Navigation list above: 4 is Input
        // Arcade and 7 is Settings.
        GoArcadeCommand = new RelayCommand(() => Selected = Navigation[4]);
        GoSettingsCommand = new RelayCommand(() => Selected = Navigation[7]);
        // A recovery message from the settings store replaces the default notice.
        if (settingsStore.RecoveryNotice is { } message) Notice = message;
    }
    public async Task TogglePauseAsync()
    {
        bool pause = !settings.IsPaused;
        // Pausing takes effect locally and on the collector at once, before waiting for the save
        // gate; resuming only happens inside ChangeAsync.
        if (pause)
        {
            settings = settings with { IsPaused = true };
            Activity?.Configure(settings);
            Raise(nameof(Status));
            Raise(nameof(PauseLabel));
        }
        // Sets IsPaused to the value computed above rather than toggling again, so a pause already
        // applied is not undone.
        await ChangeAsync(current => current with { IsPaused = pause });
    }
    public async Task ToggleModuleAsync(string module)
    {
        await ChangeAsync(current => module switch
        {
            "Keyboard" => current with { KeyboardEnabled = !current.KeyboardEnabled },
            "Mouse" => current with { MouseEnabled = !current.MouseEnabled },
            "Heatmap" => current with { ClickHeatmapEnabled = !current.ClickHeatmapEnabled },
            _ => current
        });
        // Module toggles bypass the preferences page, so its checkboxes are refreshed from the
        // saved result.
        Preferences.SyncModules(settings);
    }
    private async Task SavePreferencesAsync()
    {
        await ChangeAsync(Preferences.Merge);
        Preferences.Message = "Preferences saved locally.";
    }
    private async Task ChangeAsync(Func<AppSettings, AppSettings> change)
    {
        await saveGate.WaitAsync();
        try
        {
            // The change function receives the latest settings inside the gate, and its result is
            // normalized before anything uses it.
            var merged = change(settings).Normalize();
            settings = merged;
            Activity?.Configure(merged);
            ThemeService.Apply(settings.Theme, settings.Accent, settings.Options.SurfaceColor);
            Raise(nameof(Settings));
            Raise(nameof(Status));
            Raise(nameof(PauseLabel));
            SettingsChanged?.Invoke(this, EventArgs.Empty);
            // Saving comes last. If it throws, the in-memory, collector and theme updates remain,
            // and the exception reaches the calling command.
            await settingsStore.SaveAsync(merged);
        }
        finally { saveGate.Release(); }
    }
    public async Task RefreshAsync()
    {
        AnalyticsUpdated?.Invoke(this, EventArgs.Empty);
        // Any collector error overwrites the notice on each refresh.
        if (Activity?.Error is { } activityError) Notice = activityError;
        await Task.CompletedTask;
    }
    public void ReportError(Exception error) => Notice = "Operation failed: " + error.Message;
    public async Task RestoreSettingsAsync(AppSettings value)
    {
        await ChangeAsync(_ => value);
        // Reloads the editor from the normalized result, not from the raw value passed in.
        Preferences.Load(settings);
    }
    public async Task SaveDashboardAsync(string layout)
    {
        await ChangeAsync(current => current with
        {
            Options = current.Options with { DashboardLayout = layout }
        });
        // Keeps the editor's options copy in step, so a later Save preferences does not write back
        // the old layout.
        Preferences.Options.DashboardLayout = layout;
        AnalyticsUpdated?.Invoke(this, EventArgs.Empty);
    }
}
