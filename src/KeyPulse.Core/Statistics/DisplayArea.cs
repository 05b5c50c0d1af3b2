namespace KeyPulse.Core.Statistics;

/// <summary>
/// X and Y may be negative for a display left of or above the origin, e.g. -1920.
/// </summary>
public sealed record DisplayArea(string Id, int X, int Y, int Width, int Height);
