namespace KeyPulse.Core.Statistics;

/// <summary>
/// Session, day and profile identify one stored row; a higher Revision replaces it.
/// </summary>
public sealed record ActivitySnapshot(string Session, DateOnly Day, string Profile, long Revision, ActivityTotals Totals);
