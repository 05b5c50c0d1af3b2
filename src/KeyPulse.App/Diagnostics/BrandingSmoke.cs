/*
 * Runs branding smoke checks and signals any failure by throwing. VerifyWindow checks that the
 * main window has native large and small icons and that both embedded icon files decode to exactly
 * the expected frame widths. VerifyTray checks the tray service's brand state, then asks the shell
 * for the on-screen rectangle of a notification icon owned by any top-level window on the calling
 * thread.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using KeyPulse.App.TrayIntegration;

namespace KeyPulse.App.Diagnostics;

static class BrandingSmoke
{
    const uint WM_GETICON = 127;
    const int ICON_SMALL = 0, ICON_BIG = 1;
    [DllImport("user32")] static extern nint SendMessage(nint hwnd, uint msg, nint wparam, nint lparam);
    [DllImport("user32")] static extern bool EnumThreadWindows(uint thread, WindowVisitor visitor, nint arg);
    [DllImport("kernel32")] static extern uint GetCurrentThreadId();
    [DllImport("shell32")] static extern int Shell_NotifyIconGetRect(ref IconIdentifier item, out Rect rect);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct IconIdentifier { public uint Size; public nint Window; public uint Id; public Guid Guid; }
    [StructLayout(LayoutKind.Sequential)] struct Rect { public int Left, Top, Right, Bottom; }
    delegate bool WindowVisitor(nint hwnd, nint arg);

    internal static void VerifyWindow(MainWindow window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        // WM_GETICON returns 0 when no icon is set for that size, and a window without a native
        // handle also yields 0 here, so it fails.
        if (window.Icon is null || SendMessage(hwnd, WM_GETICON, ICON_BIG, 0) == 0 || SendMessage(hwnd, WM_GETICON, ICON_SMALL, 0) == 0)
            throw new InvalidOperationException("Window has no large or small native icon.");
        foreach (var name in new[] { "KeyPulse.ico", "KeyPulse.Paused.ico" })
        {
            using var stream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/Icons/" + name))!.Stream;
            // Widths are sorted, so frame order in the file does not matter, but a duplicate,
            // missing or extra size makes the comparison fail.
            var sizes = new IconBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames.Select(frame => frame.PixelWidth).Order();
            if (!sizes.SequenceEqual([16, 20, 24, 32, 40, 48, 64, 128, 256])) throw new InvalidDataException("Incomplete size set in " + name);
        }
    }

    internal static void VerifyTray(TrayService tray, bool paused)
    {
        if (!tray.MatchesBrandState(paused)) throw new InvalidOperationException("Unexpected tray state.");
        bool found = false;
        // Only top-level windows of the current thread are visited, so the tray's owner window
        // must belong to this thread.
        EnumThreadWindows(GetCurrentThreadId(), (hwnd, _) =>
        {
            var id = new IconIdentifier { Size = (uint)Marshal.SizeOf<IconIdentifier>(), Window = hwnd };
            // Ids 0 to 3 are tried per window, and a non-negative result with positive width and
            // height counts as found.
            for (uint candidate = 0; candidate < 4; candidate++)
            {
                id.Id = candidate;
                if (Shell_NotifyIconGetRect(ref id, out var rect) >= 0 && rect.Right > rect.Left && rect.Bottom > rect.Top)
                {
                    found = true;
                    // Returning false stops the enumeration after the first match.
                    return false;
                }
            }
            return true;
        }, 0);
        if (!found) throw new InvalidOperationException("Explorer did not return a notification icon rectangle.");
    }
}
