using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace KeyPulse.App.Diagnostics;

internal static class PerformanceProbe {
    public static long KeyboardCallbacks;
    public static long MouseCallbacks;
    public static long ChartRenders;
    public static long AnalyticsQueries;
    public static long WidthChanges;
    public static bool Enabled { get; set; }
    public static async Task RunAsync(App app, MainWindow window, string path) {
        var samples = new List<object>();
        window.Activate();
        await File.WriteAllTextAsync(Path.Combine(path, "profile-progress.txt"), "Warming up visible window");
        await Task.Delay(15000);
        foreach (bool minimized in new[] { false, true }) {
            window.WindowState = minimized ? WindowState.Minimized : WindowState.Normal;
            // Let the state change settle before measuring.
            await Task.Delay(2000);
            await File.WriteAllTextAsync(Path.Combine(path, "profile-progress.txt"), minimized ? "Measuring minimized" : "Measuring visible");
            // Snapshot the counters so the sample records only events raised during this 30-second
            // window.
            long k = KeyboardCallbacks, m = MouseCallbacks, c = ChartRenders, q = AnalyticsQueries, w = WidthChanges;
            using var process = Process.GetCurrentProcess();
            process.Refresh();
            double cpu = process.TotalProcessorTime.TotalMilliseconds;
            var sw = Stopwatch.StartNew();
            await Task.Delay(30000);
            // Refresh drops cached process data, so the memory figures reflect the end of the
            // window.
            process.Refresh();
            double elapsed = sw.Elapsed.TotalSeconds, used = process.TotalProcessorTime.TotalMilliseconds - cpu;
            // CpuPercent is milliseconds per second divided by 10, which gives percent of one core
            // and is not scaled by core count. For example, 300 ms over 30 s gives 1.0.
            samples.Add(new {
                State = minimized ? "Minimized" : "Visible",
                ElapsedSeconds = elapsed,
                CpuMilliseconds = used,
                CpuPercent = used / elapsed / 10.0,
                WorkingSetMb = process.WorkingSet64 / 1024.0 / 1024.0,
                PrivateMemoryMb = process.PrivateMemorySize64 / 1024.0 / 1024.0,
                KeyboardCallbacks = KeyboardCallbacks - k,
                MouseCallbacks = MouseCallbacks - m,
                ChartRenders = ChartRenders - c,
                AnalyticsQueries = AnalyticsQueries - q,
                WidthChanges = WidthChanges - w
            });
            // The whole file is rewritten after each phase, so the visible results survive if the
            // minimized phase never finishes.
            string file = Path.Combine(path, "profile-results.json");
            string json = System.Text.Json.JsonSerializer.Serialize(samples, new System.Text.Json.JsonSerializerOptions {
                WriteIndented = true
            });
            await File.WriteAllTextAsync(file, json);
        }
        await File.WriteAllTextAsync(Path.Combine(path, "profile-progress.txt"), "Complete");
        app.ExitApplication();
    }
}
