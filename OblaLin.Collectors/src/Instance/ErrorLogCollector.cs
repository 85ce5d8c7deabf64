/*
 * Collects recent SQL Server errors from the first source that works: the error log via
 * xp_readerrorlog, then the default trace, then the exception and connectivity ring buffers.
 * CollectAsync first reads the server's UTC clock and its local-time offset. Each source converts
 * times between server-local and UTC with those values. Only entries newer than the previous
 * snapshot's ReadUntil are kept. Entries from the chosen source are grouped and merged into the
 * recent list by ErrorLogAnalysis, and the snapshot records which source was used, its coverage
 * note and the trace file path read.
 */
using System.Data.Common;
using System.Globalization;
using OblaLin.Core.Data;
using OblaLin.Core.Instances;

namespace OblaLin.Collectors.Instance;

/// <summary>
/// Samler serverens fejllog. Først forsøges SQL Servers egen fejllog (<c>xp_readerrorlog</c>).
/// Kan agenten ikke læse den, falder kollektoren tilbage til default tracen og derefter til
/// exception ring bufferen.
/// </summary>
public sealed class ErrorLogCollector : Collector<ErrorLogSnapshot>
{
    /// <summary>
    /// Returns one row: 1 when the login holds securityadmin or sysadmin, the server's
    /// local-minus-UTC offset in whole minutes (e.g. 120 on a UTC+2 server), and the server's
    /// current UTC time.
    /// </summary>
    internal const string CanReadErrorLogSql =
        """
        SELECT CASE WHEN IS_SRVROLEMEMBER(N'securityadmin') = 1 OR IS_SRVROLEMEMBER(N'sysadmin') = 1 THEN 1 ELSE 0 END,
               DATEDIFF(minute, GETUTCDATE(), GETDATE()), GETUTCDATE()
        """;

    /// <summary>
    /// Den tredje kilde, der bruges, når fejllog og default trace er utilgængelige: SQL Servers
    /// exception ring buffer. Leverer fejlnumre og alvor, men <em>ingen tekst</em>.
    /// </summary>
    internal const string RingBufferSql =
        """
        SELECT DATEADD(millisecond, -CAST((i.ms_ticks - rb.timestamp) % 1000 AS int), DATEADD(second, -CAST((i.ms_ticks - rb.timestamp) / 1000 AS int), GETUTCDATE())),
               rb.x.value('(//Exception/Error)[1]', 'int'), rb.x.value('(//Exception/Severity)[1]', 'int')
        FROM (SELECT timestamp, CAST(record AS xml) AS x FROM sys.dm_os_ring_buffers WHERE ring_buffer_type = N'RING_BUFFER_EXCEPTION') rb
        CROSS JOIN sys.dm_os_sys_info i
        """;

    /// <summary>
    /// Connectivity-ringbufferen registrerer fejlede loginforsøg (tid, state og klient-IP).
    /// </summary>
    internal const string ConnectivitySql =
        """
        SELECT DATEADD(millisecond, -CAST((i.ms_ticks - rb.timestamp) % 1000 AS int), DATEADD(second, -CAST((i.ms_ticks - rb.timestamp) / 1000 AS int), GETUTCDATE())),
               rb.x.value('(//SniConsumerError)[1]', 'int'), rb.x.value('(//State)[1]', 'int'), rb.x.value('(//RemoteHost)[1]', 'nvarchar(128)')
        FROM (SELECT timestamp, CAST(record AS xml) AS x FROM sys.dm_os_ring_buffers
              WHERE ring_buffer_type = N'RING_BUFFER_CONNECTIVITY' AND record LIKE N'%<SniConsumerError>18456</SniConsumerError>%') rb
        CROSS JOIN sys.dm_os_sys_info i
        """;

    /// <summary>
    /// Kildens dækningsnote, når default tracen er kilden.
    /// </summary>
    public const string DefaultTraceCoverage =
        "Fejl med severity 20 og derover og mislykkede logins fra SQL Servers default trace. Langsom I/O (833), læsegentagelser (825) og stack dumps står kun i selve fejlloggen, som kræver rollen securityadmin (xp_readerrorlog); OblaLin giver ikke agenten den som standard.";

    public const string RingBufferCoverage =
        "Kun fejlnumre og alvor (uden tekst) fra SQL Servers exception ring buffer og mislykkede logins fra connectivity ring buffer; langsom I/O (833), læsegentagelser (825) og stack dumps ses ikke. Giv agenten ALTER TRACE (valgfrit i grant-least-privilege.sql) for fejltekster og alvorlige fejl via default trace.";

    /// <summary>Hvor langt tilbage der læses ved første indsamling.</summary>
    public static readonly TimeSpan FirstLookBack = TimeSpan.FromHours(1);

    /// <summary>
    /// Tolerance på ring-bufferens tidspunkter: de regnes ud fra GETUTCDATE() ved hver læsning og kan
    /// derfor flytte sig en smule, så uden tolerancen kunne samme indgang tælles i to runder.
    /// </summary>
    internal static readonly TimeSpan RingBufferClockTolerance = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// Only stored and copied unchanged into every snapshot this collector returns.
    /// </summary>
    private readonly int loginFailureBurst;

    public override string Name => "error-log";

    public override TimeSpan DefaultInterval => TimeSpan.FromMinutes(5);

    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.ViewServerStatePermission];

    /// <summary>
    /// The burst threshold defaults to 20 when the caller passes nothing.
    /// </summary>
    public ErrorLogCollector(int loginFailureBurst = 20) =>
        this.loginFailureBurst = loginFailureBurst;

    protected override async Task<ErrorLogSnapshot> CollectAsync(CollectorContext context, ErrorLogSnapshot? previous)
    {
        var cancellationToken = context.CancellationToken;
        var connection = context.Connection;
        // Only the first row is used, so "now" comes from the server's clock and not the agent's,
        // which keeps every time window in one clock.
        var (canReadLog, offsetMinutes, serverUtcNow) = (await Db.QueryAsync(connection,
            CanReadErrorLogSql,
            r => (CanReadLog: r.Int(0) == 1, OffsetMinutes: r.Int(1), ServerUtcNow: r.DateTime(2)), cancellationToken).ConfigureAwait(false))[0];
        var now = new DateTimeOffset(DateTime.SpecifyKind(serverUtcNow, DateTimeKind.Utc));

        // A first run looks back one hour; later runs continue from the newest entry time stored
        // in the previous snapshot.
        var since = previous?.ReadUntil ?? now - FirstLookBack;
        var offset = TimeSpan.FromMinutes(offsetMinutes);
        string? coverage = null;
        string? traceFile = null;
        ErrorLogSource source;
        List<ErrorLogEntry> entries;

        List<ErrorLogEntry>? fromLog = null;
        // Without either role the error log is not tried at all, which saves a query that would
        // fail; a null result from a failed read also falls through to the default trace.
        if (canReadLog)
        {
            fromLog = await ReadErrorLogAsync(connection, since, now, offset, cancellationToken).ConfigureAwait(false);
        }

        if (fromLog is not null)
        {
            source = ErrorLogSource.ErrorLog;
            entries = fromLog;
        }
        else if (await ReadDefaultTraceAsync(connection, since, offset, previous?.TraceFile, cancellationToken).ConfigureAwait(false) is var viaTrace && viaTrace.HasValue)
        {
            coverage = DefaultTraceCoverage;
            traceFile = viaTrace.Value.File;
            source = ErrorLogSource.DefaultTrace;
            entries = viaTrace.Value.Entries;
        }
        else
        {
            // Sidste kilde: exception ring buffer (kræver ikke ALTER TRACE).
            var ringAfter = since + RingBufferClockTolerance;
            // Entries at or within 50 ms after the previous cut-off are dropped, so a ring-buffer
            // entry whose computed time has drifted slightly between runs is not counted again.
            entries = (await Db.QueryAsync(
                    connection,
                    RingBufferSql,
                    r =>
                    {
                        return new ErrorLogEntry(Utc(r.DateTime(0)), r.NullableInt(1), r.NullableInt(2), null);
                    },
                    cancellationToken).ConfigureAwait(false)).Where(e => e.At > ringAfter).ToList();
            // Connectivity rows are read only on major version 10 or later, and each becomes a
            // failed-login entry with error 18456, severity 14 and a message built from the state
            // and client host.
            if (context.Instance.Version.Major >= 10)
            {
                var logins = await Db.QueryAsync(
                    connection,
                    ConnectivitySql,
                    r =>
                    {
                        return new ErrorLogEntry(Utc(r.DateTime(0)), 18456, 14, $"Login failed (state {r.NullableInt(2)}) [CLIENT: {r.NullableString(3)}]");
                    },
                    cancellationToken).ConfigureAwait(false);
                entries.AddRange(logins.Where(e => e.At > ringAfter));
            }

            source = ErrorLogSource.RingBuffer;
            coverage = RingBufferCoverage;
        }

        var groups = ErrorLogAnalysis.Group(entries);
        // ReadUntil becomes the newest entry time, or stays at since when nothing was found. For
        // example, a newest entry at 08:15:30 makes the next run keep only entries strictly after
        // 08:15:30.
        return new ErrorLogSnapshot
        {
            CapturedAt = context.Now,
            Source = source,
            ReadUntil = entries.Count > 0 ? entries.Max(e => e.At) : since,
            Groups = groups,
            Recent = ErrorLogAnalysis.Recent(previous?.Recent ?? [], groups, context.Now),
            Coverage = coverage,
            TraceFile = traceFile,
            LoginFailureBurst = loginFailureBurst,
        };
    }

    /// <summary>
    /// Returns null only when the query throws a DbException, which the caller reads as "try the
    /// next source"; an empty list means the log was read and held nothing new.
    /// </summary>
    private static async Task<List<ErrorLogEntry>?> ReadErrorLogAsync(
        DbConnection connection, DateTimeOffset since, DateTimeOffset until, TimeSpan offset, CancellationToken cancellationToken)
    {
        try
        {
            // xp_readerrorlog filters on server-local times as text truncated to seconds, so the
            // bounds are shifted by the offset; lines from earlier in the starting second are
            // removed by the At > since filter below.
            var from = Local(since, offset);
            var to = Local(until.AddMinutes(1), offset); // et minuts margen efter serverens nu
            var lines = (await Db.QueryAsync<(DateTimeOffset At, string? Text)>(
                        connection,
                        BuildErrorLogSql(from, to),
                        r =>
                        {
                            // The log's times are server-local, so subtracting the offset gives
                            // UTC: local 10:00 with offset +120 minutes becomes 08:00 UTC. Text
                            // comes from the third column, and a missing text becomes an empty
                            // string.
                            return (Utc(r.DateTime(0)) - offset, r.NullableString(2) ?? string.Empty);
                        },
                        cancellationToken).ConfigureAwait(false))
                    .Where(l => l.At > since)
                    .Select(l => (l.At, l.Text))
                    .ToList();
            return ErrorLogAnalysis.ParseLines(lines).ToList();
        }
        catch (DbException)
        {
            return null; // mangler securityadmin (xp_readerrorlog kræver den)
        }
    }

    /// <summary>
    /// Builds the xp_readerrorlog call for the current log file (0), SQL Server log type (1), with
    /// no search strings and the two local time bounds as quoted literals.
    /// </summary>
    internal static string BuildErrorLogSql(string fromLocal, string toLocal) =>
        $"EXEC master.dbo.xp_readerrorlog 0, 1, NULL, NULL, '{fromLocal}', '{toLocal}'";

    /// <summary>
    /// Fejl fra default tracen: EventClass 20 er mislykkede logins, 22 er fejlloggens linjer. Mangler
    /// fejlnummeret, tolkes teksten som en fejllogslinje.
    /// </summary>
    private static async Task<(List<ErrorLogEntry> Entries, string File)?> ReadDefaultTraceAsync(
        DbConnection connection, DateTimeOffset since, TimeSpan offset, string? previousFile, CancellationToken cancellationToken)
    {
        try
        {
            // Only the path column is read. No default-trace row, or a null path, makes the method
            // return null so the ring buffer is used.
            var traces = await Db.QueryAsync(
                connection,
                "SELECT path, DATEDIFF(minute, GETUTCDATE(), GETDATE()) FROM sys.traces WHERE is_default = 1",
                r => r.NullableString(0),
                cancellationToken).ConfigureAwait(false);
            var path = traces.FirstOrDefault();
            if (path is null)
            {
                return null;
            }
            // A path equal to the previous one is read alone (1 file). Otherwise reading starts
            // from the base name returned by PrivilegeAnalysis.TraceFileBase with DEFAULT, so
            // fn_trace_gettable also reads its rollover files.
            var files = string.Equals(path, previousFile, StringComparison.OrdinalIgnoreCase)
                ? $"{Db.Literal(path)}, 1"
                : $"{Db.Literal(PrivilegeAnalysis.TraceFileBase(path))}, DEFAULT";
            var sinceLocal = Local(since, offset);
            var rows = await Db.QueryAsync(
                    connection,
                    BuildDefaultTraceSql(files, sinceLocal),
                    r =>
                    {
                        // StartTime is server-local like the error log, so the same offset is
                        // subtracted to get UTC.
                        return (StartTime: Utc(r.DateTime(0)) - offset, EventClass: r.Int(1), Error: r.NullableInt(2), Severity: r.NullableInt(3), Text: r.NullableString(4));
                    },
                    cancellationToken).ConfigureAwait(false);
            var entries = new List<ErrorLogEntry>();
            foreach (var row in rows)
            {
                // A failed login keeps its trace severity and falls back to 14 when severity is
                // missing.
                if (row.EventClass == 20)
                {
                    entries.Add(new ErrorLogEntry(row.StartTime, 18456, row.Severity ?? 14, row.Text));
                }
                else if (row.Error is > 0)
                {
                    entries.Add(new ErrorLogEntry(row.StartTime, row.Error, row.Severity, row.Text));
                }
                else
                {
                    // Uden fejlnummer: teksten tolkes som en fejllogslinje.
                    entries.AddRange(ErrorLogAnalysis.ParseLines(new[] { (row.StartTime, row.Text ?? string.Empty) }));
                }
            }
            // The path read is returned so the snapshot can store it for the next run's
            // comparison.
            return (entries.Where(e => e.At > since).ToList(), path);
        }
        catch (DbException)
        {
            return null;
        }
    }

    /// <summary>
    /// The since bound is compared as server-local text, matching the StartTime column.
    /// </summary>
    internal static string BuildDefaultTraceSql(string files, string sinceLocal) =>
        $"""
        SELECT StartTime, EventClass, Error, Severity, CAST(TextData AS nvarchar(2000))
        FROM sys.fn_trace_gettable({files})
        WHERE EventClass IN (20, 22) AND StartTime > '{sinceLocal}'
        """;

    /// <summary>
    /// Formats a UTC instant as server-local time without fractions or offset, e.g. 08:00:00.700
    /// UTC with offset +60 becomes "…T09:00:00".
    /// </summary>
    private static string Local(DateTimeOffset utc, TimeSpan offset) =>
        (utc.UtcDateTime + offset).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Marks a database DateTime as UTC without shifting it; callers subtract the offset themselves
    /// where the value is server-local.
    /// </summary>
    private static DateTimeOffset Utc(DateTime value) =>
        new(DateTime.SpecifyKind(value, DateTimeKind.Utc));
}
