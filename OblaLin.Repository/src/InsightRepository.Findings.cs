/*
 * Reads and writes the hub's server findings, agent requests, support cases and synthetic checks.
 * Each method opens its own connection through OpenAsync, runs one Dapper statement and disposes
 * the connection when it returns, so no state is kept between calls beyond the database rows. A
 * support request starts Pending from AddSupportRequestAsync, GetDueSupportRequestsAsync hands out
 * those that are due, and MarkSupportRequestSentAsync or MarkSupportRequestFailedAsync records the
 * outcome. Cases in CloseRequested flow through GetDueSupportClosesAsync to MarkSupportClosedAsync
 * or MarkSupportCloseFailedAsync. SyncSupportCasesAsync overlays the hub's own list on the local
 * rows.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using OblaLin.Core.Findings;

namespace OblaLin.Repository;

/// <summary>Server-level findings (the infrastructure dashboard) and the support-request inbox.</summary>
public sealed partial class InsightRepository
{
    /// <summary>
    /// For every entity the hub has active findings on, how many of them sit at each severity. Resolved findings and findings on removed
    /// or paused entities are left out.
    /// </summary>
    public async Task<IReadOnlyDictionary<(string Scope, int ScopeId), IReadOnlyDictionary<Severity, int>>> GetServerFindingCountsAsync(
        CancellationToken cancellationToken = default)
    {
        // The connection lives only for this call; await using disposes it when the method
        // returns, even on an exception.
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Both joins are LEFT joins keyed on Scope, so a finding matches at most one entity table
        // and the other side's columns are null; a null RemovedAt on the unmatched side passes the
        // filter, and COALESCE picks the Paused flag of whichever entity matched. A finding whose
        // Scope is neither 'Server' nor 'Check' matches no join and is dropped by the NOT NULL
        // test.
        var rows = await connection.QueryAsync<(string Scope, int ScopeId, byte Severity, int Count)>(
            """
            SELECT f.Scope, f.ScopeId, f.Severity, COUNT(*)
            FROM insight.ServerFindings f
            LEFT JOIN insight.WindowsServers w ON f.Scope = 'Server' AND w.ServerId = f.ScopeId
            LEFT JOIN insight.SyntheticChecks c ON f.Scope = 'Check' AND c.CheckId = f.ScopeId
            WHERE f.ResolvedAt IS NULL AND (w.ServerId IS NOT NULL OR c.CheckId IS NOT NULL) AND w.RemovedAt IS NULL AND c.RemovedAt IS NULL AND COALESCE(w.Paused, c.Paused, 0) = 0
            GROUP BY f.Scope, f.ScopeId, f.Severity;
            """).ConfigureAwait(false);

        // Folds the flat rows into one dictionary per entity, casting the stored byte to Severity.
        // Example: rows ("Server", 7, 2, 3) and ("Server", 7, 3, 1) become key ("Server", 7)
        // mapping severity 2 to 3 and severity 3 to 1. The SQL groups by severity, so the inner
        // ToDictionary never sees a duplicate key; an entity with no active findings is absent
        // rather than mapped to zeros.
        return rows.GroupBy(r => (r.Scope, r.ScopeId))
            .ToDictionary(
                entity => entity.Key,
                entity => (IReadOnlyDictionary<Severity, int>)entity.ToDictionary(r => (Severity)r.Severity, r => r.Count));
    }

    /// <summary>
    /// A null ScopeName becomes an empty string, and evidence and references are parsed from their
    /// JSON columns with the shared Json options; a stored JSON null yields an empty list instead
    /// of null, while malformed JSON makes Deserialize throw.
    /// </summary>
    private static StoredServerFinding Map(ServerFindingRow r) => new()
    {
        FindingId = r.FindingId,
        Scope = r.Scope,
        ScopeId = r.ScopeId,
        ScopeName = r.ScopeName ?? string.Empty,
        RuleId = r.RuleId,
        Subject = r.Subject,
        Severity = (Severity)r.Severity,
        Title = r.Title,
        Explanation = r.Explanation,
        Recommendation = r.Recommendation,
        Evidence = System.Text.Json.JsonSerializer.Deserialize<List<Evidence>>(r.EvidenceJson, Json) ?? [],
        References = System.Text.Json.JsonSerializer.Deserialize<List<Reference>>(r.ReferencesJson, Json) ?? [],
        FirstSeenAt = r.FirstSeenAt,
        LastSeenAt = r.LastSeenAt,
        ResolvedAt = r.ResolvedAt,
        ScopeRemoved = r.ScopeRemoved,
        ScopePaused = r.ScopePaused,
    };

    // --- Requests to the agents -------------------------------------------------------------------------------------------

    /// <summary>
    /// Queues a request, unless the same one is already waiting — then that is the one to watch, so the web does not have to pick it out
    /// among older rows.
    /// </summary>
    public async Task<long> AddServerRequestAsync(string kind, int targetId, string by, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        // The kind is checked before any connection is opened, so an unknown kind never reaches
        // the table and the caller gets an ArgumentException naming the kind parameter.
        if (!Core.Servers.ServerRequestKind.Handles(kind))
        {
            throw new ArgumentException("Ukendt anmodning: " + kind + ".", nameof(kind));
        }

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Looks for the newest Pending row with the same kind and target and returns its id; only
        // when none exists is a new Pending row inserted and its identity returned. Example: with
        // Pending row 40 for kind X and target 5, a second call for X and 5 returns 40 and inserts
        // nothing; once row 40 leaves Pending, the next call inserts a new row.
        return await connection.ExecuteScalarAsync<long>(
            """
            DECLARE @id bigint = (SELECT TOP (1) RequestId FROM insight.AgentRequests
                                  WHERE Status = 'Pending' AND Kind = @kind AND TargetId = @targetId
                                  ORDER BY RequestId DESC);
            IF @id IS NULL
            BEGIN
                INSERT insight.AgentRequests (Kind, TargetId, Status, RequestedBy, RequestedAt)
                VALUES (@kind, @targetId, 'Pending', @by, @now);
                SET @id = SCOPE_IDENTITY();
            END
            SELECT @id;
            """,
            new { kind, targetId, by, now = Utc(now) }).ConfigureAwait(false);
    }

    /// <summary>The newest request of a kind for a target.</summary>
    public async Task<AgentRequestRow?> GetLatestServerRequestAsync(string kind, int targetId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Status is not filtered, so this returns the newest row whatever its state; with no row
        // for the pair the result is null.
        return await connection.QuerySingleOrDefaultAsync<AgentRequestRow>(
            "SELECT TOP 1 * FROM insight.AgentRequests WHERE Kind = @kind AND TargetId = @targetId ORDER BY RequestId DESC;",
            new { kind, targetId }).ConfigureAwait(false);
    }

    /// <summary>What a request was sent at; null once it is gone.</summary>
    public async Task<int?> GetRequestTargetAsync(long requestId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // ExecuteScalarAsync yields null when no row has this id, which is how a missing request
        // shows up to the caller.
        return await connection.ExecuteScalarAsync<int?>(
            "SELECT TargetId FROM insight.AgentRequests WHERE RequestId = @requestId;", new { requestId }).ConfigureAwait(false);
    }

    // --- Support requests -------------------------------------------------------------------------------------------------

    /// <summary>Opens a request the customer sends to the hub before the hub has heard of it. Returns its local id.</summary>
    public async Task<long> AddSupportRequestAsync(NewSupportRequest request, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // The row starts as a Customer-sourced Pending case whose NextAttemptAt equals now, so
        // GetDueSupportRequestsAsync can pick it on its next run; OUTPUT returns the new CaseId in
        // the same statement.
        return await connection.ExecuteScalarAsync<long>(
            """
            INSERT insight.SupportCases (ClientRequestId, Title, Description, ContactName, ContactEmail, ContactPhone, RequestedBy,
                FindingId, InstanceName, RuleId, Subject, Source, Status, NextAttemptAt, CreatedAt, UpdatedAt)
            OUTPUT INSERTED.CaseId
            VALUES (@ClientRequestId, @Title, @Description, @ContactName, @ContactEmail, @ContactPhone, @RequestedBy,
                @FindingId, @InstanceName, @RuleId, @Subject, 'Customer', 'Pending', @now, @now, @now);
            """,
            new
            {
                request.ClientRequestId, request.Title, request.Description, request.ContactName, request.ContactEmail,
                request.ContactPhone, request.RequestedBy, request.FindingId, request.InstanceName, request.RuleId,
                request.Subject, now = Utc(now),
            }).ConfigureAwait(false);
    }

    /// <summary>Requests newest first — the inbox page.</summary>
    public async Task<IReadOnlyList<SupportCaseRow>> GetSupportCasesAsync(int max = 200, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // CaseId breaks ties between cases created at the same instant, so their order is stable
        // from one page load to the next.
        var rows = await connection.QueryAsync<SupportCaseRow>(
            "SELECT TOP (@max) * FROM insight.SupportCases ORDER BY CreatedAt DESC, CaseId DESC;", new { max }).ConfigureAwait(false);
        return rows.ToList();
    }

    /// <summary>
    /// Hands out Pending cases that carry a ClientRequestId and whose NextAttemptAt has passed,
    /// earliest due first, at most max per call. Rows without a ClientRequestId, such as those
    /// inserted by SyncSupportCasesAsync, are never returned here.
    /// </summary>
    public async Task<IReadOnlyList<SupportCaseRow>> GetDueSupportRequestsAsync(DateTimeOffset now, int max = 10, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.QueryAsync<SupportCaseRow>(
            """
            SELECT TOP (@max) * FROM insight.SupportCases
            WHERE Status = 'Pending' AND ClientRequestId IS NOT NULL AND NextAttemptAt <= @now
            ORDER BY NextAttemptAt;
            """, new { max, now = Utc(now) }).ConfigureAwait(false);
        return rows.ToList();
    }

    /// <summary>Records that the hub accepted the request, and the reference it gave the case.</summary>
    public async Task MarkSupportRequestSentAsync(long caseId, string? reference, bool isOpen, DateTime? closedAt, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // The new Status is Closed if the hub reports the case closed, CloseRequested if a close
        // was asked for while sending, and Open otherwise. Attempts is counted and LastError
        // cleared on success too; closedAt is written as given, without going through Utc.
        await connection.ExecuteAsync(
            """
            UPDATE insight.SupportCases
            SET Reference = @reference, ClosedAt = @closedAt,
                Status = CASE WHEN @isOpen = 0 THEN 'Closed' WHEN CloseRequestedAt IS NOT NULL THEN 'CloseRequested' ELSE 'Open' END,
                SentAt = @now, Attempts = Attempts + 1, LastError = NULL, UpdatedAt = @now
            WHERE CaseId = @caseId;
            """,
            new { caseId, reference, isOpen, closedAt, now = Utc(now) }).ConfigureAwait(false);
    }

    /// <summary>
    /// Records a failed send: Attempts goes up and the error is cut to its first 1000 characters.
    /// With a next time, NextAttemptAt moves there and the status stays Pending; with null,
    /// NextAttemptAt is left as it was and the case becomes Failed, which takes it out of
    /// GetDueSupportRequestsAsync.
    /// </summary>
    public async Task MarkSupportRequestFailedAsync(long caseId, string error, DateTimeOffset now, DateTimeOffset? nextAttemptAt, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await connection.ExecuteAsync(
            """
            UPDATE insight.SupportCases
            SET Attempts = Attempts + 1, LastError = LEFT(@error, 1000), UpdatedAt = @now,
                NextAttemptAt = COALESCE(@next, NextAttemptAt), Status = CASE WHEN @next IS NULL THEN 'Failed' ELSE Status END
            WHERE CaseId = @caseId;
            """,
            new { caseId, error, now = Utc(now), next = nextAttemptAt.HasValue ? Utc(nextAttemptAt.Value) : (DateTime?)null }).ConfigureAwait(false);
    }

    /// <summary>
    /// Brings the local cases in line with the hub's list. Cases are matched on the client request id once that is known, or on the
    /// reference the hub hands back. A case the hub has that is not stored here becomes a row of its own.
    /// </summary>
    public async Task SyncSupportCasesAsync(IEnumerable<HubSupportCase> cases, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(cases);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Each hub case is applied as its own statement on the one connection, so an exception
        // partway through leaves the cases before it already applied.
        foreach (var c in cases)
        {
            // Rows match on ClientRequestId when the hub sends one, or else on Reference; a null
            // Reference never equals anything in SQL. All matching rows are updated. ClosedBy
            // keeps its old value when the hub sends none, and Title is overwritten only on rows
            // without a ClientRequestId. When nothing matched, @@ROWCOUNT is 0 and the hub case is
            // inserted with Open or Closed taken from IsOpen.
            await connection.ExecuteAsync(
                """
                UPDATE insight.SupportCases
                SET Reference = @Reference, ClosedAt = @ClosedAt, ClosedBy = COALESCE(@ClosedBy, ClosedBy),
                    -- A close request not yet confirmed must not be turned back into Open by an older list from the hub.
                    Status = CASE WHEN @IsOpen = 0 THEN 'Closed' WHEN Status = 'CloseRequested' THEN Status ELSE 'Open' END,
                    Title = CASE WHEN ClientRequestId IS NULL THEN @Title ELSE Title END, LastError = NULL, UpdatedAt = @now
                WHERE (@ClientRequestId IS NOT NULL AND ClientRequestId = @ClientRequestId) OR Reference = @Reference;
                IF @@ROWCOUNT = 0
                    INSERT insight.SupportCases (ClientRequestId, Reference, Title, Source, Status, CreatedAt, ClosedAt, SentAt, UpdatedAt)
                    VALUES (@ClientRequestId, @Reference, @Title, @Source, CASE WHEN @IsOpen = 1 THEN 'Open' ELSE 'Closed' END, @CreatedAt, @ClosedAt, @now, @now);
                """,
                new
                {
                    c.Reference, c.Title, c.IsOpen, c.CreatedAt, c.ClosedAt, c.Source, c.ClientRequestId, c.ClosedBy, now = Utc(now),
                }).ConfigureAwait(false);
        }
    }

    /// <summary>One case by its local id.</summary>
    public async Task<SupportCaseRow?> GetSupportCaseAsync(long caseId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Yields null when no case has this id.
        return await connection.QuerySingleOrDefaultAsync<SupportCaseRow>(
            "SELECT * FROM insight.SupportCases WHERE CaseId = @caseId;", new { caseId }).ConfigureAwait(false);
    }

    public async Task<SupportCaseRow?> GetSupportCaseByRequestIdAsync(Guid clientRequestId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // QuerySingleOrDefaultAsync gives null when no row matches and throws if more than one
        // case carries the same ClientRequestId.
        return await connection.QuerySingleOrDefaultAsync<SupportCaseRow>(
            "SELECT * FROM insight.SupportCases WHERE ClientRequestId = @clientRequestId;", new { clientRequestId }).ConfigureAwait(false);
    }

    // -- Cases: search and close ----------------------------------------------------------------------------------------

    /// <summary>
    /// Searches the case history one page at a time, newest first, filtering on the created time. The flag tells whether another page
    /// follows.
    /// </summary>
    public async Task<(IReadOnlyList<SupportCaseRow> Rows, bool HasMore)> SearchSupportCasesAsync(
        string? status, DateTimeOffset? from, DateTimeOffset? to, int offset, int limit, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Asks for one row more than the page size; that extra row only signals HasMore. Both date
        // bounds are inclusive and are passed as UTC DateTime values, and a negative offset is
        // raised to 0. Example: limit 20 fetches up to 21 rows.
        var rows = (await connection.QueryAsync<SupportCaseRow>(
            """
            SELECT * FROM insight.SupportCases
            WHERE (@status IS NULL OR Status = @status) AND (@from IS NULL OR CreatedAt >= @from) AND (@to IS NULL OR CreatedAt <= @to)
            ORDER BY CreatedAt DESC, CaseId DESC
            OFFSET @offset ROWS FETCH NEXT @take ROWS ONLY;
            """,
            new { status, from = from?.UtcDateTime, to = to?.UtcDateTime, offset = Math.Max(0, offset), take = limit + 1 }).ConfigureAwait(false)).ToList();
        // Example: 21 rows fetched with limit 20 returns 20 rows and true; 20 or fewer returns
        // them all and false.
        return (rows.Take(limit).ToList(), rows.Count > limit);
    }

    /// <summary>
    /// Hands out CloseRequested cases that have a hub Reference and whose close is due: a null
    /// CloseNextAttemptAt counts as due for a first try. The oldest close requests come first.
    /// </summary>
    public async Task<IReadOnlyList<SupportCaseRow>> GetDueSupportClosesAsync(DateTimeOffset now, int max = 10, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.QueryAsync<SupportCaseRow>(
            """
            SELECT TOP (@max) * FROM insight.SupportCases
            WHERE Status = 'CloseRequested' AND Reference IS NOT NULL AND (CloseNextAttemptAt IS NULL OR CloseNextAttemptAt <= @now)
            ORDER BY CloseRequestedAt;
            """, new { max, now = Utc(now) }).ConfigureAwait(false);
        return rows.ToList();
    }

    /// <summary>
    /// When the hub gives no close time, now is used, so ClosedAt is always set on a closed case.
    /// CloseAttempts counts the successful try as well.
    /// </summary>
    public async Task MarkSupportClosedAsync(long caseId, DateTime? closedAt, string? closedBy, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await connection.ExecuteAsync(
            """
            UPDATE insight.SupportCases
            SET Status = 'Closed', ClosedAt = COALESCE(@closedAt, @now), ClosedBy = @closedBy, CloseAttempts = CloseAttempts + 1, LastError = NULL, UpdatedAt = @now
            WHERE CaseId = @caseId;
            """,
            new { caseId, closedAt, closedBy, now = Utc(now) }).ConfigureAwait(false);
    }

    /// <summary>
    /// With a next time, the case stays CloseRequested and waits until CloseNextAttemptAt. With
    /// null, it drops back to Open and CloseRequestedAt is cleared, so GetDueSupportClosesAsync
    /// stops returning it. CloseNextAttemptAt is overwritten, not coalesced, so it becomes null in
    /// that case.
    /// </summary>
    public async Task MarkSupportCloseFailedAsync(long caseId, string error, DateTimeOffset now, DateTimeOffset? nextAttemptAt, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await connection.ExecuteAsync(
            """
            UPDATE insight.SupportCases
            SET CloseAttempts = CloseAttempts + 1, LastError = LEFT(@error, 1000), UpdatedAt = @now, CloseNextAttemptAt = @next,
                Status = CASE WHEN @next IS NULL THEN 'Open' ELSE Status END,
                CloseRequestedAt = CASE WHEN @next IS NULL THEN NULL ELSE CloseRequestedAt END
            WHERE CaseId = @caseId;
            """,
            new { caseId, error, now = Utc(now), next = nextAttemptAt.HasValue ? Utc(nextAttemptAt.Value) : (DateTime?)null }).ConfigureAwait(false);
    }

    /// <summary>
    /// Synthetic checks that are not removed, by name, with the server each one is tied to.
    /// </summary>
    public async Task<IReadOnlyList<SyntheticCheckRow>> GetSyntheticChecksAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // ServerId and ServerName come from the joined server row, not from the check, and the
        // join skips removed servers; a check tied to a removed or missing server therefore comes
        // back with both set to null.
        var rows = await connection.QueryAsync<SyntheticCheckRow>(
            """
            SELECT c.CheckId, c.Name, c.Kind, w.ServerId, w.Name AS ServerName, c.SettingsJson, c.SecretCipher, c.SecretKeyId, c.IntervalSeconds, c.TimeoutSeconds, c.Paused,
            c.CreatedAt, c.CreatedBy, c.UpdatedAt, c.UpdatedBy, c.RemovedAt, c.SecretError, c.LastRunAt, c.LastSuccess, c.LastDurationMs, c.LastMessage, c.ConsecutiveFailures FROM insight.SyntheticChecks c LEFT JOIN insight.WindowsServers w ON w.ServerId = c.ServerId AND w.RemovedAt IS NULL
            WHERE c.RemovedAt IS NULL ORDER BY c.Name;
            """).ConfigureAwait(false);
        // Materialises the rows so the caller gets a list after the connection has been disposed.
        return rows.ToList();
    }

    /// <summary>One check, unless it has been removed.</summary>
    public async Task<SyntheticCheckRow?> GetSyntheticCheckAsync(int id, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Uses the same projection as GetSyntheticChecksAsync; a removed check, or one that does
        // not exist, yields null.
        return await connection.QuerySingleOrDefaultAsync<SyntheticCheckRow>(
            """
            SELECT c.CheckId, c.Name, c.Kind, w.ServerId, w.Name AS ServerName, c.SettingsJson, c.SecretCipher, c.SecretKeyId, c.IntervalSeconds, c.TimeoutSeconds, c.Paused,
            c.CreatedAt, c.CreatedBy, c.UpdatedAt, c.UpdatedBy, c.RemovedAt, c.SecretError, c.LastRunAt, c.LastSuccess, c.LastDurationMs, c.LastMessage, c.ConsecutiveFailures FROM insight.SyntheticChecks c LEFT JOIN insight.WindowsServers w ON w.ServerId = c.ServerId AND w.RemovedAt IS NULL
            WHERE c.CheckId = @id AND c.RemovedAt IS NULL;
            """, new { id }).ConfigureAwait(false);
    }

    /// <summary>
    /// The name is trimmed before it is stored, the settings are stored as their ToJson text, and
    /// by fills both CreatedBy and UpdatedBy. OUTPUT returns the new CheckId in the same statement.
    /// </summary>
    public async Task<int> AddSyntheticCheckAsync(SyntheticCheckInput check, string by, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(check);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        return await connection.ExecuteScalarAsync<int>(
            """
            INSERT insight.SyntheticChecks (Name, Kind, ServerId, SettingsJson, SecretCipher, SecretKeyId, IntervalSeconds, TimeoutSeconds, Paused,
                CreatedAt, CreatedBy, UpdatedAt, UpdatedBy)
            OUTPUT INSERTED.CheckId
            VALUES (@name, @Kind, @ServerId, @settings, @SecretCipher, @SecretKeyId, @IntervalSeconds, @TimeoutSeconds, @Paused, @now, @by, @now, @by);
            """,
            new
            {
                name = check.Name.Trim(),
                check.Kind,
                check.ServerId,
                settings = check.Settings.ToJson(),
                check.SecretCipher,
                check.SecretKeyId,
                check.IntervalSeconds,
                check.TimeoutSeconds,
                check.Paused,
                by,
                now = Utc(now),
            }).ConfigureAwait(false);
    }
}
