/*
 * Reads and writes the monitoring store's insight schema: error-log events, a hub outbox with
 * retry state, a cached hub response with a single status row, daily index-usage totals, and
 * configured instances with soft delete. Each public method opens its own connection through
 * OpenAsync and disposes it on return, and timestamps are converted to UTC before binding. Outbox
 * rows move from EnqueueSubmissionAsync through GetDueSubmissionsAsync to either
 * MarkSubmissionSentAsync or MarkSubmissionFailedAsync, and both of those also update HubStatus
 * row Id 1. Instance changes return a ConfigurationChangeOutcome, and WhyNotAsync re-reads the row
 * when an update matched nothing.
 */
using System.Text.Json;
using Dapper;
using Microsoft.Data.SqlClient;
using OblaLin.Core.Data;

namespace OblaLin.Repository;

public sealed partial class InsightRepository
{
    /// <summary>
    /// An event is returned when its span from FirstAt to LastAt overlaps the window, not only when
    /// it lies inside it. For example, FirstAt 09:00 and LastAt 11:00 fall within a 10:00–12:00
    /// window. Results are newest LastAt first, and EventId breaks ties so the order is stable. At
    /// most top rows are returned.
    /// </summary>
    public async Task<IReadOnlyList<StoredErrorLogEvent>> GetErrorLogEventsAsync(
        int instanceId, DateTimeOffset from, DateTimeOffset to, int top = 500, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.QueryAsync<StoredErrorLogEvent>(
            """
            SELECT TOP (@top) EventId, CollectedAt, Category, Error, Severity, [Count], FirstAt, LastAt, Sample, Source
            FROM insight.ErrorLogEvents WHERE InstanceId = @instanceId AND LastAt >= @from AND FirstAt <= @to
            ORDER BY LastAt DESC, EventId DESC;
            """,
            new { instanceId, from = from.UtcDateTime, to = to.UtcDateTime, top })
            .ConfigureAwait(false);
        return rows.ToList();
    }

    // --- Hub outbox + mekanisk svar ---

    /// <summary>Lægger første version i kø (én pending pr. instans-navn; en ny version fortrænger ikke-sendt gammel).</summary>
    public async Task EnqueueSubmissionAsync(
        string instanceName, Guid submissionId, string payload, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // The delete and the insert are sent as one command. The delete only removes rows that are
        // still pending, meaning neither sent nor given up, so sent and abandoned rows remain for
        // GetLatestSubmissionsAsync. Setting NextAttemptAt to now makes the new row due at once.
        await connection.ExecuteAsync(
            """
            DELETE insight.OutboundSubmissions WHERE InstanceName = @instanceName AND SentAt IS NULL AND GaveUpAt IS NULL;
            INSERT insight.OutboundSubmissions (SubmissionId, InstanceName, CreatedAt, Payload, NextAttemptAt)
            VALUES (@submissionId, @instanceName, @now, @payload, @now);
            """, new { instanceName, submissionId, payload, now = Utc(now) }).ConfigureAwait(false);
    }

    /// <summary>
    /// A row counts as pending when SentAt and GaveUpAt are both null. EnqueueSubmissionAsync's
    /// delete and GetHubStatusAsync's Pending count use the same rule. Up to max pending rows whose
    /// NextAttemptAt has passed are returned, earliest due first.
    /// </summary>
    public async Task<IReadOnlyList<OutboundSubmission>> GetDueSubmissionsAsync(
        DateTimeOffset now, int max = 20, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.QueryAsync<OutboundSubmission>(
            """
            SELECT TOP (@max) OutboundId, SubmissionId, InstanceName, Payload, Attempts
            FROM insight.OutboundSubmissions
            WHERE SentAt IS NULL AND GaveUpAt IS NULL AND NextAttemptAt <= @now
            ORDER BY NextAttemptAt;
            """, new { max, now = Utc(now) }).ConfigureAwait(false);
        return rows.ToList();
    }

    public async Task MarkSubmissionSentAsync(long outboundId, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // The successful attempt is also counted in Attempts. The first statement clears the row's
        // error, and the second records the success on HubStatus row Id 1. That second UPDATE
        // changes nothing until SaveHubStatusAsync has created the row.
        await connection.ExecuteAsync(
            """
            UPDATE insight.OutboundSubmissions SET SentAt = @now, Attempts = Attempts + 1, LastError = NULL WHERE OutboundId = @outboundId;
            UPDATE insight.HubStatus SET LastSentAt = @now, LastError = NULL, LastErrorAt = NULL WHERE Id = 1;
            """, new { outboundId, now = Utc(now) }).ConfigureAwait(false);
    }

    /// <summary>Forsøg mislykkedes: gentages med backoff; <paramref name="nextAttemptAt"/> = null ⇒ GaveUpAt.</summary>
    public async Task MarkSubmissionFailedAsync(
        long outboundId, string error, DateTimeOffset now, DateTimeOffset? nextAttemptAt, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // COALESCE keeps the old NextAttemptAt when giving up. The CASE has no ELSE, so a retry
        // writes GaveUpAt as NULL. For example, next = now + 5 min moves NextAttemptAt and leaves
        // the row pending. With next = null, GaveUpAt becomes now, and the row drops out of
        // GetDueSubmissionsAsync and the Pending count. Attempts grows in both cases.
        await connection.ExecuteAsync(
            """
            UPDATE insight.OutboundSubmissions
            SET Attempts = Attempts + 1, LastError = @error,
                NextAttemptAt = COALESCE(@next, NextAttemptAt), GaveUpAt = CASE WHEN @next IS NULL THEN @now END
            WHERE OutboundId = @outboundId;
            UPDATE insight.HubStatus SET LastError = @error, LastErrorAt = @now WHERE Id = 1;
            """, new { outboundId, error, now = Utc(now), next = nextAttemptAt is { } at ? Utc(at) : (DateTime?)null })
            .ConfigureAwait(false);
    }

    /// <summary>Cached hub-svar.</summary>
    public async Task SaveHubInsightsAsync(string json, DateTimeOffset fetchedAt, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // The MERGE is keyed on the fixed Id 1, so this code keeps at most one cached response.
        // The first call inserts it and later calls overwrite FetchedAt and Json.
        await connection.ExecuteAsync(
            """
            MERGE insight.HubInsights AS t USING (SELECT 1 AS Id) AS s ON t.Id = s.Id
            WHEN MATCHED THEN UPDATE SET FetchedAt = @at, Json = @json
            WHEN NOT MATCHED THEN INSERT (Id, FetchedAt, Json) VALUES (1, @at, @json);
            """, new { json, at = Utc(fetchedAt) }).ConfigureAwait(false);
    }

    public async Task<string?> GetHubInsightsJsonAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Returns null until SaveHubInsightsAsync has stored a row.
        return await connection.QuerySingleOrDefaultAsync<string>(
            "SELECT Json FROM insight.HubInsights WHERE Id = 1;").ConfigureAwait(false);
    }

    public async Task SetHubErrorAsync(string error, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Only the error fields change, the same ones MarkSubmissionFailedAsync writes. Nothing
        // happens if the status row does not exist yet.
        await connection.ExecuteAsync(
            "UPDATE insight.HubStatus SET LastError = @error, LastErrorAt = @now WHERE Id = 1;",
            new { error, now = Utc(now) }).ConfigureAwait(false);
    }

    /// <summary>Gemmer hub-status (én række). <c>Pending</c> læses altid fra outboxen
    /// ved GetHubStatusAsync (så rækken ikke kan komme i tvivl om hvad der venter).</summary>
    public async Task SaveHubStatusAsync(HubStatusRow status, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(status);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Parameters bind by HubStatusRow property names. LastSentAt, LastError and LastErrorAt
        // are not in the MERGE, so saving status keeps what the outbox and error methods recorded.
        // Pending is never stored.
        await connection.ExecuteAsync(
            """
            MERGE insight.HubStatus AS t
            USING (SELECT 1 AS Id) AS s ON t.Id = s.Id
            WHEN MATCHED THEN UPDATE SET Enabled = @Enabled, HubUrl = @HubUrl, LicenseState = @LicenseState, LicenseMessage = @LicenseMessage,
                Customer = @Customer, LicensePlan = @LicensePlan, LicenseExpires = @LicenseExpires, SendSensitive = @SendSensitive, UpdatedAt = @UpdatedAt
            WHEN NOT MATCHED THEN INSERT (Id, Enabled, HubUrl, LicenseState, LicenseMessage, Customer, LicensePlan, LicenseExpires, SendSensitive, UpdatedAt)
                VALUES (1, @Enabled, @HubUrl, @LicenseState, @LicenseMessage, @Customer, @LicensePlan, @LicenseExpires, @SendSensitive, @UpdatedAt);
            """, status).ConfigureAwait(false);
    }

    public async Task<HubStatusRow?> GetHubStatusAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Pending is computed on every read from the outbox using the pending rule, and it
        // overrides any stored value. The result is null when the status row has not been created.
        return await connection.QuerySingleOrDefaultAsync<HubStatusRow>(
            """
            SELECT h.*, (SELECT COUNT(*) FROM insight.OutboundSubmissions WHERE SentAt IS NULL AND GaveUpAt IS NULL) AS Pending
            FROM insight.HubStatus h WHERE h.Id = 1;
            """).ConfigureAwait(false);
    }

    /// <summary>Seneste outbox-række pr. instans-navn, med det præcise payload der sendes.</summary>
    public async Task<IReadOnlyList<(string InstanceName, DateTime CreatedAt, DateTime? SentAt, string Payload)>> GetLatestSubmissionsAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // The correlated MAX picks, for each InstanceName, the row with the highest OutboundId,
        // whatever its state. For example, rows 3 (sent) and 7 (pending) for one name give row 7.
        // Rows are sorted by name.
        var rows = await connection.QueryAsync<(string InstanceName, DateTime CreatedAt, DateTime? SentAt, string Payload)>(
            """
            SELECT o.InstanceName, o.CreatedAt, o.SentAt, o.Payload
            FROM insight.OutboundSubmissions o
            WHERE o.OutboundId = (SELECT MAX(x.OutboundId) FROM insight.OutboundSubmissions x WHERE x.InstanceName = o.InstanceName)
            ORDER BY o.InstanceName;
            """).ConfigureAwait(false);
        return rows.ToList();
    }

    /// <summary>Lægger snapshottets indeksbrugs-deltaer til dagens totaler pr. indeks (heaps gemmes som "(heap)").</summary>
    private static async Task SaveIndexUsageAsync(SqlConnection connection, int instanceId, IndexSnapshot snapshot)
    {
        // An empty delta set writes nothing.
        if (snapshot.UsageDeltas.Count == 0) return;
        // A null Index is replaced by "(heap)" before serialising, because NULL never compares
        // equal in the ON clause and would insert a new row on every call. GROUP BY folds
        // duplicate keys inside one snapshot so each target row matches at most one source row.
        // Totals add up: existing Reads 10 plus deltas 5 and 3 becomes 18. Day is the UTC date of
        // CapturedAt.
        await connection.ExecuteAsync(new CommandDefinition(
            """
            MERGE insight.IndexUsageDaily AS t
            USING (SELECT DatabaseName, SchemaName, TableName, IndexName, SUM(Reads) AS Reads, SUM(Writes) AS Writes
                   FROM OPENJSON(@json) WITH (DatabaseName nvarchar(128) '$.Database', SchemaName nvarchar(128) '$.Schema', TableName nvarchar(128) '$.Table',
                                              IndexName nvarchar(128) '$.Index', Reads bigint, Writes bigint)
                   GROUP BY DatabaseName, SchemaName, TableName, IndexName) AS s
            ON t.InstanceId = @instanceId AND t.[Day] = @day AND t.DatabaseName = s.DatabaseName AND t.SchemaName = s.SchemaName
               AND t.TableName = s.TableName AND t.IndexName = s.IndexName
            WHEN MATCHED THEN UPDATE SET Reads = t.Reads + s.Reads, Writes = t.Writes + s.Writes
            WHEN NOT MATCHED THEN INSERT (InstanceId, [Day], DatabaseName, SchemaName, TableName, IndexName, Reads, Writes)
                VALUES (@instanceId, @day, s.DatabaseName, s.SchemaName, s.TableName, s.IndexName, s.Reads, s.Writes);
            """,
            new
            {
                instanceId,
                day = snapshot.CapturedAt.UtcDateTime.Date,
                json = JsonSerializer.Serialize(snapshot.UsageDeltas.Select(d => d with { Index = d.Index ?? "(heap)" }), Json),
            })).ConfigureAwait(false);
    }

    /// <summary>Akkumuleret indeksbrug over et vindue (dagsgranularitet).
    /// DatabaseName + schema + tabel + indeks er identiteten.</summary>
    public async Task<IReadOnlyList<IndexUsageTotal>> GetIndexUsageAsync(
        int instanceId, DateTimeOffset from, DateTimeOffset to, int top = 500, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Both bounds are cut to UTC dates, so the first and last days count in full. Days counts
        // days with reads greater than zero, not days that have a row. Sorting is ascending by
        // total reads, then descending by writes, so the least-read indexes come first, and TOP
        // applies after that ordering.
        var rows = await connection.QueryAsync<IndexUsageTotal>(
            """
            SELECT TOP (@top) DatabaseName, SchemaName, TableName, IndexName, SUM(Reads) AS Reads, SUM(Writes) AS Writes,
                   SUM(CASE WHEN Reads > 0 THEN 1 ELSE 0 END) AS Days, MIN([Day]) AS FirstDay, MAX([Day]) AS LastDay
            FROM insight.IndexUsageDaily
            WHERE InstanceId = @instanceId AND [Day] >= @from AND [Day] <= @to
            GROUP BY DatabaseName, SchemaName, TableName, IndexName
            ORDER BY SUM(Reads), SUM(Writes) DESC;
            """,
            new { instanceId, from = from.UtcDateTime.Date, to = to.UtcDateTime.Date, top }).ConfigureAwait(false);
        return rows.ToList();
    }

    // --- Konfigurationsstyring ---

    public async Task<IReadOnlyList<ConfiguredInstanceRow>> GetConfiguredInstancesAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Soft-deleted instances are left out, and the list is ordered by Name.
        var rows = await connection.QueryAsync<ConfiguredInstanceRow>(
            "SELECT ConfiguredInstanceId, Name, Server, Port, Authentication, UserName, PasswordCipher, PasswordKeyId, Encryption, TrustServerCertificate,\n" +
            "Source, Paused, MonitorNewDatabases, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy, RemovedAt, LastDiscoveryAt, LastDiscoveryError, CredentialError FROM insight.ConfiguredInstances WHERE RemovedAt IS NULL ORDER BY Name;")
            .ConfigureAwait(false);
        return rows.ToList();
    }

    public async Task<ConfiguredInstanceRow?> GetConfiguredInstanceAsync(int id, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Returns null for an unknown id and also for a removed one; WhyNotAsync depends on that.
        return await connection.QuerySingleOrDefaultAsync<ConfiguredInstanceRow>(
            "SELECT ConfiguredInstanceId, Name, Server, Port, Authentication, UserName, PasswordCipher, PasswordKeyId, Encryption, TrustServerCertificate,\n" +
            "Source, Paused, MonitorNewDatabases, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy, RemovedAt, LastDiscoveryAt, LastDiscoveryError, CredentialError FROM insight.ConfiguredInstances WHERE ConfiguredInstanceId = @id AND RemovedAt IS NULL;",
            new { id }).ConfigureAwait(false);
    }

    /// <summary>Tilføjer en instans (Source=Web).</summary>
    public async Task<int> AddConfiguredInstanceAsync(NewConfiguredInstance instance, string by, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(instance);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Name and Server are trimmed, and Source is set to 'Web', which
        // UpdateConfiguredInstanceAsync and RemoveConfiguredInstanceAsync require. The Created and
        // Updated fields both get now and by. OUTPUT returns the generated ConfiguredInstanceId.
        return await connection.ExecuteScalarAsync<int>(
            "INSERT insight.ConfiguredInstances (Name, Server, Port, Authentication, UserName, PasswordCipher, PasswordKeyId, Encryption, TrustServerCertificate,\n" +
            "    Source, Paused, MonitorNewDatabases, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy)\n" +
            "OUTPUT INSERTED.ConfiguredInstanceId\n" +
            "VALUES (@Name, @Server, @Port, @Authentication, @UserName, @PasswordCipher, @PasswordKeyId, @Encryption, @TrustServerCertificate,\n    'Web', @Paused, @MonitorNewDatabases, @now, @by, @now, @by);",
            new
            {
                Name = instance.Name.Trim(), Server = instance.Server.Trim(), instance.Port, instance.Authentication, instance.UserName,
                instance.PasswordCipher, instance.PasswordKeyId, instance.Encryption, instance.TrustServerCertificate,
                instance.Paused, instance.MonitorNewDatabases, by, now = Utc(now),
            }).ConfigureAwait(false);
    }

    /// <summary>Redigerer forbindelse/legitimation; PasswordCipher udeladt (null) bevarer eksisterende adgangskode.
    /// Kun uslettede web-instanser — config-styrede giver FromConfigFile.</summary>
    public async Task<ConfigurationChangeOutcome> UpdateConfiguredInstanceAsync(
        int id, ConfiguredInstanceChange change, string by, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(change);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // For the password, ClearPassword takes precedence and nulls both the cipher and the key
        // id. Otherwise a non-null PasswordCipher replaces both together, so a cipher never pairs
        // with another key. If neither applies, both are kept. CredentialError is reset only when
        // the credentials change. For example, ClearPassword false with a null cipher keeps all
        // three as they are. Name cannot be changed here.
        var changed = await connection.ExecuteAsync(
            "UPDATE insight.ConfiguredInstances\n" +
            "SET Server = @Server, Port = @Port, Authentication = @Authentication, UserName = @UserName,\n" +
            "    PasswordCipher = CASE WHEN @ClearPassword = 1 THEN NULL WHEN @PasswordCipher IS NOT NULL THEN @PasswordCipher ELSE PasswordCipher END,\n" +
            "    PasswordKeyId = CASE WHEN @ClearPassword = 1 THEN NULL WHEN @PasswordCipher IS NOT NULL THEN @PasswordKeyId ELSE PasswordKeyId END,\n" +
            "    CredentialError = CASE WHEN @ClearPassword = 1 OR @PasswordCipher IS NOT NULL THEN NULL ELSE CredentialError END,\n    Encryption = @Encryption, TrustServerCertificate = @TrustServerCertificate, UpdatedAt = @now, UpdatedBy = @by\nWHERE ConfiguredInstanceId = @id AND RemovedAt IS NULL AND Source = 'Web';",
            new
            {
                id, Server = change.Server.Trim(), change.Port, change.Authentication, change.UserName,
                change.PasswordCipher, change.PasswordKeyId, change.ClearPassword, change.Encryption, change.TrustServerCertificate,
                by, now = Utc(now),
            }).ConfigureAwait(false);
        // Zero affected rows does not tell why nothing changed, so a second read decides between
        // FromConfigFile and NotFound.
        return changed > 0 ? ConfigurationChangeOutcome.Changed : await WhyNotAsync(id, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// There is no Source filter, so instances from the config file can also be paused. When no row
    /// is affected the result is NotFound without a second read.
    /// </summary>
    public async Task<ConfigurationChangeOutcome> SetInstancePausedAsync(int id, bool paused, string by, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var changed = await connection.ExecuteAsync(
            "UPDATE insight.ConfiguredInstances SET Paused = @paused, UpdatedAt = @now, UpdatedBy = @by WHERE ConfiguredInstanceId = @id AND RemovedAt IS NULL;",
            new { id, paused, by, now = Utc(now) }).ConfigureAwait(false);
        return changed > 0 ? ConfigurationChangeOutcome.Changed : ConfigurationChangeOutcome.NotFound;
    }

    /// <summary>
    /// Like SetInstancePausedAsync, this applies to any non-removed instance whatever its Source,
    /// and zero affected rows means NotFound.
    /// </summary>
    public async Task<ConfigurationChangeOutcome> SetMonitorNewDatabasesAsync(int id, bool monitorNew, string by, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var changed = await connection.ExecuteAsync(
            "UPDATE insight.ConfiguredInstances SET MonitorNewDatabases = @monitorNew, UpdatedAt = @now, UpdatedBy = @by WHERE ConfiguredInstanceId = @id AND RemovedAt IS NULL;",
            new { id, monitorNew, by, now = Utc(now) }).ConfigureAwait(false);
        return changed > 0 ? ConfigurationChangeOutcome.Changed : ConfigurationChangeOutcome.NotFound;
    }

    /// <summary>Sletter web-forbindelsen (RemovedAt); historik bevares. Kun Source=Web — config-styrede giver FromConfigFile.</summary>
    public async Task<ConfigurationChangeOutcome> RemoveConfiguredInstanceAsync(int id, string by, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Removal is a soft delete, so related history stays. Because of the RemovedAt IS NULL
        // filter, a second removal affects no rows. WhyNotAsync then reports NotFound, because
        // GetConfiguredInstanceAsync hides removed rows.
        var changed = await connection.ExecuteAsync(
            "UPDATE insight.ConfiguredInstances SET RemovedAt = @now, RemovedBy = @by, UpdatedAt = @now, UpdatedBy = @by\n" +
            "WHERE ConfiguredInstanceId = @id AND RemovedAt IS NULL AND Source = 'Web';",
            new { id, by, now = Utc(now) }).ConfigureAwait(false);
        return changed > 0 ? ConfigurationChangeOutcome.Changed : await WhyNotAsync(id, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Serialiserer ændringer af en instans' databasevalg: eksklusiv, transaktionsejet applock på instansens
    /// resource; venter op til 60 s.</summary>
    private static async Task LockDatabasesOfAsync(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction transaction, int id)
    {
        // sp_getapplock returns 0 or 1 when the lock is granted and a negative code for timeout,
        // cancellation, deadlock or error. With LockOwner Transaction, the lock is released when
        // the given transaction commits or rolls back, so it must run inside that transaction. The
        // invariant-culture id in the resource name gives each instance its own lock.
        var result = await connection.ExecuteScalarAsync<int>(new CommandDefinition(
            "DECLARE @result int;\nEXEC @result = sp_getapplock @Resource = @resource, @LockMode = N'Exclusive', @LockOwner = N'Transaction', @LockTimeout = 60000;\nSELECT @result;",
            new { resource = "OblaLin:ConfiguredDatabases:" + id.ToString(System.Globalization.CultureInfo.InvariantCulture) }, transaction: transaction)).ConfigureAwait(false);
        // Any negative code, not only a timeout, is raised as TimeoutException with the code in
        // the message.
        if (result < 0) throw new TimeoutException($"Kunne ikke få lås på databasevalget (sp_getapplock {result}).");
    }

    private async Task<ConfigurationChangeOutcome> WhyNotAsync(int id, CancellationToken cancellationToken)
    {
        // The row is re-read on a new connection. FromConfigFile is returned only for a visible
        // row flagged FromConfigFile; a missing row, or a visible row without the flag, gives
        // NotFound.
        var inst = await GetConfiguredInstanceAsync(id, cancellationToken).ConfigureAwait(false);
        return inst is null ? ConfigurationChangeOutcome.NotFound : inst.FromConfigFile ? ConfigurationChangeOutcome.FromConfigFile : ConfigurationChangeOutcome.NotFound;
    }

    public async Task<IReadOnlyList<ConfiguredDatabaseRow>> GetConfiguredDatabasesAsync(int id, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // RemovedAt is not checked here, so rows of a removed instance are still returned. System
        // databases come first, then the rest by name.
        var rows = await connection.QueryAsync<ConfiguredDatabaseRow>(
            "SELECT * FROM insight.ConfiguredDatabases WHERE ConfiguredInstanceId = @id ORDER BY IsSystem DESC, DatabaseName;",
            new { id }).ConfigureAwait(false);
        return rows.ToList();
    }
}
