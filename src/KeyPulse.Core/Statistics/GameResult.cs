namespace KeyPulse.Core.Statistics;

/// <summary>
/// Stored whole as a JSON payload, so every property here persists, not only the indexed columns.
/// </summary>
public sealed record GameResult
{
    /// <summary>
    /// A fresh id per result unless one is set. The store keeps the first result saved under an id.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string Game { get; init; } = "";
    public string Mode { get; init; } = "";
    public string Difficulty { get; init; } = "";
    public string Rules { get; init; } = "";
    public DateOnly Day { get; init; }
    public bool Completed { get; init; }
    public long Score { get; init; }
    public int Correct { get; init; }
    public int Errors { get; init; }
    public int Escaped { get; init; }
    public int Streak { get; init; }
    public int Wave { get; init; }
    public double Accuracy { get; init; }
    public double ReactionMeanMs { get; init; }
    public double ReactionBestMs { get; init; }
    public double Seconds { get; init; }
    public double Efficiency { get; init; }
    public double Cpm { get; init; }
    public double Wpm { get; init; }
    public Dictionary<string, int> WeakKeys { get; init; } = [];
}
