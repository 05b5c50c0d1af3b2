using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using KeyPulse.App.ViewModels;
using KeyPulse.App.Views;

namespace KeyPulse.App;

/// <summary>
/// The shell window with its own frame: the hook removes the native non-client area and answers
/// WM_NCHITTEST itself, so the caption drags, the edges resize and the maximize button is the
/// shell's maximize target (Snap Layouts).
/// </summary>
public sealed class MainWindow : Window
{
    private const int WM_NCCALCSIZE = 0x0083, WM_NCHITTEST = 0x0084, WM_NCLBUTTONDOWN = 0x00A1, WM_NCLBUTTONUP = 0x00A2,
        WM_NCLBUTTONDBLCLK = 0x00A3, WM_LBUTTONUP = 0x0202;
    private const int HTCLIENT = 1, HTCAPTION = 2, HTMAXBUTTON = 9, HTLEFT = 10, HTRIGHT = 11, HTTOP = 12, HTTOPLEFT = 13,
        HTTOPRIGHT = 14, HTBOTTOM = 15, HTBOTTOMLEFT = 16, HTBOTTOMRIGHT = 17;
    private const uint MONITOR_DEFAULTTONEAREST = 2, SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10, SWP_FRAMECHANGED = 0x20;
    private const double ResizeBorder = 6;

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo { public int Size; public NativeRect Monitor, Work; public uint Flags; }

    [DllImport("user32")] private static extern nint MonitorFromWindow(nint window, uint flags);
    [DllImport("user32")] private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);
    [DllImport("user32")] private static extern bool IsZoomed(nint window);
    [DllImport("user32")] private static extern bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);

    private bool maximizePressed;
    private WindowState restoreState = WindowState.Normal;

    public MainWindow(ShellViewModel shell)
    {
        DataContext = shell;
        Title = "KeyPulse";
        Width = 1180;
        Height = 800;
        MinWidth = 900;
        MinHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Assets/Icons/KeyPulse.ico"));
        SetResourceReference(BackgroundProperty, "BackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        foreach (var (model, view) in new[] { (typeof(AnalyticsPageModel), typeof(AnalyticsView)), (typeof(ArcadePageModel), typeof(ArcadeView)), (typeof(SettingsViewModel), typeof(SettingsView)) })
            Resources.Add(new DataTemplateKey(model), new DataTemplate(model) { VisualTree = new FrameworkElementFactory(view) });

        var caption = AnalyticsView.Label("KeyPulse", 13, "MutedBrush");
        caption.Margin = new Thickness(16, 11, 0, 0);
        CaptionBar = new Border { Height = 40, Child = caption };
        MinButton = CaptionButton("\uE921", "Minimize");
        MaxButton = CaptionButton("\uE922", "Maximize");
        CloseButton = CaptionButton("\uE8BB", "Close");
        MinButton.Click += (_, _) => WindowState = WindowState.Minimized;
        MaxButton.Click += (_, _) => ToggleMaximize();
        CloseButton.Click += (_, _) => Close();
        var captionButtons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        captionButtons.Children.Add(MinButton);
        captionButtons.Children.Add(MaxButton);
        captionButtons.Children.Add(CloseButton);

        var scale = new ScaleTransform();
        BindingOperations.SetBinding(scale, ScaleTransform.ScaleXProperty, new Binding("Settings.Options.UiScale") { Source = shell });
        BindingOperations.SetBinding(scale, ScaleTransform.ScaleYProperty, new Binding("Settings.Options.UiScale") { Source = shell });
        var body = new Grid { LayoutTransform = scale };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
        body.ColumnDefinitions.Add(new ColumnDefinition());
        var sidebar = new Border { Child = new ScrollViewer { Content = Sidebar(), VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
        sidebar.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        body.Children.Add(sidebar);
        var page = new ContentControl { Margin = new Thickness(28, 8, 28, 28) };
        page.SetBinding(ContentControl.ContentProperty, nameof(ShellViewModel.CurrentPage));
        var content = new DockPanel();
        var notice = Bound(nameof(ShellViewModel.Notice), 12, "MutedBrush");
        notice.Margin = new Thickness(28, 14, 28, 6);
        DockPanel.SetDock(notice, Dock.Top);
        content.Children.Add(notice);
        content.Children.Add(new ScrollViewer { Content = page, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Grid.SetColumn(content, 1);
        body.Children.Add(content);

        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition());
        layout.Children.Add(CaptionBar);
        layout.Children.Add(captionButtons);
        Grid.SetRow(body, 1);
        layout.Children.Add(body);
        WindowLayout = layout;
        Content = layout;
    }

    public FrameworkElement CaptionBar { get; }
    public FrameworkElement WindowLayout { get; }
    public Button MinButton { get; }
    public Button MaxButton { get; }
    public Button CloseButton { get; }

    /// <summary>Shows the window again from the tray or the taskbar, in the state it had before.</summary>
    public void Restore()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = restoreState;
        Activate();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var handle = new WindowInteropHelper(this).Handle;
        HwndSource.FromHwnd(handle).AddHook(WndProc);
        // Asks for WM_NCCALCSIZE again now that the hook answers it.
        SetWindowPos(handle, 0, 0, 0, 0, 0, SWP_FRAMECHANGED | SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
    }

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        var maximized = WindowState == WindowState.Maximized;
        if (WindowState != WindowState.Minimized) restoreState = WindowState;
        MaxButton.Content = maximized ? "\uE923" : "\uE922";
        AutomationProperties.SetName(MaxButton, maximized ? "Restore" : "Maximize");
    }

    private nint WndProc(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        switch (message)
        {
            case WM_NCCALCSIZE:
                // The client area takes the whole window; a maximized window, whose frame hangs
                // off the monitor, gets the monitor's work area instead.
                var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
                if (IsZoomed(hwnd) && GetMonitorInfo(MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST), ref info))
                    Marshal.StructureToPtr(info.Work, lParam, false);
                handled = true;
                return 0;
            case WM_NCHITTEST:
                handled = true;
                return HitTest(ScreenPoint(lParam), IsZoomed(hwnd));
            case WM_NCLBUTTONDOWN when wParam == HTMAXBUTTON:
                maximizePressed = true;
                handled = true;
                return 0;
            case WM_NCLBUTTONUP or WM_LBUTTONUP when maximizePressed:
                maximizePressed = false;
                handled = true;
                // WM_LBUTTONUP carries client coordinates in device pixels.
                if (message == WM_NCLBUTTONUP ? wParam == HTMAXBUTTON
                    : Inside(MaxButton, TranslatePoint(HwndSource.FromHwnd(hwnd).CompositionTarget.TransformFromDevice.Transform(ScreenPoint(lParam)), MaxButton)))
                    ToggleMaximize();
                return 0;
            case WM_NCLBUTTONDBLCLK when wParam == HTCAPTION:
                handled = true;
                ToggleMaximize();
                return 0;
        }
        return 0;
    }

    private int HitTest(Point screen, bool maximized)
    {
        var point = PointFromScreen(screen);
        if (!maximized)
        {
            var left = point.X < ResizeBorder;
            var right = point.X >= ActualWidth - ResizeBorder;
            var top = point.Y < ResizeBorder;
            var bottom = point.Y >= ActualHeight - ResizeBorder;
            if (top) return left ? HTTOPLEFT : right ? HTTOPRIGHT : HTTOP;
            if (bottom) return left ? HTBOTTOMLEFT : right ? HTBOTTOMRIGHT : HTBOTTOM;
            if (left) return HTLEFT;
            if (right) return HTRIGHT;
        }
        if (Inside(MaxButton, MaxButton.PointFromScreen(screen))) return HTMAXBUTTON;
        if (Inside(MinButton, MinButton.PointFromScreen(screen)) || Inside(CloseButton, CloseButton.PointFromScreen(screen))) return HTCLIENT;
        return Inside(CaptionBar, CaptionBar.PointFromScreen(screen)) ? HTCAPTION : HTCLIENT;
    }

    private static bool Inside(FrameworkElement element, Point point)
        => point.X >= 0 && point.Y >= 0 && point.X < element.ActualWidth && point.Y < element.ActualHeight;

    private static Point ScreenPoint(nint lParam) => new((short)(lParam & 0xFFFF), (short)((lParam >> 16) & 0xFFFF));

    private void ToggleMaximize() => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    private StackPanel Sidebar()
    {
        var panel = new StackPanel { Margin = new Thickness(14, 10, 14, 14) };
        var navigation = new ListBox { Background = Brushes.Transparent, BorderThickness = new Thickness(0), Margin = new Thickness(0, 0, 0, 18) };
        navigation.SetResourceReference(ForegroundProperty, "TextBrush");
        navigation.SetBinding(ItemsControl.ItemsSourceProperty, nameof(ShellViewModel.Navigation));
        navigation.SetBinding(Selector.SelectedItemProperty, new Binding(nameof(ShellViewModel.Selected)) { Mode = BindingMode.TwoWay });
        var row = new FrameworkElementFactory(typeof(StackPanel));
        row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        row.SetValue(MarginProperty, new Thickness(4, 6, 4, 6));
        var glyph = new FrameworkElementFactory(typeof(TextBlock));
        glyph.SetBinding(TextBlock.TextProperty, new Binding(nameof(NavigationItem.Glyph)));
        glyph.SetValue(TextBlock.FontFamilyProperty, new FontFamily("Segoe MDL2 Assets"));
        glyph.SetValue(WidthProperty, 30.0);
        glyph.SetValue(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center);
        var title = new FrameworkElementFactory(typeof(TextBlock));
        title.SetBinding(TextBlock.TextProperty, new Binding(nameof(NavigationItem.Title)));
        title.SetValue(TextBlock.FontSizeProperty, 14.0);
        row.AppendChild(glyph);
        row.AppendChild(title);
        navigation.ItemTemplate = new DataTemplate(typeof(NavigationItem)) { VisualTree = row };
        panel.Children.Add(navigation);

        panel.Children.Add(AnalyticsView.Label("TODAY", 11, "AccentBrush"));
        panel.Children.Add(Bound("Dashboard.DateLabel", 12, "MutedBrush"));
        foreach (var (name, path) in new[] { ("keys", "Dashboard.Keys"), ("clicks", "Dashboard.Clicks"), ("px travelled", "Dashboard.Distance") })
        {
            var figure = Bound(path, 20, "TextBrush");
            figure.Margin = new Thickness(0);
            panel.Children.Add(figure);
            panel.Children.Add(AnalyticsView.Label(name, 11, "MutedBrush"));
        }
        var status = Bound(nameof(ShellViewModel.Status), 12, "MutedBrush");
        status.Margin = new Thickness(0, 8, 0, 10);
        panel.Children.Add(status);
        var pause = new Button { Margin = new Thickness(0, 0, 0, 8), Padding = new Thickness(8, 5, 8, 5) };
        pause.SetBinding(ContentControl.ContentProperty, nameof(ShellViewModel.PauseLabel));
        pause.SetBinding(Button.CommandProperty, nameof(ShellViewModel.PauseCommand));
        panel.Children.Add(pause);
        var refresh = new Button { Content = "Refresh", Padding = new Thickness(8, 5, 8, 5) };
        refresh.SetBinding(Button.CommandProperty, nameof(ShellViewModel.RefreshCommand));
        panel.Children.Add(refresh);
        return panel;
    }

    private static TextBlock Bound(string path, double size, string brush)
    {
        var text = AnalyticsView.Label("", size, brush);
        text.SetBinding(TextBlock.TextProperty, path);
        return text;
    }

    private static Button CaptionButton(string glyph, string name)
    {
        var face = new FrameworkElementFactory(typeof(Border));
        face.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        face.AppendChild(presenter);
        var button = new Button
        {
            Content = glyph,
            Width = 46,
            Height = 40,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 10,
            Background = Brushes.Transparent,
            Template = new ControlTemplate(typeof(Button)) { VisualTree = face }
        };
        button.SetResourceReference(ForegroundProperty, "TextBrush");
        AutomationProperties.SetName(button, name);
        return button;
    }
}
