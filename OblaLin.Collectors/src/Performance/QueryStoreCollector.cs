/*
 * Reads the Query Store of each user database that has it switched on and is online, then keeps
 * only the databases the context includes. For each one, in turn on the single shared connection,
 * ReadAsync runs two read-only queries: per-plan runtime totals for the top queries over the last
 * eight days, and the forced plans that have failed to force. A database whose queries throw a
 * DbException is kept with its error message and an empty plan list, so one unreadable database
 * does not fail the whole snapshot.
 */
using System.Data.Common;
using OblaLin.Core.Data;
using OblaLin.Core.Instances;

namespace OblaLin.Collectors.Performance;

/// <summary>
/// The Query Store of every enabled database. Read-only: no FORCE / UNFORCE PLAN is
/// emitted from anywhere.
///
/// <para>
/// The reference instant is the database server's own clock (SYSDATETIMEOFFSET()); the
/// last execution time is returned in UTC and read back as a DateTimeOffset.
/// </para>
/// </summary>
public sealed class QueryStoreCollector : Collector<QueryStoreSnapshot>
{
    /// <summary>Queries kept per database.</summary>
    public const int TopQueries = 100;

    /// <summary>
    /// state = 0 is ONLINE, and database_id &gt; 4 leaves out master, tempdb, model and msdb; the
    /// context's own database filter is applied afterwards in C#.
    /// </summary>
    internal const string DatabasesSql = """
        SELECT name FROM sys.databases
        WHERE is_query_store_on = 1 AND state = 0 AND database_id > 4
        """;

    public override string Name => "query-store";
    public override TimeSpan DefaultInterval => TimeSpan.FromMinutes(30);

    public override IReadOnlyCollection<Capability> RequiredCapabilities =>
        new[] { Capability.QueryStore };

    protected override async Task<QueryStoreSnapshot> CollectAsync(CollectorContext context, QueryStoreSnapshot? previous)
    {
        var ct = context.CancellationToken;
        var databases = await Db.QueryAsync(context.Connection, DatabasesSql, r => r.String(0), ct).ConfigureAwait(false);

        // The capacity is an upper bound, since the IncludesDatabase filter may drop some names.
        var results = new List<QueryStoreDatabase>(databases.Count);
        foreach (var database in databases.Where(context.IncludesDatabase))
        {
            // Each database is awaited before the next starts, so only one command runs on the
            // shared connection at a time.
            results.Add(await ReadAsync(context.Connection, database, ct).ConfigureAwait(false));
        }

        // CapturedAt comes from the collector's clock, while the SQL measures its windows from the
        // server's SYSDATETIMEOFFSET.
        return new QueryStoreSnapshot { CapturedAt = context.Now, Databases = results };
    }

    /// <remarks>
    /// A database that cannot be read (single-user mode, a timeout on a huge Query Store)
    /// is recorded rather than failing the instance.
    /// </remarks>
    private static async Task<QueryStoreDatabase> ReadAsync(DbConnection connection, string database, CancellationToken ct)
    {
        try
        {
            // Ordinals 0 to 13 follow the SELECT list of BuildStatsSql. A (query, plan) pair can
            // come back twice: once for the last 24 hours and once for the older part of the
            // window.
            var plans = await Db.QueryAsync(connection, BuildStatsSql(database), r => new QueryPlanStats
            {
                QueryId = r.Long(0),
                PlanId = r.Long(1),
                IsRecent = r.Bool(2),
                Executions = r.Long(3),
                TotalDurationUs = r.Double(4),
                TotalCpuUs = r.Double(5),
                TotalLogicalReads = r.Double(6),
                MaxStdevDurationUs = r.Double(7),
                MaxDurationUs = r.Double(8),
                MinDurationUs = r.Double(9),
                // The column arrives as a UTC datetime2; it is kept as a DateTimeOffset at
                // offset zero.
                LastExecution = r.IsNull(10) ? null : new DateTimeOffset(DateTime.SpecifyKind(r.DateTime(10), DateTimeKind.Utc)),
                IsForced = r.Bool(11),
                QueryText = r.NullableString(12),
                ObjectName = r.NullableString(13),
            }, ct).ConfigureAwait(false);

            // Only forced plans with a nonzero force_failure_count come back, read in the order
            // query id, plan id, failure count, reason, text.
            var failed = await Db.QueryAsync(connection, BuildFailedForcedSql(database), r => new FailedForcedPlan(
                r.Long(0), r.Long(1), r.Long(2), r.NullableString(3), r.NullableString(4)), ct).ConfigureAwait(false);

            return new QueryStoreDatabase { Name = database, Plans = plans, FailedForcedPlans = failed };
        }
        catch (DbException e)
        {
            // Only DbException is caught, and anything else fails the whole collection;
            // FailedForcedPlans is not assigned on this path.
            return new QueryStoreDatabase { Name = database, Plans = Array.Empty<QueryPlanStats>(), Error = e.Message };
        }
    }

    /// <remarks>
    /// Three-part names into the database. The last 8 days are read, split at the last
    /// 24 hours by the start of each interval.
    /// </remarks>
    internal static string BuildStatsSql(string database)
    {
        string db = Db.Identifier(database);
        // Totals are rebuilt from averages: an avg_duration of 2000 µs over 5 executions in one
        // interval adds 10000 to total_duration. Intervals that start before @history are skipped,
        // and is_recent assigns each interval wholly to one side by its start time. The top 100
        // query ids are ranked by duration summed over both sides, and every plan of those queries
        // is returned. last_execution is shifted to +00:00 and cut to whole seconds, which the
        // reader then tags as UTC.
        return $"""
            DECLARE @now datetimeoffset = SYSDATETIMEOFFSET();
            DECLARE @recent datetimeoffset = DATEADD(hour, -24, @now);
            DECLARE @history datetimeoffset = DATEADD(day, -8, @now);

            WITH stats AS (
                SELECT p.query_id, p.plan_id,
                       CASE WHEN i.start_time >= @recent THEN 1 ELSE 0 END AS is_recent,
                       SUM(rs.count_executions) AS execs,
                       SUM(rs.avg_duration * rs.count_executions) AS total_duration,
                       SUM(rs.avg_cpu_time * rs.count_executions) AS total_cpu,
                       SUM(rs.avg_logical_io_reads * rs.count_executions) AS total_reads,
                       MAX(rs.stdev_duration) AS max_stdev_duration,
                       MAX(rs.max_duration) AS max_duration,
                       MIN(rs.min_duration) AS min_duration,
                       MAX(rs.last_execution_time) AS last_execution
                FROM {db}.sys.query_store_runtime_stats rs
                JOIN {db}.sys.query_store_runtime_stats_interval i ON i.runtime_stats_interval_id = rs.runtime_stats_interval_id
                JOIN {db}.sys.query_store_plan p ON p.plan_id = rs.plan_id
                WHERE i.start_time >= @history
                GROUP BY p.query_id, p.plan_id, CASE WHEN i.start_time >= @recent THEN 1 ELSE 0 END
            ), top_queries AS (
                SELECT TOP ({TopQueries}) query_id FROM stats GROUP BY query_id ORDER BY SUM(total_duration) DESC
            )
            SELECT s.query_id, s.plan_id, s.is_recent, s.execs, s.total_duration, s.total_cpu, s.total_reads,
                   s.max_stdev_duration, s.max_duration, s.min_duration,
                   CAST(SWITCHOFFSET(s.last_execution, '+00:00') AS datetime2(0)),
                   p.is_forced_plan, LEFT(qt.query_sql_text, 2000),
                   OBJECT_SCHEMA_NAME(q.object_id, DB_ID({Db.Literal(database)})) + N'.' + OBJECT_NAME(q.object_id, DB_ID({Db.Literal(database)}))
            FROM stats s
            JOIN top_queries t ON t.query_id = s.query_id
            JOIN {db}.sys.query_store_plan p ON p.plan_id = s.plan_id
            JOIN {db}.sys.query_store_query q ON q.query_id = s.query_id
            JOIN {db}.sys.query_store_query_text qt ON qt.query_text_id = q.query_text_id;
            """;
    }

    internal static string BuildFailedForcedSql(string database)
    {
        // This uses the same Db.Identifier prefix as BuildStatsSql, so both queries read the same
        // database's catalog views.
        string db = Db.Identifier(database);
        return $"""
            SELECT p.query_id, p.plan_id, p.force_failure_count, p.last_force_failure_reason_desc, LEFT(qt.query_sql_text, 2000)
            FROM {db}.sys.query_store_plan p
            JOIN {db}.sys.query_store_query q ON q.query_id = p.query_id
            JOIN {db}.sys.query_store_query_text qt ON qt.query_text_id = q.query_text_id
            WHERE p.is_forced_plan = 1 AND p.force_failure_count > 0;
            """;
    }
}
