using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using KeyPulse.App.ViewModels;

namespace KeyPulse.App.Views;

/// <summary>
/// The Settings page: the SettingsViewModel fields that PreferencesEditor does not show, the editor
/// itself, and the save button with its message.
/// </summary>
public sealed class SettingsView : UserControl
{
    public SettingsView()
    {
        var root = new StackPanel();
        Content = root;
        root.Children.Add(AnalyticsView.Label("YOUR PREFERENCES, KEPT LOCAL", 11, "AccentBrush"));
        root.Children.Add(AnalyticsView.Label("Settings", 30));

        var general = new StackPanel();
        general.Children.Add(AnalyticsView.Label("Appearance & tracking", 21));
        Choice(general, "Theme", nameof(SettingsViewModel.Themes), nameof(SettingsViewModel.Theme));
        Choice(general, "Accent", nameof(SettingsViewModel.Accents), nameof(SettingsViewModel.Accent));
        Choice(general, "Refresh interval (seconds)", nameof(SettingsViewModel.RefreshIntervals), nameof(SettingsViewModel.RefreshSeconds));
        PreferencesEditor.Check(general, "Count keyboard presses", nameof(SettingsViewModel.Keyboard));
        PreferencesEditor.Check(general, "Count mouse clicks, travel and scrolling", nameof(SettingsViewModel.Mouse));
        PreferencesEditor.Check(general, "Record click heatmaps", nameof(SettingsViewModel.Heatmap));
        PreferencesEditor.Check(general, "Closing the window keeps KeyPulse in the notification area", nameof(SettingsViewModel.CloseToTray));
        PreferencesEditor.Check(general, "Reduce motion", nameof(SettingsViewModel.ReducedMotion));
        foreach (var box in general.Children.OfType<CheckBox>()) box.Margin = new Thickness(0, 0, 0, 8);
        root.Children.Add(AnalyticsView.Card(general));
        root.Children.Add(new PreferencesEditor());

        var save = new Button { Content = "Save preferences", HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 0, 10) };
        save.SetBinding(ButtonBase.CommandProperty, nameof(SettingsViewModel.SaveCommand));
        root.Children.Add(save);
        var message = AnalyticsView.Label("", 13, "MutedBrush");
        message.SetBinding(TextBlock.TextProperty, nameof(SettingsViewModel.Message));
        root.Children.Add(message);
    }

    private static void Choice(Panel parent, string label, string items, string selected)
    {
        parent.Children.Add(AnalyticsView.Label(label, 12, "MutedBrush"));
        var box = new ComboBox { HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 160, Margin = new Thickness(0, 0, 0, 14) };
        box.SetBinding(ItemsControl.ItemsSourceProperty, items);
        box.SetBinding(Selector.SelectedItemProperty, new Binding(selected) { Mode = BindingMode.TwoWay });
        parent.Children.Add(box);
    }
}
