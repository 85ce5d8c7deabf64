/*
 * Two collectors sample SQL Server dynamic management views. One reads requests that report a
 * completion percentage and passes them, with the previous snapshot, to
 * LongOperationHistory.Advance. The other reduces the whole plan cache to a single row of counts
 * and megabyte totals. Each collector declares a name, a default interval and the capability it
 * needs, and runs its Sql through Db on the context's connection.
 */
using OblaLin.Core.Instances;
using OblaLin.Core.Data;

namespace OblaLin.Collectors.Instance;

/// <summary>Long-running operations with measurable progress (backups, restores, consistency checks).</summary>
public sealed class LongOperationCollector : Collector<LongOperationSnapshot>
{
    /// <summary>
    /// The start time is shifted by the server's local-to-UTC offset in whole minutes.
    /// estimated_completion_time, in milliseconds, becomes an absolute UTC instant and stays NULL
    /// when it is zero or less. Rows for the querying session itself are excluded.
    /// </summary>
    internal const string Sql = """
    SELECT r.session_id, r.command, DB_NAME(r.database_id), s.login_name,
           DATEADD(minute, DATEDIFF(minute, GETDATE(), GETUTCDATE()), r.start_time),
           CAST(r.percent_complete AS float),
           CASE WHEN r.estimated_completion_time > 0 THEN DATEADD(second, CAST(r.estimated_completion_time / 1000 AS int), GETUTCDATE()) END,
           GETUTCDATE()
    FROM sys.dm_exec_requests r
    LEFT JOIN sys.dm_exec_sessions s ON s.session_id = r.session_id
    WHERE r.percent_complete > 0 AND r.session_id <> @@SPID
    """;

    public override string Name => "long-operations";
    public override TimeSpan DefaultInterval => TimeSpan.FromMinutes(1);
    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.DynamicManagementViews];

    protected override async Task<LongOperationSnapshot> CollectAsync(CollectorContext context, LongOperationSnapshot? previous)
    {
        var operations = await Db.QueryAsync(context.Connection, Sql, r => {
            var sessionId = r.Int(0);
            var command = r.String(1).Trim();
            var database = r.NullableString(2);
            var login = r.NullableString(3);
            var started = Utc(r.DateTime(4));
            var progress = r.Double(5);
            var estimated = r.NullableDateTime(6) is { } estimatedCompletion ? Utc(estimatedCompletion) : (DateTimeOffset?)null;
            var sampled = Utc(r.DateTime(7));
            return new LongOperation(sessionId, command, database, login, started, progress, estimated, sampled);
        }, context.CancellationToken).ConfigureAwait(false);
        return LongOperationHistory.Advance(previous, operations, context.Now);
    }

    /// <summary>
    /// SpecifyKind only relabels the value without shifting it, which fits because the query
    /// already returns UTC times.
    /// </summary>
    static DateTimeOffset Utc(DateTime value) => new(DateTime.SpecifyKind(value, DateTimeKind.Utc));
}

/// <summary>Plan-cache size and single-use adhoc share.</summary>
public sealed class PlanCacheCollector : Collector<PlanCacheSnapshot>
{
    /// <summary>
    /// Byte sizes are summed as bigint and divided by 1048576.0 to give fractional megabytes, and
    /// ISNULL turns an empty cache into 0. A plan counts as single-use adhoc when its objtype is
    /// Adhoc and its usecounts is exactly 1.
    /// </summary>
    internal const string Sql = """
    SELECT
        COUNT_BIG(*),
        ISNULL(SUM(CAST(size_in_bytes AS bigint)), 0) / 1048576.0,
        ISNULL(SUM(CASE WHEN objtype = N'Adhoc' AND usecounts = 1 THEN 1 ELSE 0 END), 0),
        ISNULL(SUM(CASE WHEN objtype = N'Adhoc' AND usecounts = 1 THEN CAST(size_in_bytes AS bigint) ELSE 0 END), 0) / 1048576.0
    FROM sys.dm_exec_cached_plans
    """;

    public override string Name => "plan-cache";
    public override TimeSpan DefaultInterval => TimeSpan.FromMinutes(15);
    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.DynamicManagementViews];

    protected override async Task<PlanCacheSnapshot> CollectAsync(CollectorContext context, PlanCacheSnapshot? previous)
    {
        // Each sample stands alone, and the previous snapshot is not consulted.
        return await Db.QuerySingleAsync(context.Connection, Sql, r => new PlanCacheSnapshot {
            CapturedAt = context.Now,
            TotalPlans = r.Long(0),
            TotalMb = r.Double(1),
            SingleUseAdhocPlans = r.Long(2),
            SingleUseAdhocMb = r.Double(3),
        }, context.CancellationToken).ConfigureAwait(false);
    }
}
