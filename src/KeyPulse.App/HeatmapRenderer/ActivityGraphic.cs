/*
 * Draws one of three views of recorded input activity: a keyboard heatmap, a per-display click
 * heatmap, or a bar chart of hourly or supplied values. OnRender picks the view from Kind. Each
 * drawing method paints shapes and also records a rectangle with its tooltip text in the shared
 * hover list, which is cleared at the start of every render. On mouse movement, the first recorded
 * rectangle that contains the pointer supplies the tooltip. Fill colours come from Heat, which
 * blends a raised background colour toward a palette colour according to a value's share of the
 * maximum.
 */
namespace KeyPulse.App.HeatmapRenderer;

using KeyPulse.Core.Settings;
using KeyPulse.Core.Statistics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;


public sealed class ActivityGraphic : FrameworkElement
{
    /// <summary>
    /// When set, DrawChart plots these values instead of a Totals series. Labels is indexed by the
    /// same position, so it needs at least as many entries.
    /// </summary>
    public double[]? Values { get; set; }
    public string[]? Labels { get; set; }
    public ActivityTotals Totals { get; set; } = new();
    public UserOptions Options { get; set; } = new();
    public string Kind { get; set; } = "Keyboard";
    public string Monitor { get; set; } = "";
    /// <summary>
    /// A value of -1 includes all three buttons, and 0 to 2 keeps only that button's slice of the
    /// click cells.
    /// </summary>
    public int ButtonFilter { get; set; } = -1;
    public string Layout { get; set; } = "Full-size";
    public string Unit { get; set; } = "";
    /// <summary>
    /// This list is rebuilt on every render. Lookup takes the first match, so add order decides
    /// which rectangle wins where rectangles overlap.
    /// </summary>
    private readonly List<(Rect Rect, string Text)> hover = new();

    public ActivityGraphic()
    {
        Height = 240;
        MinWidth = 200;
        MouseMove += OnMove;
        MouseLeave += (_, _) => ToolTip = null;
    }

    private void OnMove(object sender, MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        // When no rectangle contains the point, the default tuple has a null Text, which removes
        // the tooltip.
        ToolTip = hover.FirstOrDefault(x => x.Rect.Contains(p)).Text;
    }

    private static Brush Resource(string key) => (Brush)Application.Current.Resources[key];

    private static void Text(DrawingContext dc, string text, Point point, double size, Brush brush) =>
        dc.DrawText(new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), size, brush, 1), point);

    /// <summary>
    /// Any unrecognised name, including an empty one, falls back to the last colour.
    /// </summary>
    private Color Palette(string name) => name switch
    {
        "Blue" => Color.FromRgb(90, 165, 255),
        "Violet" => Color.FromRgb(183, 131, 255),
        "Ember" => Color.FromRgb(255, 141, 77),
        _ => Color.FromRgb(80, 218, 178)
    };

    private Brush Heat(double value, double max, string palette)
    {
        var start = ((SolidColorBrush)Resource("RaisedBrush")).Color;
        var end = Palette(palette);
        // Example: value 50, max 100, Intensity 0.5 and HeatOpacity 0.8 give sqrt(0.5) × 0.8 ≈
        // 0.57 of the way toward the palette colour. A zero value or a non-positive max keeps the
        // start colour.
        var amount = max <= 0 || value == 0 ? 0 : Math.Pow(value / max, Options.Intensity) * Options.HeatOpacity;
        var brush = new SolidColorBrush(Color.FromRgb((byte)(start.R + (end.R - start.R) * amount), (byte)(start.G + (end.G - start.G) * amount), (byte)(start.B + (end.B - start.B) * amount)));
        brush.Freeze();
        return brush;
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (Diagnostics.PerformanceProbe.Enabled)
        {
            Diagnostics.PerformanceProbe.ChartRenders++;
        }

        base.OnRender(dc);
        // Cleared first so that rectangles left from a previous view or size cannot trigger
        // tooltips.
        hover.Clear();
        if (Kind == "Keyboard") DrawKeyboard(dc);
        else if (Kind == "Clicks") DrawClicks(dc);
        else DrawChart(dc);
    }

    /// <summary>
    /// Positions and sizes are in key units, where 1 is a standard key. DrawKeyboard converts them
    /// to pixels.
    /// </summary>
    private record KeyCap(int Vk, string Name, double X, double Y, double W = 1, double H = 1);

    private void DrawKeyboard(DrawingContext dc)
    {
        var caps = new List<KeyCap>();
        // 60% keyboards omit the discrete function-key row.
        var y = Layout == "60%" ? 0 : 1.2;
        if (Layout != "60%")
        {
            caps.Add(new(27, "Esc", 0, 0));
            // F1 to F12 use codes 112 to 123 and sit at columns 2 to 13, leaving a one-key gap
            // after Esc.
            for (var i = 0; i < 12; i++) caps.Add(new(112 + i, "F" + (i + 1), 2 + i, 0));
        }

        // Each key starts where the previous widths end. For example, Tab is 1.5 wide, so Q starts
        // at 1.5. Every row below sums to 15 units, which matches the default gridWidth.
        void AddRow(double row, params (int vk, string name, double w)[] keys)
        {
            double x = 0;
            foreach (var key in keys)
            {
                caps.Add(new(key.vk, key.name, x, row, key.w));
                x += key.w;
            }
        }

        AddRow(y, (192, "`", 1), (49, "1", 1), (50, "2", 1), (51, "3", 1), (52, "4", 1), (53, "5", 1), (54, "6", 1), (55, "7", 1), (56, "8", 1), (57, "9", 1), (48, "0", 1), (189, "−", 1), (187, "=", 1), (8, "Back", 2));
        AddRow(y + 1, (9, "Tab", 1.5), (81, "Q", 1), (87, "W", 1), (69, "E", 1), (82, "R", 1), (84, "T", 1), (89, "Y", 1), (85, "U", 1), (73, "I", 1), (79, "O", 1), (80, "P", 1), (219, "[", 1), (221, "]", 1), (220, "\\", 1.5));
        AddRow(y + 2, (20, "Caps", 1.75), (65, "A", 1), (83, "S", 1), (68, "D", 1), (70, "F", 1), (71, "G", 1), (72, "H", 1), (74, "J", 1), (75, "K", 1), (76, "L", 1), (186, ";", 1), (222, "'", 1), (13, "Enter", 2.25));
        AddRow(y + 3, (160, "Shift", 2.25), (90, "Z", 1), (88, "X", 1), (67, "C", 1), (86, "V", 1), (66, "B", 1), (78, "N", 1), (77, "M", 1), (188, ",", 1), (190, ".", 1), (191, "/", 1), (161, "Shift", 2.75));
        AddRow(y + 4, (162, "Ctrl", 1.25), (91, "Win", 1.25), (164, "Alt", 1.25), (32, "Space", 6.25), (165, "Alt", 1.25), (92, "Win", 1.25), (93, "Menu", 1.25), (163, "Ctrl", 1.25));
        double gridWidth = 15;
        // The 75% layout adds a 16th column and rebuilds the bottom-right corner. It removes the
        // right-hand modifiers and right Shift, then re-adds a narrower Shift, Alt, Ctrl and an
        // arrow cluster.
        if (Layout == "75%")
        {
            gridWidth = 16;
            caps.Add(new(46, "Del", 15, 0));
            caps.Add(new(36, "Home", 15, y));
            caps.Add(new(33, "Pg↑", 15, y + 1));
            caps.Add(new(34, "Pg↓", 15, y + 2));
            // This matches on the same y + 4 expression used when the caps were added, so the
            // double comparison hits exactly.
            caps.RemoveAll(cap => cap.Y == y + 4 && cap.X >= 10);
            caps.RemoveAll(cap => cap.Y == y + 3 && cap.Vk == 161);
            caps.Add(new(161, "Shift", 12.25, y + 3, 1.75));
            caps.Add(new(38, "↑", 14, y + 3));
            caps.Add(new(35, "End", 15, y + 3));
            caps.Add(new(165, "Alt", 10, y + 4));
            caps.Add(new(163, "Ctrl", 11, y + 4));
            caps.Add(new(37, "←", 13, y + 4));
            caps.Add(new(40, "↓", 14, y + 4));
            caps.Add(new(39, "→", 15, y + 4));
        }
        else if (Layout != "60%")
        {
            // The navigation cluster starts half a key after the 15-unit main block and is 3 keys
            // wide, giving 18.5.
            const double navX = 15.5;
            gridWidth = 18.5;
            caps.Add(new(44, "Prt", navX, 0));
            caps.Add(new(145, "Scr", navX + 1, 0));
            caps.Add(new(19, "Pau", navX + 2, 0));
            int[] nav = { 45, 36, 33, 46, 35, 34 };
            string[] navNames = { "Ins", "Home", "Pg↑", "Del", "End", "Pg↓" };
            // i % 3 gives the column and i / 3 the row, so Ins/Home/Pg↑ sit above Del/End/Pg↓.
            for (var i = 0; i < 6; i++) caps.Add(new(nav[i], navNames[i], navX + i % 3, y + i / 3));
            caps.Add(new(38, "↑", navX + 1, y + 3));
            caps.Add(new(37, "←", navX, y + 4));
            caps.Add(new(40, "↓", navX + 1, y + 4));
            caps.Add(new(39, "→", navX + 2, y + 4));
            if (Layout == "Full-size")
            {
                // The numpad occupies columns 19 to 22 after a half-key gap, so the grid is 23
                // units wide.
                gridWidth = 23;
                const double numX = 19;
                void numCap(int vk, string name, int col, int row) => caps.Add(new(vk, name, numX + col, y + row));
                numCap(144, "Num", 0, 0);
                numCap(111, "/", 1, 0);
                numCap(106, "*", 2, 0);
                numCap(109, "−", 3, 0);
                // Worked cases: i=0 gives vk 103 labelled "7" at column 0, row 1; i=8 gives vk 99
                // labelled "3" at column 2, row 3. The digit rows therefore read 7-8-9, 4-5-6,
                // 1-2-3 from top to bottom.
                for (var i = 0; i < 9; i++) numCap(103 - i / 3 * 3 + i % 3, (7 - i / 3 * 3 + i % 3).ToString(), i % 3, 1 + i / 3);
                caps.Add(new(107, "+", numX + 3, y + 1, 1, 2));
                // This cap shares vk 13 with the main Enter, so both show the same count.
                caps.Add(new(13, "Enter", numX + 3, y + 3, 1, 2));
                caps.Add(new(96, "0", numX, y + 4, 2, 1));
                numCap(110, ".", 2, 4);
            }
        }
        // Height per row is capped at 42 px, and y + 5 rows must fit in the control.
        var cell = ActualWidth / gridWidth;
        var height = Math.Min(42, ActualHeight / (y + 5));
        // DefaultIfEmpty yields 0 when no keys are recorded, so Max does not throw on an empty
        // dictionary.
        var max = Totals.KeyCounts.Values.DefaultIfEmpty().Max();
        foreach (var cap in caps)
        {
            // A 2 px inset on every side leaves a 4 px gap between caps. Width is kept at least 1.
            var rect = new Rect(cap.X * cell + 2, cap.Y * height + 2, Math.Max(1, cap.W * cell - 4), cap.H * height - 4);
            var value = Totals.KeyCounts.GetValueOrDefault(cap.Vk);
            dc.DrawRoundedRectangle(Heat(value, max, Options.KeyboardPalette), new Pen(Resource("BorderBrush"), 1), rect, 4, 4);
            // Text switches to black above 60% of the max, where the fill nears the palette
            // colour. Font size is 0.32 of a key width, clamped to 8–12.
            Text(dc, cap.Name, new(rect.X + 5, rect.Y + Math.Max(3, (rect.Height - 14) / 2)), Math.Clamp(cell * 0.32, 8, 12), value > 0 && max > 0 && (double)value / max > 0.6 ? Brushes.Black : Resource("TextBrush"));
            double share = Totals.Keys == 0 ? 0 : 100.0 * value / Totals.Keys;
            var hold = Totals.HoldSamples.GetValueOrDefault(cap.Vk);
            // Average hold is total milliseconds divided by the sample count, and it is shown only
            // when samples exist.
            hover.Add((rect, $"{cap.Name}: {value:N0} presses · {share:F2}%" + (hold > 0 ? $" · average hold {Totals.HoldMilliseconds.GetValueOrDefault(cap.Vk) / hold:F0} ms" : "")));
        }
    }

    private void DrawClicks(DrawingContext dc)
    {
        // An empty Monitor or "All displays" keeps every display; otherwise the Id must match
        // exactly.
        var areas = Totals.Displays.Values.Where(x => Monitor == "All displays" || Monitor == "" || x.Id == Monitor).ToArray();
        if (areas.Length == 0)
        {
            Text(dc, "No clicks in this range. Screen contents are never captured.", new(10, 20), 13, Resource("MutedBrush"));
            return;
        }
        var minX = areas.Min(d => d.X); var minY = areas.Min(d => d.Y);
        var width = areas.Max(d => d.X + d.Width) - minX; var height = areas.Max(d => d.Y + d.Height) - minY;
        // The scale fits the displays' combined bounding box into the control, leaving a 5 px left
        // margin and a 20 px top margin. Example: two 1920×1080 displays side by side in a
        // 1000×240 control give min(990/3840, 215/1080) ≈ 0.199.
        var scale = Math.Min((ActualWidth - 10) / width, (ActualHeight - 25) / height);
        var columns = Options.GridColumns;
        // 8 columns get 5 rows, 16 get 9, and any other count gets 18.
        var rows = columns switch { 8 => 5, 16 => 9, _ => 18 };
        foreach (var area in areas)
        {
            var r = new Rect((area.X - minX) * scale + 5, (area.Y - minY) * scale + 20, area.Width * scale, area.Height * scale);
            dc.DrawRectangle(Resource("BackgroundBrush"), new Pen(Resource("BorderBrush"), 1), r);
            var cells = Totals.ClickCells.GetValueOrDefault(area.Id);
            if (cells == null) continue;
            var grid = new long[columns * rows];
            // The cells array holds one block of CellsPerButton entries per button, and b selects
            // the block.
            for (var b = 0; b < 3; b++)
            {
                if (ButtonFilter >= 0 && ButtonFilter != b) continue;
                for (var i = 0; i < ActivityTotals.CellsPerButton; i++)
                {
                    // This maps a fine cell to the coarse grid proportionally. Multiplying before
                    // the integer division floors the scaled position.
                    var x = i % ActivityTotals.Columns * columns / ActivityTotals.Columns;
                    var y = i / ActivityTotals.Columns * rows / ActivityTotals.Rows;
                    grid[y * columns + x] += cells[b * ActivityTotals.CellsPerButton + i];
                }
            }
            // The max is computed per display, so each display is coloured relative to its own
            // busiest region.
            var gridMax = grid.DefaultIfEmpty().Max();
            for (var i = 0; i < grid.Length; i++)
            {
                var cell = new Rect(r.X + i % columns * r.Width / columns, r.Y + i / columns * r.Height / rows, Math.Max(1, r.Width / columns - 1), Math.Max(1, r.Height / rows - 1));
                dc.DrawRectangle(Heat(grid[i], gridMax, Options.MousePalette), null, cell);
                hover.Add((cell, $"{area.Id}\nGrid region: {grid[i]:N0} clicks"));
            }
        }
    }

    private void DrawChart(DrawingContext dc)
    {
        // Supplied Values take precedence. Otherwise Kind picks an hourly series, with activity as
        // the default.
        double[] values = Values ?? Kind switch
        {
            "Distance" => Totals.HourlyDistance,
            "Speed" => Totals.HourlyPeakSpeed,
            "ClickFrequency" => Totals.HourlyClicks,
            _ => Totals.HourlyActivity
        };
        if (values.Length == 0)
        {
            Text(dc, "No activity in this range.", new(10, 20), 13, Resource("MutedBrush"));
            return;
        }
        // Unit is used only for supplied Values. The Totals series derive their unit from Kind.
        var unit = Values == null ? Kind switch { "Distance" => "pixels", "Speed" => "peak pixels/s", "ClickFrequency" => "clicks", _ => "active seconds" } : Unit;
        var max = values.DefaultIfEmpty().Max();
        var barWidth = ActualWidth / values.Length;
        var plot = ActualHeight - 30;
        for (var i = 0; i < values.Length; i++)
        {
            // The tallest bar reaches plot - 12. The bottom 30 px are kept for labels.
            var height = max <= 0 ? 0 : values[i] / max * (plot - 12);
            var rect = new Rect(i * barWidth + 2, plot - height, Math.Max(1, barWidth - 4), Math.Max(1, height));
            var label = Labels != null ? Labels[i] : i.ToString("00");
            dc.DrawRoundedRectangle(Resource("AccentBrush"), null, rect, 2, 2);
            // Labels go on about seven bars. For example, 24 bars give a step of ceil(24/7) = 4,
            // so labels appear at 0, 4, …, 20.
            if (i % Math.Max(1, (int)Math.Ceiling(values.Length / 7.0)) == 0) Text(dc, label, new(i * barWidth, plot + 6), 10, Resource("MutedBrush"));
            // The hover area spans the full height of the column, so short bars still get a
            // tooltip. Hourly labels get a ":00–:59" suffix.
            hover.Add((new(i * barWidth, 0, barWidth, ActualHeight), $"{label}{(Labels == null ? ":00–:59" : "")} · {values[i]:N1} {unit}"));
        }
    }
}
