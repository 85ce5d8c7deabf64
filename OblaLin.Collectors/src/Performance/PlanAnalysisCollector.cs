using OblaLin.Core.Data;
using OblaLin.Core.Instances;

namespace OblaLin.Collectors.Performance;

/// <summary>
/// The most expensive statements of the server, with one warning flag per thing worth
/// reading the plan for: seek-preventing implicit conversions, NO-JOIN-PREDICATE,
/// scalar UDFs and columns the optimizer wanted statistics on.
///
/// <para>
/// It reads the plan cache, nothing more: no second captures, no index usage stats and
/// no missing-index DMV. Warning a user to "update statistics" can never be wrong;
/// telling them to create or drop an index can.
/// </para>
/// </summary>
public sealed class PlanAnalysisCollector : Collector<PlanAnalysisSnapshot>
{
    /// <summary>
    /// Caps the CTE before any text or plan is fetched, so the plan XML is pulled and parsed for at
    /// most 50 statements per run.
    /// </summary>
    public const int TopStatements = 50;

    public override string Name => "plan-analysis";
    public override TimeSpan DefaultInterval => TimeSpan.FromMinutes(30);

    public override IReadOnlyCollection<Capability> RequiredCapabilities =>
        new[] { Capability.ViewServerStatePermission, Capability.TextQueryPlan };

    protected override async Task<PlanAnalysisSnapshot> CollectAsync(CollectorContext context,
        PlanAnalysisSnapshot? previous)
    {
        // When the instance lacks the memory-grant columns the query selects typed NULLs in their
        // place, keeping the column ordinals 7 to 9 the reader uses unchanged.
        var memoryColumns = context.Capabilities.Has(Capability.QueryStatsMemoryColumns);
        // query_hash does not exist before SQL Server 2008; on 2005 we identify a
        // statement by its sql_handle and offsets instead.
        var queryHash = context.Instance.Version.Major >= 10;
        // The column ordinals here must match the SELECT list order in BuildSql; a reordered
        // column reads the wrong field without any error.
        var rows = await Db.QueryAsync(context.Connection, BuildSql(memoryColumns, queryHash), r => new AnalyzedStatement
        {
            QueryHash = r.String(0),
            DatabaseName = r.NullableString(1),
            StatementText = r.NullableString(2),
            Executions = r.Long(3),
            TotalWorkerTimeUs = r.Long(4),
            TotalElapsedTimeUs = r.Long(5),
            TotalLogicalReads = r.Long(6),
            TotalSpills = r.NullableLong(7),
            TotalGrantKb = r.NullableLong(8),
            TotalUsedGrantKb = r.NullableLong(9),
            LastExecution = r.NullableDateTime(10),
            Warnings = ShowplanAnalyzer.Analyze(r.NullableString(11)),
        }, context.CancellationToken).ConfigureAwait(false);
        return new PlanAnalysisSnapshot { CapturedAt = context.Now, Statements = rows };
    }

    /// <summary>The memory columns are only read where the instance has them.</summary>
    internal static string BuildSql(bool memoryColumns, bool queryHash = true)
    {
        // Both identities are varchar so the reader takes column 0 as a string either way; the
        // 2005 form joins hex handle, start and end offset with colons.
        var identity = queryHash
            ? "CONVERT(varchar(20), qs.query_hash, 1)"
            : "sys.fn_varbintohexstr(qs.sql_handle) + ':' + CAST(qs.statement_start_offset AS varchar(12)) + ':' + CAST(qs.statement_end_offset AS varchar(12))";
        var memory = memoryColumns
            ? "qs.total_spills, qs.total_grant_kb, qs.total_used_grant_kb"
            : "CAST(NULL AS bigint), CAST(NULL AS bigint), CAST(NULL AS bigint)";
        // The text slice converts byte offsets to characters: an offset of 20 bytes starts at
        // character 11, and an end offset of -1 means through the end of the batch. The result is
        // cut to 4000 characters.
        return $"""
            WITH top_statements AS (
                SELECT TOP ({TopStatements}) qs.*
                FROM sys.dm_exec_query_stats qs
                WHERE qs.last_execution_time >= DATEADD(hour, -24, GETDATE())
                ORDER BY qs.total_worker_time DESC
            )
            SELECT {identity},
                   DB_NAME(CONVERT(int, pa.value)),
                   LEFT(SUBSTRING(t.text, qs.statement_start_offset / 2 + 1,
                        (CASE WHEN qs.statement_end_offset = -1 THEN DATALENGTH(t.text) ELSE qs.statement_end_offset END - qs.statement_start_offset) / 2 + 1), 4000),
                   qs.execution_count, qs.total_worker_time, qs.total_elapsed_time, qs.total_logical_reads,
                   {memory},
                   qs.last_execution_time,
                   tp.query_plan
            FROM top_statements qs
            CROSS APPLY sys.dm_exec_sql_text(qs.sql_handle) t
            OUTER APPLY sys.dm_exec_text_query_plan(qs.plan_handle, qs.statement_start_offset, qs.statement_end_offset) tp
            OUTER APPLY (SELECT value FROM sys.dm_exec_plan_attributes(qs.plan_handle) WHERE attribute = N'dbid') pa
            ORDER BY qs.total_worker_time DESC;
            """;
    }
}
