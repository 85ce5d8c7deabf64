/*
 * Stores the web app's database choices, queues and hands out agent requests, mirrors the agent's
 * config-file instances, records discovery results and errors, publishes agent keys and reads the
 * newest metrics. Each method opens its own connection through OpenAsync, and timestamps are
 * passed through Utc before they reach SQL. Requests move from Pending (AddAgentRequestAsync) to
 * Running (ClaimAgentRequestAsync) to Done or Failed (CompleteAgentRequestAsync), and
 * CleanUpAgentRequestsAsync fails the stale ones and deletes the old ones. SetDatabaseChoicesAsync
 * and SaveDiscoveredDatabasesAsync both call LockDatabasesOfAsync for the instance inside their
 * transaction before they touch its database rows.
 */
using System.Text.Json;
using Dapper;
using Microsoft.Data.SqlClient;
using OblaLin.Core.Configuration;

namespace OblaLin.Repository;

public sealed partial class InsightRepository
{
    /// <summary>
    /// Saves what someone ticked in the web app. System databases always stay monitored, and only Dynamics AX
    /// databases can be sent to the hub. Returns the names of the databases that are not known for the instance.
    /// </summary>
    public async Task<IReadOnlyList<string>> SetDatabaseChoicesAsync(int id, IReadOnlyCollection<DatabaseChoice> choices,
        string by, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        // A null collection throws before any connection is opened. An empty one commits a
        // transaction with no changes and returns an empty list.
        ArgumentNullException.ThrowIfNull(choices);
        await using var connection = await OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        // Runs inside the transaction and before the loop, so every per-database update below
        // happens after it, as in SaveDiscoveredDatabasesAsync.
        await LockDatabasesOfAsync(connection, transaction, id);

        var unknown = new List<string>();
        foreach (var choice in choices)
        {
            // The scalar comes from the trailing SELECT COUNT(*), not from the UPDATE, so an
            // unchanged choice still counts as known. For example, a system database sent with
            // Monitored false matches its row, Monitored stays 1, the WHERE skips the write and
            // the count is 1. SendDynamicsAxToHub is forced to 0 for any database not flagged
            // IsDynamicsAx.
            var count = await connection.ExecuteScalarAsync<int>(
                // The WHERE leaves the timestamps alone when nothing really changed.
                """
                UPDATE insight.ConfiguredDatabases
                SET Monitored = CASE WHEN IsSystem = 1 THEN 1 ELSE @Monitored END,
                    SendDynamicsAxToHub = CASE WHEN IsDynamicsAx = 1 THEN @SendDynamicsAxToHub ELSE 0 END,
                    SelectionChangedAt = @now, SelectionChangedBy = @by
                WHERE ConfiguredInstanceId = @id AND DatabaseName = @DatabaseName
                  AND (Monitored <> CASE WHEN IsSystem = 1 THEN 1 ELSE @Monitored END
                       OR SendDynamicsAxToHub <> CASE WHEN IsDynamicsAx = 1 THEN @SendDynamicsAxToHub ELSE 0 END);
                SELECT COUNT(*) FROM insight.ConfiguredDatabases WHERE ConfiguredInstanceId = @id AND DatabaseName = @DatabaseName;
                """,
                new { id, choice.DatabaseName, choice.Monitored, choice.SendDynamicsAxToHub, by, now = Utc(now) },
                transaction);
            // A count of 0 means the instance has no row with that name. The name is reported and
            // nothing is inserted, because the batch has no insert branch.
            if (count == 0)
                unknown.Add(choice.DatabaseName);
        }
        // Unknown names do not stop the commit, so the known choices are saved even when some
        // names are reported back.
        await transaction.CommitAsync(cancellationToken);
        return unknown;
    }

    // ------------------------------------------------------------------ the agent's side: requests and the key

    /// <summary>
    /// Queues a request for the agent, unless an identical one is already waiting.
    /// </summary>
    public async Task<long> AddAgentRequestAsync(string kind, int? configuredInstanceId, string? parameters, string by,
        DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        // "Identical" means Pending, the same kind, the same instance (or both without one) and
        // the same parameters, with null and empty text treated as equal. A pending request with
        // NULL parameters therefore matches a new call with "" and its id is returned. Running and
        // finished requests do not match, so a new row is queued. The returned id is either that
        // of the existing request or the new identity.
        await using var connection = await OpenAsync(cancellationToken);
        return await connection.ExecuteScalarAsync<long>(
            """
            DECLARE @id bigint = (SELECT TOP (1) RequestId FROM insight.AgentRequests
                                  WHERE Status = 'Pending' AND Kind = @kind
                                    AND (ConfiguredInstanceId = @configuredInstanceId OR (@configuredInstanceId IS NULL AND ConfiguredInstanceId IS NULL))
                                    AND ISNULL(Parameters, N'') = ISNULL(@parameters, N'')
                                  ORDER BY RequestId DESC);
            IF @id IS NULL
            BEGIN
                INSERT insight.AgentRequests (Kind, ConfiguredInstanceId, Parameters, Status, RequestedBy, RequestedAt)
                VALUES (@kind, @configuredInstanceId, @parameters, 'Pending', @by, @now);
                SET @id = SCOPE_IDENTITY();
            END
            SELECT @id;
            """,
            new { kind, configuredInstanceId, parameters, by, now = Utc(now) });
    }

    /// <summary>
    /// Returns null when no row has the id. Dapper maps the SELECT * columns onto AgentRequestRow
    /// by name.
    /// </summary>
    public async Task<AgentRequestRow?> GetAgentRequestAsync(long id, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        return await connection.QuerySingleOrDefaultAsync<AgentRequestRow>("SELECT * FROM insight.AgentRequests WHERE RequestId = @id;", new { id });
    }

    /// <summary>The newest request of a kind for an instance, or for no instance, whatever its status.</summary>
    public async Task<AgentRequestRow?> GetLatestAgentRequestAsync(int? configuredInstanceId, string kind, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        // The explicit NULL branch is needed because NULL = NULL is not true in SQL. "Newest"
        // means the highest RequestId, not the latest RequestedAt.
        return await connection.QuerySingleOrDefaultAsync<AgentRequestRow>(
            """
            SELECT TOP 1 * FROM insight.AgentRequests
            WHERE Kind = @kind AND (ConfiguredInstanceId = @configuredInstanceId OR (@configuredInstanceId IS NULL AND ConfiguredInstanceId IS NULL))
            ORDER BY RequestId DESC;
            """, new { configuredInstanceId, kind });
    }

    /// <summary>What <i>this</i> server's agent last reported about itself; null before it has ever checked in.</summary>
    public async Task<AgentKeyRow?> GetCurrentAgentKeyAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        // No machine filter is applied: the row with the latest LastSeenAt wins, and ties go to
        // the latest CreatedAt. Returns null while the table is empty.
        return await connection.QuerySingleOrDefaultAsync<AgentKeyRow>(
            "SELECT TOP 1 * FROM insight.AgentKeys ORDER BY LastSeenAt DESC, CreatedAt DESC;");
    }

    /// <summary>
    /// Brings the instances from the agent's config file into the table: those no longer in the file are marked removed,
    /// as are instances added in the web app under a name the file now uses. Returns the id of each instance by name.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, int>> SyncConfigFileInstancesAsync(IReadOnlyList<ConfigFileInstance> instances,
        DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        // A null list throws. An empty list serializes names to "[]", so the first UPDATE marks
        // every ConfigFile instance that is not yet removed as removed, and an empty dictionary is
        // returned.
        ArgumentNullException.ThrowIfNull(instances);
        await using var connection = await OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        var at = Utc(now);
        var names = instances.Select(i => i.Name).ToList();
        // The names are sent as one JSON array parameter and expanded with OPENJSON. Both
        // statements run before the loop, so a Web instance that holds a name the file now uses is
        // removed before that name is inserted or revived as a ConfigFile instance.
        await connection.ExecuteAsync(
            """
            UPDATE insight.ConfiguredInstances
            SET RemovedAt = @at, RemovedBy = N'OblaLin Agent: ikke længere i konfigurationsfilen', UpdatedAt = @at, UpdatedBy = N'OblaLin Agent (konfigurationsfil)'
            WHERE Source = 'ConfigFile' AND RemovedAt IS NULL AND Name NOT IN (SELECT value FROM OPENJSON(@names));
            UPDATE insight.ConfiguredInstances SET RemovedAt = @at, RemovedBy = N'OblaLin Agent: navnet bruges i konfigurationsfilen'
            WHERE Source = 'Web' AND RemovedAt IS NULL AND Name IN (SELECT value FROM OPENJSON(@names));
            """,
            new { names = JsonSerializer.Serialize(names), at }, transaction);

        // Keys ignore case, so names that differ only in case share one entry, and the later
        // instance in the list overwrites the earlier one.
        var ids = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (var instance in instances)
        {
            // The lookup prefers a row that is not removed, then the highest id, so a name removed
            // earlier is revived instead of duplicated. New rows start unpaused with
            // MonitorNewDatabases set to 1. The update clears Port and the stored password fields.
            // Its WHERE skips the write when the server, authentication, user name, encryption and
            // certificate setting all match, no port is set and the row is not removed, so
            // UpdatedAt moves only on a real change or a revival.
            var id = await connection.ExecuteScalarAsync<int>(
                """
                DECLARE @id int = (SELECT TOP (1) ConfiguredInstanceId FROM insight.ConfiguredInstances
                                   WHERE Source = 'ConfigFile' AND Name = @Name ORDER BY CASE WHEN RemovedAt IS NULL THEN 0 ELSE 1 END, ConfiguredInstanceId DESC);
                IF @id IS NULL
                BEGIN
                    INSERT insight.ConfiguredInstances (Name, Server, Authentication, UserName, Encryption, TrustServerCertificate, Source, Paused,
                        MonitorNewDatabases, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy)
                    VALUES (@Name, @Server, @Authentication, @UserName, @Encryption, @TrustServerCertificate, 'ConfigFile', 0, 1,
                        @at, N'OblaLin Agent (konfigurationsfil)', @at, N'OblaLin Agent (konfigurationsfil)');
                    SET @id = SCOPE_IDENTITY();
                END
                ELSE
                    UPDATE insight.ConfiguredInstances
                    SET Server = @Server, Port = NULL, Authentication = @Authentication, UserName = @UserName, Encryption = @Encryption,
                        TrustServerCertificate = @TrustServerCertificate, PasswordCipher = NULL, PasswordKeyId = NULL, RemovedAt = NULL, RemovedBy = NULL,
                        UpdatedAt = @at, UpdatedBy = N'OblaLin Agent (konfigurationsfil)'
                    WHERE ConfiguredInstanceId = @id
                      AND (RemovedAt IS NOT NULL OR Server <> @Server OR Authentication <> @Authentication OR ISNULL(UserName, N'') <> ISNULL(@UserName, N'')
                           OR Encryption <> @Encryption OR TrustServerCertificate <> @TrustServerCertificate OR Port IS NOT NULL);
                SELECT @id;
                """,
                new { instance.Name, instance.Server, instance.Authentication, instance.UserName, instance.Encryption, instance.TrustServerCertificate, at }, transaction);
            ids[instance.Name] = id;
        }

        await transaction.CommitAsync(cancellationToken);
        return ids;
    }

    /// <summary>Every database choice on the instances that have not been removed.</summary>
    public async Task<IReadOnlyList<ConfiguredDatabaseRow>> GetAllDatabaseChoicesAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        // Databases marked Gone are included. Only instance removal filters rows out. ToList
        // materializes the rows before the connection is disposed.
        return (await connection.QueryAsync<ConfiguredDatabaseRow>(
            """
            SELECT d.ConfiguredInstanceId, d.DatabaseName, d.Monitored, d.SendDynamicsAxToHub, d.IsSystem, d.IsDynamicsAx, d.Gone
            FROM insight.ConfiguredDatabases d
            JOIN insight.ConfiguredInstances i ON i.ConfiguredInstanceId = d.ConfiguredInstanceId
            WHERE i.RemovedAt IS NULL;
            """)).ToList();
    }

    /// <summary>
    /// Takes the oldest queued request. READPAST so that two agents never take the same one.
    /// </summary>
    public async Task<AgentRequestRow?> ClaimAgentRequestAsync(DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        // UPDLOCK with ROWLOCK locks the one chosen row, and READPAST skips rows another claimer
        // has locked, so a concurrent call takes the next Pending row instead of waiting. Ordering
        // by RequestId hands out the oldest first. OUTPUT INSERTED.* returns the row as updated,
        // with Status Running and StartedAt set. Returns null when no Pending row is free.
        return await connection.QuerySingleOrDefaultAsync<AgentRequestRow>(
            """
            WITH next AS (
                SELECT TOP 1 * FROM insight.AgentRequests WITH (ROWLOCK, UPDLOCK, READPAST)
                WHERE Status = 'Pending'
                ORDER BY RequestId)
            UPDATE next SET Status = 'Running', StartedAt = @now
            OUTPUT INSERTED.*;
            """, new { now = Utc(now) });
    }

    public async Task CompleteAgentRequestAsync(long id, bool succeeded, string? result, string? error, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        // The update does not check Status, so it also overwrites a request that cleanup has
        // already marked Failed. Error is cut to 2000 characters, and Result is stored whole. An
        // unknown id updates nothing and raises no error.
        await connection.ExecuteAsync(
            """
            UPDATE insight.AgentRequests SET Status = @status, Result = @result, Error = LEFT(@error, 2000), CompletedAt = @now
            WHERE RequestId = @id;
            """,
            new { id, status = succeeded ? "Done" : "Failed", result, error, now = Utc(now) });
    }

    public async Task CleanUpAgentRequestsAsync(DateTimeOffset now, TimeSpan runningFor, TimeSpan pendingFor, TimeSpan keep, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        // Three cutoffs are taken from now. With now 12:00, runningFor 30 minutes, pendingFor 10
        // minutes and keep 7 days: Running requests started before 11:30 fail, Pending ones
        // requested before 11:50 fail, and any request made before seven days earlier is deleted.
        // The DELETE goes by RequestedAt whatever the status, so a row failed just above is also
        // deleted when it is old enough.
        await connection.ExecuteAsync(
            """
            UPDATE insight.AgentRequests SET Status = 'Failed', CompletedAt = @now,
                Error = N'Agenten blev stoppet, mens anmodningen blev behandlet. Prøv igen.'
            WHERE Status = 'Running' AND StartedAt < @running;
            UPDATE insight.AgentRequests SET Status = 'Failed', CompletedAt = @now,
                Error = N'Agenten tog ikke anmodningen op. Kører tjenesten OblaLin Agent, og er den version 1.3 eller nyere?'
            WHERE Status = 'Pending' AND RequestedAt < @pending;
            DELETE FROM insight.AgentRequests WHERE RequestedAt < @keep;
            """,
            new { now = Utc(now), running = Utc(now - runningFor), pending = Utc(now - pendingFor), keep = Utc(now - keep) });
    }

    /// <summary>
    /// Saves what the agent found on the server.
    /// </summary>
    public async Task<DatabaseDiscoveryResult> SaveDiscoveredDatabasesAsync(int id, IReadOnlyList<DiscoveredDatabase> databases,
        DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(databases);
        await using var connection = await OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        var at = Utc(now);
        await LockDatabasesOfAsync(connection, transaction, id);
        // UPDLOCK holds the instance row for the rest of the transaction. A missing instance
        // yields null and throws, and disposing the uncommitted transaction rolls back.
        var monitorNew = await connection.ExecuteScalarAsync<bool?>("SELECT MonitorNewDatabases FROM insight.ConfiguredInstances WITH (UPDLOCK) WHERE ConfiguredInstanceId = @id;", new { id }, transaction)
            ?? throw new InvalidOperationException($"Instans {id} findes ikke.");

        // The known state is read under the lock, as in SetDatabaseChoicesAsync.
        var known = (await connection.QueryAsync<(string DatabaseName, bool Gone)>(
            "SELECT DatabaseName, Gone FROM insight.ConfiguredDatabases WHERE ConfiguredInstanceId = @id;", new { id }, transaction)
            ).ToDictionary(k => k.DatabaseName, k => k.Gone, StringComparer.OrdinalIgnoreCase);

        var added = new List<string>();
        foreach (var d in databases)
        {
            // A database already marked Gone is in known, so its return does not count as new.
            // known is not updated in the loop, so a name listed twice is added to New twice, and
            // the second pass updates the row the first pass inserted.
            if (!known.ContainsKey(d.Name))
                added.Add(d.Name);
            // This is an update-then-insert upsert. The update leaves Monitored as the user set it
            // and keeps SendDynamicsAxToHub only while the database is still flagged IsDynamicsAx.
            // On insert, monitored is true for system databases, or when monitorNew is set and the
            // database is not a snapshot. For example, a new snapshot with monitorNew true is not
            // monitored, while a system database with monitorNew false is monitored.
            await connection.ExecuteAsync(
                """
                UPDATE insight.ConfiguredDatabases
                SET DatabaseId = @DatabaseId, State = @State, SizeMb = @SizeMb, RecoveryModel = @RecoveryModel, CompatibilityLevel = @CompatibilityLevel,
                    IsReadOnly = @IsReadOnly, IsSystem = @IsSystem, IsSnapshot = @IsSnapshot, HasAccess = @HasAccess, IsDynamicsAx = @IsDynamicsAx,
                    DynamicsAxVersion = @DynamicsAxVersion, LastSeenAt = @at, Gone = 0,
                    SendDynamicsAxToHub = CASE WHEN @IsDynamicsAx = 1 THEN SendDynamicsAxToHub ELSE 0 END
                WHERE ConfiguredInstanceId = @id AND DatabaseName = @Name;
                IF @@ROWCOUNT = 0
                    INSERT insight.ConfiguredDatabases (ConfiguredInstanceId, DatabaseName, Monitored, DatabaseId, State, SizeMb, RecoveryModel, CompatibilityLevel,
                        IsReadOnly, IsSystem, IsSnapshot, HasAccess, IsDynamicsAx, DynamicsAxVersion, FirstSeenAt, LastSeenAt)
                    VALUES (@id, @Name, @monitored, @DatabaseId, @State, @SizeMb, @RecoveryModel, @CompatibilityLevel,
                        @IsReadOnly, @IsSystem, @IsSnapshot, @HasAccess, @IsDynamicsAx, @DynamicsAxVersion, @at, @at);
                """,
                new
                {
                    id, d.Name, d.DatabaseId, d.State, d.SizeMb, d.RecoveryModel, d.CompatibilityLevel,
                    d.IsReadOnly, d.IsSystem, d.IsSnapshot, d.HasAccess, d.IsDynamicsAx, d.DynamicsAxVersion, at,
                    monitored = d.IsSystem || (monitorNew && !d.IsSnapshot)
                }, transaction);
        }

        // Missing databases are marked as gone, not deleted; the update above clears the mark when they show up again
        var present = new HashSet<string>(databases.Select(d => d.Name), StringComparer.OrdinalIgnoreCase);
        // Only names not already marked gone and absent from the scan are listed. With known {A:
        // live, B: gone, C: live} and a scan of {A}, gone is [C]. The result therefore lists only
        // newly missing databases.
        var gone = known.Where(k => !k.Value && !present.Contains(k.Key)).Select(k => k.Key).ToList();
        // A successful save also clears LastDiscoveryError, which RecordDiscoveryErrorAsync sets.
        await connection.ExecuteAsync(
            """
            UPDATE insight.ConfiguredDatabases SET Gone = 1 WHERE ConfiguredInstanceId = @id AND DatabaseName IN (SELECT value FROM OPENJSON(@gone));
            UPDATE insight.ConfiguredInstances SET LastDiscoveryAt = @at, LastDiscoveryError = NULL WHERE ConfiguredInstanceId = @id;
            """,
            new { id, gone = JsonSerializer.Serialize(gone), at }, transaction);

        await transaction.CommitAsync(cancellationToken);
        // NewMonitored carries the instance's MonitorNewDatabases flag, not a count.
        return new DatabaseDiscoveryResult { Databases = databases.Count, New = added, Gone = gone, NewMonitored = monitorNew };
    }

    public async Task RecordDiscoveryErrorAsync(int id, string error, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        // LastDiscoveryAt is set on failure too, so it marks the last attempt rather than the last
        // success. The error is cut to 1000 characters, and database rows are left as they were.
        await connection.ExecuteAsync("UPDATE insight.ConfiguredInstances SET LastDiscoveryAt = @now, LastDiscoveryError = LEFT(@error, 1000) WHERE ConfiguredInstanceId = @id;",
            new { id, error, now = Utc(now) });
    }

    public async Task SetCredentialErrorAsync(int id, string? error, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        // A null error clears the column. The WHERE skips the write when nothing changes, with
        // null and empty text treated as equal.
        await connection.ExecuteAsync(
            """
            UPDATE insight.ConfiguredInstances SET CredentialError = LEFT(@error, 1000)
            WHERE ConfiguredInstanceId = @id AND ISNULL(CredentialError, N'') <> ISNULL(@error, N'');
            """, new { id, error });
    }

    public async Task PublishAgentKeyAsync(AgentKeyRow key, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(key);
        await using var connection = await OpenAsync(cancellationToken);
        // This is an upsert keyed by KeyId. The update branch leaves CreatedAt untouched, so the
        // first value stored is kept. SpecifyKind relabels each DateTime as UTC without shifting
        // it, so a Local 10:00 is stored as 10:00 UTC.
        await connection.ExecuteAsync(
            """
            UPDATE insight.AgentKeys SET PublicKey = @PublicKey, MachineName = @MachineName, ServiceAccount = @ServiceAccount, Domain = @Domain, LastSeenAt = @LastSeenAt
            WHERE KeyId = @KeyId;
            IF @@ROWCOUNT = 0
                INSERT insight.AgentKeys (KeyId, PublicKey, MachineName, ServiceAccount, Domain, CreatedAt, LastSeenAt)
                VALUES (@KeyId, @PublicKey, @MachineName, @ServiceAccount, @Domain, @CreatedAt, @LastSeenAt);
            """,
            new { key.KeyId, key.PublicKey, key.MachineName, key.ServiceAccount, key.Domain, CreatedAt = Utc(new DateTimeOffset(DateTime.SpecifyKind(key.CreatedAt, DateTimeKind.Utc))), LastSeenAt = Utc(new DateTimeOffset(DateTime.SpecifyKind(key.LastSeenAt, DateTimeKind.Utc))) });
    }

    /// <summary>
    /// The most recent <i>of each kind</i> per instance, not the most recent in general: otherwise the CPU row
    /// would disappear from the dashboard every time the backups were collected, and the other way around.
    /// </summary>
    public async Task<IReadOnlyList<LatestMetric>> GetLatestMetricsAsync(TimeSpan maxAge, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        // CROSS APPLY numbers each instance's recent samples per metric, newest first, and rn = 1
        // keeps the newest of each metric. maxAge is truncated to whole seconds, so 90.9 seconds
        // becomes 90. Metrics with no sample in that window produce no row, and an instance with
        // no recent samples is left out entirely.
        return (await connection.QueryAsync<LatestMetric>(
            """
            SELECT i.Name AS Instance, m.Metric, m.Value, m.SampledAt
            FROM insight.Instances i
            CROSS APPLY (SELECT s.Metric, s.Value, s.SampledAt, ROW_NUMBER() OVER (PARTITION BY s.Metric ORDER BY s.SampledAt DESC) AS rn
                         FROM insight.MetricSamples s
                         WHERE s.InstanceId = i.InstanceId AND s.SampledAt >= DATEADD(second, -@seconds, SYSUTCDATETIME())) m
            WHERE m.rn = 1
            ORDER BY i.Name, m.Metric;
            """, new { seconds = (int)maxAge.TotalSeconds })).ToList();
    }
}
