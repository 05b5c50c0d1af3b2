namespace KeyPulse.App.Diagnostics;

using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using Forms = System.Windows.Forms;

/// <summary>
/// Drives the custom frame through real non-client messages, so the checks cover the window's own
/// WM_NCHITTEST handling.
/// </summary>
static class ChromeSmoke
{
    const int WM_NCHITTEST = 0x84, WM_NCLBUTTONDOWN = 0xA1, WM_NCLBUTTONDBLCLK = 0xA3, WM_LBUTTONUP = 0x0202;
    const int HTCLIENT = 1, HTCAPTION = 2, HTMINBUTTON = 8, HTMAXBUTTON = 9, HTLEFT = 10, HTRIGHT = 11,
        HTTOP = 12, HTTOPLEFT = 13, HTTOPRIGHT = 14, HTBOTTOM = 15, HTBOTTOMLEFT = 16, HTBOTTOMRIGHT = 17;
    [DllImport("user32")] static extern IntPtr SendMessage(IntPtr hwnd, uint message, IntPtr w, IntPtr l);

    internal static async Task RunAsync(MainWindow window, List<string> checks)
    {
        window.UpdateLayout();
        var hwnd = new WindowInteropHelper(window).Handle;
        // Offsets are element-local DIPs and are converted to screen pixels before hit-testing;
        // 240,18 must lie inside the caption bar.
        Require(HitTest(window.CaptionBar, 240, 18, hwnd) == HTCAPTION, "Title bar is not a native drag region");
        Require(HitTest(window.MaxButton, 20, 15, hwnd) == HTMAXBUTTON, "Shell maximize hit target missing");
        // Minimize and close must answer HTCLIENT so their WPF buttons still receive the clicks.
        Require(HitTest(window.MinButton, 20, 15, hwnd) == HTCLIENT && HitTest(window.CloseButton, 20, 15, hwnd) == HTCLIENT, "Caption button input blocked");

        var width = window.ActualWidth;
        var height = window.ActualHeight;
        (double x, double y, int zone)[] edges =
        [
            (1, 1, HTTOPLEFT), (width - 2, 1, HTTOPRIGHT), (1, height - 2, HTBOTTOMLEFT), (width - 2, height - 2, HTBOTTOMRIGHT),
            (1, height / 2, HTLEFT), (width - 2, height / 2, HTRIGHT), (width / 2, 1, HTTOP), (width / 2, height - 2, HTBOTTOM)
        ];
        // Points sit 1 to 2 DIPs inside the window edge so that they stay within the window.
        foreach (var (x, y, zone) in edges) Require(HitTest(window, x, y, hwnd) == zone, $"Unexpected resize target at {x},{y}");
        checks.Add("Native caption, four resize edges, four corners and Snap Layout maximize hit target");
        // Even cycles expect Maximized and odd cycles Normal, so after ten cycles the window is
        // back to Normal.
        for (int cycle = 0; cycle < 10; cycle++)
        {
            var screen = window.MaxButton.PointToScreen(new Point(20, 15));
            // Both points are recomputed each cycle because maximizing and restoring move the
            // button and the window.
            var client = window.PointToScreen(new Point(0, 0));
            Require(HitTest(window.MaxButton, 20, 15, hwnd) == HTMAXBUTTON, "Maximize hit target moved");
            // WM_NCLBUTTONDOWN takes screen coordinates, while WM_LBUTTONUP takes client
            // coordinates, hence the subtraction.
            SendMessage(hwnd, WM_NCLBUTTONDOWN, HTMAXBUTTON, LParam(screen));
            SendMessage(hwnd, WM_LBUTTONUP, 0, LParam(new Point(screen.X - client.X, screen.Y - client.Y)));
            await Task.Delay(100);
            var maximized = cycle % 2 == 0;
            Require(window.WindowState == (maximized ? WindowState.Maximized : WindowState.Normal), "Pointer toggle failed");
            Require(Equals(window.MaxButton.Content, maximized ? "\uE923" : "\uE922"), "Caption glyph mismatch");
        }
        checks.Add("Five native maximize-button press/release cycles and matching restore/maximize glyphs");
        var captionPoint = window.CaptionBar.PointToScreen(new Point(240, 18));
        SendMessage(hwnd, WM_NCLBUTTONDBLCLK, HTCAPTION, LParam(captionPoint));
        await Task.Delay(180);
        Require(window.WindowState == WindowState.Maximized, "Caption double-click did not maximize");
        Require(AutomationProperties.GetName(window.MaxButton) == "Restore", "Restore accessible name missing");
        var area = Forms.Screen.FromHandle(hwnd).WorkingArea;
        var topLeft = window.WindowLayout.PointToScreen(new Point(0, 0));
        var bottomRight = window.WindowLayout.PointToScreen(new Point(window.WindowLayout.ActualWidth, window.WindowLayout.ActualHeight));
        // A 2-pixel tolerance absorbs DIP-to-pixel rounding.
        Require(Math.Abs(topLeft.X - area.Left) <= 2 && Math.Abs(topLeft.Y - area.Top) <= 2 && Math.Abs(bottomRight.X - area.Right) <= 2 && Math.Abs(bottomRight.Y - area.Bottom) <= 2,
            $"Maximized content bounds {topLeft} to {bottomRight} differ from monitor work area {area}");
        SendMessage(hwnd, WM_NCLBUTTONDBLCLK, HTCAPTION, LParam(window.CaptionBar.PointToScreen(new Point(240, 18))));
        await Task.Delay(180);
        Require(window.WindowState == WindowState.Normal, "Caption double-click did not restore");
        checks.Add("Native double-click maximize/restore, accessible label and monitor work-area bounds");
        // The click is raised directly, so no pointer is involved.
        window.MinButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Task.Delay(120);
        Require(window.WindowState == WindowState.Minimized, "Minimize control failed");
        window.Restore();
        Require(window.WindowState == WindowState.Normal, "Restore from minimized failed");
        checks.Add("Minimize control and restore from minimized");
    }

    /// <summary>
    /// X is masked to the low word and Y is shifted into the high word; for example, (300, 20)
    /// gives 0x0014012C.
    /// </summary>
    internal static IntPtr LParam(Point p) => ((int)p.X & 0xFFFF) | ((int)p.Y << 16);
    static IntPtr HitTest(FrameworkElement element, double x, double y, IntPtr hwnd)
        => SendMessage(hwnd, WM_NCHITTEST, 0, LParam(element.PointToScreen(new Point(x, y))));
    static void Require(bool success, string message) { if (!success) throw new InvalidOperationException(message); }
}
