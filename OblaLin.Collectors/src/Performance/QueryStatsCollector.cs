using System.Globalization;
using OblaLin.Core.Data;
using OblaLin.Core.Instances;

namespace OblaLin.Collectors.Performance;

/// <summary>
/// The top queries by worker time, logical reads, elapsed time and execution count.
///
/// <list type="bullet">
///   <item>The union of the per-measure tops is built before the text and plan handles
///   are fetched.</item>
///   <item>From SQL Server 2008 on a query is identified by query_hash; before that by
///   (sql_handle, offsets).</item>
///   <item>"New since last collection" comes from creation_time and "activity" from a
///   threshold.</item>
/// </list>
/// </summary>
public sealed class QueryStatsCollector : Collector<CumulativeSample<QueryStatsSnapshot, QueryStatsDelta>>
{
    /// <summary>Queries kept per measure.</summary>
    public const int TopPerMeasure = 50;

    /// <remarks>
    /// dm_exec_query_stats carries no database id: it comes from the text's dbid or from
    /// the plan's dbid attribute. Identity is the query_hash; the text, the plan and the
    /// database come from whichever row the query was executed most recently through.
    /// last_execution_time is the server's local time: the filter is against the same
    /// server's GETDATE().
    /// </remarks>
    internal const string Sql2008 = """
        WITH s AS (
            SELECT qs.query_hash AS k,
                   SUM(qs.execution_count) AS execs, SUM(qs.total_worker_time) AS cpu, SUM(qs.total_elapsed_time) AS elapsed,
                   SUM(qs.total_logical_reads) AS lreads, SUM(qs.total_physical_reads) AS preads, SUM(qs.total_logical_writes) AS writes,
                   MIN(qs.creation_time) AS created, MAX(qs.last_execution_time) AS last_exec
            FROM sys.dm_exec_query_stats qs
            GROUP BY qs.query_hash
            HAVING MAX(qs.last_execution_time) >= {since}),
        t AS (
            SELECT k FROM (SELECT TOP ({top}) k FROM s ORDER BY cpu DESC) a
            UNION SELECT k FROM (SELECT TOP ({top}) k FROM s ORDER BY elapsed DESC) b
            UNION SELECT k FROM (SELECT TOP ({top}) k FROM s ORDER BY lreads DESC) c
            UNION SELECT k FROM (SELECT TOP ({top}) k FROM s ORDER BY execs DESC) d)
        SELECT CONVERT(varchar(20), s.k, 1), s.execs, s.cpu, s.elapsed, s.lreads, s.preads, s.writes, s.created, s.last_exec,
               DB_NAME(COALESCE(st.dbid, pa.dbid)),
               CAST(SUBSTRING(st.text, r.statement_start_offset / 2 + 1,
                         CASE WHEN r.statement_end_offset = -1 THEN {length}
                              ELSE (r.statement_end_offset - r.statement_start_offset) / 2 + 1 END) AS nvarchar({length})),
               GETDATE()
        FROM s JOIN t ON t.k = s.k
        OUTER APPLY (SELECT TOP (1) q.sql_handle, q.plan_handle, q.statement_start_offset, q.statement_end_offset
                     FROM sys.dm_exec_query_stats q WHERE q.query_hash = s.k ORDER BY q.last_execution_time DESC) r
        OUTER APPLY sys.dm_exec_sql_text(r.sql_handle) st
        OUTER APPLY (SELECT CAST(a.value AS int) AS dbid FROM sys.dm_exec_plan_attributes(r.plan_handle) a WHERE a.attribute = N'dbid') pa
        """;

    /// <remarks>
    /// query_hash does not exist before SQL Server 2008: the key is the statement's
    /// sql_handle plus offsets, which is unique within a batch.
    /// </remarks>
    internal const string Sql2005 = """
        WITH s AS (
            SELECT qs.sql_handle AS h, qs.statement_start_offset AS so, qs.statement_end_offset AS eo,
                   SUM(qs.execution_count) AS execs, SUM(qs.total_worker_time) AS cpu, SUM(qs.total_elapsed_time) AS elapsed,
                   SUM(qs.total_logical_reads) AS lreads, SUM(qs.total_physical_reads) AS preads, SUM(qs.total_logical_writes) AS writes,
                   MIN(qs.creation_time) AS created, MAX(qs.last_execution_time) AS last_exec
            FROM sys.dm_exec_query_stats qs
            GROUP BY qs.sql_handle, qs.statement_start_offset, qs.statement_end_offset
            HAVING MAX(qs.last_execution_time) >= {since}),
        t AS (
            SELECT h, so, eo FROM (SELECT TOP ({top}) h, so, eo FROM s ORDER BY cpu DESC) a
            UNION SELECT h, so, eo FROM (SELECT TOP ({top}) h, so, eo FROM s ORDER BY elapsed DESC) b
            UNION SELECT h, so, eo FROM (SELECT TOP ({top}) h, so, eo FROM s ORDER BY lreads DESC) c
            UNION SELECT h, so, eo FROM (SELECT TOP ({top}) h, so, eo FROM s ORDER BY execs DESC) d)
        SELECT sys.fn_varbintohexstr(s.h) + ':' + CAST(s.so AS varchar(12)) + ':' + CAST(s.eo AS varchar(12)),
               s.execs, s.cpu, s.elapsed, s.lreads, s.preads, s.writes, s.created, s.last_exec,
               DB_NAME(COALESCE(st.dbid, pa.dbid)),
               CAST(SUBSTRING(st.text, s.so / 2 + 1, CASE WHEN s.eo = -1 THEN {length} ELSE (s.eo - s.so) / 2 + 1 END) AS nvarchar({length})),
               GETDATE()
        FROM s JOIN t ON t.h = s.h AND t.so = s.so AND t.eo = s.eo
        OUTER APPLY sys.dm_exec_sql_text(s.h) st
        OUTER APPLY (SELECT TOP (1) q.plan_handle FROM sys.dm_exec_query_stats q
                     WHERE q.sql_handle = s.h AND q.statement_start_offset = s.so AND q.statement_end_offset = s.eo) r
        OUTER APPLY (SELECT CAST(a.value AS int) AS dbid FROM sys.dm_exec_plan_attributes(r.plan_handle) a WHERE a.attribute = N'dbid') pa
        """;

    /// <remarks>The server's local clock, the same one last_execution_time is in.</remarks>
    internal const string ServerTimeSql = "SELECT GETDATE()";

    private readonly double activityThresholdPercent;

    public QueryStatsCollector(double activityThresholdPercent = 50)
    {
        this.activityThresholdPercent = activityThresholdPercent;
    }

    public override string Name => "query-stats";
    public override TimeSpan DefaultInterval => TimeSpan.FromMinutes(5);

    public override IReadOnlyCollection<Capability> RequiredCapabilities =>
        new[] { Capability.ViewServerStatePermission };

    protected override async Task<CumulativeSample<QueryStatsSnapshot, QueryStatsDelta>> CollectAsync(
        CollectorContext context, CumulativeSample<QueryStatsSnapshot, QueryStatsDelta>? previous)
    {
        var version = context.Instance.Version;
        var ct = context.CancellationToken;

        // The server's own clock. On a rendezvous — the server's start time unchanged
        // since the previous capture — the statistics are still valid: refilter against
        // that instant, so nothing that ran between them is missed. After a restart, take
        // a fresh 15-minute look back.
        var startTime = await Db.StartTimeAsync(context.Connection, version, ct).ConfigureAwait(false);
        // A changed start time means the cumulative counters were reset, so the previous server
        // time is no longer a valid lower bound; null falls back to the 15-minute look-back.
        var since = previous?.Snapshot is { } prev && prev.SqlServerStartTime == startTime
            ? prev.ServerTime
            : (DateTime?)null;
        var sql = SqlFor(version, since);

        DateTime? serverTime = null;
        // Reader ordinals 0 to 11 follow the SELECT list shared by Sql2008 and Sql2005, which must
        // keep the same column order.
        var rows = await Db.QueryAsync(context.Connection, sql, r =>
        {
            // Every row carries the server's clock in its last column; there is one statement,
            // so it is the same instant on every row.
            serverTime ??= r.DateTime(11);
            return new QueryStat
            {
                Key = r.String(0),
                Executions = r.Long(1),
                WorkerTimeUs = r.Long(2),
                ElapsedTimeUs = r.Long(3),
                LogicalReads = r.Long(4),
                PhysicalReads = r.Long(5),
                LogicalWrites = r.Long(6),
                CreatedAt = r.DateTime(7),
                LastExecutionAt = r.DateTime(8),
                DatabaseName = r.NullableString(9),
                // The column is already capped server-side; this guards the stored snapshot.
                Text = r.NullableString(10) is { Length: > QueryStat.MaxTextLength } t ? t[..QueryStat.MaxTextLength] : r.NullableString(10),
            };
        }, ct).ConfigureAwait(false);

        // The rendezvous for the next run needs a server time even when nothing qualified, so a
        // separate clock read fills it; the query always returns one row.
        if (serverTime is null)
        {
            // No rows (an empty plan cache): the server's clock still belongs with the
            // statistics — the next rendezvous relies on it.
            serverTime = (await Db.QueryAsync(context.Connection, ServerTimeSql, r => r.DateTime(0), ct).ConfigureAwait(false))[0];
        }

        var snapshot = new QueryStatsSnapshot
        {
            CapturedAt = context.Now,
            ServerTime = serverTime.Value,
            SqlServerStartTime = startTime,
            Queries = rows,
            ActivityThresholdPercent = activityThresholdPercent,
        };

        // The delta is computed against the previous snapshot before the queries are replaced by
        // the remembered set, so it sees exactly this capture's rows.
        var delta = QueryStatsDelta.Compute(previous?.Snapshot, snapshot);
        return new CumulativeSample<QueryStatsSnapshot, QueryStatsDelta>(
            snapshot with
            {
                Queries = QueryStatsDelta.Remember(previous?.Snapshot, rows, startTime),
            }, delta);
    }

    /// <summary>
    /// Only the since value, the per-measure top and the text length are substituted; the since
    /// literal is formatted by the code itself, not taken from user input.
    /// </summary>
    internal static string SqlFor(SqlServerVersion version, DateTime? since)
    {
        // Rendezvous from the previous capture, 15 minutes cold.
        string sinceLiteral = since is { } s
            ? $"CONVERT(datetime, '{s.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture)}', 126)"
            : "DATEADD(minute, -15, GETDATE())";
        // Major version 10 is SQL Server 2008, the first with query_hash.
        string template = version.Major >= 10 ? Sql2008 : Sql2005;
        return template
            .Replace("{since}", sinceLiteral, StringComparison.Ordinal)
            .Replace("{top}", TopPerMeasure.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
            .Replace("{length}", QueryStat.MaxTextLength.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
    }
}
