using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using KeyPulse.App.Diagnostics;
using KeyPulse.App.InputMonitoring;
using KeyPulse.App.ThemeManager;
using KeyPulse.App.TrayIntegration;
using KeyPulse.App.ViewModels;
using KeyPulse.Core.Statistics;
using KeyPulse.Infrastructure.DataStorage;
using KeyPulse.Infrastructure.SettingsManager;

namespace KeyPulse.App;

/// <summary>
/// The start: data folder, stores, engine, hooks, shell, window, tray and the refresh timer.
/// --smoke DIR, --native-input DIR and --profile DIR run a diagnostic with DIR as both the data
/// folder and the results folder.
/// </summary>
public sealed class App : Application
{
    private IStatisticsStore? statistics;
    private ActivityService? activity;
    private ShellViewModel? shell;
    private MainWindow? window;
    private TrayService? tray;
    private readonly DispatcherTimer timer = new();
    private bool exiting, refreshing, startWithWindows;

    [STAThread]
    public static void Main()
    {
        var app = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.Run();
    }

    public void ExitApplication()
    {
        if (exiting) return;
        exiting = true;
        _ = ExitAsync();
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var mode = e.Args.Length == 2 && e.Args[0] is "--smoke" or "--native-input" or "--profile" ? e.Args[0] : null;
        var folder = mode is null
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KeyPulse")
            : Path.GetFullPath(e.Args[1]);
        try
        {
            Directory.CreateDirectory(folder);
            var settingsStore = new JsonSettingsStore(Path.Combine(folder, "settings.json"));
            var settings = await settingsStore.LoadAsync();
            // One database file: ActivityStore deletes from the statistics store's daily_activity,
            // so that table is created first.
            var database = Path.Combine(folder, "keypulse.db");
            statistics = new SqliteStatisticsStore(database);
            await statistics.InitializeAsync();
            var store = new ActivityStore(database);
            await store.InitializeAsync();

            ThemeService.Apply(settings.Theme, settings.Accent, settings.Options.SurfaceColor);
            PerformanceProbe.Enabled = mode == "--profile";
            activity = new ActivityService(new ActivityEngine(), store, statistics);
            activity.Configure(settings);
            shell = new ShellViewModel(settings, settingsStore, statistics, folder, activity);
            window = new MainWindow(shell);
            window.Closing += OnClosing;
            tray = new TrayService(shell, window.Restore, ExitApplication);
            startWithWindows = settings.Options.StartWithWindows;
            shell.SettingsChanged += (_, _) => OnSettingsChanged();
            timer.Interval = TimeSpan.FromSeconds(settings.RefreshSeconds);
            timer.Tick += async (_, _) => await RefreshAsync();
            window.Show();
            timer.Start();
            await RefreshAsync();
        }
        catch (InvalidDataException error)
        {
            // A settings file or database from a newer version is left as it is.
            MessageBox.Show(error.Message, "KeyPulse", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }
        if (mode == "--smoke") await FoundationSmoke.RunAsync(this, shell, window, tray, folder);
        else if (mode == "--native-input") await NativeInputSmoke.RunAsync(this, shell, window, folder);
        else if (mode == "--profile") await PerformanceProbe.RunAsync(this, window, folder);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        timer.Stop();
        activity?.Dispose();
        tray?.Dispose();
        base.OnExit(e);
    }

    private async Task ExitAsync()
    {
        timer.Stop();
        try
        {
            if (activity is not null) await activity.FlushAsync();
        }
        finally
        {
            Shutdown();
        }
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (exiting) return;
        e.Cancel = true;
        if (shell!.Settings.CloseToTray) window!.Hide();
        else ExitApplication();
    }

    private void OnSettingsChanged()
    {
        var settings = shell!.Settings;
        timer.Interval = TimeSpan.FromSeconds(settings.RefreshSeconds);
        tray!.Update();
        if (settings.Options.StartWithWindows == startWithWindows) return;
        startWithWindows = settings.Options.StartWithWindows;
        try
        {
            StartupService.Apply(startWithWindows);
        }
        catch (Exception error)
        {
            shell.ReportError(error);
        }
    }

    /// <summary>Flushes the engine, shows today's daily sums and lets the pages refresh.</summary>
    private async Task RefreshAsync()
    {
        if (refreshing || exiting || shell is null) return;
        refreshing = true;
        try
        {
            await activity!.FlushAsync();
            var today = DateOnly.FromDateTime(DateTime.Today);
            shell.Dashboard.Update(await statistics!.ReadAsync(today, today));
            await shell.RefreshAsync();
        }
        catch (Exception error)
        {
            shell.ReportError(error);
        }
        finally
        {
            refreshing = false;
        }
    }
}
