/*
 * Checks that collectors turn seeded system-view rows into typed snapshots on a MonitoredInstance
 * built from a version string and the T-SQL seed script. CollectAsync takes a capture time plus
 * collector names and returns results keyed by those same names. The first test runs the
 * point-in-time collectors once and checks each snapshot. The second runs the cumulative
 * collectors twice, with an update script on the instance's Engine between the runs, and checks
 * that the first run has no delta and the second reports only the growth.
 */
using OblaLin.Core.Data;

namespace OblaLin.Tests.Collectors;

/// <summary>The performance collectors on a SQL Server 2019 instance.</summary>
public sealed class PerformanceCollectorTests
{
    /// <summary>
    /// Rows are written straight into the system views the collectors read. GO ends a batch, so the
    /// database exists, and its Query Store is on, before the statements after each GO run. USE
    /// Sales makes the query_store inserts land in that database. The ring buffer record is stamped
    /// 60000 ms before the current ms_ticks. It reports 35 for SQL Server and 55 idle. Sessions 62
    /// and 63 run the same statement with the same query hash, but 63 carries the agent's program
    /// name. Plan 2 is forced and has 3 failures.
    /// </summary>
    private const string Seed = """
        CREATE DATABASE Sales;
        GO
        INSERT INTO sys.dm_os_wait_stats (wait_type, waiting_tasks_count, wait_time_ms, signal_wait_time_ms) VALUES
            (N'PAGEIOLATCH_SH', 1000, 50000, 1000), (N'SLEEP_TASK', 10, 900000, 0);
        INSERT INTO sys.dm_io_virtual_file_stats (database_id, file_id, num_of_reads, num_of_bytes_read, io_stall_read_ms, num_of_writes,
            num_of_bytes_written, io_stall_write_ms) VALUES (DB_ID(N'Sales'), 1, 1000, 8192000, 20000, 10, 81920, 50);
        INSERT INTO sys.dm_os_performance_counters (object_name, counter_name, cntr_value) VALUES
            (N'SQLServer:Buffer Manager', N'Page life expectancy', 1800), (N'SQLServer:SQL Statistics', N'Batch Requests/sec', 100000),
            (N'SQLServer:Memory Manager', N'Memory Grants Pending', 3);
        INSERT INTO sys.dm_os_ring_buffers (ring_buffer_type, timestamp, record)
        SELECT N'RING_BUFFER_SCHEDULER_MONITOR', ms_ticks - 60000,
               N'<Record id="1"><SchedulerMonitorEvent><SystemHealth><ProcessUtilization>35</ProcessUtilization><SystemIdle>55</SystemIdle></SystemHealth></SchedulerMonitorEvent></Record>'
        FROM sys.dm_os_sys_info;
        INSERT INTO sys.dm_exec_query_stats (sql_handle, statement_start_offset, statement_end_offset, plan_handle, creation_time, last_execution_time,
            execution_count, total_worker_time, total_physical_reads, total_logical_writes, total_logical_reads, total_elapsed_time, query_hash,
            total_grant_kb, total_used_grant_kb, total_spills)
        VALUES (0x0203, 0, -1, 0x0603, DATEADD(hour, -5, GETDATE()), DATEADD(minute, -2, GETDATE()), 100, 5000000, 10, 0, 200000, 6000000,
            0x00AABBCCDDEEFF01, 51200, 1024, 0);
        INSERT INTO sys.dm_exec_sql_text (sql_handle, dbid, text) VALUES (0x0203, DB_ID(N'Sales'), N'SELECT OrderId FROM dbo.Orders WHERE CustomerId = @p0');
        INSERT INTO sys.dm_exec_plan_attributes (plan_handle, attribute, value, is_cache_key) VALUES (0x0603, N'dbid', DB_ID(N'Sales'), 1);
        INSERT INTO sys.dm_exec_text_query_plan (plan_handle, statement_start_offset, statement_end_offset, dbid, query_plan) VALUES (0x0603, 0, -1, DB_ID(N'Sales'),
            N'<ShowPlanXML xmlns="http://schemas.microsoft.com/sqlserver/2004/07/showplan"><BatchSequence><Batch><Statements><StmtSimple><QueryPlan><Warnings><PlanAffectingConvert ConvertIssue="Seek Plan" Expression="CONVERT_IMPLICIT(nvarchar(10),[CustomerId],0)=[@p0]" /></Warnings></QueryPlan></StmtSimple></Statements></Batch></BatchSequence></ShowPlanXML>');
        INSERT INTO sys.dm_exec_sessions (session_id, login_time, host_name, program_name, login_name, status, is_user_process, database_id)
        VALUES (62, GETDATE(), N'WEB01', N'WebShop', N'webshop', N'running', 1, DB_ID(N'Sales')),
               (63, GETDATE(), N'AGENT', N'OblaLin Pro', N'oblalin', N'running', 1, DB_ID(N'Sales'));
        INSERT INTO sys.dm_exec_requests (session_id, request_id, start_time, status, command, sql_handle, statement_start_offset, statement_end_offset,
            database_id, blocking_session_id, wait_type, wait_time, percent_complete, total_elapsed_time, query_hash) VALUES
            (62, 0, GETDATE(), N'suspended', N'SELECT', 0x0203, 0, -1, DB_ID(N'Sales'), 0, N'PAGEIOLATCH_SH', 40, 0, 40, 0x00AABBCCDDEEFF01),
            (63, 0, GETDATE(), N'suspended', N'SELECT', 0x0203, 0, -1, DB_ID(N'Sales'), 0, N'PAGEIOLATCH_SH', 40, 0, 40, 0x00AABBCCDDEEFF01);
        ALTER DATABASE Sales SET QUERY_STORE = ON;
        GO
        USE Sales;
        INSERT INTO sys.query_store_query_text (query_text_id, query_sql_text) VALUES (1, N'SELECT OrderId FROM dbo.Orders WHERE CustomerId = @p0');
        INSERT INTO sys.query_store_query (query_id, query_text_id, object_id) VALUES (1, 1, NULL);
        INSERT INTO sys.query_store_plan (plan_id, query_id, is_forced_plan, force_failure_count, last_force_failure_reason_desc) VALUES
            (1, 1, 0, 0, NULL), (2, 1, 1, 3, N'NO_INDEX');
        INSERT INTO sys.query_store_runtime_stats_interval (runtime_stats_interval_id, start_time, end_time) VALUES
            (1, DATEADD(day, -3, SYSDATETIMEOFFSET()), DATEADD(hour, -71, SYSDATETIMEOFFSET())),
            (2, DATEADD(hour, -2, SYSDATETIMEOFFSET()), DATEADD(hour, -1, SYSDATETIMEOFFSET()));
        INSERT INTO sys.query_store_runtime_stats (runtime_stats_id, plan_id, runtime_stats_interval_id, count_executions, last_execution_time, avg_duration,
            min_duration, max_duration, stdev_duration, avg_cpu_time, avg_logical_io_reads) VALUES
            (1, 1, 1, 4000, DATEADD(hour, -71, SYSDATETIMEOFFSET()), 2000, 1500, 4000, 300, 1800, 120),
            (2, 2, 2, 900, DATEADD(hour, -1, SYSDATETIMEOFFSET()), 21000, 15000, 60000, 5000, 19000, 5200);
        """;

    [Fact]
    public async Task Performance_collectors_compute_their_snapshots_from_the_system_objects()
    {
        await using var instance = new MonitoredInstance("15.0.4345.5", Seed);
        // Each collector is asked for by name, and the same names are the keys of the returned
        // results.
        var data = await instance.CollectAsync(DateTimeOffset.UtcNow, "cpu", "wait-sampling", "query-store", "plan-analysis");

        var cpu = Assert.IsType<CpuUtilization>(data["cpu"]);
        var sample = Assert.Single(cpu.Samples);
        // The other-processes share is what remains of 100 %: 100 - 35 - 55 = 10.
        Assert.Equal((35, 55, 10), (sample.SqlServerPercent, sample.IdlePercent, sample.OtherProcessesPercent));

        // The agent's own session ("OblaLin Pro") is left out of the sampled waits.
        var waits = Assert.IsType<WaitSampleSnapshot>(data["wait-sampling"]);
        var row = Assert.Single(waits.Rows);
        // Both requests wait on PAGEIOLATCH_SH in Sales with the same hash. With session 63
        // excluded, the row's session count is 1. The query key is the hash written as hex text.
        Assert.Equal(("PAGEIOLATCH_SH", "Sales", "0x00AABBCCDDEEFF01", 1), (row.WaitType, row.DatabaseName, row.QueryKey, row.Sessions));

        var store = Assert.Single(Assert.IsType<QueryStoreSnapshot>(data["query-store"]).Databases);
        Assert.Equal("Sales", store.Name);
        // Plan 1's only runtime stats fall in the interval from three days ago, so it is not
        // recent. Plan 2's interval ended an hour ago, so it is recent. AverageDurationUs is the
        // stored avg_duration unchanged.
        Assert.Equal([(1L, false, 2000.0), (2L, true, 21000.0)],
            store.Plans.OrderBy(p => p.PlanId).Select(p => (p.PlanId, p.IsRecent, p.AverageDurationUs)));
        // Only plan 2 is forced, and its force_failure_count of 3 and failure reason come through
        // as they are.
        Assert.Equal((3L, "NO_INDEX"), (Assert.Single(store.FailedForcedPlans).FailureCount, store.FailedForcedPlans[0].Reason));

        var statement = Assert.Single(Assert.IsType<PlanAnalysisSnapshot>(data["plan-analysis"]).Statements);
        Assert.Equal("Sales", statement.DatabaseName);
        // The PlanAffectingConvert warning with ConvertIssue "Seek Plan" yields its Expression
        // attribute verbatim. The database comes from the seeded dbid.
        Assert.Equal(["CONVERT_IMPLICIT(nvarchar(10),[CustomerId],0)=[@p0]"], statement.Warnings.SeekPreventingConversions);
    }

    /// <summary>
    /// The cumulative collectors give no delta on their first run, then the growth of each counter
    /// between two runs; a wait the catalog calls benign is left out of the delta.
    /// </summary>
    [Fact]
    public async Task Cumulative_collectors_compute_deltas_between_runs()
    {
        await using var instance = new MonitoredInstance("15.0.4345.5", Seed);
        string[] cumulative = ["wait-stats", "file-io", "performance-counters", "query-stats"];
        var start = DateTimeOffset.UtcNow;
        // The first run has no earlier sample to subtract from. The snapshots still carry raw
        // values, such as the 3 pending memory grants and the 100 executions.
        var first = await instance.CollectAsync(start, cumulative);
        Assert.Null(Assert.IsType<CumulativeSample<WaitStatsSnapshot, WaitStatsDelta>>(first["wait-stats"]).Delta);
        Assert.Null(Assert.IsType<CumulativeSample<FileIoSnapshot, FileIoDelta>>(first["file-io"]).Delta);
        Assert.Equal(3, Assert.IsType<CumulativeSample<PerformanceCounterSnapshot, PerformanceCounterRates>>(first["performance-counters"]).Snapshot.MemoryGrantsPending);
        Assert.Equal(100, Assert.Single(Assert.IsType<CumulativeSample<QueryStatsSnapshot, QueryStatsDelta>>(first["query-stats"]).Snapshot.Queries).Executions);

        // The script runs as the agent's login. Messages with severity above 10 are errors in SQL
        // Server, so this asserts that every update succeeded.
        Assert.DoesNotContain(instance.Engine.RunScript("""
            UPDATE sys.dm_os_wait_stats SET waiting_tasks_count = waiting_tasks_count + 10, wait_time_ms = wait_time_ms + 3000, signal_wait_time_ms = signal_wait_time_ms + 100;
            UPDATE sys.dm_io_virtual_file_stats SET num_of_reads = num_of_reads + 100, io_stall_read_ms = io_stall_read_ms + 2500;
            UPDATE sys.dm_os_performance_counters SET cntr_value = cntr_value + 30000 WHERE counter_name = N'Batch Requests/sec';
            UPDATE sys.dm_exec_query_stats SET execution_count = execution_count + 50, total_worker_time = total_worker_time + 1000000, last_execution_time = GETDATE();
            """, "oblalin"), m => m.Severity > 10);
        // The second capture is stamped five minutes (300 s) after the first. Rates are derived
        // from that gap.
        var second = await instance.CollectAsync(start.AddMinutes(5), cumulative);

        var waits = Assert.IsType<CumulativeSample<WaitStatsSnapshot, WaitStatsDelta>>(second["wait-stats"]).Delta!;
        var wait = Assert.Single(waits.Waits);
        // SLEEP_TASK also grew, but only the PAGEIOLATCH_SH growth is reported: 10 tasks, 3000 ms
        // and 100 ms.
        Assert.Equal(("PAGEIOLATCH_SH", 10L, 3000L, 100L), (wait.WaitType, wait.WaitingTasks, wait.WaitTimeMs, wait.SignalWaitTimeMs));
        var file = Assert.Single(Assert.IsType<CumulativeSample<FileIoSnapshot, FileIoDelta>>(second["file-io"]).Delta!.Files);
        Assert.Equal((100L, 2500L), (file.Reads, file.ReadStallMs));
        // Batch requests grew by 30000 over 300 s, which gives 30000 / 300 = 100 per second.
        Assert.Equal(100, Assert.IsType<CumulativeSample<PerformanceCounterSnapshot, PerformanceCounterRates>>(second["performance-counters"]).Delta!.BatchRequestsPerSecond);
        var query = Assert.Single(Assert.IsType<CumulativeSample<QueryStatsSnapshot, QueryStatsDelta>>(second["query-stats"]).Delta!.Queries);
        // Executions went from 100 to 150, so the delta is 50. The query is keyed by its hash
        // text.
        Assert.Equal(("0x00AABBCCDDEEFF01", 50L), (query.Key, query.Executions));
    }
}
