/*
 * Reads the cumulative wait counters and pairs them with per-wait deltas from the prior sample.
 * The server start time is read first and stored with the waits.
 */
using OblaLin.Core.Data;

namespace OblaLin.Collectors.Performance;

/// <summary>
/// Cumulative wait statistics. Each sample pairs the raw snapshot with the per-wait deltas
/// since the previous snapshot.
/// </summary>
public sealed class WaitStatsCollector : Collector<CumulativeSample<WaitStatsSnapshot, WaitStatsDelta>>
{
    internal const string Sql2005 =
        """
        SELECT wait_type, waiting_tasks_count, wait_time_ms, signal_wait_time_ms
        FROM sys.dm_os_wait_stats
        WHERE wait_time_ms > 0
        """;

    /// <summary>
    /// Used below major version 9. Its result columns are read by position exactly like Sql2005's,
    /// but unlike that query it has no filter on zero wait time.
    /// </summary>
    internal const string Sql2000 = "DBCC SQLPERF(WAITSTATS) WITH NO_INFOMSGS";

    public override string Name => "wait-stats";

    public override TimeSpan DefaultInterval => TimeSpan.FromMinutes(5);

    protected override async Task<CumulativeSample<WaitStatsSnapshot, WaitStatsDelta>?> CollectAsync(
        CollectorContext context, CumulativeSample<WaitStatsSnapshot, WaitStatsDelta>? previous)
    {
        var version = context.Instance.Version;
        var ct = context.CancellationToken;

        var startTime = await Db.StartTimeAsync(context.Connection, version, ct).ConfigureAwait(false);
        var sql = version.Major >= 9 ? Sql2005 : Sql2000;
        var waits = await Db.QueryAsync(context.Connection, sql,
            r => new WaitStat(r.String(0), r.Long(1), r.Long(2), r.Long(3)), ct).ConfigureAwait(false);

        var snapshot = new WaitStatsSnapshot { CapturedAt = context.Now, SqlServerStartTime = startTime, Waits = waits };
        // On the first run previous is null, so Compute receives a null prior snapshot.
        return new CumulativeSample<WaitStatsSnapshot, WaitStatsDelta>(snapshot, WaitStatsDelta.Compute(previous?.Snapshot, snapshot));
    }
}
