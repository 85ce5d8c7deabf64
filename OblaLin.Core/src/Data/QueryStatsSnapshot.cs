namespace OblaLin.Core.Data;

/// <summary>
/// One captured <c>sys.dm_exec_query_stats</c> reading, with the server's own clock and start time
/// stored as a raw pair so uptime can be derived as <c>ServerTime - SqlServerStartTime</c>.
/// </summary>
public sealed record QueryStatsSnapshot
{
    /// <summary>
    /// Upper bound on how many snapshots are kept.
    /// </summary>
    public const int MaxRemembered = 2000;

    public required DateTimeOffset CapturedAt { get; init; }
    /// <summary>
    /// ServerTime and SqlServerStartTime come from the server's own clock, so uptime uses only
    /// these two and is not compared with CapturedAt.
    /// </summary>
    public required DateTime ServerTime { get; init; }
    public required DateTime SqlServerStartTime { get; init; }
    public required IReadOnlyList<QueryStat> Queries { get; init; }

    /// <summary>Snapshot-level activity threshold in percent; defaults to 50.</summary>
    public double ActivityThresholdPercent { get; init; } = 50;
}
