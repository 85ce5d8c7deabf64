/*
 * Reads and writes monitoring history in a SQL Server database through Dapper. The constructor
 * fixes the connection string once, and every public reader opens its own connection, runs one
 * parameterized query over a time range and returns the rows as a list. The save methods take a
 * connection their caller already opened and send each batch as one JSON parameter that the server
 * unpacks with OPENJSON. Times are stored as UTC DateTime values, truncated by Utc where they form
 * part of a row's identity. The static constructor makes Dapper send those values as datetime2.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Microsoft.Data.SqlClient;
using OblaLin.Core.Data;

namespace OblaLin.Repository;

/// <summary>
/// Historical store for collected data and generated findings.
/// </summary>
public sealed partial class InsightRepository
{
    internal const int MaxDetailsJson = 4000;

    /// <summary>Statements stored per sample at most.</summary>
    public const int MaxQueriesPerSample = 100;

    /// <summary>
    /// Application name sent by the repository's connections unless the connection string sets its own.
    /// </summary>
    public const string ApplicationName = "OblaLin Pro (repository)";

    /// <summary>
    /// Always holds the output of WithApplicationName, so every connection opened by OpenAsync
    /// carries the repository's application name.
    /// </summary>
    private readonly string _connectionString;

    /// <summary>
    /// General defaults match property names case-sensitively and write them exactly as declared.
    /// The OPENJSON WITH clauses in the save methods depend on this, because their default paths
    /// are the column names (SessionId, Key, LogBytes and so on) and JSON paths are case-sensitive.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.General);

    /// <summary>
    /// A static constructor runs once, before the type is first used. AddTypeMap changes Dapper's
    /// mapping for the whole process, so every Dapper call made afterwards sends DateTime as
    /// datetime2, not only this class's calls.
    /// </summary>
    static InsightRepository()
    {
        // Dapper sends DateTime parameters as datetime by default; the schema uses datetime2.
        SqlMapper.AddTypeMap(typeof(DateTime), DbType.DateTime2);
        SqlMapper.AddTypeMap(typeof(DateTime?), DbType.DateTime2);
    }

    public InsightRepository(string connectionString)
    {
        _connectionString = WithApplicationName(connectionString);
    }

    /// <summary>
    /// The connection string with its application name defaulted to
    /// <see cref="ApplicationName"/> — without it the provider's own default is sent.
    /// A string that sets one explicitly is left alone.
    /// </summary>
    public static string WithApplicationName(string connectionString)
    {
        // Parsing the string here means a malformed connection string throws when the repository
        // is constructed rather than on the first query.
        var builder = new SqlConnectionStringBuilder(connectionString);
        // The default is read from a freshly built builder rather than written as a literal, so it
        // follows whatever the provider uses. A string that explicitly sets exactly that default
        // value cannot be told apart from one that sets nothing, so it is overridden too.
        if (builder.ApplicationName == new SqlConnectionStringBuilder().ApplicationName)
            builder.ApplicationName = ApplicationName;
        return builder.ConnectionString;
    }

    /// <summary>
    /// Applies any pending schema changes.
    /// </summary>
    public Task<int> MigrateAsync(CancellationToken cancellationToken = default) =>
        SchemaMigrator.MigrateAsync(_connectionString, cancellationToken);

    /// <summary>
    /// Opens a connection to the repository database.
    /// </summary>
    private async Task<SqlConnection> OpenAsync(CancellationToken cancellationToken)
    {
        // A new connection per call; the caller owns it and disposes it, as the readers do with
        // await using. ADO.NET pooling by connection string keeps this from opening a new physical
        // connection each time.
        var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        return connection;
    }

    /// <summary>
    /// SQL Server's error number for a session chosen as a deadlock victim.
    /// </summary>
    private const int DeadlockVictim = 1205;

    public const long BlockingThresholdMs = 5000;

    private const string InstanceColumns =
        """
        ConfiguredInstanceId, Name, Server, Port, Authentication, UserName, PasswordCipher, PasswordKeyId, Encryption, TrustServerCertificate,
        Source, Paused, MonitorNewDatabases, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy, RemovedAt, LastDiscoveryAt, LastDiscoveryError, CredentialError
        """;

    public const int AxBatchRunsPerJob = 20;

    /// <summary>The width of the AX texts stored with a batch run (AxBatchRuns.Caption is nvarchar(200)).</summary>
    private const int MaxAxTextLength = 200;

    public const int MaxFindingPage = 1000;

    private const int DeleteBatchSize = 5000;

    /// <summary>
    /// Expects Findings aliased f and Instances aliased i, the same aliases
    /// GetFindingsActiveDuringAsync joins with.
    /// </summary>
    private const string FindingColumns =
        """
        f.FindingId, f.InstanceId, i.Name AS InstanceName, f.RuleId, f.Subject, f.Severity, f.Title, f.Explanation, f.Recommendation,
        f.EvidenceJson, f.ReferencesJson, f.FixScript, f.FirstSeenAt, f.LastSeenAt, f.ResolvedAt
        """;

    /// <summary>
    /// Written for the aliases of ServerFindingFrom. ScopeRemoved is 1 when neither join found a
    /// row, or when the joined server or check has RemovedAt set. ScopePaused takes the paused flag
    /// of whichever row joined, or 0 when neither did.
    /// </summary>
    private const string ServerFindingColumns =
        """
        f.FindingId, f.Scope, f.ScopeId, COALESCE(w.Name, c.Name) AS ScopeName, f.RuleId, f.Subject, f.Severity, f.Title, f.Explanation, f.Recommendation,
        f.EvidenceJson, f.ReferencesJson, f.FirstSeenAt, f.LastSeenAt, f.ResolvedAt,
        CAST(CASE WHEN (w.ServerId IS NULL AND c.CheckId IS NULL) OR w.RemovedAt IS NOT NULL OR c.RemovedAt IS NOT NULL THEN 1 ELSE 0 END AS bit) AS ScopeRemoved,
        CAST(COALESCE(w.Paused, c.Paused, 0) AS bit) AS ScopePaused
        """;

    /// <summary>
    /// The negation of the ScopeRemoved test. Only one of w and c can join for a given Scope, so
    /// the other's RemovedAt is null and passes.
    /// </summary>
    private const string ScopeInUse =
        "(w.ServerId IS NOT NULL OR c.CheckId IS NOT NULL) AND w.RemovedAt IS NULL AND c.RemovedAt IS NULL";

    /// <summary>
    /// Scope selects the table that ScopeId points into. Putting it in each ON clause stops a
    /// ScopeId from also matching an unrelated row that has the same number in the other table.
    /// </summary>
    private const string ServerFindingFrom =
        """
        insight.ServerFindings f
        LEFT JOIN insight.WindowsServers w ON f.Scope = 'Server' AND w.ServerId = f.ScopeId
        LEFT JOIN insight.SyntheticChecks c ON f.Scope = 'Check' AND c.CheckId = f.ScopeId
        """;

    private const string CheckColumns =
        """
        c.CheckId, c.Name, c.Kind, w.ServerId, w.Name AS ServerName, c.SettingsJson, c.SecretCipher, c.SecretKeyId, c.IntervalSeconds, c.TimeoutSeconds, c.Paused,
        c.CreatedAt, c.CreatedBy, c.UpdatedAt, c.UpdatedBy, c.RemovedAt, c.SecretError, c.LastRunAt, c.LastSuccess, c.LastDurationMs, c.LastMessage, c.ConsecutiveFailures
        """;

    private const string ServerColumns =
        """
        ServerId, Name, Host, Role, Source, Paused, WatchedServices, IgnoredServices, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy, RemovedAt,
        LastContactAt, LastErrorAt, LastError, Protocol, OperatingSystem, OsVersion, LastBootUpTime, TotalMemoryMb, LogicalProcessors, AreasJson
        """;

    private const string DetachChecksFromRemovedServers =
        """
        UPDATE c SET ServerId = NULL, SettingsJson = JSON_MODIFY(c.SettingsJson, '$.serviceName', NULL), UpdatedAt = @at, UpdatedBy = @checkBy
        FROM insight.SyntheticChecks c JOIN @removed r ON r.ServerId = c.ServerId;
        """;

    /// <summary>
    /// Stores the long transactions worth keeping. Every sample runs one <c>MERGE</c>
    /// with the whole batch, so the same transaction never lands twice — its
    /// <c>BeganAt</c>, <c>SessionId</c> and <c>TransactionId</c> identify it across samples.
    /// <c>LastSeenAt</c> only advances when a batch arrives.
    /// </summary>
    private static async Task SaveActivityAsync(SqlConnection connection, int instanceId, ActivitySnapshot snapshot)
    {
        // DistinctBy keeps the first entry for each (SessionId, TransactionId). Without it, two
        // source rows could match the same target row, which makes MERGE raise an error, or two
        // unmatched rows would both be inserted. BeganAt is not part of this key, although the
        // MERGE also matches on it.
        var open = snapshot.Transactions
            .Where(t => ActivityAnalysis.IsWorthKeeping(t, snapshot.CapturedAt))
            .DistinctBy(t => (t.SessionId, t.TransactionId)).ToList();
        // Nothing worth keeping means no round trip.
        if (open.Count == 0) return;
        // BeganAt is truncated by Utc and formatted to whole seconds with the invariant culture,
        // so it compares equal to the datetime2(0) column every time. For example, 10:15:42.730
        // becomes 10:15:42 in each sample and finds the existing row. On a match, MaxLogBytes
        // keeps the larger value: stored 800 and sampled 1200 gives 1200, and a later 900 leaves
        // 1200. Statement is only replaced by a non-null one. LogBytes is the sum of used and
        // reserved log bytes.
        await connection.ExecuteAsync(
            """
            MERGE insight.LongTransactions AS t
            USING (SELECT * FROM OPENJSON(@json) WITH (SessionId int, TransactionId bigint, BeganAt datetime2(0), DatabaseName nvarchar(128),
                   LoginName nvarchar(128), HostName nvarchar(128), ProgramName nvarchar(128), LogBytes bigint, Statement nvarchar(1000))) AS s
            ON t.InstanceId = @instanceId AND t.BeganAt = s.BeganAt AND t.SessionId = s.SessionId AND t.TransactionId = s.TransactionId
            WHEN MATCHED THEN UPDATE SET LastSeenAt = @at, MaxLogBytes = CASE WHEN s.LogBytes > t.MaxLogBytes THEN s.LogBytes ELSE t.MaxLogBytes END,
                Statement = COALESCE(s.Statement, t.Statement)
            WHEN NOT MATCHED THEN INSERT (InstanceId, SessionId, TransactionId, BeganAt, DatabaseName, LoginName, HostName, ProgramName, MaxLogBytes, Statement, LastSeenAt)
                VALUES (@instanceId, s.SessionId, s.TransactionId, s.BeganAt, s.DatabaseName, s.LoginName, s.HostName, s.ProgramName, s.LogBytes, s.Statement, @at);
            """,
            new
            {
                instanceId,
                at = Utc(snapshot.CapturedAt),
                json = JsonSerializer.Serialize(open.Select(t => new
                {
                    t.SessionId, t.TransactionId, BeganAt = Utc(t.BeganAt).ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture), t.DatabaseName, t.LoginName, t.HostName,
                    t.ProgramName, LogBytes = t.LogBytesUsed + t.LogBytesReserved, t.Statement
                }), Json),
            }).ConfigureAwait(false);
    }

    /// <summary>Long transactions that overlap the range, longest first.</summary>
    public async Task<IReadOnlyList<StoredTransaction>> GetLongTransactionsAsync(int instanceId, DateTimeOffset from, DateTimeOffset to, int top = 100, CancellationToken cancellationToken = default)
    {
        // Each reader opens its own connection and disposes it before returning.
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // A transaction overlaps the range when it began by `to` and was last seen at or after
        // `from`. One running from 09:50 to 10:20 is returned for a 10:00–11:00 range. Rows are
        // ordered by observed length in whole seconds, BeganAt to LastSeenAt, and cut to @top.
        var rows = await connection.QueryAsync<StoredTransaction>(
            """
            SELECT TOP (@top) SessionId, TransactionId, BeganAt, DatabaseName, LoginName, HostName, ProgramName, MaxLogBytes, Statement, LastSeenAt
            FROM insight.LongTransactions
            WHERE InstanceId = @instanceId AND BeganAt <= @to AND LastSeenAt >= @from
            ORDER BY DATEDIFF(second, BeganAt, LastSeenAt) DESC;
            """,
            new { instanceId, from = from.UtcDateTime, to = to.UtcDateTime, top }).ConfigureAwait(false);
        return rows.ToList();
    }

    /// <summary>Stores the statements of a delta, at most <see cref="MaxQueriesPerSample"/> of them.</summary>
    private static async Task SaveQueryStatsAsync(SqlConnection connection, int instanceId, QueryStatsDelta delta)
    {
        // Take keeps the first 100 statements in the delta's own order; nothing is sorted here.
        var queries = delta.Queries.Take(MaxQueriesPerSample).ToList();
        if (queries.Count == 0) return;
        // The insert skips keys already stored for this instance and SampledAt, so saving the same
        // delta again adds no rows. The MERGE groups by Key and takes MAX because MERGE accepts
        // only one source row per target row. COALESCE keeps the first non-null text and database
        // ever stored, while LastSeenAt advances. The interval is cut to whole seconds: From
        // 10:00:00.4 and To 10:01:00.0 give 59.6, stored as 59. SampledAt is the interval's end.
        await connection.ExecuteAsync(
            """
            INSERT insight.QueryStatSamples (InstanceId, SampledAt, IntervalSeconds, QueryKey, Executions, WorkerTimeUs, ElapsedTimeUs, LogicalReads, PhysicalReads, LogicalWrites)
            SELECT @instanceId, @at, @interval, j.[Key], j.Executions, j.WorkerTimeUs, j.ElapsedTimeUs, j.LogicalReads, j.PhysicalReads, j.LogicalWrites
            FROM OPENJSON(@json) WITH ([Key] varchar(200), Executions bigint, WorkerTimeUs bigint, ElapsedTimeUs bigint,
                                       LogicalReads bigint, PhysicalReads bigint, LogicalWrites bigint) j
            WHERE NOT EXISTS (SELECT 1 FROM insight.QueryStatSamples s WHERE s.InstanceId = @instanceId AND s.SampledAt = @at AND s.QueryKey = j.[Key]);

            MERGE insight.QueryTexts AS t
            USING (SELECT [Key], MAX(DatabaseName) AS DatabaseName, MAX([Text]) AS [Text]
                   FROM OPENJSON(@json) WITH ([Key] varchar(200), DatabaseName nvarchar(128), [Text] nvarchar(4000)) GROUP BY [Key]) AS s
            ON t.InstanceId = @instanceId AND t.QueryKey = s.[Key]
            WHEN MATCHED THEN UPDATE SET LastSeenAt = @at, QueryText = COALESCE(t.QueryText, s.[Text]), DatabaseName = COALESCE(t.DatabaseName, s.DatabaseName)
            WHEN NOT MATCHED THEN INSERT (InstanceId, QueryKey, DatabaseName, QueryText, FirstSeenAt, LastSeenAt) VALUES (@instanceId, s.[Key], s.DatabaseName, s.[Text], @at, @at);
            """,
            new
            {
                instanceId,
                at = Utc(delta.To),
                interval = (int)(delta.To - delta.From).TotalSeconds,
                json = JsonSerializer.Serialize(queries, Json),
            }).ConfigureAwait(false);
    }

    /// <summary>The costliest statements of a range, summed over the samples it covers.</summary>
    public async Task<IReadOnlyList<TopQuery>> GetTopQueriesAsync(int instanceId, DateTimeOffset from, DateTimeOffset to,
        TopQueryOrder order = TopQueryOrder.Cpu, int top = 25, CancellationToken cancellationToken = default)
    {
        // ORDER BY cannot take a parameter, so the expression is picked from fixed strings. Any
        // enum value not listed sorts by CPU.
        var orderBy = order switch
        {
            TopQueryOrder.Duration => "SUM(s.ElapsedTimeUs)",
            TopQueryOrder.Reads => "SUM(s.LogicalReads)",
            TopQueryOrder.Executions => "SUM(s.Executions)",
            _ => "SUM(s.WorkerTimeUs)",
        };
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Samples are stamped at the end of their interval, so the range is (from, to]. A sample
        // at 10:00 covers the minute before it and stays out of a 10:00–11:00 range. The LEFT JOIN
        // keeps statements that have no stored text, and their Text is null.
        var rows = await connection.QueryAsync<TopQuery>(
            $"""
            SELECT TOP (@top) s.QueryKey, MAX(t.DatabaseName) AS DatabaseName, MAX(t.QueryText) AS [Text],
                   SUM(s.Executions) AS Executions, SUM(s.WorkerTimeUs) AS WorkerTimeUs, SUM(s.ElapsedTimeUs) AS ElapsedTimeUs,
                   SUM(s.LogicalReads) AS LogicalReads, SUM(s.PhysicalReads) AS PhysicalReads, SUM(s.LogicalWrites) AS LogicalWrites
            FROM insight.QueryStatSamples s
            LEFT JOIN insight.QueryTexts t ON t.InstanceId = s.InstanceId AND t.QueryKey = s.QueryKey
            WHERE s.InstanceId = @instanceId AND s.SampledAt > @from AND s.SampledAt <= @to
            GROUP BY s.QueryKey
            ORDER BY {orderBy} DESC;
            """,
            new { instanceId, from = from.UtcDateTime, to = to.UtcDateTime, top }).ConfigureAwait(false);
        return rows.ToList();
    }

    /// <summary>Raw samples of a range, used for short charts. Longer ranges read the hourly rollup.</summary>
    public async Task<IReadOnlyList<MetricPoint>> GetMetricSamplesAsync(int instanceId, string metric,
        DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Unlike the summed readers, both ends are inclusive, because each point is shown as its
        // own value rather than as a total for an interval.
        var points = await connection.QueryAsync<MetricPoint>(
            """
            SELECT SampledAt AS At, Value FROM insight.MetricSamples
            WHERE InstanceId = @instanceId AND Metric = @metric AND SampledAt >= @from AND SampledAt <= @to ORDER BY SampledAt;
            """,
            new { instanceId, metric, from = from.UtcDateTime, to = to.UtcDateTime }).ConfigureAwait(false);
        return points.ToList();
    }

    public async Task<IReadOnlyList<MetricPoint>> GetMetricHourlyAsync(int instanceId, string metric,
        DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // `from` is floored so the hour containing it is included: 10:25 reads the 10:00 row. The
        // upper bound is exclusive, so a `to` of 12:00 leaves out the 12:00 hour, while 12:30
        // includes it.
        var points = await connection.QueryAsync<MetricPoint>(
            """
            SELECT [Hour] AS At, AvgValue AS Value FROM insight.MetricHourly
            WHERE InstanceId = @instanceId AND Metric = @metric AND [Hour] >= @from AND [Hour] < @to ORDER BY [Hour];
            """,
            new { instanceId, metric, from = FloorHour(from), to = to.UtcDateTime }).ConfigureAwait(false);
        return points.ToList();
    }

    /// <summary>Wait time accumulated over a range, summed from the raw wait samples.</summary>
    public async Task<IReadOnlyList<WaitTotal>> GetWaitsAsync(int instanceId, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Uses the same (from, to] bounds as the statement samples. The per-sample deltas for each
        // wait type are summed, and the largest total wait comes first.
        var waits = await connection.QueryAsync<WaitTotal>(
            """
            SELECT WaitType, SUM(WaitingTasks) AS WaitingTasks, SUM(WaitTimeMs) AS WaitTimeMs, SUM(SignalWaitTimeMs) AS SignalWaitTimeMs
            FROM insight.WaitSamples WHERE InstanceId = @instanceId AND SampledAt > @from AND SampledAt <= @to
            GROUP BY WaitType ORDER BY SUM(WaitTimeMs) DESC;
            """,
            new { instanceId, from = from.UtcDateTime, to = to.UtcDateTime }).ConfigureAwait(false);
        return waits.ToList();
    }

    /// <summary>
    /// Wait time per hour. Counting only the hours that were sampled, rather than the
    /// requested range, keeps a period with collection stopped out of the average.
    /// </summary>
    public async Task<IReadOnlyList<HourlyWaitTotal>> GetWaitsHourlyAsync(int instanceId, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Hours counts distinct hours that have a row of any wait type in the range, so every
        // returned row carries the same value. If collection ran for 18 hours of a 24-hour range,
        // Hours is 18, and dividing a total of 36000 ms by it gives 2000 ms per hour rather than
        // 1500. An empty range returns no rows at all.
        var waits = await connection.QueryAsync<HourlyWaitTotal>(
            """
            SELECT w.WaitType, SUM(w.WaitTimeMs) AS WaitTimeMs, SUM(w.WaitingTasks) AS WaitingTasks,
                   (SELECT COUNT(DISTINCT h.[Hour]) FROM insight.WaitHourly h WHERE h.InstanceId = @instanceId AND h.[Hour] >= @from AND h.[Hour] < @to) AS Hours
            FROM insight.WaitHourly w WHERE w.InstanceId = @instanceId AND w.[Hour] >= @from AND w.[Hour] < @to
            GROUP BY w.WaitType;
            """,
            new { instanceId, from = FloorHour(from), to = to.UtcDateTime }).ConfigureAwait(false);
        return waits.ToList();
    }

    public async Task<IReadOnlyList<FileLatency>> GetFileLatencyAsync(int instanceId, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Reads, writes and stall times are summed for each database file over (from, to]. MAX
        // picks a single FileType for each group, and the files with the most total stall come
        // first.
        var rows = await connection.QueryAsync<FileLatency>(
            """
            SELECT DatabaseName, FileId, MAX(FileType) AS FileType, SUM(Reads) AS Reads, SUM(ReadStallMs) AS ReadStallMs, SUM(Writes) AS Writes, SUM(WriteStallMs) AS WriteStallMs
            FROM insight.FileIoSamples WHERE InstanceId = @instanceId AND SampledAt > @from AND SampledAt <= @to
            GROUP BY DatabaseName, FileId
            ORDER BY SUM(ReadStallMs) + SUM(WriteStallMs) DESC;
            """,
            new { instanceId, from = from.UtcDateTime, to = to.UtcDateTime }).ConfigureAwait(false);
        return rows.ToList();
    }

    /// <summary>Blocking events that overlap a range.</summary>
    public async Task<IReadOnlyList<StoredBlocking>> GetBlockingAsync(int instanceId, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // TOP with an ascending sort returns the earliest 200 events, so a busier range loses its
        // latest ones. A JSON null in SessionsJson deserializes to null, which ?? replaces with an
        // empty list.
        var rows = await connection.QueryAsync<(DateTime SampledAt, int HeadSessionId, int BlockedCount, long MaxWaitMs, string SessionsJson)>(
            "SELECT TOP (200) SampledAt, HeadSessionId, BlockedCount, MaxWaitMs, SessionsJson FROM insight.BlockingEvents\n" +
            "WHERE InstanceId = @instanceId AND SampledAt >= @from AND SampledAt <= @to ORDER BY SampledAt;",
            new { instanceId, from = from.UtcDateTime, to = to.UtcDateTime }).ConfigureAwait(false);
        return rows.Select(r => new StoredBlocking(r.SampledAt, r.HeadSessionId, r.BlockedCount, r.MaxWaitMs,
            JsonSerializer.Deserialize<List<SessionInfo>>(r.SessionsJson, Json) ?? [])).ToList();
    }

    /// <summary>
    /// Deadlocks that occurred within a range.
    /// </summary>
    public async Task<IReadOnlyList<StoredDeadlock>> GetDeadlocksAsync(int instanceId, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Same limits as GetBlockingAsync: at most the earliest 200 deadlocks, both ends
        // inclusive, and a JSON null process list becomes empty. The graph XML is passed through
        // untouched.
        var rows = await connection.QueryAsync<(long DeadlockId, DateTime OccurredAt, string ProcessesJson, string GraphXml)>(
            "SELECT TOP (200) DeadlockId, OccurredAt, ProcessesJson, GraphXml FROM insight.Deadlocks\n" +
            "WHERE InstanceId = @instanceId AND OccurredAt >= @from AND OccurredAt <= @to ORDER BY OccurredAt;",
            new { instanceId, from = from.UtcDateTime, to = to.UtcDateTime }).ConfigureAwait(false);
        return rows.Select(r => new StoredDeadlock(r.DeadlockId, r.OccurredAt,
            JsonSerializer.Deserialize<List<DeadlockProcess>>(r.ProcessesJson, Json) ?? [],
            r.GraphXml)).ToList();
    }

    /// <summary>Findings that existed at any point in a range, including ones that have since resolved.</summary>
    public async Task<IReadOnlyList<StoredFinding>> GetFindingsActiveDuringAsync(int instanceId, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // A finding counts if it appeared by `to` and was unresolved or resolved at or after
        // `from`. One first seen at 09:00 and resolved at 10:30 appears for a 10:00–11:00 range.
        // The most severe come first, then the oldest, at most 200. Each row goes through Map.
        var rows = await connection.QueryAsync<FindingRow>(
            """
            SELECT TOP (200) f.FindingId, f.InstanceId, i.Name AS InstanceName, f.RuleId, f.Subject, f.Severity, f.Title, f.Explanation, f.Recommendation,
            f.EvidenceJson, f.ReferencesJson, f.FixScript, f.FirstSeenAt, f.LastSeenAt, f.ResolvedAt
            FROM insight.Findings f JOIN insight.Instances i ON i.InstanceId = f.InstanceId
            WHERE f.InstanceId = @instanceId AND f.FirstSeenAt <= @to AND (f.ResolvedAt IS NULL OR f.ResolvedAt >= @from)
            ORDER BY f.Severity DESC, f.FirstSeenAt;
            """,
            new { instanceId, from = from.UtcDateTime, to = to.UtcDateTime }).ConfigureAwait(false);
        return rows.Select(Map).ToList();
    }

    /// <summary>
    /// Converts to UTC before dropping minutes and seconds. For example, 10:25:13+02:00 becomes
    /// 08:00 UTC.
    /// </summary>
    private static DateTime FloorHour(DateTimeOffset value)
    {
        var utc = value.UtcDateTime;
        return new DateTime(utc.Year, utc.Month, utc.Day, utc.Hour, 0, 0, DateTimeKind.Utc);
    }

    /// <summary>Configuration changes detected within a range, most recent first; every instance's when none is given.</summary>
    public async Task<IReadOnlyList<StoredConfigurationChange>> GetConfigurationChangesAsync(int? instanceId, DateTimeOffset from, DateTimeOffset to,
        int top = 500, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // A null instanceId makes `@instanceId IS NULL` true, so every instance is read. ChangeId
        // breaks ties on DetectedAt to give a stable order. The inner join drops changes whose
        // instance row is missing.
        var changes = await connection.QueryAsync<StoredConfigurationChange>(
            """
            SELECT TOP (@top) c.ChangeId, c.InstanceId, i.Name AS InstanceName, c.DetectedAt, c.Area, c.Name, c.OldValue, c.NewValue
            FROM insight.ConfigurationChanges c JOIN insight.Instances i ON i.InstanceId = c.InstanceId
            WHERE (@instanceId IS NULL OR c.InstanceId = @instanceId) AND c.DetectedAt >= @from AND c.DetectedAt <= @to
            ORDER BY c.DetectedAt DESC, c.ChangeId DESC;
            """,
            new { instanceId, from = from.UtcDateTime, to = to.UtcDateTime, top }).ConfigureAwait(false);
        return changes.ToList();
    }

    /// <summary>The value in UTC, truncated to whole seconds.</summary>
    internal static DateTime Utc(DateTimeOffset value)
    {
        // Subtracting the tick remainder truncates rather than rounds: 10:15:42.73 becomes
        // 10:15:42. The MERGE and NOT EXISTS keys depend on this, so that repeated stamps compare
        // equal.
        var utc = value.UtcDateTime;
        return new DateTime(utc.Ticks - utc.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
    }

    /// <summary>The value in UTC, truncated to whole milliseconds.</summary>
    internal static DateTime UtcMilliseconds(DateTimeOffset value)
    {
        // Same truncation at millisecond size: 10:15:42.7304567 becomes 10:15:42.730.
        var utc = value.UtcDateTime;
        return new DateTime(utc.Ticks - utc.Ticks % TimeSpan.TicksPerMillisecond, DateTimeKind.Utc);
    }
}
