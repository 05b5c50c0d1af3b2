using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using KeyPulse.App.Mvvm;
using KeyPulse.App.TrayIntegration;
using KeyPulse.App.ViewModels;

namespace KeyPulse.App.Diagnostics;

/// <summary>
/// End-to-end UI smoke run that writes smoke-results.json and exits with code 2 on any failure.
/// </summary>
static class FoundationSmoke
{
    public static async Task RunAsync(App app, ShellViewModel model, MainWindow window, TrayService tray, string path)
    {
        var checks = new List<string>();
        var timings = new Dictionary<string, double>();
        using var bindingOutput = new StringWriter();
        using var bindingListener = new TextWriterTraceListener(bindingOutput);
        // Binding errors are collected into a string and checked near the end.
        PresentationTraceSources.DataBindingSource.Listeners.Add(bindingListener);
        PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Error;
        try
        {
            // Waits for ApplicationIdle so that the first layout and bindings finish before
            // hit-testing.
            await window.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            await ChromeSmoke.RunAsync(window, checks);
            BrandingSmoke.VerifyWindow(window);
            checks.Add("Native window icon and embedded branding frames loaded");
            BrandingSmoke.VerifyTray(tray, model.Settings.IsPaused);
            if (model.Activity is not null)
            {
                var engine = model.Activity.Engine;
                // Unpauses only for the fixture; the user's settings are applied again once the
                // events are recorded.
                engine.Configure(model.Settings with { IsPaused = false });
                var observed = DateTime.Now;
                // Letter n (A is 1) gets 2n presses, so the total is 2 × 351 = 702 keys.
                for (int key = 'A'; key <= 'Z'; key++)
                    for (int count = 0; count < (key - 'A' + 1) * 2; count++)
                    {
                        engine.Key(key, true, count, observed);
                        engine.Key(key, false, count + .1, observed);
                    }
                var one = new Core.Statistics.DisplayArea("QA left display", -1920, 0, 1920, 1080);
                var two = new Core.Statistics.DisplayArea("QA right display", 0, 0, 2560, 1440);
                // Even clicks land on the left display (x from -1200 to -606) and odd clicks on
                // the right (x from 402 to 798).
                for (int click = 0; click < 200; click++)
                    engine.Click(click % 2, click % 2 == 0 ? -1200 + click * 3 : 400 + click * 2, 250 + click, 100 + click, observed, click % 2 == 0 ? one : two, .5, 8, 8);
                engine.Configure(model.Settings);
                await model.Activity.FlushAsync();
                checks.Add("Synthetic aggregate fixture: keyboard and two display heatmaps");
                var today = DateOnly.FromDateTime(observed);
                // Reading twice must give the same totals, so live and persisted data are neither
                // lost nor added together twice.
                for (int read = 0; read < 2; read++)
                {
                    var snapshots = await model.Activity.ReadAsync(today, today);
                    if (snapshots.Sum(row => row.Totals.Keys) != 702 || snapshots.Sum(row => row.Totals.Clicks) != 200)
                        throw new InvalidOperationException("Live and persisted snapshots were lost or counted twice.");
                }
                checks.Add("Repeated dashboard reads preserve exactly 702 keys and 200 clicks after flush");
            }
            foreach (var item in model.Navigation)
            {
                var timer = Stopwatch.StartNew();
                model.Selected = item;
                window.UpdateLayout();
                await Task.Delay(100);
                timer.Stop();
                // The timing includes the fixed 100 ms delay.
                timings[item.Title] = timer.Elapsed.TotalMilliseconds;
                if (model.CurrentPage != item.Page) throw new InvalidOperationException("Navigation failed: " + item.Title);
                checks.Add("Navigation: " + item.Title);
                // Titles become file names, for example "Input Arcade" becomes input-arcade.png.
                if (item.Title is "Keyboard" or "Heatmaps" or "Input Arcade")
                    Capture(window, Path.Combine(path, item.Title.Replace(" ", "-").ToLowerInvariant() + ".png"));
            }

            model.Preferences.Theme = "Light";
            model.Preferences.Accent = "Blue";
            // Execute waits for the async save to finish before the persisted settings are
            // checked.
            await Execute(model.Preferences.SaveCommand);
            if (model.Settings.Theme != "Light") throw new InvalidOperationException("Settings save failed.");
            checks.Add("Light theme and accent persisted");
            window.Width = 900;
            window.Height = 640;
            window.UpdateLayout();
            Capture(window, Path.Combine(path, "settings-minimum-size.png"));
            checks.Add("Minimum window size layout rendered");
            window.Width = 1180;
            window.Height = 800;
            model.Selected = model.Navigation[0];
            window.UpdateLayout();
            await Task.Delay(150);
            Capture(window, Path.Combine(path, "light.png"));

            model.Preferences.Theme = "Dark";
            model.Preferences.Accent = "Mint";
            await Execute(model.Preferences.SaveCommand);
            // The tray is checked in the toggled state here, and the second toggle restores the
            // original state.
            var paused = model.Settings.IsPaused;
            await model.TogglePauseAsync();
            BrandingSmoke.VerifyTray(tray, model.Settings.IsPaused);
            checks.Add("Shell notification icon registered in both states with matching asset, tooltip and menu label");
            if (model.Settings.IsPaused == paused) throw new InvalidOperationException("Pause toggle failed.");
            await model.TogglePauseAsync();
            checks.Add("Pause/resume round trip");

            var keyboard = model.Settings.KeyboardEnabled;
            await model.ToggleModuleAsync("Keyboard");
            if (model.Settings.KeyboardEnabled == keyboard) throw new InvalidOperationException("Module toggle failed.");
            await model.ToggleModuleAsync("Keyboard");
            checks.Add("Tray module command round trip");

            // With close-to-tray on, Close must only hide the window.
            window.CloseButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Task.Delay(100);
            if (window.IsVisible) throw new InvalidOperationException("Close-to-tray did not hide window.");
            window.Restore();
            if (!window.IsVisible) throw new InvalidOperationException("Restore did not show window.");
            checks.Add("Close-to-tray and restore");
            window.UpdateLayout();
            Capture(window, Path.Combine(path, "dashboard.png"));
            checks.Add("WPF render captured");
            // The listener must be flushed before its StringWriter is read.
            bindingListener.Flush();
            if (!string.IsNullOrWhiteSpace(bindingOutput.ToString()))
                throw new InvalidOperationException("WPF binding errors: " + bindingOutput);
            checks.Add("No WPF binding errors during smoke checks");

            // Close-to-tray is turned off so that the final Close click exits the process.
            model.Preferences.CloseToTray = false;
            await Execute(model.Preferences.SaveCommand);
            if (model.Settings.CloseToTray) throw new InvalidOperationException("Exit-on-close setting did not save.");
            checks.Add("Exit-on-close configured; runner verifies process exit");
            var resultPath = Path.Combine(path, "smoke-results.json");
            var results = JsonSerializer.Serialize(new { success = true, checks, timings }, new JsonSerializerOptions { WriteIndented = true });
            // Results are written before the closing click because the process may end right after
            // it.
            await File.WriteAllTextAsync(resultPath, results);
            window.CloseButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }
        catch (Exception exception)
        {
            // checks holds only the steps that passed before the exception.
            await File.WriteAllTextAsync(Path.Combine(path, "smoke-results.json"), JsonSerializer.Serialize(new { success = false, checks, error = exception.ToString() }));
            app.Shutdown(2);
        }
        finally
        {
            // Runs before the using declarations dispose the listener, so no disposed listener
            // stays attached.
            PresentationTraceSources.DataBindingSource.Listeners.Remove(bindingListener);
        }
    }

    static async Task Execute(AsyncCommand command)
    {
        // Relies on CanExecute being false while the command runs; the method returns only once it
        // becomes true again.
        command.Execute(null);
        while (!command.CanExecute(null)) await Task.Delay(20);
    }

    static void Capture(MainWindow window, string path)
    {
        // At 96 DPI the pixel size equals the size in DIPs, with fractions truncated.
        var bitmap = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(window);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
}
