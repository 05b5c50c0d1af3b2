using System.Globalization;

namespace KeyPulse.Core.Arcade;

public sealed record GameOptions(int GameSeconds, double TargetRadius, double DifficultyScale, string MovementPattern)
{
    /// <summary>
    /// The rule text that personal bests are grouped by; a survival run has no clock, and a pattern
    /// or radius only counts where the game uses it.
    /// </summary>
    internal string Describe(bool survival, string? radius, string? pattern)
    {
        var parts = new List<string> { survival ? "survival" : GameSeconds + " s" };
        if (radius is not null) parts.Add("radius " + radius);
        parts.Add("pace ×" + DifficultyScale.ToString("0.##", CultureInfo.InvariantCulture));
        if (pattern is not null) parts.Add(pattern);
        return string.Join(" · ", parts);
    }
}
