/*
 * Shows aggregated keyboard and mouse statistics for whichever section the page model names:
 * Dashboard, Keyboard, Mouse, Heatmaps, Records, and History for any other name. The constructor
 * routes control changes, width changes and the shell's AnalyticsUpdated event into Refresh, and
 * Build recreates the header, filters and export buttons whenever the DataContext changes. Refresh
 * turns the chosen range into dates, reads snapshots, narrows them by session and profile, and
 * sums them into one ActivityTotals. It then passes them to Render, RenderRecords or
 * RenderHistory, which all fill the shared body panel. A cache key and a busy flag stop repeated
 * events from redrawing the same data, and the dashboard reuses its tiles by replaying stored
 * update callbacks.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using KeyPulse.App.HeatmapRenderer;
using KeyPulse.App.Diagnostics;
using KeyPulse.App.ViewModels;
using KeyPulse.Core.Statistics;
using KeyPulse.Infrastructure.DataStorage;

namespace KeyPulse.App.Views;

public sealed class AnalyticsView : UserControl
{
    /// <summary>
    /// root holds the header, filter row, export row and body in that order; only body is cleared
    /// and refilled on each redraw.
    /// </summary>
    private readonly StackPanel root = new(), body = new();
    /// <summary>
    /// These item strings are compared literally in Dates, Refresh and Export, so renaming one here
    /// changes which branch those comparisons take.
    /// </summary>
    private readonly ComboBox range = new() { ItemsSource = new[] { "Today", "Last 7 days", "Last 30 days", "This month", "This year", "All time", "This session", "Custom" }, SelectedIndex = 0, Width = 155 };
    private readonly ComboBox profile = new() { Width = 150 };
    private readonly DatePicker from = new() { SelectedDate = DateTime.Today, Width = 130 }, to = new() { SelectedDate = DateTime.Today, Width = 130 };
    /// <summary>
    /// buttonFilter is one less than the index in the Heatmaps button box, so -1 means Combined;
    /// monitor holds the chosen display name.
    /// </summary>
    private AnalyticsPageModel? page; private bool busy; private string monitor = "All displays"; private int buttonFilter = -1;
    /// <summary>
    /// Toggles the Wrapped card on the Records page; it is part of the cache key so toggling forces
    /// a redraw.
    /// </summary>
    private bool wrapped;
    /// <summary>
    /// While true, Refresh returns at once so the layout editor placed in body is not overwritten.
    /// </summary>
    private bool editing;
    /// <summary>
    /// Cache key of the last drawn state; setting it to null forces the next Refresh to read and
    /// draw again.
    /// </summary>
    private string? lastRender;
    /// <summary>
    /// Settings hash and width at the moment the dashboard tiles were built; when it still matches,
    /// Refresh updates the tiles in place instead of rebuilding them.
    /// </summary>
    private string? dashboardLayoutKey;
    /// <summary>
    /// Callbacks registered by dashboard tiles that rewrite their text or chart from new totals;
    /// cleared on every full rebuild so stale tiles are not updated.
    /// </summary>
    private readonly List<Action<ActivityTotals>> dashboardUpdates = new();
    public AnalyticsView()
    {
        Content = root;
        // A new page model means a different section, so the whole layout is rebuilt.
        DataContextChanged += (_, _) => { page = DataContext as AnalyticsPageModel; Build(); };
        // Refresh returns early until IsLoaded is true, so this is where the first real draw
        // happens; the subscription is paired with the removal on Unloaded.
        Loaded += (_, _) => { if (page is not null) page.Shell.AnalyticsUpdated += Updated; Refresh(); };
        Unloaded += (_, _) => { if (page is not null) page.Shell.AnalyticsUpdated -= Updated; };
        // Tile widths depend on ActualWidth, so a real width change clears the cache key; changes
        // of 2 pixels or less are ignored to avoid redraws from layout jitter.
        SizeChanged += (_, e) => { if (Math.Abs(e.NewSize.Width - e.PreviousSize.Width) > 2) { if (PerformanceProbe.Enabled) PerformanceProbe.WidthChanges++; lastRender = null; _ = Refresh(); } };
        // Events that arrive while a read is running are dropped by the busy guard in Refresh.
        range.SelectionChanged += async (_, _) => await Refresh();
        profile.SelectionChanged += async (_, _) => await Refresh();
        from.SelectedDateChanged += async (_, _) => await Refresh(); to.SelectedDateChanged += async (_, _) => await Refresh();
    }
    /// <summary>
    /// Fire and forget is acceptable here because Refresh catches its own exceptions and reports
    /// them to the shell.
    /// </summary>
    private void Updated(object? sender, EventArgs e) => _ = Refresh();

    /// <summary>
    /// Resets edit mode and both cache keys, then lays out header, filters, export row and body
    /// before drawing.
    /// </summary>
    private void Build()
    {
        if (page is null) return;
        editing = false;
        lastRender = null;
        dashboardLayoutKey = null;
        root.Children.Clear();
        root.Children.Add(Label("YOUR ACTIVITY, KEPT LOCAL", 11, "AccentBrush")); root.Children.Add(Label(page.Section, 30, "TextBrush"));
        root.Children.Add(Label("Aggregated statistics · physical presses exclude auto-repeat · no typed text is retained", 12, "MutedBrush"));
        var controls = new WrapPanel { Margin = new(0, 20, 0, 16) };
        foreach (var c in new FrameworkElement[] { range, profile, from, to })
        {
            // The filter controls are fields reused across builds, and a WPF element can have only
            // one parent, so each is detached from the previous WrapPanel first.
            if (c.Parent is Panel owner) owner.Children.Remove(c);
            c.Margin = new(0, 0, 10, 0); controls.Children.Add(c);
        }
        root.Children.Add(controls); root.Children.Add(body);
        // The profile list starts with only the catch-all entry; Refresh fills it from the
        // profiles found in the data.
        profile.ItemsSource = new[] { "All profiles" }; profile.SelectedIndex = 0;
        if (page.Section == "Dashboard") range.SelectedIndex = 0;
        var exports = new WrapPanel { Margin = new(0, 0, 0, 14) };
        foreach (var format in new[] { "JSON", "CSV" })
        {
            var b = new Button { Content = "Export " + format, Margin = new(0, 0, 10, 0) };
            b.Click += async (_, _) => await Export(format);
            exports.Children.Add(b);
        }
        // Inserting at Count - 1 places the export row just above body, which was added last.
        root.Children.Insert(root.Children.Count - 1, exports);
        if (page.Section == "Dashboard")
        {
            var customize = new Button { Content = "Customize dashboard", HorizontalAlignment = HorizontalAlignment.Left };
            exports.Children.Add(customize);
            // Entering edit mode replaces body with the layout editor. Leaving it, from either the
            // button or the editor's callback, clears both keys so Refresh rebuilds the tiles
            // instead of matching the old key and leaving the editor visible.
            customize.Click += (_, _) =>
            {
                editing = !editing;
                lastRender = null;
                dashboardLayoutKey = null;
                body.Children.Clear();
                if (editing) body.Children.Add(Card(new DashboardLayoutEditor(page.Shell, () => { editing = false; lastRender = null; dashboardLayoutKey = null; _ = Refresh(); })));
                else _ = Refresh();
            };
        }
        _ = Refresh();
    }
    /// <summary>
    /// Uses a resource reference rather than a fixed brush so the text colour follows theme
    /// resource changes.
    /// </summary>
    public static TextBlock Label(string text, double size = 14, string brush = "TextBrush")
    {
        var label = new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 10) };
        label.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return label;
    }
    /// <summary>
    /// Background and border are resource references for the same reason as Label, so cards restyle
    /// with the theme.
    /// </summary>
    public static Border Card(UIElement child)
    {
        var card = new Border { Child = child, Padding = new(20), Margin = new(0, 0, 0, 14), CornerRadius = new(10), BorderThickness = new(1) };
        card.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        return card;
    }
    /// <summary>
    /// Both ends are inclusive. For example, Last 7 days gives today minus 6 through today, which
    /// is seven days. Custom uses the two pickers and falls back to today for an empty one. This
    /// session and any unmatched item start at today, and the next step replaces that start with
    /// the engine's session day.
    /// </summary>
    private (DateOnly from, DateOnly to) Dates()
    {
        var t = DateTime.Today; var start = range.SelectedItem?.ToString() switch { "Last 7 days" => t.AddDays(-6), "Last 30 days" => t.AddDays(-29), "This month" => new DateTime(t.Year, t.Month, 1), "This year" => new DateTime(t.Year, 1, 1), "All time" => new DateTime(2000, 1, 1), "Custom" => from.SelectedDate ?? t, _ => t };
        var effectiveStart = start;
        if (range.SelectedItem?.ToString() == "This session") effectiveStart = page!.Shell.Activity!.Engine.SessionDay.ToDateTime(TimeOnly.MinValue);
        var end = range.SelectedItem?.ToString() == "Custom" ? to.SelectedDate ?? t : t;
        return (DateOnly.FromDateTime(effectiveStart), DateOnly.FromDateTime(end));
    }
    private async Task Refresh()
    {
        // The busy flag allows only one Refresh at a time; calls made during a read are dropped,
        // not queued.
        if (busy || editing || page?.Shell.Activity is null || !IsLoaded) return;
        busy = true;
        try
        {
            var dates = Dates();
            // An end date before the start shows a hint and skips the read. Both keys are cleared,
            // so a valid range chosen next is drawn again in place of the hint.
            if (dates.to < dates.from) { lastRender = dashboardLayoutKey = null; body.Children.Clear(); body.Children.Add(Label("Choose an end date on or after the start date.")); return; }
            // The pickers are shown only for Custom, since no other range reads them.
            from.Visibility = to.Visibility = range.SelectedItem?.ToString() == "Custom" ? Visibility.Visible : Visibility.Collapsed;
            // Any change in section, filters, dates, toggles, the settings hash or the engine's
            // Revision yields a new key and therefore a new read; including the dates makes a
            // relative range redraw once the day changes.
            var cacheKey = $"{page.Section}|{range.SelectedItem}|{dates}|{profile.SelectedItem}|{monitor}|{buttonFilter}|{wrapped}|{page.Shell.Settings.GetHashCode()}|{page.Shell.Activity.Engine.Revision}";
            if (cacheKey == lastRender) return;
            // The key is stored before the read; the catch block clears it so a failed read is
            // retried on the next event.
            lastRender = cacheKey;
            if (PerformanceProbe.Enabled) PerformanceProbe.AnalyticsQueries++;
            var snapshots = await page.Shell.Activity.ReadAsync(dates.from, dates.to);
            // The read is by day only, so for This session rows from other sessions on those days
            // are removed here.
            if (range.SelectedItem?.ToString() == "This session") snapshots = snapshots.Where(x => x.Session == page.Shell.Activity.Engine.SessionId).ToArray();
            var profiles = new[] { "All profiles" }.Concat(snapshots.Select(x => x.Profile).Distinct().Order()).ToArray();
            var selection = profile.SelectedItem?.ToString() ?? "All profiles";
            // ItemsSource is replaced only when the profile list really changes, since replacing
            // it raises SelectionChanged. The earlier choice is kept if it still exists; otherwise
            // the list and the rows below fall back to All profiles.
            if (!profiles.SequenceEqual(profile.Items.Cast<string>())) { profile.ItemsSource = profiles; profile.SelectedItem = selection = profiles.Contains(selection) ? selection : "All profiles"; }
            var rows = snapshots.Where(x => selection == "All profiles" || x.Profile == selection).ToArray();
            // All matching rows are summed into one totals object that every view draws from.
            var totals = new ActivityTotals(); foreach (var x in rows) totals.Add(x.Totals);
            var layoutKey = $"{page.Shell.Settings.GetHashCode()}|{ActualWidth:F0}";
            // Dashboard fast path: when the settings hash and width match the built tiles, only
            // their values are rewritten, so tiles are not recreated on every activity update.
            if (page.Section == "Dashboard" && dashboardLayoutKey == layoutKey && dashboardUpdates.Count > 0 && body.Children.Count > 0)
            {
                foreach (var update in dashboardUpdates) update(totals);
                return;
            }
            body.Children.Clear();
            dashboardUpdates.Clear();
            dashboardLayoutKey = null;
            // Game results are filtered to the same inclusive day range as the snapshots.
            if (page.Section == "Records") RenderRecords(totals, rows, (await page.Shell.Activity.Store.GamesAsync()).Where(g => g.Day >= dates.from && g.Day <= dates.to).ToArray(), dates);
            else Render(totals, rows, dates);
            if (page.Section == "Dashboard") dashboardLayoutKey = layoutKey;
            if (page.Section == "History")
            {
                // The comparison window has the same length and ends the day before the start; for
                // a 7-day range from D-6 to D it reads D-13 to D-7.
                var days = dates.to.DayNumber - dates.from.DayNumber + 1;
                var previous = (await page.Shell.Activity.ReadAsync(dates.from.AddDays(-days), dates.from.AddDays(-1))).Where(x => selection == "All profiles" || x.Profile == selection).Sum(x => x.Totals.Keys);
                // For example, 200 previous keys and 250 current keys give +25.0%; a zero baseline
                // shows text instead of dividing by zero.
                var change = previous == 0 ? "No previous baseline" : $"{(totals.Keys - previous) * 100.0 / previous:+0.0;-0.0;0}%";
                body.Children.Add(Card(Label($"Previous equal-length period: {previous:N0} keys\nCurrent change: {change}", 18, "TextBrush")));
            }
        }
        catch (Exception ex) { lastRender = null; page.Shell.ReportError(ex); }
        finally { busy = false; }
    }
    /// <summary>
    /// Dashboard tiles follow the saved layout order; the other sections are fixed stacks of cards,
    /// with History as the default.
    /// </summary>
    private void Render(ActivityTotals totals, ActivitySnapshot[] rows, (DateOnly from, DateOnly to) dates)
    {
        if (page is null) return;
        var section = page.Section;
        var options = page.Shell.Settings.Options;
        if (section == "Dashboard")
        {
            var grid = new WrapPanel();
            body.Children.Add(grid);
            // Each layout entry is a tile name, optionally followed by :2 to mark it wide.
            foreach (var entry in options.DashboardLayout.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = entry.Split(':'); var name = parts[0];
                // Two or three tiles per row depending on width; at 1000 pixels (1000 - 64) / 3 =
                // 312, clamped to 310, and at 500 pixels (500 - 64) / 2 = 218.
                var small = Math.Clamp((ActualWidth - 64) / (ActualWidth >= 780 ? 3 : 2), 200, 310);
                var width = parts.Length > 1 && parts[1] == "2" ? Math.Min(650, ActualWidth - 24) : small;
                var content = new StackPanel();
                var header = Label(name.ToUpperInvariant() + "  ⠿", 11, "AccentBrush");
                header.Cursor = Cursors.SizeAll;
                header.ToolTip = "Drag this header onto another widget to reorder";
                // The drag carries only the tile name; the Drop handler on each card uses it to
                // reorder the layout.
                header.MouseLeftButtonDown += (_, e) => DragDrop.DoDragDrop(header, new DataObject("DashboardTile", name), DragDropEffects.Move);
                content.Children.Add(header);
                // Sets the label from the current totals and registers a callback, so the fast
                // path in Refresh can rewrite the same label later.
                void AddLive(Func<ActivityTotals, string> value, double size, string brush = "TextBrush")
                {
                    var label = Label(value(totals), size, brush);
                    content.Children.Add(label);
                    dashboardUpdates.Add(next => label.Text = value(next));
                }
                // The callback always stores the new totals but repaints only when the data the
                // chart draws has changed: key counts sorted by key for the keyboard, hourly
                // activity otherwise.
                void AddChart(string kind)
                {
                    var chart = Graphic(kind, totals);
                    content.Children.Add(chart);
                    dashboardUpdates.Add(next =>
                    {
                        var changed = kind == "Keyboard"
                            ? !chart.Totals.KeyCounts.OrderBy(x => x.Key).SequenceEqual(next.KeyCounts.OrderBy(x => x.Key))
                            : !chart.Totals.HourlyActivity.SequenceEqual(next.HourlyActivity);
                        chart.Totals = next;
                        if (changed) chart.InvalidateVisual();
                    });
                }
                if (name == "Keys")
                {
                    AddLive(t => t.Keys.ToString("N0"), 34);
                    AddLive(t => $"{t.TypingSeconds / 60:F1} typing minutes", 12, "MutedBrush");
                }
                else if (name == "Clicks")
                {
                    AddLive(t => t.Clicks.ToString("N0"), 34);
                    AddLive(t => $"{t.DoubleClicks:N0} double clicks", 12, "MutedBrush");
                }
                else if (name == "Travel")
                {
                    AddLive(t => Distance(t.Pixels), 26);
                    AddLive(t => $"Peak {t.PeakSpeed:N0} px/s", 12, "MutedBrush");
                }
                else if (name == "Keyboard")
                    AddChart("Keyboard");
                else if (name == "Activity")
                    AddChart("Activity");
                else if (name == "Records")
                    AddLive(t => $"Active: {t.ActiveSeconds / 3600:F2} h\nTop key: {TopKey(t)}\nMilestone: {Milestone(t.Keys):N0} presses", 18);
                else if (name == "Arcade")
                { var button = new Button { Content = "Open Input Arcade →", Command = page.Shell.GoArcadeCommand }; content.Children.Add(button); content.Children.Add(Label("Aim, react, and type with purpose.", 12, "MutedBrush")); }
                else
                    continue;
                // MaxWidth is never below 280, matching the lower bound used by the resize thumb.
                var card = Card(content); card.Width = width; card.MaxWidth = Math.Max(280, ActualWidth - 20);
                card.Margin = new(0, 0, 12, 12); card.AllowDrop = true;
                // Moves the dragged entry to the target's index. For example, dropping C on A in
                // A,B,C gives C,A,B. Drops on itself or on a name not in the layout change
                // nothing, and save errors are reported to the shell.
                card.Drop += async (_, e) => { if (!e.Data.GetDataPresent("DashboardTile")) return; var source = (string?)e.Data.GetData("DashboardTile"); var list = page.Shell.Settings.Options.DashboardLayout.Split(',').ToList(); var from = list.FindIndex(x => x.Split(':')[0] == source); var to = list.FindIndex(x => x.Split(':')[0] == name); if (from >= 0 && to >= 0 && from != to) { var item = list[from]; list.RemoveAt(from); list.Insert(to, item); try { await page.Shell.SaveDashboardAsync(string.Join(',', list)); } catch (Exception ex) { page.Shell.ReportError(ex); } } };
                var resizer = new System.Windows.Controls.Primitives.Thumb { Width = 24, Height = 12, HorizontalAlignment = HorizontalAlignment.Right, Cursor = Cursors.SizeWE, ToolTip = "Drag to resize this widget" };
                var resizerFace = new FrameworkElementFactory(typeof(Border));
                resizerFace.SetResourceReference(Border.BackgroundProperty, "BorderBrush");
                resizerFace.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
                // The template gives the thumb a visible rounded face drawn with the theme's
                // border brush.
                resizer.Template = new ControlTemplate(typeof(System.Windows.Controls.Primitives.Thumb)) { VisualTree = resizerFace };
                // Resizing changes only this card while dragging, kept between 280 pixels and the
                // view width minus 20.
                resizer.DragDelta += (_, e) => card.Width = Math.Clamp(card.Width + e.HorizontalChange, 280, Math.Max(280, ActualWidth - 20));
                // Only a wide or normal flag is saved: over 450 pixels becomes :2, otherwise :1.
                // The next build uses the wide or small width, not the exact width dragged.
                resizer.DragCompleted += async (_, _) => { var entries = page.Shell.Settings.Options.DashboardLayout.Split(',').Select(x => x.Split(':')[0] == name ? name + (card.Width > 450 ? ":2" : ":1") : x); try { await page.Shell.SaveDashboardAsync(string.Join(',', entries)); } catch (Exception ex) { page.Shell.ReportError(ex); } };
                content.Children.Add(resizer);
                grid.Children.Add(card);
            }
            return;
        }
        if (section == "Keyboard")
        {
            // The rate is presses per typing minute; for example 3000 presses over 600 typing
            // seconds give 300.0, and zero typing time shows 0.
            body.Children.Add(Card(Label($"{totals.Keys:N0} presses  ·  {totals.TypingSeconds / 60:F1} typing minutes  ·  {(totals.TypingSeconds > 0 ? totals.Keys / (totals.TypingSeconds / 60):0):F1} presses/active typing minute", 20, "TextBrush")));
            body.Children.Add(Card(Graphic("Keyboard", totals)));
            body.Children.Add(Label("Daily keyboard presses", 18));
            body.Children.Add(Card(DailyChart(rows, dates, false)));
            // The top 20 keys by count, padded into columns; an empty join produces the
            // placeholder text.
            var keys = string.Join("\n", totals.KeyCounts.OrderByDescending(x => x.Value).Take(20).Select(x => $"{KeyName(x.Key),-14} {x.Value,10:N0} presses"));
            body.Children.Add(Card(Label("Most used keys\n" + (keys == "" ? "No key presses in this range." : keys))));
            // Virtual-key codes 65 to 90 are the letters A to Z; sorting by count puts unused
            // letters (count 0) first.
            var unused = Enumerable.Range(65, 26).OrderBy(k => totals.KeyCounts.GetValueOrDefault(k)).Take(5);
            body.Children.Add(Label("Least-used letters (including unused): " + string.Join(", ", unused.Select(k => $"{KeyName(k)} ({totals.KeyCounts.GetValueOrDefault(k)})"))));
        }
        else if (section == "Mouse")
        {
            // Clicks per active minute is Clicks * 60 / ActiveSeconds, or 0 when there is no
            // active time.
            body.Children.Add(Card(Label($"{Distance(totals.Pixels)} travel\nLeft {totals.Left:N0} · Right {totals.Right:N0} · Middle {totals.Middle:N0}\nDouble clicks {totals.DoubleClicks:N0} · Scroll {totals.Scroll:N1} wheel notches\nPeak {totals.PeakSpeed:N0} px/s · Current {page.Shell.Activity.Engine.CurrentSpeed:N0} px/s\n{(totals.ActiveSeconds>0 ? totals.Clicks*60/totals.ActiveSeconds:0):F1} clicks/active minute", 20)));
            body.Children.Add(Label("Hourly movement volume", 18));body.Children.Add(Card(Graphic("Distance", totals)));
            body.Children.Add(Label("Hourly peak cursor speed", 18));body.Children.Add(Card(Graphic("Speed", totals)));
            body.Children.Add(Label("Hourly click activity", 18));body.Children.Add(Card(Graphic("ClickFrequency", totals)));
            body.Children.Add(Label("Daily mouse travel", 18));body.Children.Add(Card(DailyChart(rows, dates, true)));
            // Pixels divided by pixels per cm give centimetres, then /100 metres, then /100 laps
            // of a 100 m track; 1,000,000 pixels at 40 px/cm give 25,000 cm, 250 m, 2.50 laps.
            body.Children.Add(Label(options.PixelsPerCm > 0 ? $"Calibrated comparison: {totals.Pixels / options.PixelsPerCm / 100 / 100:F2} × a 100 m track." : "Physical distances require calibration in Settings. Pixel travel is not a physical measurement.", 12, "MutedBrush"));
        }
        else if (section == "Heatmaps")
        {
            var keyboard = Graphic("Keyboard", totals); body.Children.Add(Card(keyboard));
            var selector = new WrapPanel();
            // A remembered display that is absent from the current totals falls back to all
            // displays.
            var displayValues = new[] { "All displays" }.Concat(totals.Displays.Keys).ToArray(); if (!displayValues.Contains(monitor)) monitor = "All displays";
            var monitorBox = new ComboBox { ItemsSource = displayValues, SelectedItem = monitor, MaxWidth = 520 };
            var buttons = new ComboBox { ItemsSource = new[] { "Combined", "Left", "Right", "Middle" }, SelectedIndex = buttonFilter + 1, Margin = new(12, 6, 0, 14) };
            // Both selectors write fields that are part of the cache key, so the following Refresh
            // redraws with the new filter.
            monitorBox.SelectionChanged += (_, _) => { monitor = monitorBox.SelectedItem?.ToString() ?? "All displays"; _ = Refresh(); };
            buttons.SelectionChanged += (_, _) => { buttonFilter = buttons.SelectedIndex - 1; _ = Refresh(); };
            selector.Children.Add(monitorBox); selector.Children.Add(buttons);
            body.Children.Add(selector);
            body.Children.Add(Card(Graphic("Clicks", totals)));
            body.Children.Add(Label("Click locations are stored only in a 32×18 grid per display configuration. Lower-resolution views combine cells.", 12, "MutedBrush"));
        }
        else RenderHistory(totals, rows, dates);
    }
    /// <summary>
    /// Every chart gets the current display and button filters; the click heatmap is taller than
    /// the others.
    /// </summary>
    private ActivityGraphic Graphic(string kind, ActivityTotals totals) => new() { Kind = kind, Totals = totals, Options = page!.Shell.Settings.Options, Layout = page.Shell.Settings.Options.KeyboardLayout, Monitor = monitor, ButtonFilter = buttonFilter, Height = kind == "Clicks" ? 320 : 220 };
    private ActivityGraphic DailyChart(ActivitySnapshot[] rows, (DateOnly from, DateOnly to) dates, bool distance)
    {
        // Days are grouped so there are at most 60 bars; a 365-day range gives step ceil(365 / 60)
        // = 7 and (365 + 6) / 7 = 53 buckets.
        var total = dates.to.DayNumber - dates.from.DayNumber + 1; const int MaximumBuckets = 60; var step = Math.Max(1, (int)Math.Ceiling(total / (double)MaximumBuckets)); var bucketCount = (total + step - 1) / step; var values = new double[bucketCount];
        // Each row is added to the bucket given by its day offset from the start divided by the
        // step.
        foreach (var r in rows) values[(r.Day.DayNumber - dates.from.DayNumber) / step] += distance ? r.Totals.Pixels : r.Totals.Keys;
        // Each label is the first day of its bucket, and the unit text names the bucket size
        // whenever a bucket spans more than one day.
        return new() { Kind = "Daily", Values = values, Labels = Enumerable.Range(0, bucketCount).Select(i => dates.from.AddDays(i * step).ToString("MM-dd")).ToArray(), Unit = distance ? (step == 1 ? "pixels / day" : $"pixels / {step}-day bucket") : (step == 1 ? "presses / day" : $"presses / {step}-day bucket"), Height = 200 };
    }
    /// <summary>
    /// Without calibration the value stays in pixels. Otherwise it picks cm, m or km by size; for
    /// example 20,000 pixels at 40 px/cm is 500 cm, shown as 5.00 m.
    /// </summary>
    private string Distance(double pixels) { var pixelsPerCm = page!.Shell.Settings.Options.PixelsPerCm; if (pixelsPerCm <= 0) return $"{pixels:N0} px"; var cm = pixels / pixelsPerCm; return cm >= 100000 ? $"{cm/100000:F3} km" : cm >= 100 ? $"{cm/100:F2} m" : $"{cm:F1} cm"; }
    /// <summary>
    /// Returns the highest threshold not above the count; 4500 presses give 1000.
    /// </summary>
    private static long Milestone(long keys) => new long[] { 0, 100, 1000, 10000, 100000, 1000000 }.Last(x => keys >= x);
    /// <summary>
    /// Turns a stored virtual-key code into the WPF key name for display.
    /// </summary>
    private static string KeyName(int key) => KeyInterop.KeyFromVirtualKey(key).ToString();
    private static string TopKey(ActivityTotals totals) => totals.KeyCounts.Count == 0 ? "None yet" : KeyName(totals.KeyCounts.MaxBy(x => x.Value).Key);
    /// <summary>
    /// Summary card, hourly chart, daily chart, then per-day lines, application time and the ten
    /// longest sessions.
    /// </summary>
    private void RenderHistory(ActivityTotals totals, ActivitySnapshot[] rows, (DateOnly from, DateOnly to) dates)
    {
        body.Children.Add(Card(Label($"Active {totals.ActiveSeconds/3600:F2} h  ·  Idle {totals.IdleSeconds/3600:F2} h  ·  {rows.Select(x=>x.Session).Distinct().Count()} sessions", 22)));
        body.Children.Add(Card(Graphic("Activity", totals)));
        body.Children.Add(Label("Keyboard activity across the selected period", 18));
        body.Children.Add(Card(DailyChart(rows, dates, false)));
        var days = rows.GroupBy(x => x.Day).OrderBy(x => x.Key).Select(g => $"{g.Key:yyyy-MM-dd}   {g.Sum(x=>x.Totals.Keys),9:N0} keys   {g.Sum(x=>x.Totals.Clicks),7:N0} clicks   {g.Sum(x=>x.Totals.ActiveSeconds)/60.0,6:F1} active min");
        body.Children.Add(Card(Label(string.Join("\n", days.DefaultIfEmpty("No activity in this range.")))));
        var applications = totals.ApplicationSeconds.OrderByDescending(x => x.Value).Select(x => $"{x.Key}   {x.Value/60:F1} active minutes   {totals.ApplicationSwitches.GetValueOrDefault(x.Key)} switches");
        body.Children.Add(Card(Label("Application activity (optional)\n" + string.Join("\n", applications.DefaultIfEmpty("No application activity in this range. Enable it in Settings if desired.")))));
        // Sessions are ranked by active plus idle time and numbered by that rank, not by their
        // identifiers.
        var sessions = rows.GroupBy(x => x.Session).OrderByDescending(g => g.Sum(x => x.Totals.ActiveSeconds + x.Totals.IdleSeconds)).Take(10).Select((g, i) => $"Session {i + 1}: {g.Sum(x => x.Totals.ActiveSeconds) / 60:F1} active min · {g.Sum(x => x.Totals.IdleSeconds) / 60:F1} idle min · {g.Sum(x => x.Totals.Clicks):N0} clicks");
        body.Children.Add(Card(Label("Sessions\n" + string.Join("\n", sessions.DefaultIfEmpty("No sessions yet.")))));
    }
    private void RenderRecords(ActivityTotals total, ActivitySnapshot[] rows, GameResult[] games, (DateOnly from, DateOnly to) dates)
    {
        // With no rows, FirstOrDefault returns a default tuple whose count is 0, so the label
        // below leaves out the day.
        var busiest = rows.GroupBy(x => x.Day).Select(g => (g.Key, keys: g.Sum(x => x.Totals.Keys))).OrderByDescending(x => x.keys).FirstOrDefault();
        // DefaultIfEmpty(0) lets Max return 0 on an empty range instead of throwing.
        var maxClicks = rows.GroupBy(x => x.Session).Select(g => g.Sum(x => x.Totals.Clicks)).DefaultIfEmpty(0).Max();
        var longest = rows.GroupBy(x => x.Session).Select(g => g.Sum(x => x.Totals.ActiveSeconds)).DefaultIfEmpty(0).Max();
        body.Children.Add(Card(Label($"Most presses in one day: {busiest.keys:N0}{(busiest.keys > 0 ? $" ({busiest.Key})" : "")}\nMost clicks in a session: {maxClicks:N0}\nLongest active session total: {longest / 60:F1} min\nLongest continuous active period: {total.LongestActiveSeconds / 60:F1} min\nKeyboard milestone: {Milestone(total.Keys):N0} presses", 20)));
        // Keeps the highest-scoring completed run for each game, mode, difficulty and rule set,
        // then lists at most 40 of them by score.
        var arcadeRecords = games.Where(g => g.Completed).GroupBy(g => (g.Game, g.Mode, g.Difficulty, g.Rules)).Select(g => g.MaxBy(x => x.Score)).OrderByDescending(x => x.Score).Take(40);
        body.Children.Add(Card(Label("Arcade personal bests (matching rule sets)\n" + string.Join("\n", arcadeRecords.Select(g => $"{g.Game} / {g.Mode} / {g.Difficulty}: {g.Score:N0} points · {g.Accuracy:F1}% · {g.Rules}").DefaultIfEmpty("Complete a run to set a personal best.")))));
        // Only completed Keyboard Invaders runs with at least one correct answer count toward
        // typing accuracy.
        var bestAccuracy = games.Where(g => g.Completed && g.Game == "Keyboard Invaders" && g.Correct > 0).Select(g => g.Accuracy).DefaultIfEmpty(0).Max();
        body.Children.Add(Label($"Best completed typing accuracy: {bestAccuracy:F1}%", 18));
        var wrap = new Button { Content = wrapped ? "Hide KeyPulse Wrapped" : "Generate KeyPulse Wrapped for selected range", HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 0, 0, 16) };
        // wrapped is part of the cache key, so flipping it makes Refresh redraw this page with or
        // without the card.
        wrap.Click += (_, _) => { wrapped = !wrapped; _ = Refresh(); };
        body.Children.Add(wrap);
        if (wrapped)
            body.Children.Add(Card(Label($"YOUR KEYPULSE WRAPPED\n{dates.from} — {dates.to}\n\n{total.Keys:N0} keyboard presses · {total.Clicks:N0} clicks\nYour most-used key: {TopKey(total)}\nMouse journey: {Distance(total.Pixels)}\nActive time: {total.ActiveSeconds / 3600:F2} hours\n{games.Count(g => g.Completed)} completed training runs\nBest typing accuracy: {bestAccuracy:F1}%\nDaily keyboard record: {busiest.keys:N0}\n\nChoose This month or This year for a calendar summary. All data stays on this device.", 20)));
    }
    /// <summary>
    /// Repeats the Refresh filtering for the current range and profile, then saves the rows through
    /// a save dialog.
    /// </summary>
    private async Task Export(string format)
    {
        if (page?.Shell.Activity is null) return;
        try
        {
            // A reversed custom range exports nothing, without a message.
            var dates = Dates(); if (dates.to < dates.from) return;
            var selection = profile.SelectedItem?.ToString() ?? "All profiles";
            var snapshots = await page.Shell.Activity.ReadAsync(dates.from, dates.to);
            var rows = snapshots.Where(x => selection == "All profiles" || x.Profile == selection).ToArray();
            // Here the session filter runs after the profile filter; both only remove rows, so the
            // result matches what Refresh shows.
            if (range.SelectedItem?.ToString() == "This session") rows = rows.Where(x => x.Session == page.Shell.Activity.Engine.SessionId).ToArray();
            var games = (await page.Shell.Activity.Store.GamesAsync()).Where(x => x.Day >= dates.from && x.Day <= dates.to).ToArray();
            var dialog = new SaveFileDialog { FileName = $"KeyPulse-{dates.from:yyyy-MM-dd}-{dates.to:yyyy-MM-dd}.{format.ToLowerInvariant()}", Filter = format + " files|*." + format.ToLowerInvariant() };
            // Owning the dialog by this window keeps it modal to the app; cancelling returns
            // without writing a file.
            if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
            // JSON includes the game results alongside the snapshots, while CSV contains the
            // snapshot rows only.
            await File.WriteAllTextAsync(dialog.FileName, format == "JSON" ? StatisticsExport.Json(rows, games) : StatisticsExport.Csv(rows));
            page.Shell.Notice = "Export saved: " + dialog.FileName;
        }
        catch (Exception ex) { page.Shell.ReportError(ex); }
    }
}
