/*
 * Runs two SQL Server queries per collection and packs both results into an ActivitySnapshot along
 * with the thresholds used. One query lists up to 100 open transactions with their log usage. The
 * other lists up to 50 requests that have run longer than a minute threshold. Both SQL templates
 * carry placeholders that BuildTransactionsSql and BuildLongRequestsSql fill in, and both share
 * the NotAgent filter. Start times are shifted from server local time to UTC inside SQL and then
 * tagged as UTC in C#. The previous snapshot is not used.
 */
using System.Globalization;
using OblaLin.Core.Data;
using OblaLin.Core.Instances;

namespace OblaLin.Collectors.Concurrency;

/// <summary>
/// Åbne transaktioner med log-forbrug og langvarige forespørgsler. Begge er rene live-billeder uden historik.
/// Systemprocesser, egen session og programmets egne forbindelser udelukkes.
/// </summary>
public sealed class ActivityCollector(
    int transactionMinutes = 10, int transactionLogMegabytes = 1024, int requestMinutes = 15) : Collector<ActivitySnapshot>
{
    /// <summary>
    /// The three thresholds drive the SQL and are also copied into every snapshot, so readers know
    /// which limits produced it.
    /// </summary>
    private readonly int _transactionMinutes = transactionMinutes;
    private readonly int _transactionLogMegabytes = transactionLogMegabytes;
    private readonly int _requestMinutes = requestMinutes;

    private const string NotAgent =
        "s.is_user_process = 1 AND s.session_id <> @@SPID AND (s.program_name IS NULL OR s.program_name NOT LIKE N'OblaLin Pro%')";

    /// <summary>
    /// The inner query yields one row per session and transaction, summing log bytes across
    /// databases. The LEFT JOIN plus ISNULL gives transactions with no database rows 0 used, 0
    /// reserved and a dbs count of 0. The ORDER BY puts transactions at or over the log threshold
    /// first and then the oldest, so TOP 100 keeps the heaviest. Text comes from the session's
    /// first request or else the connection's most recent handle. Offsets are in bytes of Unicode
    /// text, so /2 + 1 turns byte offset 20 into character 11.
    /// </summary>
    internal const string TransactionsSql =
        "SELECT TOP 100 t.session_id, t.transaction_id, t.name, DATEADD(minute, DATEDIFF(minute, GETDATE(), GETUTCDATE()), t.begin_time),\n" +
        "       t.used, t.reserved, t.db, t.dbs, s.login_name, s.host_name, s.program_name, s.status, r.wait_type,\n" +
        "       CAST(CASE WHEN r.sql_handle IS NOT NULL\n" +
        "                 THEN SUBSTRING(q.text, r.statement_start_offset / 2 + 1,\n" +
        "                      CASE WHEN r.statement_end_offset = -1 THEN 1000 ELSE (r.statement_end_offset - r.statement_start_offset) / 2 + 1 END)\n" +
        "                 ELSE LEFT(q.text, 1000) END AS nvarchar(1000))\n" +
        "FROM (SELECT st.session_id, at.transaction_id, MAX(at.name) AS name, MIN(at.transaction_begin_time) AS begin_time,\n" +
        "             ISNULL(SUM(dt.database_transaction_log_bytes_used), 0) AS used, ISNULL(SUM(dt.database_transaction_log_bytes_reserved), 0) AS reserved,\n" +
        "             MIN(DB_NAME(dt.database_id)) AS db, COUNT(DISTINCT dt.database_id) AS dbs\n" +
        "      FROM sys.dm_tran_session_transactions st\n" +
        "      JOIN sys.dm_tran_active_transactions at ON at.transaction_id = st.transaction_id\n" +
        "      LEFT JOIN sys.dm_tran_database_transactions dt ON dt.transaction_id = st.transaction_id AND dt.database_id <> 32767\n" +
        "      GROUP BY st.session_id, at.transaction_id) t\n" +
        "JOIN sys.dm_exec_sessions s ON s.session_id = t.session_id\n" +
        "OUTER APPLY (SELECT TOP 1 x.sql_handle, x.statement_start_offset, x.statement_end_offset, x.wait_type FROM sys.dm_exec_requests x\n" +
        "             WHERE x.session_id = t.session_id ORDER BY x.request_id) r\n" +
        "OUTER APPLY (SELECT TOP 1 c.most_recent_sql_handle FROM sys.dm_exec_connections c WHERE c.session_id = t.session_id) c\n" +
        "OUTER APPLY sys.dm_exec_sql_text(COALESCE(r.sql_handle, c.most_recent_sql_handle)) q\n" +
        "WHERE {notAgent} AND t.begin_time IS NOT NULL\n" +
        "ORDER BY CASE WHEN t.used + t.reserved >= {logBytes} THEN 0 ELSE 1 END, t.begin_time";

    /// <summary>
    /// Keeps only requests whose elapsed milliseconds exceed the threshold and whose
    /// percent_complete is 0, longest first. When the end offset is -1 the substring length falls
    /// back to 1000 characters.
    /// </summary>
    internal const string LongRequestsSql =
        "SELECT TOP 50 r.session_id, DATEADD(minute, DATEDIFF(minute, GETDATE(), GETUTCDATE()), r.start_time), r.total_elapsed_time, r.command, r.status,\n" +
        "       r.wait_type, r.wait_time, DB_NAME(r.database_id), s.login_name, s.host_name, s.program_name, r.blocking_session_id,\n" +
        "       CAST(SUBSTRING(q.text, r.statement_start_offset / 2 + 1,\n" +
        "            CASE WHEN r.statement_end_offset = -1 THEN 1000 ELSE (r.statement_end_offset - r.statement_start_offset) / 2 + 1 END) AS nvarchar(1000))\n" +
        "FROM sys.dm_exec_requests r\n" +
        "JOIN sys.dm_exec_sessions s ON s.session_id = r.session_id\n" +
        "OUTER APPLY sys.dm_exec_sql_text(r.sql_handle) q\n" +
        "WHERE {notAgent} AND r.total_elapsed_time > {thresholdMs} AND r.percent_complete = 0\n" +
        "ORDER BY r.total_elapsed_time DESC";

    public override string Name => "activity";

    public override TimeSpan DefaultInterval => TimeSpan.FromMinutes(1);

    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.ViewServerStatePermission];

    /// <summary>
    /// The ordinals read in both mappers must match the SELECT column order of the matching SQL;
    /// adding or moving a column means updating both places.
    /// </summary>
    protected override async Task<ActivitySnapshot> CollectAsync(CollectorContext context, ActivitySnapshot? previous)
    {
        var cancellationToken = context.CancellationToken;
        // Column 3 is the UTC-shifted begin time, and columns 4 and 5 are the summed used and
        // reserved log bytes.
        var transactions = await Db.QueryAsync(context.Connection, BuildTransactionsSql(_transactionLogMegabytes), r => new OpenTransaction(
                r.Int(0), r.Long(1), r.NullableString(2), Utc(r.DateTime(3)), r.Long(4), r.Long(5),
                r.NullableString(6), r.Int(7), r.NullableString(8), r.NullableString(9), r.NullableString(10),
                r.NullableString(11), r.NullableString(12), r.NullableString(13)), cancellationToken)
            .ConfigureAwait(false);
        // The command text is trimmed, and a NULL blocking session id becomes 0.
        var longRequests = await Db.QueryAsync(context.Connection, BuildLongRequestsSql(_requestMinutes), r => new LongRunningRequest(
            r.Int(0), Utc(r.DateTime(1)), r.Long(2), r.String(3).Trim(), r.NullableString(4),
            r.NullableString(5), r.Long(6), r.NullableString(7), r.NullableString(8), r.NullableString(9),
            r.NullableString(10), r.NullableInt(11) ?? 0, r.NullableString(12)), cancellationToken).ConfigureAwait(false);

        // Only long requests pass through ActivityAnalysis.IsStatement; transactions are stored
        // exactly as the query returned them.
        return new ActivitySnapshot
        {
            CapturedAt = context.Now,
            Transactions = transactions,
            LongRequests = longRequests.Where(ActivityAnalysis.IsStatement).ToList(),
            TransactionMinutes = _transactionMinutes,
            TransactionLogMegabytes = _transactionLogMegabytes,
            RequestMinutes = _requestMinutes
        };
    }

    internal static string BuildTransactionsSql(int transactionLogMegabytes)
    {
        // The long literals make the multiplication 64-bit, so large megabyte values cannot
        // overflow int: 1024 MB becomes 1073741824 bytes.
        var logBytes = transactionLogMegabytes * 1024L * 1024L;
        return TransactionsSql
            .Replace("{notAgent}", NotAgent, StringComparison.Ordinal)
            .Replace("{logBytes}", logBytes.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
    }

    internal static string BuildLongRequestsSql(int requestMinutes)
    {
        // For example, 15 minutes becomes 900000 milliseconds, compared against
        // total_elapsed_time.
        var thresholdMs = requestMinutes * 60000L;
        return LongRequestsSql.Replace("{notAgent}", NotAgent, StringComparison.Ordinal)
            .Replace("{thresholdMs}", thresholdMs.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
    }

    /// <summary>
    /// The reader returns an Unspecified kind, which DateTimeOffset would treat as local time.
    /// Marking it UTC gives a zero offset for a value that SQL already converted.
    /// </summary>
    private static DateTimeOffset Utc(DateTime value) =>
        new(DateTime.SpecifyKind(value, DateTimeKind.Utc));
}
