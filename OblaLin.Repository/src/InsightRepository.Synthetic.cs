/*
 * Reads and writes SQL Server rows through Dapper for synthetic checks and their run results, the
 * single update-status row, sampled waits with their query texts, and Windows servers. Each public
 * method opens its own connection through OpenAsync and disposes it when done, while
 * SaveWaitSamplesAsync runs on a connection its caller passes in. Removed checks and servers stay
 * in their tables with RemovedAt set, and most reads and updates filter them out. Structured
 * values travel as JSON: result details, service lists and snapshots are serialized with the
 * shared Json options, and wait rows are shredded server-side with OPENJSON.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Microsoft.Data.SqlClient;
using OblaLin.Core.Servers;
using OblaLin.Core.SyntheticChecks;

namespace OblaLin.Repository;

public sealed partial class InsightRepository
{
    /// <summary>
    /// Rewrites an active check's editable fields and reports whether a row matched. Kind is in the
    /// WHERE clause, so a check cannot change kind here: a different Kind, an unknown id or a
    /// removed check all give false.
    /// </summary>
    public async Task<bool> UpdateSyntheticCheckAsync(
        int id, SyntheticCheckInput check, string by, DateTimeOffset now,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(check);
        await using SqlConnection connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // The secret columns follow a fixed precedence. ClearSecret = 1 nulls cipher, key id and
        // error even when a new cipher is sent. Otherwise a non-null SecretCipher replaces cipher
        // and key id together and clears SecretError. With neither, all three keep their stored
        // values, so ClearSecret false and SecretCipher null leaves an existing secret in place.
        int rows = await connection.ExecuteAsync("""
            UPDATE insight.SyntheticChecks
            SET Name = @name, ServerId = @ServerId, SettingsJson = @settings, IntervalSeconds = @IntervalSeconds, TimeoutSeconds = @TimeoutSeconds,
                SecretCipher = CASE WHEN @ClearSecret = 1 THEN NULL WHEN @SecretCipher IS NOT NULL THEN @SecretCipher ELSE SecretCipher END,
                SecretKeyId = CASE WHEN @ClearSecret = 1 THEN NULL WHEN @SecretCipher IS NOT NULL THEN @SecretKeyId ELSE SecretKeyId END,
                SecretError = CASE WHEN @ClearSecret = 1 OR @SecretCipher IS NOT NULL THEN NULL ELSE SecretError END,
                UpdatedAt = @now, UpdatedBy = @by
            WHERE CheckId = @id AND RemovedAt IS NULL AND Kind = @Kind;
            """,
            new
            {
                id,
                name = check.Name.Trim(),
                check.Kind,
                check.ServerId,
                settings = check.Settings.ToJson(),
                check.SecretCipher,
                check.SecretKeyId,
                check.ClearSecret,
                check.IntervalSeconds,
                check.TimeoutSeconds,
                by,
                now = Utc(now)
            }).ConfigureAwait(false);
        return rows > 0;
    }

    /// <summary>
    /// Sets or clears Paused on an active check; false when the id is unknown or already removed.
    /// </summary>
    public async Task<bool> SetSyntheticCheckPausedAsync(int id, bool paused, string by, DateTimeOffset now,
        CancellationToken cancellationToken = default)
    {
        await using SqlConnection connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        int rows = await connection.ExecuteAsync(
            "UPDATE insight.SyntheticChecks SET Paused = @paused, UpdatedAt = @now, UpdatedBy = @by WHERE CheckId = @id AND RemovedAt IS NULL;",
            new { id, paused, by, now = Utc(now) }).ConfigureAwait(false);
        return rows > 0;
    }

    /// <summary>
    /// Removal sets RemovedAt and wipes the secret columns and LastMessage but keeps the row.
    /// Because of the RemovedAt IS NULL filter, a second call returns false and keeps the first
    /// call's time and user.
    /// </summary>
    public async Task<bool> RemoveSyntheticCheckAsync(int id, string by, DateTimeOffset now,
        CancellationToken cancellationToken = default)
    {
        await using SqlConnection connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        int rows = await connection.ExecuteAsync("""
            UPDATE insight.SyntheticChecks
            SET RemovedAt = @now, RemovedBy = @by, UpdatedAt = @now, UpdatedBy = @by, SecretCipher = NULL, SecretKeyId = NULL, SecretError = NULL, LastMessage = NULL
            WHERE CheckId = @id AND RemovedAt IS NULL;
            """,
            new { id, by, now = Utc(now) }).ConfigureAwait(false);
        return rows > 0;
    }

    /// <summary>Most recent probe runs of a check, newest first, optionally bounded below.</summary>
    public async Task<IReadOnlyList<StoredSyntheticCheckResult>> GetSyntheticCheckResultsAsync(int id, int top = 50,
        DateTimeOffset? from = null, CancellationToken cancellationToken = default)
    {
        await using SqlConnection connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // ResultId DESC breaks ties between runs with the same RunAt so the order is stable. A
        // null from makes the @from IS NULL branch true, which lifts the lower bound.
        IEnumerable<StoredSyntheticCheckResult> rows = await connection.QueryAsync<StoredSyntheticCheckResult>("""
            SELECT TOP (@top) ResultId, CheckId, RunAt, Success, DurationMs, Message, DetailsJson, CertificateExpiresAt, CertificateSubject, ServiceState, [Partial]
            FROM insight.SyntheticCheckResults WHERE CheckId = @id AND (@from IS NULL OR RunAt >= @from)
            ORDER BY RunAt DESC, ResultId DESC;
            """, new { id, top, from = from?.UtcDateTime }).ConfigureAwait(false);
        return rows.ToList();
    }

    /// <summary>
    /// Stores one run and refreshes the check's summary columns in one batch, clipping text with
    /// LEFT to 1000, 400 and 32 characters. The insert has no RemovedAt filter but the summary
    /// update does, so a result for a removed check is still stored while its summary stays as it
    /// was.
    /// </summary>
    public async Task RecordSyntheticCheckResultAsync(int id, SyntheticCheckResult result,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(result);
        await using SqlConnection connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // ConsecutiveFailures resets to 0 on a success and grows by one otherwise: three failures
        // and then a success read 1, 2, 3, 0.
        await connection.ExecuteAsync("""
            INSERT insight.SyntheticCheckResults (CheckId, RunAt, Success, DurationMs, Message, DetailsJson, CertificateExpiresAt, CertificateSubject, ServiceState, [Partial])
            VALUES (@id, @at, @Success, @DurationMs, LEFT(@Message, 1000), @details, @certificate, LEFT(@CertificateSubject, 400), LEFT(@ServiceState, 32), @Partial);
            UPDATE insight.SyntheticChecks
            SET LastRunAt = @at, LastSuccess = @Success, LastDurationMs = @DurationMs, LastMessage = LEFT(@Message, 1000),
                ConsecutiveFailures = CASE WHEN @Success = 1 THEN 0 ELSE ConsecutiveFailures + 1 END
            WHERE CheckId = @id AND RemovedAt IS NULL;
            """,
            new
            {
                id,
                at = Utc(result.At),
                result.Success,
                result.DurationMs,
                result.Message,
                details = SerializeDetails(result.Details),
                certificate = result.CertificateExpiresAt is { } expires ? Utc(expires) : (DateTime?)null,
                result.CertificateSubject,
                result.ServiceState,
                result.Partial
            }).ConfigureAwait(false);
    }

    // Keeps the first details with their strings clipped, then drops from the end until the JSON fits the column.
    internal static string? SerializeDetails(IReadOnlyList<SyntheticCheckDetail> details)
    {
        // Only the first 20 details are kept; Name is clipped to
        // 100 characters and Value to 400 before any size check, so each entry is
        // already bounded when the loop starts.
        List<SyntheticCheckDetail> kept = details.Take(20)
            .Select(d => d with
            {
                Name = Cut(d.Name, 100),
                Value = Cut(d.Value, 400)
            }).ToList();
        // Each pass serializes the whole list and, if it is too long, drops the last entry, so
        // earlier details are the ones kept. Empty input, or a single entry that still exceeds
        // MaxDetailsJson, gives null rather than an empty JSON array.
        while (kept.Count > 0)
        {
            string json = JsonSerializer.Serialize(kept, Json);
            if (json.Length <= MaxDetailsJson) return json;
            kept.RemoveAt(kept.Count - 1);
        }
        return null;
    }

    /// <summary>
    /// A null error clears the stored message; a text is clipped to 1000 characters. ISNULL maps
    /// NULL and an empty string to the same value, so passing an empty string over a NULL column,
    /// or null over an empty one, changes nothing.
    /// </summary>
    public async Task SetSyntheticCheckSecretErrorAsync(int id, string? error, CancellationToken cancellationToken = default)
    {
        await using SqlConnection connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Only touch the row when the message actually changes, so a retry logging the same decrypt failure
        // on every loop iteration doesn't rewrite it over and over.
        await connection.ExecuteAsync("""
            UPDATE insight.SyntheticChecks SET SecretError = LEFT(@error, 1000)
            WHERE CheckId = @id AND ISNULL(SecretError, N'') <> ISNULL(@error, N'');
            """, new { id, error }).ConfigureAwait(false);
    }

    /// <summary>Inserts or updates the single update-status row.</summary>
    public async Task SaveUpdateStatusAsync(UpdateStatusRow status, CancellationToken cancellationToken = default)
    {
        // The row is a singleton pinned to Id 1: the MERGE updates it when present and inserts it
        // otherwise, and Dapper binds each @name to the property of status with that name.
        // ManifestSerial is in neither column list, so saving status never moves the serial kept
        // by ManifestSerialAsync.
        ArgumentNullException.ThrowIfNull(status);
        await using SqlConnection connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await connection.ExecuteAsync("""
            MERGE insight.UpdateStatus AS t
            USING (SELECT 1 AS Id) AS s ON t.Id = s.Id
            WHEN MATCHED THEN UPDATE SET Feed = @Feed, Channel = @Channel, Mode = @Mode, RulePacks = @RulePacks, InstalledVersion = @InstalledVersion,
                RulePackVersion = @RulePackVersion, RulePackSource = @RulePackSource, AvailableVersion = @AvailableVersion,
                AvailableSecurity = @AvailableSecurity, AvailableNotesUrl = @AvailableNotesUrl, StagedVersion = @StagedVersion,
                LastCheckAt = @LastCheckAt, LastError = @LastError, LastResultOutcome = @LastResultOutcome,
                LastResultMessage = @LastResultMessage, LastResultAt = @LastResultAt, UpdatedAt = @UpdatedAt
            WHEN NOT MATCHED THEN INSERT (Id, Feed, Channel, Mode, RulePacks, InstalledVersion, RulePackVersion, RulePackSource, AvailableVersion,
                AvailableSecurity, AvailableNotesUrl, StagedVersion, LastCheckAt, LastError, LastResultOutcome, LastResultMessage, LastResultAt, UpdatedAt)
                VALUES (1, @Feed, @Channel, @Mode, @RulePacks, @InstalledVersion, @RulePackVersion, @RulePackSource, @AvailableVersion,
                @AvailableSecurity, @AvailableNotesUrl, @StagedVersion, @LastCheckAt, @LastError, @LastResultOutcome, @LastResultMessage, @LastResultAt, @UpdatedAt);
            """, status).ConfigureAwait(false);
    }

    /// <summary>
    /// Null until SaveUpdateStatusAsync or ManifestSerialAsync has created the row.
    /// </summary>
    public async Task<UpdateStatusRow?> GetUpdateStatusAsync(CancellationToken cancellationToken = default)
    {
        await using SqlConnection connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        return await connection.QuerySingleOrDefaultAsync<UpdateStatusRow>(
            "SELECT * FROM insight.UpdateStatus WHERE Id = 1;").ConfigureAwait(false);
    }

    /// <summary>No update feed is set up until the agent reports one.</summary>
    public const string? DefaultFeed = null;

    /// <summary>The release channel a status row names until the agent reports its own.</summary>
    public const string DefaultChannel = "stable";

    /// <summary>The update mode a status row names until the agent reports its own.</summary>
    public const string DefaultUpdateMode = "Notify";

    /// <summary>
    /// Records the serial of the update manifest in use and returns the highest serial recorded, so
    /// a feed that goes back to an older manifest shows as a serial above the one it serves. The
    /// status row is created with its defaults when no check has saved it yet.
    /// </summary>
    public async Task<long?> ManifestSerialAsync(long serial, CancellationToken cancellationToken = default)
    {
        // The MATCHED branch only raises the serial. With 7 stored, a call with 5 leaves 7 and
        // returns 7, which the caller can compare with its own 5; a call with 9 stores and returns
        // 9. The trailing SELECT returns the stored value in every case.
        await using SqlConnection connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // A freshly inserted row takes Feed, Channel and Mode from a default UpdateStatusRow; the
        // other required columns get literal zeros and empty strings.
        var defaults = new UpdateStatusRow();
        return await connection.ExecuteScalarAsync<long?>("""
            MERGE insight.UpdateStatus AS t
            USING (SELECT 1 AS Id) AS s ON t.Id = s.Id
            WHEN MATCHED AND (t.ManifestSerial IS NULL OR t.ManifestSerial < @serial) THEN UPDATE SET ManifestSerial = @serial
            WHEN NOT MATCHED THEN INSERT (Id, Feed, Channel, Mode, RulePacks, InstalledVersion, RulePackVersion, RulePackSource, AvailableSecurity, UpdatedAt, ManifestSerial)
                VALUES (1, @Feed, @Channel, @Mode, 0, N'', N'', N'', 0, @now, @serial);
            SELECT ManifestSerial FROM insight.UpdateStatus WHERE Id = 1;
            """, new { serial, defaults.Feed, defaults.Channel, defaults.Mode, now = Utc(DateTimeOffset.UtcNow) }).ConfigureAwait(false);
    }

    // ----- wait sampling -----

    private static async Task SaveWaitSamplesAsync(SqlConnection connection, int instanceId,
        OblaLin.Core.Data.WaitSampleSnapshot snapshot)
    {
        // With no rows the whole batch is skipped, including the query-text merge, even when
        // Statements has entries.
        if (snapshot.Rows.Count == 0) return;
        // Rows and statements travel as JSON, and OPENJSON reads each property by the column name
        // in its WITH clause; a property missing from the JSON reads as NULL. Statements are
        // grouped by QueryKey with MAX so each key meets the target once. Existing text and
        // database are kept through COALESCE and only filled when NULL, while LastSeenAt moves to
        // this sample.
        await connection.ExecuteAsync("""
            INSERT insight.ActiveWaitSamples (InstanceId, SampledAt, WaitType, DatabaseName, QueryKey, Sessions, WaitTimeMs, MaxWaitTimeMs, BlockedSessions)
            SELECT @instanceId, @at, WaitType, DatabaseName, QueryKey, Sessions, WaitTimeMs, MaxWaitTimeMs, BlockedSessions
            FROM OPENJSON(@rows) WITH (WaitType nvarchar(60), DatabaseName nvarchar(128), QueryKey varchar(200), Sessions int,
                           WaitTimeMs bigint, MaxWaitTimeMs bigint, BlockedSessions int);

            MERGE insight.QueryTexts AS t
            USING (SELECT QueryKey, MAX(DatabaseName) AS DatabaseName, MAX([Text]) AS [Text]
                   FROM OPENJSON(@statements) WITH (QueryKey varchar(200), DatabaseName nvarchar(128), [Text] nvarchar(4000)) GROUP BY QueryKey) AS s
            ON t.InstanceId = @instanceId AND t.QueryKey = s.QueryKey
            WHEN MATCHED THEN UPDATE SET LastSeenAt = @at, QueryText = COALESCE(t.QueryText, s.[Text]), DatabaseName = COALESCE(t.DatabaseName, s.DatabaseName)
            WHEN NOT MATCHED THEN INSERT (InstanceId, QueryKey, DatabaseName, QueryText, FirstSeenAt, LastSeenAt) VALUES (@instanceId, s.QueryKey, s.DatabaseName, s.[Text], @at, @at);
            """, new
            {
                instanceId,
                at = Utc(snapshot.CapturedAt),
                rows = JsonSerializer.Serialize(snapshot.Rows, Json),
                statements = JsonSerializer.Serialize(snapshot.Statements, Json)
            }).ConfigureAwait(false);
    }

    /// <summary>What was executing - and what each session was waiting on - while sessions waited on one instance wait type.</summary>
    public async Task<IReadOnlyList<WaitTypeStatement>> GetWaitTypeStatementsAsync(int instanceId, string waitType,
        DateTimeOffset from, DateTimeOffset to, int top = 25, CancellationToken cancellationToken = default)
    {
        // The window is (from, to]: a sample exactly at from is left out, one exactly at to is
        // counted.
        await using SqlConnection connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Samples sums session counts over every sample for one query and database. SUM(...) OVER
        // () is evaluated before TOP, so Total covers every group in the window, not just the
        // returned ones. The tuple fields are filled by column position.
        IEnumerable<(string QueryKey, string? DatabaseName, string? Text, long Samples, long WaitTimeMs, long MaxWaitMs, long Blocked, long Total)> rows =
            await connection.QueryAsync<(string, string?, string?, long, long, long, long, long)>("""
            WITH s AS (
                SELECT QueryKey, DatabaseName, SUM(CAST(Sessions AS bigint)) AS Samples, SUM(WaitTimeMs) AS WaitTimeMs,
                       MAX(MaxWaitTimeMs) AS MaxWaitMs, SUM(CAST(BlockedSessions AS bigint)) AS Blocked
                FROM insight.ActiveWaitSamples
                WHERE InstanceId = @instanceId AND WaitType = @waitType AND SampledAt > @from AND SampledAt <= @to
                GROUP BY QueryKey, DatabaseName)
            SELECT TOP (@top) s.QueryKey, COALESCE(s.DatabaseName, t.DatabaseName), t.QueryText, s.Samples, s.WaitTimeMs, s.MaxWaitMs, s.Blocked,
                   SUM(s.Samples) OVER ()
            FROM s LEFT JOIN insight.QueryTexts t ON t.InstanceId = @instanceId AND t.QueryKey = s.QueryKey
            ORDER BY s.Samples DESC, s.WaitTimeMs DESC;
            """, new { instanceId, waitType, from = from.UtcDateTime, to = to.UtcDateTime, top }).ConfigureAwait(false);
        // Share is Samples / Total, seconds are Samples times the sampling interval, and average
        // wait is WaitTimeMs / Samples; a zero denominator gives 0. Groups of 30 and 10 sessions
        // give a Total of 40 and shares of 0.75 and 0.25, and 30 samples with 6000 ms of wait
        // average 200 ms.
        return rows.Select(r => new WaitTypeStatement(r.QueryKey, r.DatabaseName, r.Text, r.Samples,
            r.Total == 0 ? 0 : (double)r.Samples / r.Total,
            r.Samples * OblaLin.Core.Data.WaitSampling.Interval.TotalSeconds,
            r.Samples == 0 ? 0 : (double)r.WaitTimeMs / r.Samples,
            r.MaxWaitMs, r.Blocked)).ToList();
    }

    /// <summary>Wait time per minute on one wait type across the period, per sample or per hour.</summary>
    public async Task<IReadOnlyList<MetricPoint>> GetWaitTypeSeriesAsync(int instanceId, string waitType,
        DateTimeOffset from, DateTimeOffset to, bool hourly, CancellationToken cancellationToken = default)
    {
        await using SqlConnection connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Both branches give milliseconds of wait per minute. Hourly rows divide the hour's total
        // by 60, so 60,000 ms gives 1,000. Raw samples scale by their own length, so 3,000 ms over
        // 15 seconds gives 3,000 × 60 / 15 = 12,000. IntervalSeconds > 0 keeps zero-length samples
        // out of the division. The hourly lower bound is inclusive on FloorHour(from), while the
        // raw one is exclusive on from.
        string sql = hourly
            ? "SELECT [Hour] AS At, CAST(WaitTimeMs AS float) / 60 AS Value FROM insight.WaitHourly WHERE InstanceId = @instanceId AND WaitType = @waitType AND [Hour] >= @hourFrom AND [Hour] < @to ORDER BY [Hour];"
            : "SELECT SampledAt AS At, CAST(WaitTimeMs AS float) * 60 / IntervalSeconds AS Value FROM insight.WaitSamples WHERE InstanceId = @instanceId AND WaitType = @waitType AND IntervalSeconds > 0 AND SampledAt > @from AND SampledAt <= @to ORDER BY SampledAt;";
        IEnumerable<MetricPoint> points = await connection.QueryAsync<MetricPoint>(sql,
            new { instanceId, waitType, from = from.UtcDateTime, hourFrom = FloorHour(from), to = to.UtcDateTime }).ConfigureAwait(false);
        return points.ToList();
    }

    /// <summary>Full captured text of one collected statement, or null.</summary>
    public async Task<StoredQueryText?> GetQueryTextAsync(int instanceId, string queryKey,
        CancellationToken cancellationToken = default)
    {
        await using SqlConnection connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Null when the instance has no text stored under that key.
        return await connection.QuerySingleOrDefaultAsync<StoredQueryText>("""
            SELECT QueryKey, DatabaseName, QueryText, FirstSeenAt, LastSeenAt FROM insight.QueryTexts WHERE InstanceId = @instanceId AND QueryKey = @queryKey;
            """, new { instanceId, queryKey }).ConfigureAwait(false);
    }

    /// <summary>Parses a JSON list of strings; empty when missing or invalid.</summary>
    internal static IReadOnlyList<string> ReadList(string? json)
    {
        // Blank input, the JSON literal null and malformed JSON all give an empty list; only
        // JsonException is caught.
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<string>();
        try
        {
            return JsonSerializer.Deserialize<List<string>>(json, Json) ?? new List<string>();
        }
        catch (JsonException)
        {
            return Array.Empty<string>();
        }
    }

    private static string? WriteList(IReadOnlyList<string>? list)
    {
        // Null and empty lists are both stored as NULL, so ReadList returns an empty list for
        // either and the two cannot be told apart after a round trip.
        if (list is null || list.Count == 0) return null;
        return JsonSerializer.Serialize(list, Json);
    }

    public async Task<IReadOnlyList<WindowsServerRow>> GetWindowsServersAsync(CancellationToken cancellationToken = default)
    {
        await using SqlConnection connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Only servers without RemovedAt, sorted by Name.
        IEnumerable<WindowsServerRow> rows = await connection.QueryAsync<WindowsServerRow>("""
            SELECT ServerId, Name, Host, Role, Source, Paused, WatchedServices, IgnoredServices, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy, RemovedAt,
            LastContactAt, LastErrorAt, LastError, Protocol, OperatingSystem, OsVersion, LastBootUpTime, TotalMemoryMb, LogicalProcessors, AreasJson FROM insight.WindowsServers WHERE RemovedAt IS NULL ORDER BY Name;
            """).ConfigureAwait(false);
        return rows.ToList();
    }

    /// <summary>
    /// Latest performance sample plus disk snapshot per active server, in one query.
    /// </summary>
    public async Task<IReadOnlyDictionary<int, WindowsServerOverview>> GetWindowsServerOverviewsAsync(
        DateTimeOffset sampledSince, CancellationToken cancellationToken = default)
    {
        await using SqlConnection connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // OUTER APPLY takes the newest performance sample at or after sampledSince and keeps
        // servers that have none, whose sample columns come back null. Paused and removed servers
        // are left out, and the counters are cast to float for the row type.
        IEnumerable<OverviewRow> rows = await connection.QueryAsync<OverviewRow>("""
            SELECT w.ServerId, p.SampledAt, p.CpuPercent, p.AvailableMb, p.AvailablePct, p.PagesPerSec, p.CommitPct, s.Json AS DisksJson
            FROM insight.WindowsServers w
            OUTER APPLY (SELECT TOP (1) SampledAt, CAST(CpuPercent AS float) AS CpuPercent, CAST(AvailableMb AS float) AS AvailableMb,
                                CAST(AvailablePct AS float) AS AvailablePct, CAST(PagesPerSec AS float) AS PagesPerSec, CAST(CommitPct AS float) AS CommitPct
                         FROM insight.ServerPerformance WHERE ServerId = w.ServerId AND SampledAt >= @since ORDER BY SampledAt DESC) p
            LEFT JOIN insight.ServerSnapshots s ON s.ServerId = w.ServerId AND s.Area = @area
            WHERE w.RemovedAt IS NULL AND w.Paused = 0;
            """, new { since = sampledSince.UtcDateTime, area = "disks" }).ConfigureAwait(false);
        // A null SampledAt becomes a null performance value, and the disks JSON goes through
        // ReadSnapshot. ToDictionary throws on a repeated key, so each server must produce one
        // row, which holds while it has at most one "disks" snapshot.
        return rows.ToDictionary(
            r => r.ServerId,
            r => new WindowsServerOverview(r.ServerId, r.SampledAt is { } at ? new StoredServerPerformance(at, r.CpuPercent, r.AvailableMb, r.AvailablePct, r.PagesPerSec, r.CommitPct) : null,
                ReadSnapshot<ServerDiskSnapshot>(r.DisksJson)));
    }

    private static T? ReadSnapshot<T>(string? json) where T : class
    {
        // Blank or malformed JSON gives null instead of throwing.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<T>(json, Json); }
        catch (JsonException) { return null; }
    }

    public async Task<WindowsServerRow?> GetWindowsServerAsync(int id, CancellationToken cancellationToken = default)
    {
        await using SqlConnection connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Null for an unknown or removed id.
        return await connection.QuerySingleOrDefaultAsync<WindowsServerRow>("""
            SELECT ServerId, Name, Host, Role, Source, Paused, WatchedServices, IgnoredServices, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy, RemovedAt,
            LastContactAt, LastErrorAt, LastError, Protocol, OperatingSystem, OsVersion, LastBootUpTime, TotalMemoryMb, LogicalProcessors, AreasJson FROM insight.WindowsServers WHERE ServerId = @id AND RemovedAt IS NULL;
            """, new { id }).ConfigureAwait(false);
    }

    public async Task<int> AddWindowsServerAsync(NewWindowsServer server, string by, DateTimeOffset now,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(server);
        await using SqlConnection connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // OUTPUT INSERTED.ServerId returns the new id as the scalar result. Source is fixed to
        // 'Web', the created and updated columns get the same time and user, the name is trimmed,
        // and the service lists go through WriteList.
        return await connection.ExecuteScalarAsync<int>("""
            INSERT insight.WindowsServers (Name, Host, Role, Source, Paused, WatchedServices, IgnoredServices, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy)
            OUTPUT INSERTED.ServerId
            VALUES (@name, @host, @Role, 'Web', @Paused, @watched, @ignored, @now, @by, @now, @by);
            """,
            new
            {
                name = server.Name.Trim(),
                host = ServerHost.Normalize(server.Host),
                server.Role,
                server.Paused,
                watched = WriteList(server.WatchedServices),
                ignored = WriteList(server.IgnoredServices),
                by,
                now = Utc(now)
            }).ConfigureAwait(false);
    }

    /// <summary>
    /// Overwrites Role and both service lists as a whole: a null argument writes NULL rather than
    /// keeping the stored value, and an empty list is stored as NULL too. Returns false for an
    /// unknown or removed server.
    /// </summary>
    public async Task<bool> UpdateWindowsServerAsync(int id, string? role, IReadOnlyList<string>? watched, IReadOnlyList<string>? ignored,
        string by, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        await using SqlConnection connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        int rows = await connection.ExecuteAsync("""
            UPDATE insight.WindowsServers SET Role = @role, WatchedServices = @watched, IgnoredServices = @ignored, UpdatedAt = @now, UpdatedBy = @by
            WHERE ServerId = @id AND RemovedAt IS NULL;
            """,
            new { id, role, watched = WriteList(watched), ignored = WriteList(ignored), by, now = Utc(now) }).ConfigureAwait(false);
        return rows > 0;
    }
}
