using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using KeyPulse.App.ViewModels;

namespace KeyPulse.App.Diagnostics;

/// <summary>
/// Sends real keystrokes into its own window through SendInput and checks what the hooks count
/// under each filter.
/// </summary>
static class NativeInputSmoke
{
    /// <summary>
    /// The union spans the larger of Keyboard and Mouse, so Marshal.SizeOf&lt;Input&gt; matches the
    /// size SendInput expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct Input { public uint Type; public Union Data; }
    [StructLayout(LayoutKind.Explicit)] struct Union { [FieldOffset(0)] public Keyboard Keyboard; [FieldOffset(0)] public Mouse Mouse; }
    [StructLayout(LayoutKind.Sequential)] struct Keyboard { public ushort Key; public ushort Scan; public uint Flags; public uint Time; public nuint Extra; }
    [StructLayout(LayoutKind.Sequential)] struct Mouse { public int X; public int Y; public uint Data; public uint Flags; public uint Time; public nuint Extra; }
    [DllImport("user32", SetLastError = true)] static extern uint SendInput(uint count, Input[] input, int size);
    [DllImport("user32")] static extern IntPtr GetForegroundWindow();

    public static async Task RunAsync(App app, ShellViewModel model, MainWindow main, string path)
    {
        var checks = new List<string>();
        var service = model.Activity;
        var window = new Window { Title = "KeyPulse · controlled input verification", Width = 620, Height = 240, Owner = main, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var box = new System.Windows.Controls.TextBox { Margin = new Thickness(20), TextWrapping = TextWrapping.Wrap };
        var panel = new System.Windows.Controls.StackPanel();
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "Controlled QA input only. Generated letters are discarded after verification.", Margin = new Thickness(20) });
        panel.Children.Add(box);
        window.Content = panel;
        var button = new System.Windows.Controls.Button { Content = "Run controlled input test", Margin = new Thickness(20, 0, 20, 10) }; panel.Children.Add(button);
        // Continuations run asynchronously, so the test does not run inline inside the Click
        // handler.
        var clicked = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        button.Click += (_, _) => clicked.TrySetResult();
        try
        {
            if (!service.Available) throw new InvalidOperationException(service.Error ?? "Collector unavailable");
            // No input is sent until the user clicks the button; after 90 seconds a
            // TimeoutException records a failure.
            window.Show(); await clicked.Task.WaitAsync(TimeSpan.FromSeconds(90)); window.Activate(); box.Focus(); await Task.Delay(200);
            // SendInput keystrokes are injected, so IgnoreInjected must be off and no app excluded
            // for the baseline count.
            var settings = model.Settings with { IsPaused = false, Options = model.Settings.Options with { IgnoreInjected = false, ExcludedApps = "" } };
            // The engine is cleared so that the total reflects only these 12 presses of A.
            service.Engine.Clear(); service.Configure(settings); SendKeys(window, 0x41, 12); await Task.Delay(350);
            var total = service.Engine.Snapshot().Sum(x => x.Totals.Keys);
            if (total != 12) throw new InvalidOperationException($"Expected 12 native hook presses; observed {total}");
            checks.Add("Native SendInput: 12 physical down/up pairs counted exactly once");
            // Each later phase starts from the baseline and changes one filter, so the count must
            // stay at 12.
            service.Configure(settings with { IsPaused = true }); SendKeys(window, 0x42, 6); await Task.Delay(200);
            if (service.Engine.Snapshot().Sum(x => x.Totals.Keys) != 12) throw new InvalidOperationException("Pause leaked native input");
            checks.Add("Native input rejected immediately while paused");
            service.Configure(settings with { Options = settings.Options with { IgnoreInjected = true } }); SendKeys(window, 0x43, 6); await Task.Delay(200);
            if (service.Engine.Snapshot().Sum(x => x.Totals.Keys) != 12) throw new InvalidOperationException("Injected-input filter failed");
            checks.Add("Injected-input exclusion verified through actual Windows hooks");
            // The keys go to this process's own window, so excluding its name must drop them.
            service.Configure(settings with { Options = settings.Options with { ExcludedApps = Process.GetCurrentProcess().ProcessName } }); SendKeys(window, 0x44, 6); await Task.Delay(200);
            if (service.Engine.Snapshot().Sum(x => x.Totals.Keys) != 12) throw new InvalidOperationException("Application exclusion failed");
            checks.Add("Executable exclusion verified through actual Windows hooks");
            await service.FlushAsync();
            // A second flush must not add anything, so the store still holds exactly 12.
            await service.FlushAsync();
            var today = DateOnly.FromDateTime(DateTime.Today);
            if ((await service.Store.ReadAsync(today, today)).Sum(x => x.Totals.Keys) != 12) throw new InvalidOperationException("Persisted native count mismatch");
            checks.Add("Native counts persisted without duplication across repeated flushes");
            var resultPath = Path.Combine(path, "native-input-results.json");
            var result = JsonSerializer.Serialize(new { success = true, checks, observedKeys = total }, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(resultPath, result);
        }
        catch (Exception exception)
        {
            await File.WriteAllTextAsync(Path.Combine(path, "native-input-results.json"), JsonSerializer.Serialize(new { success = false, checks, error = exception.ToString() }));
        }
        finally { service.Configure(model.Settings); window.Close(); app.ExitApplication(); }
    }

    static void SendKeys(Window window, ushort key, int count)
    {
        // Refuses to send unless the QA window is in the foreground, so keystrokes cannot reach
        // another application.
        if (GetForegroundWindow() != new System.Windows.Interop.WindowInteropHelper(window).Handle)
            throw new InvalidOperationException("QA window lost focus; no input sent.");
        var inputs = new Input[count * 2];
        for (int i = 0; i < count; i++)
        {
            // Type 1 is keyboard input; each press is a key-down followed by a key-up (flag
            // 0x0002).
            inputs[2 * i] = new Input { Type = 1, Data = new Union { Keyboard = new Keyboard { Key = key } } };
            inputs[2 * i + 1] = new Input { Type = 1, Data = new Union { Keyboard = new Keyboard { Key = key, Flags = 0x0002 } } };
        }
        // SendInput returns the number of events inserted; a lower count means input was blocked.
        if (SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>()) != inputs.Length)
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }
}
