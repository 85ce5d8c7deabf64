/*
 * Captures a snapshot of the sessions involved in blocking, covering each blocked session and each
 * session that blocks another. On major version 9 and later it builds a DMV query, varying parts
 * of it for versions 10 and 11; older servers read sysprocesses. Both queries return the same 14
 * columns in the same order, so a single mapper serves both. The previous snapshot is ignored.
 */
using OblaLin.Core.Data;
using OblaLin.Core.Instances;

namespace OblaLin.Collectors.Concurrency;

/// <summary>
/// Samler de aktuelle blokeringsbilleder: blokerede sessioner og de sessioner, der blokerer dem.
/// </summary>
public sealed class BlockingCollector : Collector<BlockingSnapshot>
{
    public override string Name => "blocking";

    public override TimeSpan DefaultInterval => TimeSpan.FromMinutes(1);

    protected override async Task<BlockingSnapshot> CollectAsync(CollectorContext context, BlockingSnapshot? previous)
    {
        var version = context.Instance.Version;
        IReadOnlyList<SessionInfo> sessions;
        // Major version 9 and up uses the generated DMV query; anything lower falls back to the
        // fixed sysprocesses query.
        if (version.Major >= 9)
            sessions = await Db.QueryAsync(context.Connection, BuildSql2005(version), Map2005, context.CancellationToken)
                .ConfigureAwait(false);
        else
            sessions = await Db.QueryAsync(context.Connection, Sql2000, Map2000, context.CancellationToken).ConfigureAwait(false);

        return new BlockingSnapshot { CapturedAt = context.Now, Sessions = sessions };
    }

    /// <summary>
    /// SQL Server 2000: samme kolonner fra sysprocesses; SQL-teksten er ikke tilgængelig og returneres som NULL.
    /// </summary>
    internal const string Sql2000 =
        "SELECT p.spid, NULLIF(CASE WHEN p.blocked = p.spid THEN 0 ELSE p.blocked END, 0), RTRIM(p.status), RTRIM(p.lastwaittype),\n" +
        "       p.waittime, RTRIM(p.waitresource), DB_NAME(p.dbid), RTRIM(p.loginame), RTRIM(p.hostname), RTRIM(p.program_name),\n" +
        "       p.open_tran, CAST(NULL AS nvarchar(4000)), p.last_batch, p.context_info\n" +
        "FROM master.dbo.sysprocesses p\n" +
        "WHERE (p.blocked > 0 AND p.blocked <> p.spid)\n" +
        "   OR p.spid IN (SELECT blocked FROM master.dbo.sysprocesses WHERE blocked > 0 AND blocked <> spid)";

    /// <summary>
    /// From version 11 the session's own transaction count and database are used. Below that,
    /// transactions are counted from the session transactions view and the database comes only from
    /// the request, so idle blockers get a NULL database. Below version 10, context_info is read
    /// from the sysprocesses row with ecid 0.
    /// </summary>
    internal static string BuildSql2005(SqlServerVersion version)
    {
        var openTransactions = version.Major >= 11
            ? "s.open_transaction_count"
            : "(SELECT COUNT(*) FROM sys.dm_tran_session_transactions st WHERE st.session_id = s.session_id)";
        var databaseId = version.Major >= 11 ? "COALESCE(r.database_id, s.database_id)" : "r.database_id";
        var contextInfo = version.Major >= 10
            ? "s.context_info"
            : "(SELECT TOP 1 p.context_info FROM sys.sysprocesses p WHERE p.spid = s.session_id AND p.ecid = 0)";
        // The statement is cut from the batch text by byte offsets, with an end offset of -1
        // meaning DATALENGTH, and the result is capped at 4000 characters. The WHERE clause keeps
        // sessions that are blocked or that appear as another request's blocker.
        return
            "SELECT s.session_id, NULLIF(r.blocking_session_id, 0), COALESCE(r.status, s.status), r.wait_type, r.wait_time, r.wait_resource,\n" +
            "       DB_NAME(" + databaseId + "), s.login_name, s.host_name, s.program_name, " + openTransactions + ",\n" +
            "       LEFT(CASE WHEN r.sql_handle IS NOT NULL AND r.statement_start_offset IS NOT NULL\n" +
            "                 THEN SUBSTRING(t.text, r.statement_start_offset / 2 + 1,\n" +
            "                      (CASE WHEN r.statement_end_offset = -1 THEN DATALENGTH(t.text) ELSE r.statement_end_offset END\n" +
            "                       - r.statement_start_offset) / 2 + 1)\n" +
            "                 ELSE t.text END, 4000),\n" +
            "       s.last_request_end_time, " + contextInfo + "\n" +
            "FROM sys.dm_exec_sessions s\n" +
            "LEFT JOIN sys.dm_exec_requests r ON r.session_id = s.session_id\n" +
            "LEFT JOIN sys.dm_exec_connections c ON c.session_id = s.session_id\n" +
            "OUTER APPLY sys.dm_exec_sql_text(COALESCE(r.sql_handle, c.most_recent_sql_handle)) t\n" +
            "WHERE r.blocking_session_id > 0\n" +
            "   OR s.session_id IN (SELECT blocking_session_id FROM sys.dm_exec_requests WHERE blocking_session_id > 0)";
    }

    /// <summary>
    /// The NULLIF in SQL turns a blocking id of 0 into null, and a NULL transaction count maps to
    /// 0.
    /// </summary>
    private static SessionInfo Map2005(Row r) => new()
    {
        SessionId = r.Int(0),
        BlockingSessionId = r.NullableInt(1),
        Status = r.NullableString(2),
        WaitType = r.NullableString(3),
        WaitTimeMs = r.NullableLong(4),
        WaitResource = r.NullableString(5),
        DatabaseName = r.NullableString(6),
        LoginName = r.NullableString(7),
        HostName = r.NullableString(8),
        ProgramName = r.NullableString(9),
        OpenTransactionCount = r.NullableInt(10) ?? 0,
        SqlText = r.NullableString(11),
        LastRequestEndTime = r.NullableDateTime(12),
        ContextInfo = r.NullableHex(13)
    };

    // SQL Server 2000-forespørgslen returnerer kolonnerne i samme rækkefølge.
    private static SessionInfo Map2000(Row r) => Map2005(r);
}
