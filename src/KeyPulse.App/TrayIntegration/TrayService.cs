using System.Windows.Forms;
using KeyPulse.App.ViewModels;
using Icon = System.Drawing.Icon;

namespace KeyPulse.App.TrayIntegration;

/// <summary>
/// The notification-area icon: its picture, tooltip and menu follow the pause state and the module
/// switches after each settings change.
/// </summary>
public sealed class TrayService : IDisposable
{
    private readonly ShellViewModel shell;
    private readonly NotifyIcon icon;
    /// <summary>
    /// Both icons are loaded once for the service's lifetime and are disposed only in Dispose.
    /// </summary>
    private readonly Icon tracking = Load("KeyPulse.ico"), paused = Load("KeyPulse.Paused.ico");
    private readonly ToolStripMenuItem pause, keyboard, mouse, heatmap;

    public TrayService(ShellViewModel shell, Action open, Action exit)
    {
        this.shell = shell;
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open KeyPulse", null, (_, _) => open());
        // The empty text is filled from PauseLabel by Update before the icon is shown.
        pause = new ToolStripMenuItem("", null, async (_, _) => await Run(shell.TogglePauseAsync));
        keyboard = new ToolStripMenuItem("Keyboard", null, async (_, _) => await Run(() => shell.ToggleModuleAsync("Keyboard")));
        mouse = new ToolStripMenuItem("Mouse", null, async (_, _) => await Run(() => shell.ToggleModuleAsync("Mouse")));
        heatmap = new ToolStripMenuItem("Heatmap", null, async (_, _) => await Run(() => shell.ToggleModuleAsync("Heatmap")));
        menu.Items.AddRange(new ToolStripItem[] { pause, new ToolStripSeparator(), keyboard, mouse, heatmap, new ToolStripSeparator() });
        menu.Items.Add("Exit", null, (_, _) => exit());
        icon = new NotifyIcon { ContextMenuStrip = menu };
        icon.DoubleClick += (_, _) => open();
        // Update runs before Visible is set, so the icon first appears with its picture, tooltip
        // and labels already set.
        Update();
        icon.Visible = true;
    }

    public void Update()
    {
        var settings = shell.Settings;
        icon.Icon = settings.IsPaused ? paused : tracking;
        icon.Text = Tooltip(settings.IsPaused);
        pause.Text = shell.PauseLabel;
        keyboard.Checked = settings.KeyboardEnabled;
        mouse.Checked = settings.MouseEnabled;
        heatmap.Checked = settings.ClickHeatmapEnabled;
    }

    /// <summary>
    /// Compares against the literal labels that ShellViewModel.PauseLabel returns, so changing the
    /// wording in one place breaks this match.
    /// </summary>
    public bool MatchesBrandState(bool paused)
        => icon.Visible && icon.Icon == (paused ? this.paused : tracking) && icon.Text == Tooltip(paused)
            && pause.Text == (paused ? "Resume tracking" : "Pause tracking");

    public void Dispose()
    {
        icon.Visible = false;
        icon.Dispose();
        tracking.Dispose();
        paused.Dispose();
    }

    private static string Tooltip(bool paused) => paused ? "KeyPulse · paused" : "KeyPulse · tracking";

    /// <summary>
    /// Menu handlers are async lambdas with nobody awaiting them. Failures go to ReportError here
    /// so they do not escape the handler.
    /// </summary>
    private async Task Run(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception exception)
        {
            shell.ReportError(exception);
        }
    }

    private static Icon Load(string name)
    {
        using var stream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/Icons/" + name))!.Stream;
        // Picks the system small-icon size from the icon file, so the notification area does not
        // have to scale it.
        return new Icon(stream, SystemInformation.SmallIconSize);
    }
}
