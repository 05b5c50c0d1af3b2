using KeyPulse.Core.Settings;
using KeyPulse.Infrastructure.SettingsManager;

namespace KeyPulse.Tests;

public sealed class SettingsTests
{
    [Fact]
    public async Task SaveThenLoadReturnsTheSameValues()
    {
        using var folder = new TemporaryFolder();
        var path = folder.File("settings.json");
        var settings = new AppSettings
        {
            Theme = "Light",
            Accent = "#112233",
            IsPaused = true,
            RefreshSeconds = 10,
            RetentionDays = 90,
            Options = new UserOptions { Profile = "Work", HoldDurations = true, Intensity = .5, DashboardLayout = "Keys:2" }
        };

        await new JsonSettingsStore(path).SaveAsync(settings);
        // The second save has a file to back up, which creates the .bak.
        await new JsonSettingsStore(path).SaveAsync(settings);
        var loaded = await new JsonSettingsStore(path).LoadAsync();

        Assert.Equal(settings, loaded);
        Assert.True(File.Exists(path + ".bak"));
    }

    [Fact]
    public async Task CorruptFileIsKeptAsBackupAndDefaultsLoad()
    {
        using var folder = new TemporaryFolder();
        var path = folder.File("settings.json");
        // Unparseable content is moved aside as a corrupt-* copy. Defaults load and a notice is
        // set.
        await File.WriteAllTextAsync(path, "{ not json");
        var store = new JsonSettingsStore(path);

        var loaded = await store.LoadAsync();

        Assert.Equal(new AppSettings(), loaded);
        Assert.True(!loaded.IsPaused && loaded.KeyboardEnabled && loaded.MouseEnabled && loaded.ClickHeatmapEnabled && loaded.CloseToTray);
        Assert.False(File.Exists(path));
        var backup = Assert.Single(Directory.GetFiles(folder.Path, "settings.json.corrupt-*"));
        Assert.Equal("{ not json", await File.ReadAllTextAsync(backup));
        Assert.NotNull(store.RecoveryNotice);
    }

    [Fact]
    public async Task NewerVersionIsRefusedAndLeftInPlace()
    {
        using var folder = new TemporaryFolder();
        var path = folder.File("settings.json");
        // A file from a newer version throws and stays untouched, with no recovery notice.
        await File.WriteAllTextAsync(path, """{"Version":2,"Theme":"Light"}""");
        var store = new JsonSettingsStore(path);

        await Assert.ThrowsAsync<InvalidDataException>(() => store.LoadAsync());

        Assert.Equal("""{"Version":2,"Theme":"Light"}""", await File.ReadAllTextAsync(path));
        Assert.Null(store.RecoveryNotice);
    }

    [Fact]
    public void NormalizeBringsValuesIntoRangeAndCopiesOptions()
    {
        var source = new AppSettings
        {
            Theme = "Neon",
            Accent = "#12345",
            RefreshSeconds = 7,
            RetentionDays = 1,
            Options = new UserOptions
            {
                IdleSeconds = 5000,
                GridColumns = 12,
                GameSeconds = 1,
                Intensity = double.NaN,
                HeatOpacity = 0,
                PixelsPerCm = -3,
                UiScale = 9,
                TargetRadius = 200,
                DifficultyScale = .1,
                Volume = 2,
                Profile = "  ",
                KeyboardLayout = "tkl",
                MousePalette = "Plaid",
                SurfaceColor = "red",
                GameColor = "#ABCDEF",
                MovementPattern = "Zigzag",
                DashboardLayout = ""
            }
        };

        var normal = source.Normalize();
        // Changing the result must not reach the source (checked below), so Normalize copies
        // Options.
        normal.Options.Profile = "Changed";

        var defaults = new AppSettings();
        // An unknown theme and a five-digit accent fall back to defaults. Retention is held
        // between 7 and 3650 days.
        Assert.Equal(("Dark", "Mint", 2, 7), (normal.Theme, normal.Accent, normal.RefreshSeconds, normal.RetentionDays));
        var o = normal.Options;
        Assert.Equal((600, 32, 15), (o.IdleSeconds, o.GridColumns, o.GameSeconds));
        // NaN becomes 1. Other values clamp: opacity 0 to 0.1, negative pixels per cm to 0, scale
        // 9 to 1.5, radius 200 to 80, difficulty 0.1 to 0.5, volume 2 to 1.
        Assert.Equal((1.0, .1, 0.0, 1.5, 80.0, .5, 1.0), (o.Intensity, o.HeatOpacity, o.PixelsPerCm, o.UiScale, o.TargetRadius, o.DifficultyScale, o.Volume));
        // Known names are matched regardless of case. Unknown palette, colour and pattern values
        // fall back.
        Assert.Equal(("TKL", "Ember", "", "#ABCDEF", "Bounce"), (o.KeyboardLayout, o.MousePalette, o.SurfaceColor, o.GameColor, o.MovementPattern));
        Assert.Equal(defaults.Options.DashboardLayout, o.DashboardLayout);
        Assert.Equal("  ", source.Options.Profile);
        Assert.Equal(3650, new AppSettings { RetentionDays = 5000 }.Normalize().RetentionDays);
        // A named accent is kept as well as hex.
        Assert.Equal("Violet", new AppSettings { Accent = "Violet" }.Normalize().Accent);
    }
}
