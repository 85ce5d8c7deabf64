using OblaLin.Core.Data;
using OblaLin.Core.Instances;
using OblaLin.Core.Models;

namespace OblaLin.Collectors.Performance;

/// <summary>
/// Frequent sampling of the requests that are waiting right now. Each sample records the
/// session, wait type and time, database, blocking session, query identity and statement text.
/// </summary>
public sealed class WaitSamplingCollector : Collector<WaitSampleSnapshot>
{
    // The monitor's own sessions ('OblaLin Pro%') are excluded from the samples.
    private const string From =
        """
        FROM sys.dm_exec_requests r
        JOIN sys.dm_exec_sessions s ON s.session_id = r.session_id
        OUTER APPLY sys.dm_exec_sql_text(r.sql_handle) st
        WHERE s.is_user_process = 1 AND r.session_id <> @@SPID AND r.wait_type IS NOT NULL
          AND (s.program_name IS NULL OR s.program_name NOT LIKE N'OblaLin Pro%')
        """;
    /// <summary>
    /// Column order matters: the row reader maps index 3 to the database name, 4 to the blocking
    /// session, 5 to the query identity and 6 to the statement text.
    /// </summary>
    private const string Columns =
        "r.session_id, r.wait_type, r.wait_time, DB_NAME(r.database_id), r.blocking_session_id,";
    /// <summary>
    /// Offsets are in bytes of nvarchar text, so halving them gives characters and +1 makes them
    /// 1-based for SUBSTRING. An end offset of -1 means the statement runs to the end of the batch,
    /// so up to 4000 characters are taken.
    /// </summary>
    private const string Text =
        """
        CAST(SUBSTRING(st.text, r.statement_start_offset / 2 + 1,
             CASE WHEN r.statement_end_offset = -1 THEN 4000 ELSE (r.statement_end_offset - r.statement_start_offset) / 2 + 1 END) AS nvarchar(4000))
        """;

    /// <summary>
    /// An all-zero query_hash is reported as NULL so that requests without a real hash don't
    /// collapse into one identity.
    /// </summary>
    internal const string Sql2008 = "SELECT " + Columns +
        """
        CASE WHEN r.query_hash IS NULL OR r.query_hash = 0x0000000000000000 THEN NULL ELSE CONVERT(varchar(20), r.query_hash, 1) END,
        """ + "\n" + Text + "\n" + From;

    /// <summary>
    /// With no query_hash, the identity is the sql_handle in hex plus the start and end offsets,
    /// separated by colons.
    /// </summary>
    internal const string Sql2005 = "SELECT " + Columns +
        """
        CASE WHEN r.sql_handle IS NULL THEN NULL
             ELSE sys.fn_varbintohexstr(r.sql_handle) + ':' + CAST(r.statement_start_offset AS varchar(12)) + ':' + CAST(r.statement_end_offset AS varchar(12)) END,
        """ + "\n" + Text + "\n" + From;

    public override string Name => "wait-sampling";

    public override TimeSpan DefaultInterval => WaitSampling.Interval;

    // VIEW SERVER STATE: dm_exec_requests/sessions are server-scoped structures, not merely a
    // database permission.
    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.ViewServerStatePermission];

    public override bool IsSampling => true;

    protected override async Task<WaitSampleSnapshot?> CollectAsync(CollectorContext context, WaitSampleSnapshot previous)
    {
        // Major version 10 and later use query_hash; older versions fall back to the handle-based
        // identity.
        var sql = context.Instance.Version.Major >= 10 ? Sql2008 : Sql2005;
        var rows = await Db.QueryAsync(context.Connection, sql,
            r => new WaitingRequest(r.Int(0), r.String(1), r.Long(2), r.NullableString(3), r.NullableString(5),
                                    r.NullableString(6), r.NullableInt(4) ?? 0),
            context.CancellationToken).ConfigureAwait(false);
        // Rows are aggregated into one snapshot for this instant; the previous snapshot is not
        // used.
        return WaitSampling.Aggregate(rows, context.Now);
    }
}
