/*
 * Builds the preferences page in code as collapsible card sections of checkboxes, text fields and
 * combo boxes. Each control is bound two-way by property path to the DataContext it inherits. The
 * data-management buttons pass their own label text to Manage. Manage finds the ShellViewModel
 * through the window's DataContext and runs a settings backup, a restore, retention and an
 * integrity check, or deletion of statistics. It reports the outcome in shell.Preferences.Message.
 */
using KeyPulse.App.ViewModels;
using KeyPulse.Core.Settings;
using Microsoft.Win32;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
namespace KeyPulse.App.Views;

public sealed class PreferencesEditor : UserControl
{
    public PreferencesEditor()
    {
        StackPanel root = new();
        Content = root;

        StackPanel privacy = new();
        privacy.Children.Add(AnalyticsView.Label("Privacy, profiles & retention", 21, "TextBrush"));
        // Paths without a prefix, such as ApplicationUsage and RetentionDays, bind to properties
        // of the data context itself. Paths starting with "Options." go through its Options
        // member.
        Check(privacy, "Optional per-application active time (executable names only)", "ApplicationUsage");
        Check(privacy, "Include arcade inputs in background totals", "IncludeArcade");
        Check(privacy, "Measure aggregate key-hold durations", "Options.HoldDurations");
        Check(privacy, "Ignore software-injected input", "Options.IgnoreInjected");
        Field(privacy, "Exclude executable names (semicolon separated, e.g. passwordmanager.exe)", "Options.ExcludedApps");
        Field(privacy, "Default profile name", "Options.Profile");
        Field(privacy, "Profiles: Profile|process.exe|keyboard,mouse,heatmap,apps (third field optional)", "Options.ProfileRules", true);
        Field(privacy, "Idle timeout (10–600 seconds)", "Options.IdleSeconds");
        Field(privacy, "Retention (7–3650 days)", "RetentionDays");
        // Section treats the first child as the heading, so each heading Label must be added
        // before the panel is passed in.
        root.Children.Add(Section(privacy));

        StackPanel heatmap = new();
        heatmap.Children.Add(AnalyticsView.Label("Heatmaps & interface", 21, "TextBrush"));
        Choice(heatmap, "Keyboard layout", "Options.KeyboardLayout", new[] { "Full-size", "TKL", "75%", "60%" });
        Choice(heatmap, "Keyboard palette", "Options.KeyboardPalette", new[] { "Mint", "Blue", "Violet", "Ember" });
        Choice(heatmap, "Mouse palette", "Options.MousePalette", new[] { "Ember", "Mint", "Blue", "Violet" });
        Field(heatmap, "Heatmap intensity exponent (0.2–2)", "Options.Intensity");
        Field(heatmap, "Heatmap opacity (0.1–1)", "Options.HeatOpacity");
        Field(heatmap, "Click grid columns (8, 16 or 32)", "Options.GridColumns");
        Field(heatmap, "Calibrated pixels per centimetre (0 = pixels only)", "Options.PixelsPerCm");
        Field(heatmap, "Custom accent (#RRGGBB, or Mint / Blue / Violet)", "Accent");
        Field(heatmap, "Custom panel color (#RRGGBB, blank = theme default)", "Options.SurfaceColor");
        Field(heatmap, "Interface scale (0.8–1.5)", "Options.UiScale");
        root.Children.Add(Section(heatmap));

        StackPanel arcade = new();
        arcade.Children.Add(AnalyticsView.Label("Arcade preferences", 21, "TextBrush"));
        Field(arcade, "Session duration (15–600 seconds; Endurance is survival)", "Options.GameSeconds");
        Field(arcade, "Custom target radius (0 = difficulty preset, up to 80)", "Options.TargetRadius");
        Field(arcade, "Custom difficulty multiplier (0.5–2)", "Options.DifficultyScale");
        Choice(arcade, "Moving target pattern", "Options.MovementPattern", new[] { "Bounce", "Orbit", "Wave" });
        Field(arcade, "Pause key (WPF key name, e.g. Escape or F2)", "Options.PauseKey");
        Field(arcade, "Target / invader color (#RRGGBB)", "Options.GameColor");
        Check(arcade, "Play optional game sound effects", "Options.Sound");
        Field(arcade, "Sound volume (0–1)", "Options.Volume");
        root.Children.Add(Section(arcade));

        StackPanel desktop = new();
        desktop.Children.Add(AnalyticsView.Label("Desktop behavior", 21, "TextBrush"));
        Check(desktop, "Start KeyPulse when I sign in to Windows", "Options.StartWithWindows");
        root.Children.Add(Section(desktop));

        StackPanel dashboard = new();
        dashboard.Children.Add(AnalyticsView.Label("Dashboard layout", 21, "TextBrush"));
        // Binds the same comma-separated "Name:width" string that DashboardLayoutEditor edits, as
        // raw multiline text.
        Field(dashboard, "Widgets in order: Keys, Clicks, Travel, Activity, Keyboard, Records, Arcade; :1 narrow / :2 wide", "Options.DashboardLayout", true);
        root.Children.Add(Section(dashboard));

        StackPanel data = new();
        data.Children.Add(AnalyticsView.Label("Data management", 21, "TextBrush"));
        foreach (string action in new[] { "Back up settings", "Restore settings", "Apply retention & check database", "Delete all statistics and game records" })
        {
            Button button = new() { Content = action, HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 0, 0, 12) };
            // The button label doubles as the command passed to Manage, so renaming a label means
            // changing the matching comparison there.
            button.Click += async (_, _) => await Manage(action);
            data.Children.Add(button);
        }
        root.Children.Add(Section(data));
    }

    private static Border Section(StackPanel content)
    {
        // The first child must be the heading TextBlock. Its text becomes the Expander header, and
        // it is removed so it is not shown twice.
        TextBlock header = (TextBlock)content.Children[0];
        content.Children.RemoveAt(0);
        Expander expander = new() { Header = header.Text, Content = content, FontSize = 16, Padding = new(0, 8, 0, 0) };
        expander.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        return AnalyticsView.Card(expander);
    }

    private async Task Manage(string action)
    {
        // Without a ShellViewModel on the hosting window, every data action silently does nothing.
        if (Window.GetWindow(this)?.DataContext is not ShellViewModel shell) return;
        try
        {
            if (action =="Back up settings")
            {
                SaveFileDialog dialog = new() { FileName = "KeyPulse-settings.json", Filter = "JSON|*.json" };
                if (dialog.ShowDialog() != true) return;
                // Serializes the whole Settings object with indentation; cancelling the dialog
                // returns before anything is written.
                string json = JsonSerializer.Serialize(shell.Settings,new JsonSerializerOptions{WriteIndented=true});
                await File.WriteAllTextAsync(dialog.FileName,json);
            }
            else if (action =="Restore settings")
            {
                OpenFileDialog dialog = new() { Filter = "JSON|*.json" };
                if (dialog.ShowDialog() != true) return;
                string json = await File.ReadAllTextAsync(dialog.FileName);
                // A file containing JSON null deserializes to null and is turned into an error.
                // Any Version other than 1 is also rejected before anything is applied.
                AppSettings restored = JsonSerializer.Deserialize<AppSettings>(json)
                    ?? throw new InvalidDataException("Empty settings");
                if (restored.Version != 1)
                    throw new InvalidDataException("Unsupported settings version");
                // A restored configuration is always applied in the paused state, whatever
                // IsPaused the file holds.
                await shell.RestoreSettingsAsync(restored with { IsPaused = true });
            }
            else if (action.StartsWith("Delete", StringComparison.Ordinal))
            {
                if (MessageBox.Show("Permanently delete all saved activity and arcade records? Settings will be kept.",
                    "Delete KeyPulse data", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                // Tracking is paused before the stores are cleared and is left paused afterwards.
                // Declining the confirmation returns without any message.
                if (!shell.Settings.IsPaused) await shell.TogglePauseAsync();
                if (shell.Activity is not null) await shell.Activity.ClearAsync();
            }
            else if (shell.Activity is not null)
            {
                // Reached only for the retention action when Activity is available. If Activity is
                // null, this branch is skipped and the generic completion message below is shown,
                // as it also is for Delete.
                await shell.Activity.MaintainAsync(shell.Settings.RetentionDays);
                string check = await shell.Activity.Store.IntegrityAsync();
                shell.Preferences.Message = "Database check: " + check;
                // Returns early so the integrity result is not overwritten by the completion
                // message and no refresh runs.
                return;
            }
            // Reached after backup, restore or delete finish, then reloads the shell's data.
            shell.Preferences.Message = action + ": complete."; await shell.RefreshAsync();
        }
        catch (Exception ex) {
            // Every failure, including the restore's InvalidDataException and file I/O errors, is
            // shown as a message rather than thrown.
            shell.Preferences.Message = $"Operation failed: {ex.Message}";
        }
    }

    internal static void Check(Panel parent, string label, string path)
    {
        CheckBox box = new() { Content = label };
        // Internal, so other views can build checkboxes bound the same way.
        box.SetBinding(CheckBox.IsCheckedProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        parent.Children.Add(box);
    }
    private static void Field(Panel parent, string label, string path, bool multiline = false)
    {
        parent.Children.Add(AnalyticsView.Label(label, 12, "MutedBrush"));
        TextBox box = new() { Padding = new(10, 7, 10, 7), Margin = new(0, 0, 0, 14), AcceptsReturn = multiline, MinHeight = multiline ? 65 : 34, TextWrapping = TextWrapping.Wrap };
        box.SetResourceReference(Control.BackgroundProperty, "RaisedBrush");
        box.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        box.SetResourceReference(Control.BorderBrushProperty, "BorderBrush");
        System.Windows.Automation.AutomationProperties.SetName(box, label);
        // With LostFocus, the source is updated only when the box loses focus.
        // ValidatesOnExceptions turns conversion or setter exceptions into a validation error on
        // the box and leaves the source value unchanged.
        box.SetBinding(TextBox.TextProperty, new Binding(path) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus, ValidatesOnExceptions = true });
        parent.Children.Add(box);
    }
    private static void Choice(Panel parent, string label, string path, string[] choices)
    {
        parent.Children.Add(AnalyticsView.Label(label, 12, "MutedBrush"));
        ComboBox box = new() { ItemsSource = choices, HorizontalAlignment = HorizontalAlignment.Left };
        // Binds the selected string directly, so a stored value not in choices shows no selection.
        box.SetBinding(Selector.SelectedItemProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        parent.Children.Add(box);
    }
}
