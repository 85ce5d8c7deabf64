/*
 * Stores Windows server inventory and monitoring data in the insight schema through Dapper. Each
 * method opens its own connection with OpenAsync and binds times through Utc. Inventory changes
 * (pause, soft removal and the agent-driven host sync) update WindowsServers rows. When a server
 * is removed, the SyntheticChecks that point to it lose their server link and their serviceName
 * setting. Collected data goes into sample tables for performance, disks and events, and into one
 * upserted snapshot per server and area. RunServerMaintenanceAsync trims these tables by retention
 * days and resolves open findings for removed or paused servers and checks.
 */
using System.Text.Json;
using Dapper;
using OblaLin.Core.Servers;

namespace OblaLin.Repository;

public sealed partial class InsightRepository
{
    /// <summary>Paused/resumes monitoring of a server (paused ≠ removed: history is kept).</summary>
    public async Task<bool> SetWindowsServerPausedAsync(
        int id,
        bool paused,
        string by,
        DateTimeOffset now,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // The RemovedAt IS NULL filter means a soft-removed server can be neither paused nor
        // resumed, and the call reports false for it.
        var rows = await connection.ExecuteAsync(
            "UPDATE insight.WindowsServers SET Paused = @paused, UpdatedAt = @now, UpdatedBy = @by WHERE ServerId = @id AND RemovedAt IS NULL;",
            new { id, paused, by, now = Utc(now) }).ConfigureAwait(false);
        // True when the active row was matched, even if Paused already had the requested value.
        // False for an unknown or removed id.
        return rows > 0;
    }

    /// <summary>Soft-deletes a web-added server and, atomically, detaches synthetic checks that
    /// named it as their service source while keeping their executions/results.</summary>
    public async Task<ConfigurationChangeOutcome> RemoveWindowsServerAsync(
        int id,
        string by,
        DateTimeOffset now,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // XACT_ABORT rolls back the whole batch on any runtime error, so a server is never marked
        // removed while its checks still reference it. Only an active row with Source 'Web'
        // qualifies. The @removed table holds the id actually removed (zero or one row), drives
        // the check update and is counted as the scalar result.
        const string sql = """
            SET XACT_ABORT ON;
            BEGIN TRANSACTION;
            DECLARE @removed TABLE (ServerId int PRIMARY KEY);
            UPDATE insight.WindowsServers SET RemovedAt = @at, RemovedBy = @by, UpdatedAt = @at, UpdatedBy = @by
            OUTPUT inserted.ServerId INTO @removed
            WHERE ServerId = @id AND RemovedAt IS NULL AND Source = 'Web';
            UPDATE c SET ServerId = NULL, SettingsJson = JSON_MODIFY(c.SettingsJson, '$.serviceName', NULL), UpdatedAt = @at, UpdatedBy = @checkBy
            FROM insight.SyntheticChecks c JOIN @removed r ON r.ServerId = c.ServerId;
            COMMIT;
            SELECT COUNT(*) FROM @removed;
            """;
        // checkBy is bound to the same value as by, so the server row and the detached checks
        // record the same user.
        var removed = await connection.ExecuteScalarAsync<int>(sql, new { id, by, checkBy = by, at = Utc(now) })
            .ConfigureAwait(false);
        if (removed > 0)
            return ConfigurationChangeOutcome.Changed;

        // Nothing was removed, so a second read tells the caller why. An existing server whose
        // IsSqlHost is true gives NotAllowed. A null result or any other server gives NotFound.
        var existing = await GetWindowsServerAsync(id, cancellationToken).ConfigureAwait(false);
        return existing is not null && existing.IsSqlHost
            ? ConfigurationChangeOutcome.NotAllowed
            : ConfigurationChangeOutcome.NotFound;
    }

    /// <summary>Keeps the inventory of embedded (SQL Server-host) servers in sync with
    /// the instances an agent monitors: missing servers are added, servers no instance runs on are
    /// soft-removed (and their synthetic checks detached). Manually added servers are untouched.</summary>
    public async Task SyncSqlHostServersAsync(
        IReadOnlyList<(string Host, string Name)> hosts,
        DateTimeOffset now,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(hosts);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Every ExecuteAsync below takes this transaction, so removals and inserts commit
        // together. If anything throws, the finally block disposes the transaction uncommitted,
        // and that rolls it back.
        var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var at = Utc(now);
            // Hosts are normalized before the duplicate check, so spellings that normalize to the
            // same host collapse to one entry, and the first name given for it wins. The same
            // normalized list feeds both the removal filter and the inserts, so a host is never
            // removed and re-added in one pass.
            var normalized = hosts
                .Select(h => (Host: ServerHost.Normalize(h.Host), h.Name))
                .DistinctBy(h => h.Host, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Example: with normalized hosts A and B, an active SqlHost row for C is soft-removed
            // and its checks are detached. Rows for A and B, and rows of any other Source, stay.
            // An empty host list serializes as [] and soft-removes every active SqlHost row.
            const string removeSql = """
                DECLARE @removed TABLE (ServerId int PRIMARY KEY);
                UPDATE insight.WindowsServers SET RemovedAt = @at, RemovedBy = N'OblaLin Agent: ingen overvåget instans på serveren', UpdatedAt = @at
                OUTPUT inserted.ServerId INTO @removed
                WHERE Source = 'SqlHost' AND RemovedAt IS NULL AND Host NOT IN (SELECT value FROM OPENJSON(@hosts));
                UPDATE c SET ServerId = NULL, SettingsJson = JSON_MODIFY(c.SettingsJson, '$.serviceName', NULL), UpdatedAt = @at, UpdatedBy = @checkBy
                FROM insight.SyntheticChecks c JOIN @removed r ON r.ServerId = c.ServerId;
                """;
            // The host list reaches SQL as one JSON array that OPENJSON expands, so the parameter
            // count does not grow with the number of hosts.
            await connection.ExecuteAsync(removeSql, new
            {
                hosts = JsonSerializer.Serialize(normalized.Select(h => h.Host)),
                at,
                checkBy = "OblaLin Agent (SQL Server-host fjernet)"
            }, transaction).ConfigureAwait(false);

            // The existence test looks only at active rows and takes UPDLOCK and HOLDLOCK, so two
            // concurrent syncs cannot both insert the same host. A host whose earlier row was
            // soft-removed gets a new row rather than being revived. If the name is already
            // the name of another active server, the host name is used as the name instead.
            // Inserted rows always get Role 'Sql'.
            foreach (var (host, name) in normalized)
            {
                // A host configured with a name that is already used by another active server
                // is added under its host name instead.
                const string upsertSql = """
                    IF NOT EXISTS (SELECT 1 FROM insight.WindowsServers WITH (UPDLOCK, HOLDLOCK) WHERE Host = @host AND RemovedAt IS NULL)
                        INSERT insight.WindowsServers (Name, Host, Role, Source, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy)
                        VALUES (CASE WHEN EXISTS (SELECT 1 FROM insight.WindowsServers WHERE Name = @name AND RemovedAt IS NULL) THEN @host ELSE @name END,
                                @host, 'Sql', 'SqlHost', @at, N'OblaLin Agent (SQL Server-host)', @at, N'OblaLin Agent (SQL Server-host)');
                    """;
                // Each host is a separate statement inside the same transaction, so the name test
                // also sees rows inserted earlier in this loop. Example: two new hosts both named
                // X give X to the first and the host name to the second.
                await connection.ExecuteAsync(upsertSql, new { host, name, at }, transaction).ConfigureAwait(false);
            }

            // The cancellation token is honoured when opening, beginning and committing, but the
            // individual Dapper calls above do not receive it.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            await transaction.DisposeAsync();
        }
    }

    /// <summary>Records that an agent reached a server, with the OS facts it collected.</summary>
    public async Task RecordServerContactAsync(
        int id,
        ServerOsInfo os,
        string? protocol,
        IReadOnlyList<ServerAreaStatus>? areas,
    DateTimeOffset now,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(os);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // LEFT trims the caption to 256 characters and the version to 64 inside SQL. COALESCE
        // keeps the stored AreasJson when areas is null, so a contact without area data leaves
        // earlier judgements in place. The other columns are overwritten, null values included.
        const string sql = """
            UPDATE insight.WindowsServers
            SET LastContactAt = @now, Protocol = @protocol, OperatingSystem = LEFT(@caption, 256), OsVersion = LEFT(@version, 64), LastBootUpTime = @boot,
                TotalMemoryMb = @memory, LogicalProcessors = @processors, AreasJson = COALESCE(@areas, AreasJson)
            WHERE ServerId = @id;
            """;
        // A missing LastBootUpTime is bound as null directly instead of passing through Utc.
        await connection.ExecuteAsync(sql, new
        {
            id,
            now = Utc(now),
            protocol,
            caption = os.Caption,
            version = os.Version,
            boot = os.LastBootUpTime is { } lastBoot ? Utc(lastBoot) : (DateTime?)null,
            memory = os.TotalMemoryMb,
            processors = os.LogicalProcessors,
            areas = areas is null ? null : JsonSerializer.Serialize(areas, Json)
        }).ConfigureAwait(false);
    }

    /// <summary>Stores the latest interpreted area judgements.</summary>
    public async Task RecordServerAreasAsync(
        int id,
        IReadOnlyList<ServerAreaStatus> areas,
CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(areas);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Unlike RecordServerContactAsync, this always overwrites AreasJson. An empty list stores
        // an empty JSON array.
        await connection.ExecuteAsync(
            "UPDATE insight.WindowsServers SET AreasJson = @areas WHERE ServerId = @id;",
            new { id, areas = JsonSerializer.Serialize(areas, Json) }).ConfigureAwait(false);
    }

    /// <summary>
    /// Keeps only the latest error, cut to 1000 characters. LastContactAt is untouched, so a server
    /// can show both a recent contact and a recent error.
    /// </summary>
    public async Task RecordServerErrorAsync(int id, string error, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await connection.ExecuteAsync(
            "UPDATE insight.WindowsServers SET LastErrorAt = @now, LastError = LEFT(@error, 1000) WHERE ServerId = @id;",
            new { id, error, now = Utc(now) }).ConfigureAwait(false);
    }

    public async Task SaveServerPerformanceAsync(int id, ServerPerformanceSample sample, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sample);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // A sample already stored for the same server and SampledAt is skipped, so sending the
        // same sample again adds no row.
        const string sql = """
            IF NOT EXISTS (SELECT 1 FROM insight.ServerPerformance WHERE ServerId = @id AND SampledAt = @at)
                INSERT insight.ServerPerformance (ServerId, SampledAt, CpuPercent, AvailableMb, AvailablePct, PagesPerSec, CommitPct)
                VALUES (@id, @at, @cpu, @available, @availablePct, @pages, @commit);
            """;
        await connection.ExecuteAsync(sql, new
        {
            id,
            at = Utc(sample.At),
            cpu = sample.CpuPercent,
            available = sample.AvailableMb,
            availablePct = sample.AvailablePercent,
            pages = sample.PagesPerSecond,
            commit = sample.CommitPercent
        }).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<StoredServerPerformance>> GetServerPerformanceAsync(int id, DateTimeOffset from, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Each numeric column is cast to float in SQL so every value reaches
        // StoredServerPerformance as a double. Rows start at from inclusive and come oldest first.
        // The boundary is converted with UtcDateTime rather than Utc.
        var rows = await connection.QueryAsync<StoredServerPerformance>(
            "SELECT SampledAt, CAST(CpuPercent AS float) AS CpuPercent, CAST(AvailableMb AS float) AS AvailableMb, CAST(AvailablePct AS float) AS AvailablePct,\n       CAST(PagesPerSec AS float) AS PagesPerSec, CAST(CommitPct AS float) AS CommitPct\nFROM insight.ServerPerformance WHERE ServerId = @id AND SampledAt >= @from ORDER BY SampledAt;",
            new { id, from = from.UtcDateTime }).ConfigureAwait(false);
        return rows.ToList();
    }

    public async Task SaveServerDisksAsync(int id, DateTimeOffset at, IReadOnlyList<ServerDisk> disks, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(disks);
        // An empty list returns before a connection is opened.
        if (disks.Count == 0) return;
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // All volumes are inserted in one statement from a JSON array. A volume already sampled at
        // this exact time for the server is skipped.
        const string sql = """
            INSERT insight.ServerDiskSamples (ServerId, Volume, SampledAt, SizeGb, FreeGb)
            SELECT @id, Volume, @at, SizeGb, FreeGb
            FROM OPENJSON(@json) WITH (Volume nvarchar(260), SizeGb float, FreeGb float) j
            WHERE NOT EXISTS (SELECT 1 FROM insight.ServerDiskSamples s WHERE s.ServerId = @id AND s.Volume = j.Volume AND s.SampledAt = @at);
            """;
        await connection.ExecuteAsync(sql, new
        {
            id,
            at = Utc(at),
            json = JsonSerializer.Serialize(disks.GroupBy(d => d.Volume, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First()).Select(d => new
                {
                    Volume = d.Volume.Length > 260 ? d.Volume[..260] : d.Volume,
                    d.SizeGb,
                    d.FreeGb
                }), Json)
        }).ConfigureAwait(false);
    }

    /// <summary>Hourly disk samples per volume, oldest first.</summary>
    public async Task<IReadOnlyDictionary<string, IReadOnlyList<DiskHistoryPoint>>> GetServerDiskHistoryAsync(int id, DateTimeOffset from, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Samples are bucketed by hour: DATEDIFF counts whole hours from base date 0 and DATEADD
        // adds them back, so 10:47 becomes 10:00. Each bucket returns the largest size and the
        // average free space.
        var rows = await connection.QueryAsync<(string Volume, DateTime Hour, double SizeGb, double FreeGb)>(
            "SELECT Volume, DATEADD(hour, DATEDIFF(hour, 0, SampledAt), 0) AS [Hour], MAX(SizeGb), AVG(FreeGb)\nFROM insight.ServerDiskSamples WHERE ServerId = @id AND SampledAt >= @from\nGROUP BY Volume, DATEADD(hour, DATEDIFF(hour, 0, SampledAt), 0)\nORDER BY Volume, [Hour];",
            new { id, from = from.UtcDateTime }).ConfigureAwait(false);
        // Grouping and the dictionary itself compare volume names case-insensitively, so lookups
        // by any casing succeed. The Hour read back from SQL is marked as UTC before wrapping,
        // which gives offset zero.
        return rows.GroupBy(r => r.Volume, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<DiskHistoryPoint>)g
                .Select(r => new DiskHistoryPoint(new DateTimeOffset(DateTime.SpecifyKind(r.Hour, DateTimeKind.Utc)), r.SizeGb, r.FreeGb)).ToList(),
                StringComparer.OrdinalIgnoreCase);
    }

    public async Task SaveServerEventsAsync(int id, ServerEventSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // A snapshot without groups writes nothing.
        if (snapshot.Groups.Count == 0) return;
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // There is no existence test here, unlike the disk and performance inserts: each call
        // appends its groups under the given CollectedAt.
        const string sql = """
            INSERT insight.ServerEvents (ServerId, CollectedAt, LogName, Source, EventId, [Level], Category, [Count], FirstAt, LastAt, Sample)
            SELECT @id, @at, LogName, Source, EventId, [Level], Category, [Count], FirstAt, LastAt, Sample
            FROM OPENJSON(@json) WITH (LogName nvarchar(64), Source nvarchar(256), EventId bigint, [Level] tinyint, Category varchar(32), [Count] int,
                                       FirstAt datetime2(0), LastAt datetime2(0), Sample nvarchar(500));
            """;
        await connection.ExecuteAsync(sql, new
        {
            id,
            at = Utc(snapshot.CapturedAt),
            json = JsonSerializer.Serialize(snapshot.Groups.Select(g => new
            {
                LogName = Cut(g.Log, 64),
                Source = Cut(g.Source, 256),
                g.EventId,
                Level = (byte)Math.Clamp(g.Level, 0, 255),
                Category = g.Category.ToString(),
                g.Count,
                FirstAt = Utc(g.FirstAt).ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                LastAt = Utc(g.LastAt).ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                Sample = g.Sample is null ? null : Cut(g.Sample, 500)
            }), Json)
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the first length characters, or the value itself when it is already short enough. A
    /// null value would throw, which is why Sample is null-checked before the call.
    /// </summary>
    private static string Cut(string value, int length) => value.Length <= length ? value : value[..length];

    public async Task<IReadOnlyList<StoredServerEvent>> GetServerEventsAsync(int id, DateTimeOffset from, DateTimeOffset to, int top = 500, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // A group matches when its FirstAt–LastAt span overlaps the window, not only when it lies
        // inside it. Example: a group from 09:00 to 11:00 matches a window from 10:00 to 12:00.
        // Results are newest LastAt first, with EventRowId breaking ties, and capped at top rows.
        const string sql = """
            SELECT TOP (@top) EventRowId, CollectedAt, LogName, Source, EventId, [Level], Category, [Count], FirstAt, LastAt, Sample
            FROM insight.ServerEvents WHERE ServerId = @id AND LastAt >= @from AND FirstAt <= @to
            ORDER BY LastAt DESC, EventRowId DESC;
            """;
        var rows = await connection.QueryAsync<StoredServerEvent>(sql, new { id, from = from.UtcDateTime, to = to.UtcDateTime, top }).ConfigureAwait(false);
        return rows.ToList();
    }

    /// <summary>Stores the latest collection result for a server area.</summary>
    public async Task SaveServerSnapshotAsync(int id, string area, object data, DateTimeOffset capturedAt, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(data);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // MERGE keeps one row per server and area, and later calls replace its CapturedAt and
        // Json.
        const string sql = """
            MERGE insight.ServerSnapshots AS t
            USING (SELECT @id AS ServerId, @area AS Area) AS s ON t.ServerId = s.ServerId AND t.Area = s.Area
            WHEN MATCHED THEN UPDATE SET CapturedAt = @at, Json = @json
            WHEN NOT MATCHED THEN INSERT (ServerId, Area, CapturedAt, Json) VALUES (@id, @area, @at, @json);
            """;
        // Serialization uses the runtime type of data, so any object shape is stored as JSON text.
        await connection.ExecuteAsync(sql, new { id, area, at = Utc(capturedAt), json = JsonSerializer.Serialize(data, data.GetType(), Json) }).ConfigureAwait(false);
    }

    /// <summary>History retention for server samples and events.
    /// Findings that belong to removed or paused servers are resolved instead of aged out.</summary>
    public async Task RunServerMaintenanceAsync(ServerRetention retention, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(retention);
        // Each cutoff counts whole days back from now in UTC. Example: SampleDays 30 at 14:00
        // deletes performance rows sampled before 14:00 thirty days earlier.
        var utc = now.UtcDateTime;
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);

        // Each table is purged through DeleteInBatchesAsync with its own retention setting and
        // time column.
        await DeleteInBatchesAsync(connection, "insight.ServerPerformance", "SampledAt < @cutoff", utc.AddDays(-retention.SampleDays)).ConfigureAwait(false);
        await DeleteInBatchesAsync(connection, "insight.ServerDiskSamples", "SampledAt < @cutoff", utc.AddDays(-retention.DiskHistoryDays)).ConfigureAwait(false);
        // Events age by LastAt, so a group is kept while its latest occurrence is within
        // retention.
        await DeleteInBatchesAsync(connection, "insight.ServerEvents", "LastAt < @cutoff", utc.AddDays(-retention.EventDays)).ConfigureAwait(false);
        await DeleteInBatchesAsync(connection, "insight.SyntheticCheckResults", "RunAt < @cutoff", utc.AddDays(-retention.CheckResultDays)).ConfigureAwait(false);
        // Findings age from ResolvedAt, so an open finding with a null ResolvedAt does not match
        // this predicate.
        await DeleteInBatchesAsync(connection, "insight.ServerFindings", "ResolvedAt < @cutoff", utc.AddDays(-retention.ResolvedFindingDays)).ConfigureAwait(false);
        // Snapshots of removed servers are deleted outright, while their sample history only ages
        // out through the cutoffs above. Open findings scoped to a removed or paused server or
        // check get ResolvedAt set to now.
        const string sql = """
            DELETE s FROM insight.ServerSnapshots s JOIN insight.WindowsServers w ON w.ServerId = s.ServerId WHERE w.RemovedAt IS NOT NULL;
            UPDATE f SET ResolvedAt = @now FROM insight.ServerFindings f
            WHERE f.ResolvedAt IS NULL AND ((f.Scope = 'Server' AND EXISTS (SELECT 1 FROM insight.WindowsServers w WHERE w.ServerId = f.ScopeId AND (w.RemovedAt IS NOT NULL OR w.Paused = 1)))
                                         OR (f.Scope = 'Check' AND EXISTS (SELECT 1 FROM insight.SyntheticChecks c WHERE c.CheckId = f.ScopeId AND (c.RemovedAt IS NOT NULL OR c.Paused = 1))));
            """;
        // The findings are resolved after the purge, so those resolved here are deleted only by a
        // later run once ResolvedFindingDays has passed. This batch runs with a 300-second command
        // timeout.
        await connection.ExecuteAsync(sql, new { now = Utc(now) }, commandTimeout: 300).ConfigureAwait(false);
    }
}
