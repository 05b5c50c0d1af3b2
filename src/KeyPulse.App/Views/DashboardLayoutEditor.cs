/*
 * Edits the dashboard layout, a comma-separated list of "Name:width" entries, by loading it from
 * shell.Settings.Options.DashboardLayout into an observable list shown in a ListBox. Dragging and
 * the Up, Down, Resize, Add, Remove and Defaults buttons change only that in-memory list. Save
 * joins the entries back with commas and awaits shell.SaveDashboardAsync. The saved callback runs
 * only if that call succeeds; an exception goes to shell.ReportError instead.
 */
using KeyPulse.App.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace KeyPulse.App.Views;

public sealed class DashboardLayoutEditor : UserControl
{
    /// <summary>
    /// Records where the left button went down, in list coordinates, so the move handler can start
    /// a drag only after the pointer has moved more than 8 units from here.
    /// </summary>
    private Point _origin;

    private readonly System.Collections.ObjectModel.ObservableCollection<string> widgets = new();

    private readonly ListBox list = new() { MinHeight = 140, MaxHeight = 260, AllowDrop = true };

    public DashboardLayoutEditor(ShellViewModel shell, Action saved)
    {
        StackPanel root = new();
        Content = root;
        root.Children.Add(AnalyticsView.Label("Arrange your dashboard", 20, "TextBrush"));
        root.Children.Add(AnalyticsView.Label("Drag entries to reorder, or use Up/Down. Resize switches narrow/wide. Save applies the layout.", 12, "MutedBrush"));
        // RemoveEmptyEntries drops blanks left by doubled or trailing commas, so
        // "Keys:1,,Clicks:2," yields two entries.
        foreach (string item in shell.Settings.Options.DashboardLayout.Split(',', StringSplitOptions.RemoveEmptyEntries)) widgets.Add(item);
        list.ItemsSource = widgets;
        list.SetResourceReference(Control.BackgroundProperty, "RaisedBrush");
        list.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        root.Children.Add(list);
        list.PreviewMouseLeftButtonDown += (_, e) => _origin = e.GetPosition(list);

        list.PreviewMouseMove += (_, e) =>
        {
            // The drag payload is the selected index rather than the entry text, and the Drop
            // handler reads it back under the same "KeyPulseWidget" format name.
            if (e.LeftButton == MouseButtonState.Pressed && list.SelectedIndex >= 0 && (e.GetPosition(list) - _origin).Length > 8)
                DragDrop.DoDragDrop(list, new DataObject("KeyPulseWidget", list.SelectedIndex), DragDropEffects.Move);
        };

        list.Drop += (_, e) =>
        {
            if (!e.Data.GetDataPresent("KeyPulseWidget")) return;
            int from = (int)e.Data.GetData("KeyPulseWidget")!;
            ListBoxItem? target = ItemsControl.ContainerFromElement(list, e.OriginalSource as DependencyObject) as ListBoxItem;
            // A drop on empty space below the items finds no container, so the entry moves to the
            // last position. Both indices are range-checked before Move is called.
            int to = target is null ? widgets.Count - 1 : list.ItemContainerGenerator.IndexFromContainer(target);
            if (from >= 0 && from < widgets.Count && to >= 0 && to < widgets.Count) widgets.Move(from, to);
        };
        WrapPanel controls = new() { Margin = new(0, 12, 0, 12) };
        ComboBox choice = new() { ItemsSource = new[] { "Keys", "Clicks", "Travel", "Activity", "Keyboard", "Records", "Arcade" }, SelectedIndex = 0, Margin = new(0, 0, 10, 0) };
        controls.Children.Add(choice);
        void AddButton(string title, Action action)
        {
            Button button = new() { Content = title, Margin = new(0, 0, 8, 8) };
            button.Click += (_, _) => action();
            controls.Children.Add(button);
        }
        // Duplicates are detected by the name before the colon, so an existing "Keys:2" blocks
        // adding Keys again. New entries always start narrow (":1").
        AddButton("Add", () => { string? widget = choice.SelectedItem?.ToString(); if (widget is not null && !widgets.Any(x => x.Split(':')[0] == widget)) widgets.Add(widget + ":1"); });
        AddButton("Remove", () => { if (list.SelectedIndex >= 0) widgets.RemoveAt(list.SelectedIndex); });
        AddButton("Up", () => { int i = list.SelectedIndex; if (i > 0) { widgets.Move(i, i - 1); list.SelectedIndex = i - 1; } });
        AddButton("Down", () => { int i = list.SelectedIndex; if (i < widgets.Count - 1 && i >= 0) { widgets.Move(i, i + 1); list.SelectedIndex = i + 1; } });
        // Only an explicit ":2" switches to ":1"; anything else, including a missing suffix,
        // becomes ":2". Assigning widgets[i] replaces the entry, so the selection is set back to i
        // afterwards.
        AddButton("Resize", () => { int i = list.SelectedIndex; if (i >= 0) { string[] parts = widgets[i].Split(':'); widgets[i] = parts[0] + (parts.Length > 1 && parts[1] == "2" ? ":1" : ":2"); list.SelectedIndex = i; } });
        // Defaults come from a freshly constructed UserOptions. Unlike the initial load, this
        // split keeps empty entries.
        AddButton("Defaults", () => { widgets.Clear(); foreach (string item in new KeyPulse.Core.Settings.UserOptions().DashboardLayout.Split(',')) widgets.Add(item); });
        root.Children.Add(controls);
        Button save = new() { Content = "Save dashboard layout", HorizontalAlignment = HorizontalAlignment.Left };
        root.Children.Add(save);
        save.Click += async (_, _) => { try { await shell.SaveDashboardAsync(string.Join(',', widgets)); saved(); } catch (Exception ex) { shell.ReportError(ex); } };
    }
}
