// Stand-in for SQL Server: the system objects of the T-SQL engine (sys catalog views and DMVs, the tables of msdb, the
// SQL Server 2000 tables, and the tables the DMV functions answer from), declared as SQL Server declares the columns
// the clients read. What the stand-in knows of itself is computed (SystemViews); the rest is empty until a script
// inserts rows.
using System.Security.Cryptography;
using System.Text;

namespace SqlServerStandIn.Engine;

internal static partial class SystemObjects
{
    /// <summary>Server-wide objects, in master's sys schema: every database finds them there. A function (sys.dm_exec_sql_text,
    /// sys.fn_trace_gettable ...) answers from the table of its own name, whose leading columns before its output columns
    /// are the keys it is looked up by. The SQL Server 2000 tables (dbo.sysprocesses, dbo.spt_values ...) are found here
    /// under dbo too.</summary>
    private const string ServerScript = """
        CREATE TABLE sys.configurations (configuration_id int NOT NULL, name nvarchar(35) NOT NULL, value sql_variant, value_in_use sql_variant);
        INSERT INTO sys.configurations VALUES
            (101, N'recovery interval (min)', 0, 0), (103, N'user connections', 0, 0), (109, N'fill factor (%)', 0, 0),
            (115, N'nested triggers', 1, 1), (117, N'remote access', 1, 1), (400, N'cross db ownership chaining', 0, 0),
            (503, N'max worker threads', 0, 0), (505, N'network packet size (B)', 4096, 4096), (518, N'show advanced options', 0, 0),
            (1517, N'priority boost', 0, 0), (1519, N'remote login timeout (s)', 10, 10), (1520, N'remote query timeout (s)', 600, 600),
            (1538, N'cost threshold for parallelism', 5, 5), (1539, N'max degree of parallelism', 0, 0),
            (1540, N'min memory per query (KB)', 1024, 1024), (1543, N'min server memory (MB)', 0, 16),
            (1544, N'max server memory (MB)', 2147483647, 2147483647), (1546, N'lightweight pooling', 0, 0),
            (1547, N'scan for startup procs', 0, 0), (1562, N'clr enabled', 0, 0), (1569, N'default trace enabled', 1, 1),
            (1570, N'blocked process threshold (s)', 0, 0), (1576, N'remote admin connections', 0, 0),
            (1579, N'backup compression default', 0, 0), (1581, N'optimize for ad hoc workloads', 0, 0),
            (1584, N'backup checksum default', 0, 0), (16384, N'Agent XPs', 1, 1), (16386, N'Database Mail XPs', 0, 0),
            (16388, N'Ole Automation Procedures', 0, 0), (16390, N'xp_cmdshell', 0, 0), (16391, N'Ad Hoc Distributed Queries', 0, 0);
        CREATE TABLE sys.server_principals (principal_id int NOT NULL, name sysname NOT NULL, sid varbinary(85), type char(1) NOT NULL, type_desc nvarchar(60), is_disabled bit);
        INSERT INTO sys.server_principals VALUES (1, N'sa', 0x01, 'S', N'SQL_LOGIN', 0), (2, N'public', 0x02, 'R', N'SERVER_ROLE', 0),
            (3, N'sysadmin', 0x03, 'R', N'SERVER_ROLE', 0), (4, N'securityadmin', 0x04, 'R', N'SERVER_ROLE', 0),
            (5, N'serveradmin', 0x05, 'R', N'SERVER_ROLE', 0), (6, N'setupadmin', 0x06, 'R', N'SERVER_ROLE', 0),
            (7, N'processadmin', 0x07, 'R', N'SERVER_ROLE', 0), (8, N'diskadmin', 0x08, 'R', N'SERVER_ROLE', 0),
            (9, N'dbcreator', 0x09, 'R', N'SERVER_ROLE', 0), (10, N'bulkadmin', 0x0A, 'R', N'SERVER_ROLE', 0);
        CREATE TABLE sys.server_role_members (role_principal_id int NOT NULL, member_principal_id int NOT NULL);
        INSERT INTO sys.server_role_members VALUES (3, 1);
        CREATE TABLE sys.sql_logins (principal_id int NOT NULL, name sysname NOT NULL, is_disabled bit, is_policy_checked bit, is_expiration_checked bit);
        INSERT INTO sys.sql_logins VALUES (1, N'sa', 0, 1, 0);
        CREATE TABLE sys.server_permissions (class tinyint, major_id int, grantee_principal_id int NOT NULL, permission_name nvarchar(128), state char(1));
        CREATE TABLE sys.traces (id int NOT NULL, path nvarchar(260), is_default bit);
        CREATE TABLE sys.database_mirroring (database_id int NOT NULL, mirroring_role tinyint);
        CREATE TABLE sys.availability_groups (group_id uniqueidentifier NOT NULL, name sysname);
        CREATE TABLE sys.availability_replicas (replica_id uniqueidentifier NOT NULL, group_id uniqueidentifier, replica_server_name nvarchar(256),
            availability_mode_desc nvarchar(60), failover_mode_desc nvarchar(60));
        CREATE TABLE sys.dm_hadr_availability_replica_states (replica_id uniqueidentifier NOT NULL, group_id uniqueidentifier, is_local bit, role tinyint,
            role_desc nvarchar(60), connected_state_desc nvarchar(60), synchronization_health_desc nvarchar(60));
        CREATE TABLE sys.dm_hadr_database_replica_states (database_id int NOT NULL, group_id uniqueidentifier, replica_id uniqueidentifier, is_local bit,
            synchronization_state_desc nvarchar(60), synchronization_health_desc nvarchar(60), is_suspended bit, suspend_reason_desc nvarchar(60),
            log_send_queue_size bigint, log_send_rate bigint, redo_queue_size bigint, redo_rate bigint, last_commit_time datetime);
        CREATE TABLE sys.dm_hadr_cluster_members (member_name nvarchar(128) NOT NULL, member_type_desc nvarchar(50), member_state tinyint,
            member_state_desc nvarchar(60), number_of_quorum_votes int);
        CREATE TABLE sys.dm_os_wait_stats (wait_type nvarchar(60) NOT NULL, waiting_tasks_count bigint, wait_time_ms bigint, signal_wait_time_ms bigint);
        CREATE TABLE sys.dm_os_performance_counters (object_name nchar(128) NOT NULL, counter_name nchar(128) NOT NULL, cntr_value bigint);
        CREATE TABLE sys.dm_os_ring_buffers (ring_buffer_type nvarchar(60) NOT NULL, timestamp bigint, record nvarchar(3072));
        CREATE TABLE sys.dm_server_services (servicename nvarchar(256) NOT NULL, startup_type_desc nvarchar(256), status_desc nvarchar(256),
            service_account nvarchar(256), instant_file_initialization_enabled nvarchar(1));
        CREATE TABLE sys.dm_exec_query_stats (sql_handle varbinary(64) NOT NULL, statement_start_offset int, statement_end_offset int,
            plan_handle varbinary(64), creation_time datetime, last_execution_time datetime, execution_count bigint, total_worker_time bigint,
            total_physical_reads bigint, total_logical_writes bigint, total_logical_reads bigint, total_elapsed_time bigint, query_hash binary(8),
            total_grant_kb bigint, total_used_grant_kb bigint, total_spills bigint);
        CREATE TABLE sys.dm_exec_cached_plans (plan_handle varbinary(64) NOT NULL, usecounts int, size_in_bytes int, objtype nvarchar(16));
        CREATE TABLE sys.dm_exec_sessions (session_id smallint NOT NULL, login_time datetime, host_name nvarchar(128), program_name nvarchar(128),
            login_name nvarchar(128), status nvarchar(30), context_info varbinary(128), last_request_end_time datetime, is_user_process bit,
            database_id smallint, open_transaction_count int);
        CREATE TABLE sys.dm_exec_connections (session_id int NOT NULL, most_recent_sql_handle varbinary(64));
        CREATE TABLE sys.dm_exec_requests (session_id smallint NOT NULL, request_id int, start_time datetime, status nvarchar(30), command nvarchar(32),
            sql_handle varbinary(64), statement_start_offset int, statement_end_offset int, database_id smallint, blocking_session_id smallint,
            wait_type nvarchar(60), wait_time int, wait_resource nvarchar(256), percent_complete real, estimated_completion_time bigint,
            total_elapsed_time int, query_hash binary(8));
        CREATE TABLE sys.dm_tran_session_transactions (session_id int NOT NULL, transaction_id bigint NOT NULL);
        CREATE TABLE sys.dm_tran_active_transactions (transaction_id bigint NOT NULL, name nvarchar(32), transaction_begin_time datetime);
        CREATE TABLE sys.dm_tran_database_transactions (transaction_id bigint NOT NULL, database_id int, database_transaction_log_bytes_used bigint,
            database_transaction_log_bytes_reserved bigint);
        CREATE TABLE sys.dm_tran_active_snapshot_database_transactions (transaction_id bigint, session_id int NOT NULL, elapsed_time_seconds bigint);
        CREATE TABLE sys.dm_tran_top_version_generators (database_id smallint NOT NULL, aggregated_record_length_in_bytes int);
        CREATE TABLE sys.dm_db_session_space_usage (session_id smallint NOT NULL, user_objects_alloc_page_count bigint, user_objects_dealloc_page_count bigint,
            internal_objects_alloc_page_count bigint, internal_objects_dealloc_page_count bigint);
        CREATE TABLE sys.dm_db_task_space_usage (session_id smallint NOT NULL, user_objects_alloc_page_count bigint, user_objects_dealloc_page_count bigint,
            internal_objects_alloc_page_count bigint, internal_objects_dealloc_page_count bigint);
        CREATE TABLE sys.dm_db_index_usage_stats (database_id smallint NOT NULL, object_id int NOT NULL, index_id int NOT NULL, user_seeks bigint,
            user_scans bigint, user_lookups bigint, user_updates bigint);
        CREATE TABLE sys.dm_db_missing_index_details (index_handle int NOT NULL, database_id smallint, object_id int, equality_columns nvarchar(4000),
            inequality_columns nvarchar(4000), included_columns nvarchar(4000), statement nvarchar(4000));
        CREATE TABLE sys.dm_db_missing_index_groups (index_group_handle int NOT NULL, index_handle int NOT NULL);
        CREATE TABLE sys.dm_db_missing_index_group_stats (group_handle int NOT NULL, user_seeks bigint, user_scans bigint, last_user_seek datetime,
            avg_total_user_cost float, avg_user_impact float);
        CREATE TABLE sys.dm_xe_sessions (address varbinary(8) NOT NULL, name nvarchar(256));
        CREATE TABLE sys.dm_xe_session_targets (event_session_address varbinary(8) NOT NULL, target_name nvarchar(60), target_data nvarchar(max));
        CREATE TABLE sys.dm_exec_sql_text (sql_handle varbinary(64) NOT NULL, dbid smallint, objectid int, text nvarchar(max));
        CREATE TABLE sys.dm_exec_plan_attributes (plan_handle varbinary(64) NOT NULL, attribute nvarchar(128), value sql_variant, is_cache_key bit);
        CREATE TABLE sys.dm_exec_text_query_plan (plan_handle varbinary(64) NOT NULL, statement_start_offset int, statement_end_offset int,
            dbid smallint, query_plan nvarchar(max));
        CREATE TABLE sys.dm_io_virtual_file_stats (database_id smallint NOT NULL, file_id smallint NOT NULL, num_of_reads bigint, num_of_bytes_read bigint,
            io_stall_read_ms bigint, num_of_writes bigint, num_of_bytes_written bigint, io_stall_write_ms bigint);
        CREATE TABLE sys.dm_os_volume_stats (database_id int NOT NULL, file_id int NOT NULL, volume_mount_point nvarchar(256));
        CREATE TABLE sys.dm_db_log_info (database_id int NOT NULL, file_id int, vlf_size_mb float);
        CREATE TABLE sys.dm_db_index_operational_stats (database_id smallint NOT NULL, object_id int NOT NULL, index_id int NOT NULL,
            partition_number int, forwarded_fetch_count bigint);
        CREATE TABLE sys.fn_trace_gettable (StartTime datetime, EventClass int, EventSubClass int, LoginName nvarchar(256), TargetLoginName nvarchar(256),
            RoleName nvarchar(256), Error int, Severity int, TextData nvarchar(max));
        CREATE TABLE sys.fn_xe_file_target_read_file (object_name nvarchar(256), event_data nvarchar(max), file_name nvarchar(260), file_offset bigint);
        CREATE TABLE sys.xp_readerrorlog (LogDate datetime NOT NULL, ProcessInfo nvarchar(64), Text nvarchar(4000));
        CREATE TABLE sys.databases (name sysname, database_id int, source_database_id int, create_date datetime, compatibility_level tinyint,
            collation_name sysname, is_read_only bit, is_auto_close_on bit, is_auto_shrink_on bit, state tinyint, state_desc nvarchar(60),
            snapshot_isolation_state tinyint, is_read_committed_snapshot_on bit, recovery_model_desc nvarchar(60), page_verify_option_desc nvarchar(60),
            is_auto_create_stats_on bit, is_auto_update_stats_on bit, is_trustworthy_on bit, is_distributor bit, replica_id uniqueidentifier,
            is_query_store_on bit);
        CREATE TABLE sys.master_files (database_id int, file_id int, type tinyint, type_desc nvarchar(60), name sysname, physical_name nvarchar(260),
            size int, max_size int, growth int, is_percent_growth bit);
        CREATE TABLE sys.dm_os_sys_info (ms_ticks bigint, cpu_count int, physical_memory_in_bytes bigint, physical_memory_kb bigint,
            sqlserver_start_time datetime, virtual_machine_type_desc nvarchar(60), sql_memory_model_desc nvarchar(120));
        CREATE TABLE sys.dm_os_schedulers (scheduler_id int, parent_node_id int, status nvarchar(60));
        CREATE TABLE sys.dm_os_host_info (host_platform nvarchar(256), host_distribution nvarchar(256));
        CREATE TABLE sys.sysprocesses (spid smallint, blocked smallint, waittime bigint, lastwaittype nchar(32), waitresource nchar(256), dbid smallint,
            ecid smallint, login_time datetime, last_batch datetime, open_tran smallint, status nchar(30), hostname nchar(128), program_name nchar(128),
            loginame nchar(128), context_info binary(128));
        CREATE TABLE sys.spt_values (name nvarchar(35), number int, type nchar(3));
        CREATE TABLE sys.sysconfigures (value int, config int);
        CREATE TABLE sys.syscurconfigs (value int, config int);
        CREATE TABLE sys.sysdatabases (name sysname, dbid smallint, crdate datetime, cmptlevel tinyint);
        CREATE TABLE sys.sysaltfiles (fileid smallint, groupid smallint, size int, maxsize int, growth int, status int, dbid smallint, name nchar(128),
            filename nchar(260));
        CREATE TABLE sys.sysperfinfo (object_name nchar(128), counter_name nchar(128), cntr_value bigint);
        """;

    /// <summary>The objects of every database's sys schema (found under dbo too, as [db].dbo.sysobjects).</summary>
    private const string DatabaseScript = """
        CREATE TABLE sys.database_principals (name sysname NOT NULL, principal_id int, type char(1), sid varbinary(85));
        INSERT INTO sys.database_principals VALUES (N'dbo', 1, 'S', 0x01), (N'guest', 2, 'S', 0x00);
        CREATE TABLE sys.query_store_runtime_stats (runtime_stats_id bigint NOT NULL, plan_id bigint, runtime_stats_interval_id bigint,
            count_executions bigint, last_execution_time datetimeoffset, avg_duration float, min_duration bigint, max_duration bigint,
            stdev_duration float, avg_cpu_time float, avg_logical_io_reads float);
        CREATE TABLE sys.query_store_runtime_stats_interval (runtime_stats_interval_id bigint NOT NULL, start_time datetimeoffset, end_time datetimeoffset);
        CREATE TABLE sys.query_store_plan (plan_id bigint NOT NULL, query_id bigint, is_forced_plan bit, force_failure_count bigint,
            last_force_failure_reason_desc nvarchar(128));
        CREATE TABLE sys.query_store_query (query_id bigint NOT NULL, query_text_id bigint, object_id bigint);
        CREATE TABLE sys.query_store_query_text (query_text_id bigint NOT NULL, query_sql_text nvarchar(max));
        CREATE TABLE sys.dm_db_file_space_usage (file_id smallint NOT NULL, unallocated_extent_page_count bigint, version_store_reserved_page_count bigint,
            user_object_reserved_page_count bigint, internal_object_reserved_page_count bigint);
        CREATE TABLE sys.schemas (name sysname, schema_id int);
        CREATE TABLE sys.objects (name sysname, object_id int, schema_id int, type char(2), type_desc nvarchar(60), is_ms_shipped bit);
        CREATE TABLE sys.tables (name sysname, object_id int, schema_id int);
        CREATE TABLE sys.columns (object_id int, name sysname, column_id int, system_type_id tinyint, max_length smallint, precision tinyint,
            scale tinyint, is_nullable bit);
        CREATE TABLE sys.indexes (object_id int, name sysname, index_id int, type tinyint, type_desc nvarchar(60), is_unique bit, is_primary_key bit,
            is_unique_constraint bit, is_disabled bit, has_filter bit, filter_definition nvarchar(max));
        CREATE TABLE sys.index_columns (object_id int, index_id int, index_column_id int, column_id int, key_ordinal tinyint, is_descending_key bit,
            is_included_column bit);
        CREATE TABLE sys.database_files (file_id int, type tinyint, type_desc nvarchar(60), name sysname, physical_name nvarchar(260), size int,
            max_size int, growth int, is_percent_growth bit);
        CREATE TABLE sys.database_query_store_options (desired_state_desc nvarchar(60), actual_state_desc nvarchar(60), readonly_reason int,
            current_storage_size_mb bigint, max_storage_size_mb bigint);
        CREATE TABLE sys.dm_db_partition_stats (object_id int, index_id int, partition_number int, row_count bigint, used_page_count bigint);
        CREATE TABLE sys.sysindexes (id int, indid smallint, name sysname, rowcnt bigint, rowmodctr int);
        CREATE TABLE sys.sysobjects (name sysname, id int, xtype char(2), uid smallint, type char(2));
        CREATE TABLE sys.sysusers (uid smallint, name sysname);
        CREATE TABLE sys.syscolumns (name sysname, id int, xtype tinyint, length smallint, xprec tinyint, colid smallint);
        """;

    /// <summary>msdb's history tables; those only checked with HAS_PERMS_BY_NAME hold their key alone.</summary>
    private const string MsdbScript = """
        CREATE TABLE dbo.backupset (backup_set_id int IDENTITY PRIMARY KEY, database_name nvarchar(128), type char(1), backup_start_date datetime,
            backup_finish_date datetime);
        CREATE TABLE dbo.suspect_pages (database_id int NOT NULL, file_id int NOT NULL, page_id bigint NOT NULL, event_type int, error_count int,
            last_update_date datetime);
        CREATE TABLE dbo.sysjobs (job_id uniqueidentifier NOT NULL PRIMARY KEY, name sysname NOT NULL, enabled tinyint);
        CREATE TABLE dbo.sysjobhistory (instance_id int IDENTITY PRIMARY KEY, job_id uniqueidentifier NOT NULL, step_id int, step_name sysname,
            message nvarchar(4000), run_status int, run_date int, run_time int);
        CREATE TABLE dbo.backupmediafamily (media_set_id int NOT NULL);
        CREATE TABLE dbo.backupmediaset (media_set_id int NOT NULL);
        CREATE TABLE dbo.restorehistory (restore_history_id int NOT NULL);
        CREATE TABLE dbo.sysjobsteps (job_id uniqueidentifier NOT NULL, step_id int NOT NULL);
        CREATE TABLE dbo.sysjobactivity (session_id int NOT NULL, job_id uniqueidentifier NOT NULL);
        CREATE TABLE dbo.sysjobschedules (schedule_id int NOT NULL, job_id uniqueidentifier NOT NULL);
        CREATE TABLE dbo.sysschedules (schedule_id int NOT NULL);
        CREATE TABLE dbo.syscategories (category_id int NOT NULL);
        """;

    /// <summary>What sp_adddistributiondb creates in the distribution database, with the columns the clients read.</summary>
    private const string DistributionScript = """
        CREATE TABLE dbo.MSdistribution_agents (id int IDENTITY PRIMARY KEY, name nvarchar(100), publisher_db sysname);
        CREATE TABLE dbo.MSdistribution_history (agent_id int NOT NULL, runstatus int, time datetime, delivery_latency int, comments nvarchar(4000),
            timestamp timestamp);
        CREATE TABLE dbo.MSrepl_errors (id int IDENTITY PRIMARY KEY, time datetime);
        """;

    /// <summary>Columns a release added or dropped, so a client that picks the wrong branch gets 207 as from that release.</summary>
    private static readonly (string Table, string Column, string? From, string? Before)[] Versioned =
    [
        ("dm_os_sys_info", "sqlserver_start_time", "10.0", null),
        ("dm_os_sys_info", "physical_memory_in_bytes", null, "11.0"),
        ("dm_os_sys_info", "physical_memory_kb", "11.0", null),
        ("dm_os_sys_info", "virtual_machine_type_desc", "10.50.2500", null),
        ("dm_os_sys_info", "sql_memory_model_desc", "13.0.4001", null),
        ("databases", "replica_id", "11.0", null),
        ("databases", "is_query_store_on", "13.0", null),
        ("indexes", "filter_definition", "10.0", null),
        ("indexes", "has_filter", "10.0", null),
    ];

    /// <summary>Objects that came with a release.</summary>
    private static readonly (string Table, string From)[] VersionedObjects = [("dm_os_host_info", "14.0")];

    public static void Install(SqlEngine engine) => engine.AddSystemObjects(database => Populate(engine, database));

    private static void Populate(SqlEngine engine, Database database)
    {
        Run(engine, database, DatabaseScript);
        if (database.Name.Equals("master", StringComparison.OrdinalIgnoreCase))
        {
            Run(engine, database, ServerScript);
            AddFunctions(engine, database.Schemas["sys"]);
        }
        if (database.Name.Equals("msdb", StringComparison.OrdinalIgnoreCase)) Run(engine, database, MsdbScript);
        AddViews(engine, database.Schemas["sys"]);
        foreach (var (name, from) in VersionedObjects)
            if (engine.Version < System.Version.Parse(from)) database.Schemas["sys"].Tables.Remove(name);
    }

    /// <summary>Creates the distribution database's tables (sp_adddistributiondb).</summary>
    public static void AddDistributionTables(SqlEngine engine, Database database) => Run(engine, database, DistributionScript);

    /// <summary>Runs a script of the stand-in's own in a database, as a session no DMV shows.</summary>
    private static void Run(SqlEngine engine, Database database, string script)
    {
        var session = new Session(engine, 0, new SqlLogin("sa", database.Name, "", "", ""), database.Name);
        var executor = new Executor(session, CancellationToken.None);
        executor.RunBatch(script, new ExecScope());
        if (executor.Output.OfType<SqlMessage>().FirstOrDefault(m => m.Severity > 10) is { } error)
            throw new InvalidOperationException($"System objects of {database.Name}: {error.Number} {error.Text}");
    }

    /// <summary>Replaces a declared table by a view computing its rows; with <paramref name="keepRows"/> the rows scripts
    /// insert follow the computed ones (sessions other than the stand-in's own). Columns of other releases are left out.</summary>
    private static void View(SqlEngine engine, Schema schema, string name, Func<Session, IEnumerable<object?[]>> rows, bool keepRows = false)
    {
        var declared = schema.Tables[name];
        var keep = Enumerable.Range(0, declared.Columns.Count).Where(i => keepRows || InRelease(engine, name, declared.Columns[i].Name)).ToArray();
        var columns = keep.Select(i => declared.Columns[i]).ToList();
        Table? table = null;
        table = new Table(name, schema, declared.ObjectId, columns)
        {
            SystemView = !keepRows,
            Provider = session => rows(session)
                .Select(row => keep.Select(i => Executor.Coerce(row[i], declared.Columns[i].Type)).ToArray())
                .Concat(keepRows && !Denied(engine, session.Login.LoginName, "VIEW SERVER STATE") ? table!.Rows : []),
        };
        schema.Tables[name] = table;
    }

    private static bool InRelease(SqlEngine engine, string table, string column)
    {
        foreach (var (t, c, from, before) in Versioned)
        {
            if (!t.Equals(table, StringComparison.OrdinalIgnoreCase) || !c.Equals(column, StringComparison.OrdinalIgnoreCase)) continue;
            if (from is not null && engine.Version < System.Version.Parse(from)) return false;
            if (before is not null && engine.Version >= System.Version.Parse(before)) return false;
        }
        return true;
    }

    // ---- Functions that answer from the table of their name

    private static void AddFunctions(SqlEngine engine, Schema sys)
    {
        Function(sys, "dm_exec_sql_text", 1, (_, args, row) => SameBytes(row[0], args[0]), LiveTexts);
        Function(sys, "dm_exec_plan_attributes", 1, (_, args, row) => SameBytes(row[0], args[0]));
        Function(sys, "dm_exec_text_query_plan", 3, (_, args, row) => SameBytes(row[0], args[0])
            && Equals(Number(row[1]), Number(args[1]) ?? 0) && Equals(Number(row[2]), Number(args[2]) ?? -1));
        Function(sys, "dm_io_virtual_file_stats", 0, (_, args, row) => Matches(row[0], args[0]) && Matches(row[1], args[1]));
        Function(sys, "dm_os_volume_stats", 0, (_, args, row) => Equals(Number(row[0]), Number(args[0])) && Equals(Number(row[1]), Number(args[1])));
        Function(sys, "dm_db_log_info", 0, (session, args, row) =>
            Equals(Number(row[0]), Number(args[0]) ?? session.Engine.Databases[session.Database].Id));
        // index_id 0 is the heap; NULL or -1 every index.
        Function(sys, "dm_db_index_operational_stats", 0, (_, args, row) => Matches(row[0], args[0]) && Matches(row[1], args[1])
            && (args[2] is null || Number(args[2]) == -1 || Equals(Number(row[2]), Number(args[2]))) && Matches(row[3], args[3]));
        // The rows stand for the default trace, whichever of its files is named.
        Function(sys, "fn_trace_gettable", 0, (_, _, _) => true);
        Function(sys, "fn_xe_file_target_read_file", 0, (_, args, row) => XeFileMatches(row, args));
    }

    private static void Function(Schema sys, string name, int keys, Func<Session, IReadOnlyList<object?>, object?[], bool> match,
        Func<Session, IReadOnlyList<object?>, IEnumerable<object?[]>>? more = null)
    {
        var table = sys.Tables[name];
        sys.Functions[name] = new TableFunction(table.Columns.Skip(keys).ToList(), (session, args) =>
        {
            var rows = table.Rows.Where(r => match(session, args, r)).Select(r => r[keys..]);
            return more is null ? rows : rows.Concat(more(session, args));
        });
    }

    /// <summary>dm_exec_sql_text also knows the batches of the stand-in's own sessions.</summary>
    private static IEnumerable<object?[]> LiveTexts(Session session, IReadOnlyList<object?> args)
    {
        foreach (var other in session.Engine.Sessions)
            if (other.RequestText is { } text && SameBytes(SqlHandle(text), args[0]))
                yield return [(short)session.Engine.Databases[other.Database].Id, null, text];
    }

    /// <summary>NULL or 0 in a DMV argument means every row.</summary>
    private static bool Matches(object? value, object? argument) => Number(argument) is null or 0 || Equals(Number(value), Number(argument));

    private static long? Number(object? value) => value is null ? null : (long?)SqlTypes.Convert(value, SqlTypes.BigInt);

    private static bool SameBytes(object? a, object? b) => a is byte[] x && b is byte[] y && x.AsSpan().SequenceEqual(y);

    /// <summary>sys.fn_xe_file_target_read_file(path, mdpath, initial_file_name, initial_offset): the events of the files the
    /// path's wildcard matches (by file name when the path has no folder), after the given offset of the given file.</summary>
    private static bool XeFileMatches(object?[] row, IReadOnlyList<object?> args)
    {
        if (row[2] is not string file || args[0] is not string path) return false;
        var name = path.IndexOfAny(['\\', '/']) >= 0 ? file : file[(file.LastIndexOfAny(['\\', '/']) + 1)..];
        if (!Collation.Like(name, path.Replace('*', '%'), null)) return false;
        if (args[2] is not string initial) return true;
        var order = Collation.CompareStrings(file, initial);
        return order > 0 || (order == 0 && (Number(row[3]) ?? 0) > (Number(args[3]) ?? 0));
    }

    /// <summary>The sql_handle of a batch text, as sys.dm_exec_requests and sys.dm_exec_connections give it.</summary>
    public static byte[] SqlHandle(string text) => [0x02, 0, 0, 0, .. SHA1.HashData(Encoding.Unicode.GetBytes(text))];

    // ---- Logins and permissions

    private static Table Master(SqlEngine engine, string name) => engine.Databases["master"].Schemas["sys"].Tables[name];

    /// <summary>A login seen for the first time becomes a server principal and a SQL login, and a member of sysadmin unless
    /// the options say otherwise.</summary>
    public static void RegisterLogin(SqlEngine engine, string login)
    {
        // SQL Server does not create a login when it first sees a name: a connection whose login
        // was never made by CREATE LOGIN fails with error 18456. This stub instead adds any
        // unknown name as a SQL login, and adds it to sysadmin too when Options.Sysadmin is set.
        var principals = Master(engine, "server_principals");
        if (PrincipalId(engine, login) is not null) return;
        var id = Math.Max(256, principals.Rows.Max(r => (int)r[0]!) + 1);
        principals.Rows.Add([id, login, Guid.NewGuid().ToByteArray(), "S", "SQL_LOGIN", false]);
        principals.Version++;
        var logins = Master(engine, "sql_logins");
        logins.Rows.Add([id, login, false, true, false]);
        logins.Version++;
        if (!engine.Options.Sysadmin) return;
        var members = Master(engine, "server_role_members");
        members.Rows.Add([3, id]);
        members.Version++;
    }

    public static int? PrincipalId(SqlEngine engine, string name) =>
        Master(engine, "server_principals").Rows.FirstOrDefault(r => Collation.CompareStrings((string)r[1]!, name) == 0)?[0] as int?;

    public static byte[]? Sid(SqlEngine engine, string login) =>
        Master(engine, "server_principals").Rows.FirstOrDefault(r => Collation.CompareStrings((string)r[1]!, login) == 0)?[2] as byte[];

    /// <summary>IS_SRVROLEMEMBER: null when there is no such role.</summary>
    public static bool? IsRoleMember(SqlEngine engine, string login, string role)
    {
        var roleId = Master(engine, "server_principals").Rows
            .FirstOrDefault(r => "R".Equals(r[3]) && Collation.CompareStrings((string)r[1]!, role) == 0)?[0] as int?;
        if (roleId is null) return null;
        // SQL Server's IS_SRVROLEMEMBER returns NULL when the login is not valid, as well as when
        // the role is not. Here a login that is missing from server_principals gives false
        // instead, because the null from PrincipalId matches no member row.
        var member = PrincipalId(engine, login);
        return Master(engine, "server_role_members").Rows.Any(r => Equals(r[0], roleId) && Equals(r[1], member));
    }

    /// <summary>Whether a DENY took a permission from the login; never for a member of sysadmin.</summary>
    public static bool Denied(SqlEngine engine, string login, string permission, string securable = "") =>
        engine.Denials.Contains((login.ToUpperInvariant(), permission.ToUpperInvariant(), securable.ToUpperInvariant()))
        && IsRoleMember(engine, login, "sysadmin") != true;

    /// <summary>Session ids of the sessions a script inserted, which the engine does not hand out.</summary>
    public static IEnumerable<int> SeededSessionIds(SqlEngine engine) =>
        engine.Databases["master"].Schemas["sys"].Tables.TryGetValue("dm_exec_sessions", out var sessions)
            ? sessions.Rows.Select(r => Convert.ToInt32(r[0], System.Globalization.CultureInfo.InvariantCulture))
            : [];
}
