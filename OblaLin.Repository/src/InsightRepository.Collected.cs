/*
 * Writes what the agent learns about SQL Server instances into the insight schema. Each contact
 * result lands on one row per instance name: UpsertInstanceAsync writes a success and returns the
 * id that keys everything else, and RecordInstanceErrorAsync writes a failure. SaveCollectedAsync
 * opens one connection and dispatches on the snapshot's runtime type to a private saver that
 * appends history rows. It then merges the serialized snapshot as that collector's latest. Most
 * savers send their rows as one JSON parameter that OPENJSON shreds, and skip the round trip when
 * there are no rows; several add NOT EXISTS on their sampling key so saving a sample again adds no
 * history.
 */
using System.Globalization;
using System.Text.Json;
using Dapper;
using Microsoft.Data.SqlClient;
using OblaLin.Core.Data;
using OblaLin.Core.DynamicsAx;
using OblaLin.Core.Instances;

namespace OblaLin.Repository;

/// <summary>The agent's side: the instances it reaches and what its collectors bring back.</summary>
public sealed partial class InsightRepository
{
    /// <summary>
    /// Records a successful contact with an instance and what it reported about itself. Returns the
    /// instance's id, creating its row on the first contact.
    /// </summary>
    public async Task<int> UpsertInstanceAsync(string name, InstanceInfo info, string provider, bool usedLegacyFallback,
        DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        // info is read for nearly every parameter, so a null is rejected here, before a connection
        // is opened.
        ArgumentNullException.ThrowIfNull(info);
        // The batch below updates by name and, when @@ROWCOUNT is 0, inserts; the closing SELECT
        // then returns the id either way. The UPDATE and INSERT yield no result set, so
        // ExecuteScalarAsync reads the first row of that SELECT. Example: on the first contact
        // with a new name the UPDATE touches 0 rows, the INSERT creates the row, and its new
        // InstanceId is returned.
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // The row is keyed by name: a row made earlier by RecordInstanceErrorAsync is filled in
        // here. LastErrorAt is kept, so IsFailing turns false because LastSeenAt is newer.
        return await connection.ExecuteScalarAsync<int>(
            """
            UPDATE insight.Instances
            SET ServerName = @serverName, ProductVersion = @productVersion, ProductLevel = @productLevel, ProductUpdateLevel = @productUpdateLevel,
                Edition = @edition, EngineEdition = @engineEdition, ConnectionProvider = @provider, UsedLegacyFallback = @usedLegacyFallback, LastSeenAt = @now
            WHERE Name = @name;
            IF @@ROWCOUNT = 0
                INSERT insight.Instances (Name, ServerName, ProductVersion, ProductLevel, ProductUpdateLevel, Edition, EngineEdition, ConnectionProvider, UsedLegacyFallback, LastSeenAt)
                VALUES (@name, @serverName, @productVersion, @productLevel, @productUpdateLevel, @edition, @engineEdition, @provider, @usedLegacyFallback, @now);
            SELECT InstanceId FROM insight.Instances WHERE Name = @name;
            """,
            new
            {
                name, serverName = info.ServerName, productVersion = info.Version.ToString(), productLevel = info.ProductLevel,
                productUpdateLevel = info.ProductUpdateLevel, edition = info.Edition, engineEdition = (int)info.EngineEdition,
                provider, usedLegacyFallback, now = Utc(now),
            }).ConfigureAwait(false);
    }

    /// <summary>
    /// Records a failed contact with an instance by name; an instance never reached gets a row that
    /// holds only the error.
    /// </summary>
    public async Task RecordInstanceErrorAsync(string name, string error, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        // This uses the same update-or-insert pattern as UpsertInstanceAsync, but an update sets
        // only LastErrorAt and LastError. A previously reached instance therefore keeps its last
        // reported server name, version and edition beside the new error.
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await connection.ExecuteAsync(
            """
            UPDATE insight.Instances SET LastErrorAt = @now, LastError = @error WHERE Name = @name;
            IF @@ROWCOUNT = 0
                INSERT insight.Instances (Name, LastErrorAt, LastError) VALUES (@name, @now, @error);
            """,
            new { name, error, now = Utc(now) }).ConfigureAwait(false);
    }

    /// <summary>
    /// Stores what a collector brought back: the history rows its data type carries, and the
    /// snapshot itself as the instance's latest of that collector. A null snapshot records nothing.
    /// </summary>
    public async Task SaveCollectedAsync(int instanceId, string collectorName, object? snapshot, CancellationToken cancellationToken = default)
    {
        // Returning before the connection is opened means neither history rows nor the Snapshots
        // row are written.
        if (snapshot is null) return;
        // This one connection is shared by the saver that runs in the switch and by the MERGE
        // after it. The savers receive it as a parameter and leave disposing it to this method.
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // The first case that matches the runtime type runs. A type with no case, or a cumulative
        // sample whose Delta is null, matches nothing, so only its snapshot is merged below.
        switch (snapshot)
        {
            case ActivitySnapshot activity:
                await SaveActivityAsync(connection, instanceId, activity).ConfigureAwait(false);
                break;
            // A cumulative sample carries no delta on its first run or after a restart.
            case CumulativeSample<QueryStatsSnapshot, QueryStatsDelta> { Delta: { } queries }:
                await SaveQueryStatsAsync(connection, instanceId, queries).ConfigureAwait(false);
                break;
            case CumulativeSample<WaitStatsSnapshot, WaitStatsDelta> { Delta: { } waits }:
                await SaveWaitStatsAsync(connection, instanceId, waits).ConfigureAwait(false);
                break;
            case CumulativeSample<FileIoSnapshot, FileIoDelta> { Delta: { } files }:
                await SaveFileIoAsync(connection, instanceId, files).ConfigureAwait(false);
                break;
            // Unlike the other cumulative cases this one has no Delta pattern, so the gauge values
            // are always saved. The two rates are null without a delta and are dropped by
            // SaveMetricsAsync, so a first run stores four metrics instead of six.
            case CumulativeSample<PerformanceCounterSnapshot, PerformanceCounterRates> counters:
                var c = counters.Snapshot;
                await SaveMetricsAsync(connection, instanceId,
                [
                    (Metrics.PageLifeExpectancy, c.CapturedAt, c.PageLifeExpectancySeconds),
                    (Metrics.MemoryGrantsPending, c.CapturedAt, c.MemoryGrantsPending),
                    (Metrics.UserConnections, c.CapturedAt, c.UserConnections),
                    (Metrics.ProcessesBlocked, c.CapturedAt, c.ProcessesBlocked),
                    (Metrics.BatchRequestsPerSecond, c.CapturedAt, counters.Delta?.BatchRequestsPerSecond),
                    (Metrics.CompilationsPerSecond, c.CapturedAt, counters.Delta?.CompilationsPerSecond),
                ]).ConfigureAwait(false);
                break;
            // Each CPU sample becomes one or two tuples, all sharing the sample's time. SelectMany
            // flattens them into a single metric batch.
            case CpuUtilization cpu:
                // Other processes are left out where the host does not report its idle time.
                await SaveMetricsAsync(connection, instanceId, cpu.Samples.SelectMany(s =>
                    cpu.OtherProcessesMeasurable
                        ? new (string, DateTimeOffset, double?)[] { (Metrics.CpuSqlServer, s.Time, s.SqlServerPercent), (Metrics.CpuOther, s.Time, s.OtherProcessesPercent) }
                        : [(Metrics.CpuSqlServer, s.Time, s.SqlServerPercent)])).ConfigureAwait(false);
                break;
            // Used space is derived as size minus free. For example, 8000 MB with 6500 MB free is
            // stored as 1500 MB used.
            case TempdbSnapshot tempdb:
                await SaveMetricsAsync(connection, instanceId,
                [
                    (Metrics.TempdbUsedMegabytes, tempdb.CapturedAt, tempdb.SizeMegabytes - tempdb.FreeMegabytes),
                    (Metrics.VersionStoreMegabytes, tempdb.CapturedAt, tempdb.VersionStoreMegabytes),
                ]).ConfigureAwait(false);
                break;
            case WaitSampleSnapshot samples:
                await SaveWaitSamplesAsync(connection, instanceId, samples).ConfigureAwait(false);
                break;
            case LongOperationSnapshot operations:
                await SaveLongOperationsAsync(connection, instanceId, operations).ConfigureAwait(false);
                break;
            case ErrorLogSnapshot errorLog:
                await SaveErrorLogAsync(connection, instanceId, errorLog).ConfigureAwait(false);
                break;
            case IndexSnapshot indexes:
                await SaveIndexUsageAsync(connection, instanceId, indexes).ConfigureAwait(false);
                break;
            case AxBatchSnapshot batch:
                await SaveAxBatchRunsAsync(connection, instanceId, batch).ConfigureAwait(false);
                break;
            case AxSequenceSnapshot sequences:
                await SaveAxSequenceSamplesAsync(connection, instanceId, sequences).ConfigureAwait(false);
                break;
            // Both privilege savers run in turn on the same connection, before the snapshot itself
            // is merged.
            case PrivilegeSnapshot privileges:
                await SavePrivilegeChangesAsync(connection, instanceId, privileges.Changes).ConfigureAwait(false);
                await SaveLatePrivilegeAuthorsAsync(connection, instanceId, privileges.RecentChanges).ConfigureAwait(false);
                break;
            case BlockingSnapshot blocking:
                await SaveBlockingAsync(connection, instanceId, blocking).ConfigureAwait(false);
                break;
            case DeadlockSnapshot deadlocks:
                await SaveDeadlocksAsync(connection, instanceId, deadlocks).ConfigureAwait(false);
                break;
            case InstanceConfigurationSnapshot configuration:
                await SaveConfigurationChangesAsync(connection, instanceId, configuration.Changes).ConfigureAwait(false);
                break;
        }

        // The runtime type is serialized, so the stored JSON holds the whole snapshot.
        await connection.ExecuteAsync(
            """
            MERGE insight.Snapshots AS t
            USING (SELECT @instanceId AS InstanceId, @kind AS Kind) AS s ON t.InstanceId = s.InstanceId AND t.Kind = s.Kind
            WHEN MATCHED THEN UPDATE SET Json = @json
            WHEN NOT MATCHED THEN INSERT (InstanceId, Kind, Json) VALUES (@instanceId, @kind, @json);
            """,
            new { instanceId, kind = collectorName, json = JsonSerializer.Serialize(snapshot, snapshot.GetType(), Json) }).ConfigureAwait(false);
    }

    /// <summary>The time of the newest stored deadlock of an instance, or null before the first.</summary>
    public async Task<DateTimeOffset?> GetLatestDeadlockTimeAsync(int instanceId, CancellationToken cancellationToken = default)
    {
        // MAX over no matching rows yields a single NULL, which the nullable scalar turns into
        // null.
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var latest = await connection.ExecuteScalarAsync<DateTime?>(
            "SELECT MAX(OccurredAt) FROM insight.Deadlocks WHERE InstanceId = @instanceId;", new { instanceId }).ConfigureAwait(false);
        // The DateTimeOffset constructor takes its offset from the Kind of the value AsUtc
        // returns.
        return latest is { } at ? new DateTimeOffset(AsUtc(at)) : null;
    }

    /// <summary>
    /// Stores metric values, one row per metric and second; a value without a reading (null) is
    /// skipped, and a second already stored is kept as it is.
    /// </summary>
    private static Task SaveMetricsAsync(SqlConnection connection, int instanceId, IEnumerable<(string Metric, DateTimeOffset At, double? Value)> samples)
    {
        // The NOT EXISTS below only checks rows already stored, not rows within the same batch.
        // DistinctBy therefore keeps just the first sample for each metric and SampledAt string,
        // or a repeated second in one batch would insert twice. Null readings are dropped first,
        // so a tuple with no value never takes that slot.
        var rows = samples.Where(s => s.Value is not null)
            .Select(s => new { s.Metric, SampledAt = Iso(Utc(s.At)), s.Value })
            .DistinctBy(s => (s.Metric, s.SampledAt)).ToList();
        // OPENJSON's WITH clause types SampledAt as datetime2(0) and matches each row against
        // stored rows by instance, metric and time.
        return rows.Count == 0
            ? Task.CompletedTask
            : connection.ExecuteAsync(
                """
                INSERT insight.MetricSamples (InstanceId, Metric, SampledAt, Value)
                SELECT @instanceId, j.Metric, j.SampledAt, j.Value
                FROM OPENJSON(@json) WITH (Metric nvarchar(64), SampledAt datetime2(0), Value float) j
                WHERE NOT EXISTS (SELECT 1 FROM insight.MetricSamples s WHERE s.InstanceId = @instanceId AND s.Metric = j.Metric AND s.SampledAt = j.SampledAt);
                """,
                new { instanceId, json = JsonSerializer.Serialize(rows, Json) });
    }

    /// <summary>Stores the wait time of a wait-stats delta, one row per wait type, stamped with the delta's end.</summary>
    private static Task SaveWaitStatsAsync(SqlConnection connection, int instanceId, WaitStatsDelta delta)
    {
        // The interval is cast to whole seconds, truncating: 299.8 s is stored as 299. Every row
        // is stamped with the delta's end time. NOT EXISTS on instance, time and wait type means
        // saving the same delta again adds nothing.
        return delta.Waits.Count == 0
            ? Task.CompletedTask
            : connection.ExecuteAsync(
                """
                INSERT insight.WaitSamples (InstanceId, SampledAt, WaitType, WaitingTasks, WaitTimeMs, SignalWaitTimeMs, IntervalSeconds)
                SELECT @instanceId, @at, j.WaitType, j.WaitingTasks, j.WaitTimeMs, j.SignalWaitTimeMs, @interval
                FROM OPENJSON(@json) WITH (WaitType nvarchar(60), WaitingTasks bigint, WaitTimeMs bigint, SignalWaitTimeMs bigint) j
                WHERE NOT EXISTS (SELECT 1 FROM insight.WaitSamples s WHERE s.InstanceId = @instanceId AND s.SampledAt = @at AND s.WaitType = j.WaitType);
                """,
                new { instanceId, at = Utc(delta.To), interval = (int)delta.Interval.TotalSeconds, json = JsonSerializer.Serialize(delta.Waits, Json) });
    }

    /// <summary>Stores the I/O of a file delta, one row per database file, stamped with the delta's end.</summary>
    private static Task SaveFileIoAsync(SqlConnection connection, int instanceId, FileIoDelta delta)
    {
        // The interval here is computed from To minus From and truncated to whole seconds.
        // Existing rows are matched on instance, time, database name and file id.
        return delta.Files.Count == 0
            ? Task.CompletedTask
            : connection.ExecuteAsync(
                """
                INSERT insight.FileIoSamples (InstanceId, SampledAt, DatabaseName, FileId, FileType, Volume, Reads, Writes, BytesRead, BytesWritten,
                    ReadStallMs, WriteStallMs, IntervalSeconds)
                SELECT @instanceId, @at, j.DatabaseName, j.FileId, j.FileType, j.Volume, j.Reads, j.Writes, j.BytesRead, j.BytesWritten,
                    j.ReadStallMs, j.WriteStallMs, @interval
                FROM OPENJSON(@json) WITH (DatabaseName nvarchar(128), FileId int, FileType nvarchar(60), Volume nvarchar(260), Reads bigint, Writes bigint,
                                           BytesRead bigint, BytesWritten bigint, ReadStallMs bigint, WriteStallMs bigint) j
                WHERE NOT EXISTS (SELECT 1 FROM insight.FileIoSamples s
                                  WHERE s.InstanceId = @instanceId AND s.SampledAt = @at AND s.DatabaseName = j.DatabaseName AND s.FileId = j.FileId);
                """,
                new { instanceId, at = Utc(delta.To), interval = (int)(delta.To - delta.From).TotalSeconds, json = JsonSerializer.Serialize(delta.Files, Json) });
    }

    /// <summary>
    /// Stores one event per head blocker whose chain has waited at least <see cref="BlockingThresholdMs"/>,
    /// with the head and every session it blocks, directly or through another session.
    /// </summary>
    private static Task SaveBlockingAsync(SqlConnection connection, int instanceId, BlockingSnapshot snapshot)
    {
        // For each head blocker, a breadth-first walk over BlockedBy collects every session under
        // it. seen starts with the head, so a session reached by two paths, or one that leads back
        // to the head, is added only once. Example: head 51 blocks 60 and 61, and 61 blocks 70;
        // blocked becomes 60, 61, 70, and BlockedCount is 3.
        var events = snapshot.HeadBlockers.Select(head =>
        {
            var blocked = new List<SessionInfo>();
            var seen = new HashSet<int> { head.SessionId };
            var next = new Queue<int>([head.SessionId]);
            while (next.TryDequeue(out var id))
            {
                foreach (var session in snapshot.BlockedBy(id).Where(s => seen.Add(s.SessionId)))
                {
                    blocked.Add(session);
                    next.Enqueue(session.SessionId);
                }
            }

            // A session with no reported wait counts as 0 ms toward MaxWaitMs. SessionsJson lists
            // the head first, then the blocked sessions in walk order.
            return new
            {
                HeadSessionId = head.SessionId,
                BlockedCount = blocked.Count,
                MaxWaitMs = blocked.Max(s => s.WaitTimeMs ?? 0),
                SessionsJson = JsonSerializer.Serialize<List<SessionInfo>>([head, .. blocked], Json),
            };
        }).Where(e => e.MaxWaitMs >= BlockingThresholdMs).ToList();
        // All events from one snapshot share its CapturedAt as SampledAt.
        return events.Count == 0
            ? Task.CompletedTask
            : connection.ExecuteAsync(
                """
                INSERT insight.BlockingEvents (InstanceId, SampledAt, HeadSessionId, BlockedCount, MaxWaitMs, SessionsJson)
                SELECT @instanceId, @at, HeadSessionId, BlockedCount, MaxWaitMs, SessionsJson
                FROM OPENJSON(@json) WITH (HeadSessionId int, BlockedCount int, MaxWaitMs bigint, SessionsJson nvarchar(max));
                """,
                new { instanceId, at = Utc(snapshot.CapturedAt), json = JsonSerializer.Serialize(events, Json) });
    }

    /// <summary>Stores the deadlocks found since the last run, timed to the millisecond.</summary>
    private static Task SaveDeadlocksAsync(SqlConnection connection, int instanceId, DeadlockSnapshot snapshot)
    {
        // Each OccurredAt is sent as a string with three fractional digits to match the
        // datetime2(3) column. The processes are serialized separately, so they arrive as a string
        // column rather than nested JSON.
        return snapshot.NewDeadlocks.Count == 0
            ? Task.CompletedTask
            : connection.ExecuteAsync(
                """
                INSERT insight.Deadlocks (InstanceId, OccurredAt, ProcessesJson, GraphXml)
                SELECT @instanceId, OccurredAt, ProcessesJson, GraphXml
                FROM OPENJSON(@json) WITH (OccurredAt datetime2(3), ProcessesJson nvarchar(max), GraphXml nvarchar(max));
                """,
                new
                {
                    instanceId,
                    json = JsonSerializer.Serialize(snapshot.NewDeadlocks.Select(d => new
                    {
                        OccurredAt = UtcMilliseconds(d.Time).ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture),
                        ProcessesJson = JsonSerializer.Serialize(d.Processes, Json),
                        d.GraphXml,
                    }), Json),
                });
    }

    /// <summary>Stores the configuration changes a collection found.</summary>
    private static Task SaveConfigurationChangesAsync(SqlConnection connection, int instanceId, IReadOnlyList<ConfigurationChange> changes)
    {
        // DetectedAt goes through Iso and lands in a datetime2(0) column. Old and new values are
        // stored as text of any length.
        return changes.Count == 0
            ? Task.CompletedTask
            : connection.ExecuteAsync(
                """
                INSERT insight.ConfigurationChanges (InstanceId, DetectedAt, Area, Name, OldValue, NewValue)
                SELECT @instanceId, DetectedAt, Area, Name, OldValue, NewValue
                FROM OPENJSON(@json) WITH (DetectedAt datetime2(0), Area nvarchar(64), Name nvarchar(256), OldValue nvarchar(max), NewValue nvarchar(max));
                """,
                new
                {
                    instanceId,
                    json = JsonSerializer.Serialize(changes.Select(c => new { DetectedAt = Iso(Utc(c.DetectedAt)), c.Area, c.Name, c.OldValue, c.NewValue }), Json),
                });
    }
}
