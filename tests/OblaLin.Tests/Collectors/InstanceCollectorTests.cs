/*
 * Seeds one SQL Server 2022 build with rows for services, suspect pages, cached plans, sessions
 * and requests, error log lines, tempdb space, Agent jobs, an availability group with a failing
 * secondary and a distributor. It then runs thirteen instance-level collectors in a single cycle
 * and checks one or two derived values from each snapshot. Most expected numbers are counts, sums
 * or unit conversions of the seeded rows.
 */
using OblaLin.Core.Data;

namespace OblaLin.Tests.Collectors;

/// <summary>The instance-level collectors on a SQL Server 2022 instance with availability groups.</summary>
public sealed class InstanceCollectorTests
{
    /// <summary>
    /// The -1 argument turns trace flag 1222 on globally. Session 55 has no request, so only
    /// session 70's backup is a running operation. The two job history rows belong to one run: step
    /// 1 fails and step 0 records the job outcome, with run_date being today as a yyyymmdd integer
    /// from style 112.
    /// </summary>
    private const string Seed = """
        DBCC TRACEON (1222, -1);
        CREATE DATABASE Sales;
        ALTER DATABASE tempdb MODIFY FILE (NAME = tempdev, SIZE = 1024MB);
        INSERT INTO sys.dm_server_services (servicename, startup_type_desc, status_desc, service_account, instant_file_initialization_enabled)
        VALUES (N'SQL Server Agent (MSSQLSERVER)', N'Automatic', N'Stopped', N'NT Service\SQLSERVERAGENT', N'N');
        INSERT INTO msdb.dbo.suspect_pages (database_id, file_id, page_id, event_type, error_count, last_update_date)
        VALUES (DB_ID(N'Sales'), 1, 4711, 1, 2, GETDATE());
        INSERT INTO sys.dm_exec_cached_plans (plan_handle, usecounts, size_in_bytes, objtype)
        VALUES (0x0601, 5000, 1048576, N'Prepared'), (0x0602, 1, 2097152, N'Adhoc'), (0x0603, 1, 1048576, N'Adhoc');
        INSERT INTO sys.dm_exec_sessions (session_id, login_time, host_name, program_name, login_name, status, is_user_process, database_id)
        VALUES (55, DATEADD(day, -3, GETDATE()), N'SQL01', N'SQLAgent - Generic Refresher', N'CONTOSO\sqlagent', N'sleeping', 0, 4),
               (70, DATEADD(hour, -1, GETDATE()), N'SQL01', N'SSMS', N'CONTOSO\dba', N'running', 1, DB_ID(N'Sales'));
        INSERT INTO sys.dm_exec_requests (session_id, request_id, start_time, status, command, database_id, percent_complete, estimated_completion_time)
        VALUES (70, 0, DATEADD(minute, -30, GETDATE()), N'running', N'BACKUP DATABASE', DB_ID(N'Sales'), 25, 5400000);
        INSERT INTO sys.xp_readerrorlog (LogDate, ProcessInfo, Text) VALUES
            (DATEADD(minute, -10, GETDATE()), N'spid61', N'Error: 823, Severity: 24, State: 2.'),
            (DATEADD(minute, -10, GETDATE()), N'spid61', N'The operating system returned error 21 to SQL Server during a read in file ''Sales.mdf''.');
        INSERT INTO tempdb.sys.dm_db_file_space_usage (file_id, unallocated_extent_page_count, version_store_reserved_page_count,
            user_object_reserved_page_count, internal_object_reserved_page_count) VALUES (1, 64000, 2560, 51200, 12800);
        INSERT INTO sys.dm_db_session_space_usage (session_id, user_objects_alloc_page_count, user_objects_dealloc_page_count,
            internal_objects_alloc_page_count, internal_objects_dealloc_page_count) VALUES (70, 12800, 0, 2560, 0);
        INSERT INTO msdb.dbo.sysjobs (job_id, name, enabled) VALUES ('5E1C0F0A-8F6B-4C55-9E2D-1A6A3B1F0001', N'Nightly ETL', 1);
        INSERT INTO msdb.dbo.sysjobhistory (job_id, step_id, step_name, message, run_status, run_date, run_time) VALUES
            ('5E1C0F0A-8F6B-4C55-9E2D-1A6A3B1F0001', 1, N'Load orders', N'The step failed.', 0, CONVERT(int, CONVERT(char(8), GETDATE(), 112)), 10000),
            ('5E1C0F0A-8F6B-4C55-9E2D-1A6A3B1F0001', 0, N'(Job outcome)', N'The job failed.', 0, CONVERT(int, CONVERT(char(8), GETDATE(), 112)), 10000);
        INSERT INTO sys.availability_groups (group_id, name) VALUES ('A0000000-0000-0000-0000-000000000001', N'AG1');
        INSERT INTO sys.availability_replicas (replica_id, group_id, replica_server_name, availability_mode_desc, failover_mode_desc) VALUES
            ('B0000000-0000-0000-0000-000000000001', 'A0000000-0000-0000-0000-000000000001', N'SQL01', N'SYNCHRONOUS_COMMIT', N'AUTOMATIC'),
            ('B0000000-0000-0000-0000-000000000002', 'A0000000-0000-0000-0000-000000000001', N'SQL02', N'SYNCHRONOUS_COMMIT', N'AUTOMATIC');
        INSERT INTO sys.dm_hadr_availability_replica_states (replica_id, group_id, is_local, role, role_desc, connected_state_desc, synchronization_health_desc) VALUES
            ('B0000000-0000-0000-0000-000000000001', 'A0000000-0000-0000-0000-000000000001', 1, 1, N'PRIMARY', N'CONNECTED', N'HEALTHY'),
            ('B0000000-0000-0000-0000-000000000002', 'A0000000-0000-0000-0000-000000000001', 0, 2, N'SECONDARY', N'DISCONNECTED', N'NOT_HEALTHY');
        INSERT INTO sys.dm_hadr_database_replica_states (database_id, group_id, replica_id, is_local, synchronization_state_desc, synchronization_health_desc,
            is_suspended, suspend_reason_desc, log_send_queue_size, log_send_rate, redo_queue_size, redo_rate, last_commit_time) VALUES
            (DB_ID(N'Sales'), 'A0000000-0000-0000-0000-000000000001', 'B0000000-0000-0000-0000-000000000002', 0, N'NOT SYNCHRONIZING', N'NOT_HEALTHY',
             1, N'SUSPEND_FROM_USER', 2048, 0, 512, 0, GETDATE());
        INSERT INTO sys.dm_hadr_cluster_members (member_name, member_type_desc, member_state, member_state_desc, number_of_quorum_votes)
        VALUES (N'SQL01', N'CLUSTER_NODE', 1, N'UP', 1), (N'SQL02', N'CLUSTER_NODE', 0, N'DOWN', 1);
        EXEC sp_adddistributiondb @database = N'distribution';
        GO
        INSERT INTO distribution.dbo.MSdistribution_agents (name, publisher_db) VALUES (N'SQL01-Sales-Pub-SQL02-1', N'Sales');
        INSERT INTO distribution.dbo.MSdistribution_history (agent_id, runstatus, time, delivery_latency, comments)
        VALUES (1, 3, DATEADD(hour, -1, GETDATE()), 1000, N'Waiting'), (1, 6, GETDATE(), 900000, N'The process could not connect to Subscriber');
        INSERT INTO distribution.dbo.MSrepl_errors (time) VALUES (GETDATE()), (DATEADD(day, -3, GETDATE()));
        """;

    [Fact]
    public async Task Instance_collectors_compute_their_snapshots_from_the_system_objects()
    {
        // HADR is enabled for the availability-group data. CollectAsync fails the test if any
        // named collector lacks a required capability.
        await using var instance = new MonitoredInstance("16.0.4135.4", Seed, hadrEnabled: true);
        var data = await instance.CollectAsync(DateTimeOffset.UtcNow, "server", "configuration", "trace-flags", "instance-config",
            "privileges", "suspect-pages", "plan-cache", "long-operations", "error-log", "tempdb", "replication",
            "availability-groups", "agent-jobs");

        var server = Assert.IsType<ServerSnapshot>(data["server"]);
        // CPU and memory are not seeded, so only positive values are checked.
        Assert.True(server.LogicalCpuCount > 0);
        Assert.True(server.PhysicalMemoryMb > 0);
        Assert.Contains(Assert.IsType<ConfigurationSnapshot>(data["configuration"]).Options, o => o.Name == "max server memory (MB)");
        // The list holds just the global flag 1222 turned on by the seed.
        Assert.Equal([1222], Assert.IsType<TraceFlagSnapshot>(data["trace-flags"]).GlobalTraceFlags);

        var config = Assert.IsType<InstanceConfigurationSnapshot>(data["instance-config"]);
        Assert.Equal("16.0.4135.4", config.ProductVersion);
        // The single seeded services row keeps its Stopped status. 1024 MB is the size set on
        // tempdev.
        Assert.Equal("Stopped", Assert.Single(config.Services).Status);
        Assert.Equal(1024, config.TempdbFiles.First(f => f.Type == "ROWS").SizeMb);

        var privileges = Assert.IsType<PrivilegeSnapshot>(data["privileges"]);
        // The seed creates no principal or login, so sa and its sysadmin membership come from the
        // instance itself.
        Assert.Contains(privileges.Principals, p => p.Name == "sa" && p.Privilege == "sysadmin");
        Assert.Contains(privileges.SqlLogins, l => l.Name == "sa" && l.IsSa);

        var page = Assert.Single(Assert.IsType<SuspectPageSnapshot>(data["suspect-pages"]).Pages);
        // The page's database_id is resolved to its name, and page id 4711 widens to long.
        Assert.Equal(("Sales", 4711L), (page.DatabaseName, page.PageId));

        var plans = Assert.IsType<PlanCacheSnapshot>(data["plan-cache"]);
        // There are three cached plans. The two Adhoc plans with usecounts 1 are single use, and
        // their sizes 2097152 + 1048576 bytes make 3.0 MB. The Prepared plan with 5000 uses is
        // left out.
        Assert.Equal((3L, 2L, 3.0), (plans.TotalPlans, plans.SingleUseAdhocPlans, plans.SingleUseAdhocMb));

        var operation = Assert.Single(Assert.IsType<LongOperationSnapshot>(data["long-operations"]).Running);
        // Only session 70 has a request row. Its database id resolves to Sales, and
        // percent_complete 25 becomes 25.0.
        Assert.Equal(("BACKUP DATABASE", "Sales", 25.0), (operation.Command, operation.DatabaseName, operation.PercentComplete));

        var errors = Assert.IsType<ErrorLogSnapshot>(data["error-log"]);
        Assert.Equal(ErrorLogSource.ErrorLog, errors.Source);
        // The two lines logged by spid61 at the same moment form one group. Its error 823 and
        // severity 24 are read from the "Error: 823, Severity: 24" line.
        Assert.Equal((823, 24), (Assert.Single(errors.Groups).Error, errors.Groups[0].Severity));

        var tempdb = Assert.IsType<TempdbSnapshot>(data["tempdb"]);
        // Pages are 8 KB, so 64000 free pages give 500 MB, 2560 version store pages give 20 MB and
        // 51200 user object pages give 400 MB. The size is the 1024 MB data file.
        Assert.Equal((1024.0, 500.0, 20.0, 400.0), (tempdb.SizeMegabytes, tempdb.FreeMegabytes, tempdb.VersionStoreMegabytes, tempdb.UserObjectsMegabytes));
        // Session 70 has (12800 - 0) + (2560 - 0) = 15360 allocated minus deallocated pages, which
        // at 8 KB is 120 MB.
        Assert.Equal((70, 120.0), (Assert.Single(tempdb.TopSessions).SessionId, tempdb.TopSessions[0].UsedMegabytes));

        var replication = Assert.IsType<ReplicationSnapshot>(data["replication"]);
        // Of the two error rows, only the one stamped now falls within the last day; the
        // three-day-old one does not.
        Assert.Equal((true, "distribution", 1), (replication.IsDistributor, replication.DistributionDatabase, replication.ErrorsLastDay));
        var agent = Assert.Single(replication.Agents);
        // The agent reflects its latest history row, runstatus 6 with its comment, not the older
        // runstatus 3 entry.
        Assert.Equal(("Sales", 6, "The process could not connect to Subscriber"), (agent.PublisherDatabase, agent.RunStatus, agent.Comment));

        var groups = Assert.IsType<AvailabilityGroupSnapshot>(data["availability-groups"]);
        Assert.Equal(2, groups.Replicas.Count);
        Assert.Contains(groups.Replicas, r => r.Replica == "SQL02" && r.SynchronizationHealth == "NOT_HEALTHY");
        // The single database replica row for Sales carries is_suspended 1.
        Assert.True(Assert.Single(groups.Databases).IsSuspended);
        // member_state 0 on SQL02 maps to IsUp false.
        Assert.Contains(groups.ClusterMembers, m => m.Name == "SQL02" && !m.IsUp);

        var jobs = Assert.IsType<AgentJobSnapshot>(data["agent-jobs"]);
        Assert.True(jobs.IsAgentRunning);
        var job = Assert.Single(jobs.Jobs);
        // Both history rows failed, yet one failure is counted for the last day. The failed step's
        // name comes from step 1, not from the step 0 outcome row.
        Assert.Equal(("Nightly ETL", true, "Load orders", 1), (job.Name, job.LastRunFailed, job.LastFailedStepName, job.FailuresLastDay));
    }
}
