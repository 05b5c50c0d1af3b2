/*
 * Hosts the arcade page, builds its controls in code and runs one game engine at a time, either
 * aim or invaders. A DispatcherTimer advances that engine using Stopwatch deltas, while mouse and
 * text input go straight to the engine and the GameSurface is invalidated to redraw. Start creates
 * the engine, OnTick advances it and calls Finish when it reports done, and Finish clears every
 * engine reference before awaiting the save and the history read. Pausing stops the timer and the
 * clock together, so paused time never reaches the engine, and losing window focus pauses a run.
 * ArcadeSound builds two short tones in memory and plays one per hit or miss.
 */
using System.Diagnostics;
using System.IO;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using KeyPulse.App.ViewModels;
using KeyPulse.Core.Arcade;
using KeyPulse.Core.Statistics;

namespace KeyPulse.App.Views;
/// <summary>
/// Owns one SoundPlayer per outcome, each reading a MemoryStream it also owns; Play stays silent
/// until Configure has created both players.
/// </summary>
public sealed class ArcadeSound : IDisposable
{
    SoundPlayer? hit, miss;
    MemoryStream? hitStream, missStream;
    public void Configure(bool enabled, double volume)
    {
        // Disposing first releases the previous run's players and streams; sound off or a volume
        // of zero leaves both null, so Play does nothing.
        Dispose();
        if (!enabled || volume <= 0) return;
        hitStream = Tone(880, volume);
        missStream = Tone(190, volume);
        hit = new(hitStream);
        miss = new(missStream);
        // Load reads each stream synchronously now, so the first Play does not have to load it.
        hit.Load();
        miss.Load();
    }
    public void Play(bool success)
    {
        if (success) hit?.Play(); else miss?.Play();
    }
    /// <summary>
    /// Writes a mono 16-bit PCM WAV at 22050 Hz: 882 samples last 0.04 s and take 1764 bytes, the
    /// byte rate is 22050 × 2 = 44100, and the RIFF size 36 + 1764 counts everything after that
    /// field.
    /// </summary>
    static MemoryStream Tone(double frequency, double volume)
    {
        var memory = new MemoryStream();
        // leaveOpen is true so the MemoryStream stays usable after the writer is disposed.
        using (var writer = new BinaryWriter(memory, System.Text.Encoding.ASCII, true))
        {
            writer.Write("RIFF"u8);
            writer.Write(36 + 1764);
            writer.Write("WAVEfmt "u8);
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(22050);
            writer.Write(44100);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write("data"u8);
            writer.Write(1764);
            for (var i = 0; i < 882; i++)
            {
                // The envelope falls linearly from 1 toward 0, so the tone fades out; sample 441
                // plays at half amplitude.
                var envelope = 1 - i / 882.0;
                // The peak is 35% of full scale times the clamped volume; at volume 0.5 and
                // envelope 1 that is about 5734.
                writer.Write((short)(Math.Sin(2 * Math.PI * frequency * i / 22050) * 32767 * 0.35 * Math.Clamp(volume, 0, 1) * envelope));
            }
        }
        // Rewinds so the player reads from the RIFF header.
        memory.Position = 0;
        return memory;
    }
    public void Dispose()
    {
        // Players stop and are disposed before the streams they read; nulling the fields lets
        // Dispose run repeatedly and leaves Play silent.
        hit?.Stop();
        miss?.Stop();
        hit?.Dispose();
        miss?.Dispose();
        hitStream?.Dispose();
        missStream?.Dispose();
        hit = miss = null;
        hitStream = missStream = null;
    }
}
public sealed class ArcadeView : UserControl
{
    readonly StackPanel root = new();
    /// <summary>
    /// Index 0 means Aim Frenzy; Start and SelectionChanged test the index, not the text.
    /// </summary>
    readonly ComboBox game = new() { ItemsSource = new[] { "Aim Frenzy", "Keyboard Invaders" }, SelectedIndex = 0, Width = 190 };
    readonly ComboBox mode = new() { ItemsSource = AimEngine.Modes, SelectedIndex = 0, Width = 200 };
    /// <summary>
    /// Start casts this index straight to Difficulty, so the list order follows the enum's
    /// declaration order; index 1 selects its second value.
    /// </summary>
    readonly ComboBox difficulty = new() { ItemsSource = Enum.GetNames<Difficulty>(), SelectedIndex = 1, Width = 150 };
    readonly TextBlock status = AnalyticsView.Label("Choose a mode and start a run.", 16);
    readonly StackPanel results = new();
    readonly GameSurface surface = new();
    /// <summary>
    /// 16 ms gives about 60 ticks per second; Start may switch this to 33 ms.
    /// </summary>
    readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(16) };
    readonly Stopwatch clock = new();
    readonly ArcadeSound sound = new();
    /// <summary>
    /// Clock seconds at the last tick; Start and resume reset it so the next delta does not include
    /// a gap.
    /// </summary>
    double previous;
    /// <summary>
    /// finishing blocks re-entry into Finish and blocks Start while a result is being saved.
    /// </summary>
    bool paused, finishing;
    AimEngine? aim;
    InvadersEngine? invaders;
    Window? owner;
    ArcadePageModel? page;
    readonly Button start = new() { Content = "Start run", Margin = new Thickness(0, 0, 10, 0) };
    readonly Button pause = new() { Content = "Pause / resume", Margin = new Thickness(0, 0, 10, 0) };
    public ArcadeView()
    {
        Content = root;
        Focusable = true;
        root.Children.Add(AnalyticsView.Label("PRACTICE WITH PURPOSE", 11, "AccentBrush"));
        root.Children.Add(AnalyticsView.Label("Input Arcade", 30));
        root.Children.Add(AnalyticsView.Label("Aim: click targets. Invaders: type the displayed characters; words lock after their first correct letter. Mistakes do not erase progress. Esc pauses. Leaving the window pauses the run.", 12, "MutedBrush"));
        var controls = new WrapPanel();
        foreach (var control in new ComboBox[] { game, mode, difficulty })
        {
            control.Margin = new Thickness(0, 0, 10, 12);
            controls.Children.Add(control);
        }
        root.Children.Add(controls);
        var actions = new WrapPanel { Margin = new Thickness(0, 0, 0, 14) };
        actions.Children.Add(start);
        actions.Children.Add(pause);
        var end = new Button { Content = "End run" };
        actions.Children.Add(end);
        root.Children.Add(actions);
        root.Children.Add(status);
        root.Children.Add(surface);
        root.Children.Add(results);
        start.Click += (_, _) => Start();
        pause.Click += (_, _) => TogglePause();
        end.Click += async (_, _) => await Finish(false);
        // Swapping the game swaps the mode list and selects its first mode, so the mode name
        // always belongs to the chosen engine.
        game.SelectionChanged += (_, _) => { mode.ItemsSource = game.SelectedIndex == 0 ? AimEngine.Modes : InvadersEngine.Modes; mode.SelectedIndex = 0; };
        timer.Tick += OnTick;
        // The pointer is converted to game coordinates through GamePoint before the aim engine
        // sees it.
        surface.MouseMove += (_, e) => { if (aim is not null && !paused) { var p = surface.GamePoint(e.GetPosition(surface)); aim.Pointer(p.X, p.Y); } };
        surface.MouseLeftButtonDown += (_, e) =>
        {
            surface.Focus();
            if (aim is not null && !paused)
            {
                var point = surface.GamePoint(e.GetPosition(surface));
                // The bool returned by Click chooses the hit or the miss tone.
                sound.Play(aim.Click(point.X, point.Y));
                surface.InvalidateVisual();
            }
            e.Handled = true;
        };
        PreviewKeyDown += OnKey;
        PreviewTextInput += OnText;
        // Until the DataContext is an ArcadePageModel, page stays null and Start returns at once.
        DataContextChanged += (_, _) => page = DataContext as ArcadePageModel;
        Loaded += (_, _) => { owner = Window.GetWindow(this); if (owner is not null) owner.Deactivated += Deactivated; };
        LayoutUpdated += (_, _) => FitPlayfield();
        // Unloading ends any active run as incomplete, which still saves it, then releases the
        // sound players and clears the arcade flag.
        Unloaded += async (_, _) => { timer.Stop(); clock.Stop(); if (owner is not null) owner.Deactivated -= Deactivated; await Finish(false); sound.Dispose(); page?.Shell.Activity?.Engine.SetArcade(false); };
    }
    /// <summary>
    /// Deactivation only pauses a running, unpaused game; it never resumes one.
    /// </summary>
    void Deactivated(object? sender, EventArgs e) { if ((aim is not null || invaders is not null) && !paused) TogglePause(); }
    /// <summary>
    /// Sizes the playfield to fill the enclosing ScrollViewer below the controls above it; with an
    /// 800 viewport and 300 of chrome the height is 800 − 300 − 14 = 486, clamped to 140–600.
    /// </summary>
    void FitPlayfield()
    {
        if (surface.Visibility != Visibility.Visible) return;
        DependencyObject? parent = this;
        while (parent is not null && parent is not ScrollViewer) parent = VisualTreeHelper.GetParent(parent);
        if (parent is not ScrollViewer viewer || viewer.ViewportHeight <= 0) return;
        // Chrome is the summed desired height of the root children placed before the surface.
        var chrome = root.Children.Cast<FrameworkElement>().TakeWhile(x => x != surface).Sum(x => x.DesiredSize.Height);
        var height = Math.Clamp(viewer.ViewportHeight - chrome - 14, 140, 600);
        // The one-pixel tolerance avoids setting Height on every LayoutUpdated, since each set
        // would trigger another layout pass.
        if (Math.Abs(surface.Height - height) > 1) surface.Height = height;
    }
    async void Start()
    {
        // Only one run at a time; the start button stays disabled until Finish or a failed start
        // enables it again.
        if (page is null || aim is not null || invaders is not null || finishing) return;
        start.IsEnabled = false;
        try
        {
        var options = page.Shell.Settings.Options;
        // Finish compares these rules when it looks up personal bests.
        var rules = new GameOptions(options.GameSeconds, options.TargetRadius, options.DifficultyScale, options.MovementPattern);
        sound.Configure(options.Sound, options.Volume);
        if (game.SelectedIndex == 0) aim = new AimEngine(mode.SelectedItem?.ToString() ?? "Classic", (Difficulty)difficulty.SelectedIndex, rules);
        else
        {
            // Adds up the weakness counts of single-character keys over the first 30 Invaders
            // results the store returns; 'q' at 2 in one game and 3 in another gives 5.
            var weak = new Dictionary<char, int>();
            if (page.Shell.Activity is not null)
                foreach (var past in (await page.Shell.Activity.Store.GamesAsync()).Where(x => x.Game == "Keyboard Invaders").Take(30))
                    foreach (var key in past.WeakKeys)
                        if (key.Key.Length == 1) weak[key.Key[0]] = weak.GetValueOrDefault(key.Key[0]) + key.Value;
            // Reading settings or history yielded control. If the view was
            // unloaded by then, do not resurrect its game engines.
            if (!IsLoaded) { start.IsEnabled = true; return; }
            invaders = new InvadersEngine(mode.SelectedItem?.ToString() ?? "Classic", (Difficulty)difficulty.SelectedIndex, rules, null, weak);
        }
        // The surface receives both engine fields, and one of them is null.
        surface.Visibility = Visibility.Visible;
        surface.Aim = aim;
        surface.Invaders = invaders;
        surface.Color = options.GameColor;
        surface.Paused = false;
        paused = false;
        results.Children.Clear();
        // previous is zeroed together with the clock restart, so the first delta is measured from
        // the start of the run.
        previous = 0;
        clock.Restart();
        // Reduced motion roughly halves the tick rate; the engine still advances by measured clock
        // time.
        timer.Interval = TimeSpan.FromMilliseconds(page.Shell.Settings.ReducedMotion ? 33 : 16);
        timer.Start();
        // The arcade flag is true only while a run is active and unpaused; TogglePause and Finish
        // keep it in step.
        page.Shell.Activity?.Engine.SetArcade(true);
        mode.IsEnabled = difficulty.IsEnabled = game.IsEnabled = false;
        surface.Focus();
        surface.InvalidateVisual();
        }
        catch (Exception ex) { start.IsEnabled = true; status.Text = "Could not start: " + ex.Message; }
    }
    void TogglePause()
    {
        if (aim is null && invaders is null) return;
        // On resume, previous is set to the current clock value so the first tick after a pause
        // does not see the paused interval.
        paused = !paused;
        page?.Shell.Activity?.Engine.SetArcade(!paused);
        if (paused)
        {
            timer.Stop();
            clock.Stop();
            status.Text = "Paused · press the pause key or Resume to continue";
        }
        else
        {
            clock.Start();
            previous = clock.Elapsed.TotalSeconds;
            timer.Start();
            surface.Focus();
        }
        surface.Paused = paused;
        surface.InvalidateVisual();
    }
    void OnKey(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // The configured pause key is matched against the Key enum name, ignoring case; Escape
        // always pauses as well.
        var pauseName = page?.Shell.Settings.Options.PauseKey ?? "Escape";
        if (e.Key.ToString().Equals(pauseName, StringComparison.OrdinalIgnoreCase) || e.Key is System.Windows.Input.Key.Escape)
        { TogglePause(); e.Handled = true; return; }
        // During Invaders, auto-repeated key-downs are marked handled, so a held key is not
        // processed further.
        if (invaders is not null && e.IsRepeat) e.Handled = true;
    }
    void OnText(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        // Use TextInput, not KeyDown: symbols arrive as text.
        if (invaders is null || paused) return;
        // Each character in the composition is typed separately and plays its own tone.
        foreach (var c in e.Text) sound.Play(invaders.Type(c));
        e.Handled = true;
        surface.InvalidateVisual();
    }
    async void OnTick(object? sender, EventArgs e)
    {
        if ((aim is null && invaders is null) || paused) return;
        var now = clock.Elapsed.TotalSeconds;
        // The delta is capped at 0.1 s, so after a 0.5 s dispatcher stall the engine advances only
        // 0.1 s.
        var delta = Math.Min(.1, now - previous);
        previous = now;
        if (aim is not null)
        {
            aim.Tick(delta);
            status.Text = $"{aim.Remaining:F1}s  ·  {aim.Score:N0} points  ·  {aim.Hits} hits  ·  {aim.Misses} misses  ·  {aim.Accuracy:F1}% accuracy";
        }
        if (invaders is not null)
        {
            invaders.Tick(delta);
            status.Text = $"{invaders.Remaining:F1}s · Wave {invaders.Wave} · {invaders.Lives} lives · {invaders.Score:N0} points · {invaders.Accuracy:F1}% accuracy · {invaders.Correct} correct characters";
        }
        surface.InvalidateVisual();
        // A run the engine reports as finished counts as completed.
        if (aim?.Finished == true || invaders?.Finished == true) await Finish(true);
    }
    async Task Finish(bool completed)
    {
        if ((aim is null && invaders is null) || finishing) return;
        finishing = true;
        timer.Stop();
        clock.Stop();
        // The guard ensures exactly one engine is non-null here, so the result is read before the
        // references are cleared.
        var result = aim?.Result(completed) ?? invaders!.Result(completed);
        // These are cleared before any await, so ticks, input and repeated Finish calls during the
        // save find no engine.
        aim = null;
        invaders = null;
        surface.Aim = null;
        surface.Invaders = null;
        surface.Paused = false;
        page?.Shell.Activity?.Engine.SetArcade(false);
        surface.Visibility = Visibility.Collapsed;
        start.IsEnabled = true;
        mode.IsEnabled = difficulty.IsEnabled = game.IsEnabled = true;
        try
        {
            // The result is saved first, so the personal-best query below includes this run.
            if (page?.Shell.Activity is not null) await page.Shell.Activity.Store.SaveGameAsync(result);
            results.Children.Clear();
            results.Children.Add(AnalyticsView.Card(AnalyticsView.Label(Report(result), 17)));
            status.Text = result.Completed ? "Run complete · saved locally" : "Run ended early · saved, excluded from personal bests";
            if (page?.Shell.Activity is not null)
            {
                // Bests count only completed runs with the same game, mode, difficulty and rules;
                // DefaultIfEmpty makes the best 0 when none match, and the first eight returned
                // are shown in reverse order.
                var same = (await page.Shell.Activity.Store.GamesAsync()).Where(x => x.Completed && x.Game == result.Game && x.Mode == result.Mode && x.Difficulty == result.Difficulty && x.Rules == result.Rules).ToArray();
                results.Children.Add(AnalyticsView.Label($"Personal best for these rules: {same.Select(x => x.Score).DefaultIfEmpty().Max():N0} points\nRecent scores: {string.Join(" → ", same.Take(8).Reverse().Select(x => x.Score))}", 14, "AccentBrush"));
            }
        }
        catch (Exception ex)
        {
            // A failed save still shows the report, in smaller text.
            status.Text = "Result could not be saved: " + ex.Message;
            results.Children.Add(AnalyticsView.Label(Report(result), 14));
        }
        finally { finishing = false; surface.InvalidateVisual(); }
    }
    /// <summary>
    /// For aim runs, targets per minute is Correct × 60 / Seconds, so 45 hits in 30 s gives 90.0
    /// and zero seconds gives 0; invaders reports list the five keys with the highest weakness
    /// counts as the practice focus.
    /// </summary>
    public static string Report(GameResult r)
    {
        if (r.Game == "Aim Frenzy")
            return $"{r.Game} · {r.Mode} · {r.Difficulty}\n{r.Score:N0} points · {r.Accuracy:F1}% click accuracy\n{r.Correct} hits · {r.Errors} missed clicks · {r.Escaped} expired targets\nMean reaction {r.ReactionMeanMs:F0} ms · fastest {r.ReactionBestMs:F0} ms\n{(r.Seconds > 0 ? r.Correct * 60 / r.Seconds : 0):F1} targets/minute · movement efficiency {r.Efficiency:P1}\nBest streak {r.Streak} · {r.Seconds:F1} seconds\nRules: {r.Rules}";
        // CPM is the stable throughput measure; WPM is reported only
        // where the mode actually completes multi-character words.
        return $"{r.Game} · {r.Mode} · {r.Difficulty}\n{r.Score:N0} points · {r.Accuracy:F1}% typing accuracy\n{r.Correct} correct characters · {r.Errors} incorrect presses · {r.Escaped} escaped targets\n{r.Cpm:F1} CPM · {(r.Mode == "Word Invaders" ? $"{r.Wpm:F1} completed words/min" : "WPM not applicable to single-character modes")}\nMean reaction {r.ReactionMeanMs:F0} ms · fastest {r.ReactionBestMs:F0} ms\nLongest streak {r.Streak} · wave {r.Wave} · survived {r.Seconds:F1}s\nPractice focus: {string.Join(", ", r.WeakKeys.OrderByDescending(x => x.Value).Take(5).Select(x => $"{x.Key} ({x.Value})"))}\nRules: {r.Rules}";
    }
}
