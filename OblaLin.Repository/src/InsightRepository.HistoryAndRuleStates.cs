/*
 * Runs read-only queries against the insight schema for a monitoring UI: metric series, wait and
 * file-IO totals, deadlocks, blocking events, JSON snapshots, hourly history, rule states, period
 * statistics, and findings for Windows-server and synthetic-check scopes. Each public method opens
 * its own connection through OpenAsync, runs one parameterised Dapper query, and turns the rows
 * into a list before the connection is disposed. JSON text columns are deserialised with the
 * shared Json options, and a JSON null becomes an empty list. Most methods pass time bounds as
 * UtcDateTime, so callers may use any offset.
 */
using System.Data.Common;
using System.Text.Json;
using Dapper;
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Servers;
using OblaLin.Rules.Engine;

namespace OblaLin.Repository;

public sealed partial class InsightRepository
{
    /// <summary>
    /// Returns one metric's series for an instance from the given start onward, choosing between
    /// raw samples and hourly averages by how far back the start lies.
    /// </summary>
    public async Task<IReadOnlyList<MetricPoint>> GetMetricAsync(
        int instanceId, string metric, DateTimeOffset from, int rawDays = 14, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Raw samples are used only when the start is within the last two days and also within
        // rawDays. With rawDays = 14, a start one day ago reads MetricSamples, while a start three
        // days ago reads MetricHourly even though it is inside the raw window. With rawDays = 1, a
        // start 1.5 days ago also goes to hourly because of the first test. A start in the future
        // gives a negative span and reads raw samples.
        var sql = from.UtcDateTime < DateTime.UtcNow.AddDays(-rawDays) || DateTime.UtcNow - from.UtcDateTime > TimeSpan.FromDays(2)
            ? """
            SELECT [Hour] AS At, AvgValue AS Value FROM insight.MetricHourly
            WHERE InstanceId = @instanceId AND Metric = @metric AND [Hour] >= @from ORDER BY [Hour];
            """
            : """
            SELECT SampledAt AS At, Value FROM insight.MetricSamples
            WHERE InstanceId = @instanceId AND Metric = @metric AND SampledAt >= @from ORDER BY SampledAt;
            """;
        // The parameter is the UtcDateTime of the offset, so the same instant is compared whatever
        // offset the caller used.
        var rows = await connection.QueryAsync<MetricPoint>(
                sql, new { instanceId, metric, from = from.UtcDateTime })
            .ConfigureAwait(false);
        return rows.ToList();
    }

    /// <summary>
    /// Sums waiting tasks, wait time and signal wait time for each wait type across all samples
    /// since the start, then keeps the top types by total wait time. TOP takes the count as a
    /// parameter, so top = 0 returns no rows.
    /// </summary>
    public async Task<IReadOnlyList<WaitTotal>> GetTopWaitsAsync(
        int instanceId, DateTimeOffset from, int top = 10, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            SELECT TOP (@top) WaitType, SUM(WaitingTasks) AS WaitingTasks, SUM(WaitTimeMs) AS WaitTimeMs, SUM(SignalWaitTimeMs) AS SignalWaitTimeMs
            FROM insight.WaitSamples WHERE InstanceId = @instanceId AND SampledAt >= @from
            GROUP BY WaitType ORDER BY SUM(WaitTimeMs) DESC;
            """;
        var rows = await connection.QueryAsync<WaitTotal>(
                sql, new { instanceId, from = from.UtcDateTime, top })
            .ConfigureAwait(false);
        return rows.ToList();
    }

    /// <summary>
    /// Totals reads, writes and their stall times for each database file since the start, ranking
    /// files by combined read and write stall. MAX(FileType) picks a single type for each group,
    /// because FileType is not part of the grouping.
    /// </summary>
    public async Task<IReadOnlyList<FileLatency>> GetFileLatencyAsync(
        int instanceId, DateTimeOffset from, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            SELECT DatabaseName, FileId, MAX(FileType) AS FileType, SUM(Reads) AS Reads, SUM(ReadStallMs) AS ReadStallMs, SUM(Writes) AS Writes, SUM(WriteStallMs) AS WriteStallMs
            FROM insight.FileIoSamples WHERE InstanceId = @instanceId AND SampledAt >= @from
            GROUP BY DatabaseName, FileId
            ORDER BY SUM(ReadStallMs) + SUM(WriteStallMs) DESC;
            """;
        var rows = await connection.QueryAsync<FileLatency>(
                sql, new { instanceId, from = from.UtcDateTime })
            .ConfigureAwait(false);
        return rows.ToList();
    }

    /// <summary>
    /// Returns at most the 200 newest deadlocks for the instance since the start, newest first,
    /// each with its process list expanded from JSON.
    /// </summary>
    public async Task<IReadOnlyList<StoredDeadlock>> GetDeadlocksAsync(
        int instanceId, DateTimeOffset from, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            SELECT TOP (200) DeadlockId, OccurredAt, ProcessesJson, GraphXml FROM insight.Deadlocks
            WHERE InstanceId = @instanceId AND OccurredAt >= @from ORDER BY OccurredAt DESC;
            """;
        // Dapper fills value tuples by column position, so the SELECT column order must match the
        // tuple's element order.
        var rows = await connection.QueryAsync<(long DeadlockId, DateTime OccurredAt, string ProcessesJson, string? GraphXml)>(
                sql, new { instanceId, from = from.UtcDateTime })
            .ConfigureAwait(false);
        return rows.Select(r => new StoredDeadlock(
            r.DeadlockId, r.OccurredAt,
            JsonSerializer.Deserialize<List<DeadlockProcess>>(r.ProcessesJson, Json) ?? [], r.GraphXml)).ToList();
    }

    /// <summary>
    /// Loads one deadlock by id, or null when no row matches.
    /// </summary>
    public async Task<StoredDeadlock?> GetDeadlockAsync(long deadlockId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        const string sql = "SELECT DeadlockId, OccurredAt, ProcessesJson, GraphXml FROM insight.Deadlocks WHERE DeadlockId = @deadlockId;";
        // The tuple is requested as nullable so that a missing row comes back as null and not as a
        // default tuple. QuerySingleOrDefault throws if more than one row matches.
        var row = await connection.QuerySingleOrDefaultAsync<(long DeadlockId, DateTime OccurredAt, string ProcessesJson, string? GraphXml)?>(
                sql, new { deadlockId })
            .ConfigureAwait(false);
        return row is null ? null : new StoredDeadlock(
            row.Value.DeadlockId, row.Value.OccurredAt,
            JsonSerializer.Deserialize<List<DeadlockProcess>>(row.Value.ProcessesJson, Json) ?? [], row.Value.GraphXml);
    }

    /// <summary>
    /// Returns at most the 200 newest blocking events since the start, each with its list of
    /// sessions deserialised from SessionsJson.
    /// </summary>
    public async Task<IReadOnlyList<StoredBlocking>> GetBlockingAsync(
        int instanceId, DateTimeOffset from, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            SELECT TOP (200) SampledAt, HeadSessionId, BlockedCount, MaxWaitMs, SessionsJson FROM insight.BlockingEvents
            WHERE InstanceId = @instanceId AND SampledAt >= @from ORDER BY SampledAt DESC;
            """;
        var rows = await connection.QueryAsync<(DateTime SampledAt, int HeadSessionId, int BlockedCount, long MaxWaitMs, string SessionsJson)>(
                sql, new { instanceId, from = from.UtcDateTime })
            .ConfigureAwait(false);
        return rows.Select(r => new StoredBlocking(
            r.SampledAt, r.HeadSessionId, r.BlockedCount, r.MaxWaitMs,
            JsonSerializer.Deserialize<List<SessionInfo>>(r.SessionsJson, Json) ?? [])).ToList();
    }

    /// <summary>
    /// Reads the stored JSON snapshot of one kind for an instance and deserialises it to T. The
    /// class constraint lets a missing row be returned as null. If several rows match,
    /// QuerySingleOrDefault throws.
    /// </summary>
    public async Task<T?> GetSnapshotAsync<T>(
        int instanceId, string kind, CancellationToken cancellationToken = default) where T : class
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        const string sql = "SELECT Json FROM insight.Snapshots WHERE InstanceId = @instanceId AND Kind = @kind;";
        var json = await connection.QuerySingleOrDefaultAsync<string?>(sql, new { instanceId, kind })
            .ConfigureAwait(false);
        return json is null ? null : JsonSerializer.Deserialize<T>(json, Json);
    }

    /// <summary>
    /// Turns a FindingRow into a StoredFinding. The numeric severity is cast to the Severity enum,
    /// and the evidence and reference JSON columns become lists, empty when the JSON is null.
    /// </summary>
    private static StoredFinding Map(FindingRow r) => new()
    {
        FindingId = r.FindingId, InstanceId = r.InstanceId, InstanceName = r.InstanceName,
        RuleId = r.RuleId, Subject = r.Subject, Severity = (Severity)r.Severity, Title = r.Title,
        Explanation = r.Explanation, Recommendation = r.Recommendation,
        Evidence = JsonSerializer.Deserialize<List<Evidence>>(r.EvidenceJson, Json) ?? [],
        References = JsonSerializer.Deserialize<List<OblaLin.Core.Findings.Reference>>(r.ReferencesJson, Json) ?? [],
        FixScript = r.FixScript, FirstSeenAt = r.FirstSeenAt, LastSeenAt = r.LastSeenAt, ResolvedAt = r.ResolvedAt,
    };

    /// <summary>
    /// Returns hourly averages for a set of metrics over the last `days` days, measured back from
    /// `now`.
    /// </summary>
    public async Task<IReadOnlyList<HourlyValue>> GetHourlyHistoryAsync(
        int instanceId, IReadOnlyCollection<string> metrics, DateTimeOffset now, int days = 28,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // The metric names arrive as one JSON array parameter and are expanded into rows by
        // OPENJSON, so any number of names fits in a single parameter. An empty collection
        // serialises to [] and matches no metric.
        const string sql = """
            SELECT Metric, [Hour], AvgValue FROM insight.MetricHourly
            WHERE InstanceId = @instanceId AND [Hour] >= @from AND Metric IN (SELECT value FROM OPENJSON(@metrics));
            """;
        var rows = await connection.QueryAsync<(string Metric, DateTime Hour, double AvgValue)>(
                sql, new { instanceId, from = now.UtcDateTime.AddDays(-days), metrics = JsonSerializer.Serialize(metrics, Json) })
            .ConfigureAwait(false);
        // SpecifyKind marks each Hour as UTC because the value read back from SQL Server has an
        // unspecified kind. The time value itself is not converted.
        return rows.Select(r => new HourlyValue(r.Metric, DateTime.SpecifyKind(r.Hour, DateTimeKind.Utc), r.AvgValue)).ToList();
    }

    /// <summary>
    /// Returns true when any instance has a dynamics-ax snapshot whose JSON text contains the
    /// quoted token "database".
    /// </summary>
    public async Task<bool> HasDynamicsAxDatabasesAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // LIKE searches the raw JSON text rather than parsing it, so the token counts wherever it
        // appears, as a key or as a value.
        const string sql = "SELECT COUNT(*) FROM insight.Snapshots WHERE Kind = N'dynamics-ax' AND Json LIKE N'%\"database\"%';";
        var count = await connection.ExecuteScalarAsync<int>(sql).ConfigureAwait(false);
        return count > 0;
    }

    // --- Rule state ---

    public async Task<IReadOnlyList<InstanceRuleState>> GetAllRuleStatesAsync(CancellationToken cancellationToken = default)
    {
        // Lists every stored rule outcome together with its instance name, ordered by instance and
        // then by rule. The inner join leaves out states whose InstanceId has no row in Instances.
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            SELECT i.Name, r.RuleId, r.Outcome, r.Reason
            FROM insight.RuleStates r JOIN insight.Instances i ON i.InstanceId = r.InstanceId
            ORDER BY i.Name, r.RuleId;
            """;
        // Outcome is stored as a byte and cast to RuleOutcome, so the stored numbers must match
        // the enum's values.
        var rows = await connection.QueryAsync<(string InstanceName, string RuleId, byte Outcome, string Reason)>(sql)
            .ConfigureAwait(false);
        return rows.Select(r => new InstanceRuleState(r.InstanceName, r.RuleId, (RuleOutcome)r.Outcome, r.Reason)).ToList();
    }

    /// <summary>
    /// Counts findings opened and resolved in the half-open window [from, to), and averages the
    /// time to resolve over the findings resolved in it.
    /// </summary>
    public async Task<PeriodStats> GetPeriodStatsAsync(
        DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // A finding opened before `from` but resolved inside the window counts as Resolved and not
        // as Opened. OpenedCriticalOrHigh counts severities of 3 or more. The average is taken in
        // minutes and divided by 1440, so 2880 minutes gives 2.0 days. AVG over no rows yields
        // NULL.
        const string sql = """
            SELECT
                (SELECT COUNT(*) FROM insight.Findings WHERE FirstSeenAt >= @from AND FirstSeenAt < @to) AS Opened,
                (SELECT COUNT(*) FROM insight.Findings WHERE FirstSeenAt >= @from AND FirstSeenAt < @to AND Severity >= 3) AS OpenedCriticalOrHigh,
                (SELECT COUNT(*) FROM insight.Findings WHERE ResolvedAt >= @from AND ResolvedAt < @to) AS Resolved,
                (SELECT AVG(CAST(DATEDIFF(minute, FirstSeenAt, ResolvedAt) AS float)) / 1440.0
                 FROM insight.Findings WHERE ResolvedAt >= @from AND ResolvedAt < @to) AS AverageDaysToResolve;
            """;
        // The SELECT always returns exactly one row of scalar subqueries, which is what
        // QuerySingle requires.
        return await connection.QuerySingleAsync<PeriodStats>(
                sql, new { from = Utc(from), to = Utc(to) })
            .ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<(string RuleId, string Title)>> GetRuleTitlesAsync(
        CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Gives one title per RuleId. When stored titles differ for the same rule, MAX keeps the
        // one that sorts highest.
        const string sql = "SELECT RuleId, MAX(RuleTitle) AS Title FROM insight.RuleStates GROUP BY RuleId;";
        var rows = await connection.QueryAsync<(string RuleId, string Title)>(sql).ConfigureAwait(false);
        return rows.ToList();
    }

    // --- Findings for non-SQL scopes (Windows servers, synthetic checks) ---

    public async Task<IReadOnlyList<StoredServerFinding>> GetServerFindingsAsync(
        string? scope = null, int? scopeId = null, FindingStatus status = FindingStatus.Active, int top = 500, int offset = 0,
        CancellationToken cancellationToken = default)
    {
        // Lists findings for the Server and Check scopes, optionally filtered to one scope type
        // and id, with paging.
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // The Scope value decides which table joins: 'Server' joins WindowsServers and 'Check'
        // joins SyntheticChecks. ScopeName is taken from whichever one matched. Status 2 returns
        // everything and status 1 returns resolved findings. Status 0 returns unresolved findings
        // whose scope row still exists and is not removed; paused scopes are hidden unless a
        // specific scopeId is requested. Results list open findings first, then by descending
        // severity and oldest first, with FindingId as the final tie-break so that pages stay
        // stable.
        const string sql = """
            SELECT f.FindingId, f.Scope, f.ScopeId, COALESCE(w.Name, c.Name) AS ScopeName, f.RuleId, f.Subject, f.Severity, f.Title, f.Explanation, f.Recommendation,
                   f.EvidenceJson, f.ReferencesJson, f.FirstSeenAt, f.LastSeenAt, f.ResolvedAt,
                   CAST(CASE WHEN (w.ServerId IS NULL AND c.CheckId IS NULL) OR w.RemovedAt IS NOT NULL OR c.RemovedAt IS NOT NULL THEN 1 ELSE 0 END AS bit) AS ScopeRemoved,
                   CAST(COALESCE(w.Paused, c.Paused, 0) AS bit) AS ScopePaused
            FROM insight.ServerFindings f
            LEFT JOIN insight.WindowsServers w ON f.Scope = 'Server' AND w.ServerId = f.ScopeId
            LEFT JOIN insight.SyntheticChecks c ON f.Scope = 'Check' AND c.CheckId = f.ScopeId
            WHERE (@scope IS NULL OR f.Scope = @scope) AND (@scopeId IS NULL OR f.ScopeId = @scopeId)
              AND (@status = 2
                   OR (@status = 1 AND f.ResolvedAt IS NOT NULL)
                   OR (@status = 0 AND f.ResolvedAt IS NULL AND (w.ServerId IS NOT NULL OR c.CheckId IS NOT NULL) AND w.RemovedAt IS NULL AND c.RemovedAt IS NULL AND (@scopeId IS NOT NULL OR COALESCE(w.Paused, c.Paused, 0) = 0)))
            ORDER BY CASE WHEN f.ResolvedAt IS NULL THEN 0 ELSE 1 END, f.Severity DESC, f.FirstSeenAt, f.FindingId
            OFFSET @offset ROWS FETCH NEXT @top ROWS ONLY;
            """;
        // The status is sent as its integer value, so the enum's numbers must match the 0, 1 and 2
        // tested in SQL. Paging inputs are clamped: top = 0 becomes 1 and offset = -5 becomes 0.
        var rows = await connection.QueryAsync<ServerFindingRow>(
                sql, new { scope, scopeId, status = (int)status, top = Math.Max(1, top), offset = Math.Max(0, offset) })
            .ConfigureAwait(false);
        return rows.Select(Map).ToList();
    }

    public async Task<StoredServerFinding?> GetServerFindingAsync(long id, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            SELECT f.FindingId, f.Scope, f.ScopeId, COALESCE(w.Name, c.Name) AS ScopeName, f.RuleId, f.Subject, f.Severity, f.Title, f.Explanation, f.Recommendation,
                   f.EvidenceJson, f.ReferencesJson, f.FirstSeenAt, f.LastSeenAt, f.ResolvedAt,
                   CAST(CASE WHEN (w.ServerId IS NULL AND c.CheckId IS NULL) OR w.RemovedAt IS NOT NULL OR c.RemovedAt IS NOT NULL THEN 1 ELSE 0 END AS bit) AS ScopeRemoved,
                   CAST(COALESCE(w.Paused, c.Paused, 0) AS bit) AS ScopePaused FROM insight.ServerFindings f
            LEFT JOIN insight.WindowsServers w ON f.Scope = 'Server' AND w.ServerId = f.ScopeId
            LEFT JOIN insight.SyntheticChecks c ON f.Scope = 'Check' AND c.CheckId = f.ScopeId WHERE f.FindingId = @id;
            """;
        // Looks up one server finding by FindingId, with the same derived scope name, removed flag
        // and paused flag as the list query. The result is null when the id is not found.
        ServerFindingRow? row = await connection.QuerySingleOrDefaultAsync<ServerFindingRow>(sql, new { id }).ConfigureAwait(false);
        return row is null ? null : Map(row);
    }

    public async Task<IReadOnlyList<StoredServerFinding>> GetServerFindingHistoryAsync(StoredServerFinding finding,
        CancellationToken cancellationToken = default)
    {
        // A null finding is rejected before any connection is opened.
        ArgumentNullException.ThrowIfNull(finding);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Finds earlier or other occurrences of the same rule and subject on the same scope,
        // leaving out the finding itself, and keeps the 20 with the latest FirstSeenAt.
        const string sql = """
            SELECT TOP (20) f.FindingId, f.Scope, f.ScopeId, COALESCE(w.Name, c.Name) AS ScopeName, f.RuleId, f.Subject, f.Severity, f.Title, f.Explanation, f.Recommendation,
                   f.EvidenceJson, f.ReferencesJson, f.FirstSeenAt, f.LastSeenAt, f.ResolvedAt,
                   CAST(CASE WHEN (w.ServerId IS NULL AND c.CheckId IS NULL) OR w.RemovedAt IS NOT NULL OR c.RemovedAt IS NOT NULL THEN 1 ELSE 0 END AS bit) AS ScopeRemoved,
                   CAST(COALESCE(w.Paused, c.Paused, 0) AS bit) AS ScopePaused FROM insight.ServerFindings f
            LEFT JOIN insight.WindowsServers w ON f.Scope = 'Server' AND w.ServerId = f.ScopeId
            LEFT JOIN insight.SyntheticChecks c ON f.Scope = 'Check' AND c.CheckId = f.ScopeId
            WHERE f.Scope = @Scope AND f.ScopeId = @ScopeId AND f.RuleId = @RuleId AND f.Subject = @Subject AND f.FindingId <> @FindingId
            ORDER BY f.FirstSeenAt DESC;
            """;
        // The anonymous object's property names become the @Scope, @ScopeId, @RuleId, @Subject and
        // @FindingId parameters, so they must match the names used in the SQL.
        var rows = await connection.QueryAsync<ServerFindingRow>(sql,
            new
            {
                finding.Scope,
                finding.ScopeId,
                finding.RuleId,
                finding.Subject,
                finding.FindingId,
            }).ConfigureAwait(false);
        return rows.Select(Map).ToList();
    }

    // --- Rule states for non-SQL scopes ---

    public async Task<IReadOnlyList<StoredRuleState>> GetServerRuleStatesAsync(
        string scope, int scopeId, CancellationToken cancellationToken = default)
    {
        // Returns the latest evaluated outcome for each rule of one server or check scope, ordered
        // by RuleId.
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        const string sql = """
            SELECT RuleId, RuleTitle, Outcome, Reason, EvaluatedAt FROM insight.ServerRuleStates
            WHERE Scope = @scope AND ScopeId = @scopeId ORDER BY RuleId;
            """;
        // Tuple elements are filled by column position, which is how the RuleTitle column lands in
        // the Title element.
        var rows = await connection.QueryAsync<(string RuleId, string Title, byte Outcome, string Reason, DateTime EvaluatedAt)>(
                sql, new { scope, scopeId })
            .ConfigureAwait(false);
        return rows.Select(r => new StoredRuleState(r.RuleId, r.Title, (RuleOutcome)r.Outcome, r.Reason, r.EvaluatedAt)).ToList();
    }
}
