using System.Windows;
using System.Windows.Media;

namespace KeyPulse.App.ThemeManager;

public static class ThemeService
{
    /// <summary>Takes normalized settings: a custom accent is #RRGGBB, and an empty surface colour means the theme's own.</summary>
    public static void Apply(string theme, string accent, string surfaceColor)
    {
        var resources = Application.Current.Resources;
        var light = theme == "Light";
        resources["BackgroundBrush"] = Brush(light ? "#F3F5F7" : "#0F1418");
        resources["SurfaceBrush"] = Brush(surfaceColor != "" ? surfaceColor : light ? "#FFFFFF" : "#172026");
        resources["RaisedBrush"] = Brush(light ? "#E8EDF1" : "#222D35");
        resources["BorderBrush"] = Brush(light ? "#D2DAE1" : "#2E3A44");
        resources["TextBrush"] = Brush(light ? "#17212B" : "#EDF2F5");
        resources["MutedBrush"] = Brush(light ? "#5A6774" : "#9AA7B2");
        // A value starting with '#' is used as the colour itself. Any unknown accent name falls
        // back to the last colour in the switch.
        resources["AccentBrush"] = Brush(accent.StartsWith('#') ? accent : accent switch
        {
            "Blue" => "#5AA5FF",
            "Violet" => "#B783FF",
            _ => "#50DAB2"
        });
    }

    private static SolidColorBrush Brush(string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        // A frozen brush is read-only and can be shared across threads. Each Apply replaces the
        // resource with a new brush rather than editing the old one.
        brush.Freeze();
        return brush;
    }
}
