/*
 * Seeds a blocking chain, two open transactions, a long request and two deadlock reports into the
 * system objects, then runs the blocking, activity and deadlocks collectors on two server versions
 * and checks each snapshot. Session 61 sleeps inside a transaction and holds the lock that session
 * 62's UPDATE waits on. The deadlocks collector runs twice on the same instance, and the second
 * run receives the first run's payload as its previous state.
 */
using System.Globalization;
using OblaLin.Core.Data;

namespace OblaLin.Tests.Collectors;

/// <summary>
/// Blocking, open transactions, long requests and deadlocks; SQL Server 2012 and later read the
/// blocker's database from its session and the deadlocks from system_health's files, 2008 R2
/// from its request and the ring buffer.
/// </summary>
public sealed class ConcurrencyCollectorTests
{
    /// <summary>
    /// Builds one xml_deadlock_report event whose timestamp is formatted in invariant culture with
    /// a literal Z, so callers pass a UTC time. Both processes, spid 61 holding U and spid 62
    /// holding X as the listed victim, carry the given client app, so two calls give reports that
    /// differ only in app and time.
    /// </summary>
    private static string Deadlock(DateTime at, string clientApp) =>
        $"""<event name="xml_deadlock_report" timestamp="{at.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)}"><data name="xml_report"><value><deadlock><victim-list><victimProcess id="p2"/></victim-list><process-list><process id="p1" spid="61" currentdbname="Sales" loginname="axservice" clientapp="{clientApp}" lockMode="U"><inputbuf>UPDATE INVENTSUM SET QTY = 1</inputbuf></process><process id="p2" spid="62" currentdbname="Sales" loginname="webshop" clientapp="{clientApp}" lockMode="X"><inputbuf>UPDATE INVENTTRANS SET QTY = 2</inputbuf></process></process-list></deadlock></value></data></event>""";

    /// <summary>
    /// Returns one T-SQL script: session 61 has no request row and is the idle head blocker, while
    /// session 62's suspended request names 61 as its blocker with LCK_M_U. Both deadlock events go
    /// into the file target and, concatenated, into the system_health ring buffer, so either
    /// reading path sees the same pair.
    /// </summary>
    private static string Seed(DateTime now)
    {
        // The foreign deadlock is ten minutes older than the agent's own. The XML holds no single
        // quotes, so it can sit inside the N'...' literals unescaped.
        string theirs = Deadlock(now.AddMinutes(-30), "WebShop"), ours = Deadlock(now.AddMinutes(-20), "OblaLin Pro");
        return $"""
            CREATE DATABASE Sales;
            GO
            INSERT INTO sys.dm_exec_sessions (session_id, login_time, host_name, program_name, login_name, status, context_info, last_request_end_time,
                is_user_process, database_id, open_transaction_count) VALUES
                (61, DATEADD(hour, -2, GETDATE()), N'AOS01', N'Microsoft Dynamics AX', N'axservice', N'sleeping', CAST('jdoe' AS varbinary(128)),
                 DATEADD(minute, -40, GETDATE()), 1, DB_ID(N'Sales'), 1),
                (62, DATEADD(hour, -1, GETDATE()), N'WEB01', N'WebShop', N'webshop', N'running', NULL, DATEADD(minute, -20, GETDATE()), 1, DB_ID(N'Sales'), 1);
            INSERT INTO sys.dm_exec_connections (session_id, most_recent_sql_handle) VALUES (61, 0x0201), (62, 0x0202);
            INSERT INTO sys.dm_exec_requests (session_id, request_id, start_time, status, command, sql_handle, statement_start_offset, statement_end_offset,
                database_id, blocking_session_id, wait_type, wait_time, wait_resource, percent_complete, total_elapsed_time, query_hash)
            VALUES (62, 0, DATEADD(minute, -20, GETDATE()), N'suspended', N'UPDATE', 0x0202, 0, -1, DB_ID(N'Sales'), 61, N'LCK_M_U', 1200000,
                N'KEY: 7:72057594045661184 (8194443284a0)', 0, 1200000, 0x1A2B3C4D5E6F7081);
            INSERT INTO sys.dm_exec_sql_text (sql_handle, dbid, text) VALUES
                (0x0201, DB_ID(N'Sales'), N'UPDATE INVENTSUM SET QTY = 1'), (0x0202, DB_ID(N'Sales'), N'UPDATE INVENTTRANS SET QTY = 2');
            INSERT INTO sys.dm_tran_session_transactions (session_id, transaction_id) VALUES (61, 1001), (62, 1002);
            INSERT INTO sys.dm_tran_active_transactions (transaction_id, name, transaction_begin_time) VALUES
                (1001, N'user_transaction', DATEADD(minute, -45, GETDATE())), (1002, N'UPDATE', DATEADD(minute, -20, GETDATE()));
            INSERT INTO sys.dm_tran_database_transactions (transaction_id, database_id, database_transaction_log_bytes_used, database_transaction_log_bytes_reserved)
            VALUES (1001, DB_ID(N'Sales'), 1048576, 2097152), (1002, DB_ID(N'Sales'), 0, 0);
            INSERT INTO sys.fn_xe_file_target_read_file (object_name, event_data, file_name, file_offset) VALUES
                (N'xml_deadlock_report', N'{theirs}', N'/var/opt/mssql/log/system_health_0_1.xel', 1024),
                (N'xml_deadlock_report', N'{ours}', N'/var/opt/mssql/log/system_health_0_1.xel', 2048);
            INSERT INTO sys.dm_xe_sessions (address, name) VALUES (0x0000000000000001, N'system_health');
            INSERT INTO sys.dm_xe_session_targets (event_session_address, target_name, target_data)
            VALUES (0x0000000000000001, N'ring_buffer', N'<RingBufferTarget>{theirs}{ours}</RingBufferTarget>');
            """;
    }

    [Theory]
    [InlineData("13.0.5026.0", "Sales")]
    [InlineData("10.50.6000.34", null)]
    public async Task Concurrency_collectors_compute_their_snapshots_from_the_system_objects(string version, string? idleBlockerDatabase)
    {
        // One timestamp feeds both the deadlock times in the seed and the collection time, so the
        // 30 and 20 minute offsets hold exactly.
        var now = DateTime.UtcNow;
        await using var instance = new MonitoredInstance(version, Seed(now));
        var data = await instance.CollectAsync(now, "blocking", "activity", "deadlocks");

        var blocking = Assert.IsType<BlockingSnapshot>(data["blocking"]);
        var head = Assert.Single(blocking.HeadBlockers);
        // With no request for session 61, its SQL text can only come from handle 0x0201 via
        // sys.dm_exec_connections. The context_info bytes cast from a string come back as
        // uppercase hex digits.
        Assert.Equal((61, idleBlockerDatabase, "UPDATE INVENTSUM SET QTY = 1", "6A646F65"), (head.SessionId, head.DatabaseName, head.SqlText, head.ContextInfo));
        var blocked = blocking.Sessions.Single(s => s.SessionId == 62);
        Assert.Equal((61, "LCK_M_U", "Sales"), (blocked.BlockingSessionId, blocked.WaitType, blocked.DatabaseName));

        var activity = Assert.IsType<ActivitySnapshot>(data["activity"]);
        var oldest = activity.Transactions.Single(t => t.SessionId == 61);
        // Log size is used plus reserved bytes: 1048576 + 2097152 = 3145728, divided by 1048576
        // gives 3.0 MB.
        Assert.Equal((3.0, "Sales", "UPDATE INVENTSUM SET QTY = 1"), (oldest.LogMegabytes, oldest.DatabaseName, oldest.Statement));
        // Only session 62 has a request row, running 20 minutes (1200000 ms elapsed).
        var request = Assert.Single(activity.LongRequests);
        Assert.Equal((62, 61, "Sales"), (request.SessionId, request.BlockingSessionId, request.DatabaseName));

        // The agent's own deadlock (every process "OblaLin Pro") is dropped; a second run finds nothing new.
        var deadlock = Assert.Single(Assert.IsType<DeadlockSnapshot>(data["deadlocks"]).NewDeadlocks);
        Assert.Equal((62, true), (deadlock.Processes.Single(p => p.IsVictim).SessionId, deadlock.Processes.Count == 2));
        // Five minutes later the seeded events are unchanged, and with the first payload as
        // previous state the same deadlock must not be reported again.
        Assert.Empty(Assert.IsType<DeadlockSnapshot>((await instance.CollectAsync(now.AddMinutes(5), "deadlocks"))["deadlocks"]).NewDeadlocks);
    }
}
