/*
 * Maintains the monitoring store on SQL Server through Dapper. One maintenance pass rebuilds
 * hourly metric, wait and disk rollups from raw samples, then trims each table in batches by its
 * own age window. Per-instance savers send a collection as one JSON parameter that OPENJSON
 * unpacks into a single MERGE, INSERT or UPDATE, and they return early on an empty collection. The
 * read methods serve instance overviews, findings, rule states, privilege changes and long
 * operations, each opening and disposing its own connection. Callers of the private savers supply
 * an already open connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;
using OblaLin.Core.Data;

namespace OblaLin.Repository;

/// <summary>Bulk persistence: one MERGE per collection per monitored instance, rollups and
/// retention cleanup.</summary>
public sealed partial class InsightRepository
{
    /// <summary>Retention: raw samples, hourly rollups and event/finding history each keep
    /// their own window.</summary>
    public async Task RunMaintenanceAsync(RetentionOptions options, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        // A null options object fails here, before any connection is opened.
        ArgumentNullException.ThrowIfNull(options);
        // Converting to UTC first means the caller's offset has no effect; every cutoff and the
        // rollup start are compared as UTC against the stored columns.
        var utc = now.UtcDateTime;
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Rollups for the last two days, refreshed on every pass.
        var from = new DateTime(utc.Year, utc.Month, utc.Day, utc.Hour, 0, 0, DateTimeKind.Utc).AddDays(-2);
        // Recomputes every hourly bucket from @from onward and overwrites matched rows, so a
        // re-run for the same hour is idempotent. Example: now 14:37 UTC gives @from = two days
        // earlier at 14:00. Because @from sits on an hour boundary, each bucket the query touches
        // holds all raw samples still present for that hour. In the disk rollup, the inner query
        // first sums the files of one volume at one SampledAt and keeps MAX(IntervalSeconds): two
        // files sampled at 10:05 with 60 s each count 60 seconds, not 120. The outer query then
        // sums those per-sample rows per hour. Rows lacking Volume or IntervalSeconds are skipped.
        await connection.ExecuteAsync(
            """
            MERGE insight.MetricHourly AS t
            USING (
                SELECT InstanceId, Metric, DATEADD(hour, DATEDIFF(hour, 0, SampledAt), 0) AS [Hour],
                       AVG(Value) AS AvgValue, MAX(Value) AS MaxValue, COUNT(*) AS Samples
                FROM insight.MetricSamples WHERE SampledAt >= @from
                GROUP BY InstanceId, Metric, DATEADD(hour, DATEDIFF(hour, 0, SampledAt), 0)
            ) AS s ON t.InstanceId = s.InstanceId AND t.Metric = s.Metric AND t.[Hour] = s.[Hour]
            WHEN MATCHED THEN UPDATE SET AvgValue = s.AvgValue, MaxValue = s.MaxValue, Samples = s.Samples
            WHEN NOT MATCHED THEN INSERT (InstanceId, Metric, [Hour], AvgValue, MaxValue, Samples) VALUES (s.InstanceId, s.Metric, s.[Hour], s.AvgValue, s.MaxValue, s.Samples);

            MERGE insight.WaitHourly AS t
            USING (
                SELECT InstanceId, DATEADD(hour, DATEDIFF(hour, 0, SampledAt), 0) AS [Hour], WaitType,
                       SUM(WaitingTasks) AS WaitingTasks, SUM(WaitTimeMs) AS WaitTimeMs, SUM(SignalWaitTimeMs) AS SignalWaitTimeMs
                FROM insight.WaitSamples WHERE SampledAt >= @from
                GROUP BY InstanceId, DATEADD(hour, DATEDIFF(hour, 0, SampledAt), 0), WaitType
            ) AS s ON t.InstanceId = s.InstanceId AND t.[Hour] = s.[Hour] AND t.WaitType = s.WaitType
            WHEN MATCHED THEN UPDATE SET WaitingTasks = s.WaitingTasks, WaitTimeMs = s.WaitTimeMs, SignalWaitTimeMs = s.SignalWaitTimeMs
            WHEN NOT MATCHED THEN INSERT (InstanceId, [Hour], WaitType, WaitingTasks, WaitTimeMs, SignalWaitTimeMs) VALUES (s.InstanceId, s.[Hour], s.WaitType, s.WaitingTasks, s.WaitTimeMs, s.SignalWaitTimeMs);

            MERGE insight.DiskHourly AS t
            USING (
                SELECT InstanceId, [Hour], Volume, SUM(Reads) AS Reads, SUM(Writes) AS Writes, SUM(BytesRead) AS BytesRead, SUM(BytesWritten) AS BytesWritten,
                       SUM(ReadStallMs) AS ReadStallMs, SUM(WriteStallMs) AS WriteStallMs, SUM(Seconds) AS Seconds
                FROM (
                    SELECT InstanceId, DATEADD(hour, DATEDIFF(hour, 0, SampledAt), 0) AS [Hour], Volume, SampledAt,
                           SUM(Reads) AS Reads, SUM(Writes) AS Writes, SUM(BytesRead) AS BytesRead, SUM(BytesWritten) AS BytesWritten,
                           SUM(ReadStallMs) AS ReadStallMs, SUM(WriteStallMs) AS WriteStallMs, MAX(IntervalSeconds) AS Seconds
                    FROM insight.FileIoSamples WHERE SampledAt >= @from AND Volume IS NOT NULL AND IntervalSeconds IS NOT NULL
                    GROUP BY InstanceId, Volume, SampledAt
                ) AS samples
                GROUP BY InstanceId, [Hour], Volume
            ) AS s ON t.InstanceId = s.InstanceId AND t.[Hour] = s.[Hour] AND t.Volume = s.Volume
            WHEN MATCHED THEN UPDATE SET Reads = s.Reads, Writes = s.Writes, BytesRead = s.BytesRead, BytesWritten = s.BytesWritten,
                ReadStallMs = s.ReadStallMs, WriteStallMs = s.WriteStallMs, Seconds = s.Seconds
            WHEN NOT MATCHED THEN INSERT (InstanceId, [Hour], Volume, Reads, Writes, BytesRead, BytesWritten, ReadStallMs, WriteStallMs, Seconds)
                VALUES (s.InstanceId, s.[Hour], s.Volume, s.Reads, s.Writes, s.BytesRead, s.BytesWritten, s.ReadStallMs, s.WriteStallMs, s.Seconds);
            """, new { from }, commandTimeout: 600).ConfigureAwait(false);

        // Each window is counted back from the same instant, so one pass deletes consistently
        // across tables; RawDays 3 at 14:37 removes samples older than 14:37 three days earlier.
        var raw = utc.AddDays(-options.RawDays);
        var hourly = utc.AddDays(-options.HourlyDays);
        var events = utc.AddDays(-options.EventDays);
        var resolved = utc.AddDays(-options.ResolvedFindingDays);
        // Rollups run before these deletes, so raw samples from the last two days are aggregated
        // before any of them can be removed.
        await DeleteInBatchesAsync(connection, "insight.MetricSamples", "SampledAt < @cutoff", raw).ConfigureAwait(false);
        await DeleteInBatchesAsync(connection, "insight.WaitSamples", "SampledAt < @cutoff", raw).ConfigureAwait(false);
        await DeleteInBatchesAsync(connection, "insight.FileIoSamples", "SampledAt < @cutoff", raw).ConfigureAwait(false);
        await DeleteInBatchesAsync(connection, "insight.QueryStatSamples", "SampledAt < @cutoff", raw).ConfigureAwait(false);
        await DeleteInBatchesAsync(connection, "insight.ActiveWaitSamples", "SampledAt < @cutoff", raw).ConfigureAwait(false);
        // Long operations, long transactions and query texts age out by when they were last seen,
        // so an item still being observed survives however long ago it began.
        await DeleteInBatchesAsync(connection, "insight.LongOperations", "LastSeenAt < @cutoff", raw).ConfigureAwait(false);
        await DeleteInBatchesAsync(connection, "insight.LongTransactions", "LastSeenAt < @cutoff", raw).ConfigureAwait(false);
        await DeleteInBatchesAsync(connection, "insight.QueryTexts", "LastSeenAt < @cutoff", raw).ConfigureAwait(false);
        // Hourly rollups follow their own window and survive after the raw samples behind them are
        // gone.
        await DeleteInBatchesAsync(connection, "insight.MetricHourly", "[Hour] < @cutoff", hourly).ConfigureAwait(false);
        await DeleteInBatchesAsync(connection, "insight.WaitHourly", "[Hour] < @cutoff", hourly).ConfigureAwait(false);
        await DeleteInBatchesAsync(connection, "insight.DiskHourly", "[Hour] < @cutoff", hourly).ConfigureAwait(false);
        // The daily index-usage table shares the hourly window rather than having a setting of its
        // own.
        await DeleteInBatchesAsync(connection, "insight.IndexUsageDaily", "[Day] < @cutoff", hourly).ConfigureAwait(false);
        // Blocking, deadlock, batch-run and error-log rows use the event window; the sequence
        // samples a few lines below use the hourly one.
        await DeleteInBatchesAsync(connection, "insight.BlockingEvents", "SampledAt < @cutoff", events).ConfigureAwait(false);
        await DeleteInBatchesAsync(connection, "insight.Deadlocks", "OccurredAt < @cutoff", events).ConfigureAwait(false);
        await DeleteInBatchesAsync(connection, "insight.AxBatchRuns", "EndedAt < @cutoff", events).ConfigureAwait(false);
        await DeleteInBatchesAsync(connection, "insight.AxSequenceSamples", "[Day] < @cutoff", hourly).ConfigureAwait(false);
        await DeleteInBatchesAsync(connection, "insight.ErrorLogEvents", "LastAt < @cutoff", events).ConfigureAwait(false);
        // Only resolved findings can match, because a NULL ResolvedAt never satisfies "<"; open
        // findings are kept no matter how old.
        await DeleteInBatchesAsync(connection, "insight.Findings", "ResolvedAt < @cutoff", resolved).ConfigureAwait(false);
        await DeleteInBatchesAsync(connection, "insight.ConfigurationChanges", "DetectedAt < @cutoff", resolved).ConfigureAwait(false);
        await DeleteInBatchesAsync(connection, "insight.PrivilegeChanges", "DetectedAt < @cutoff", resolved).ConfigureAwait(false);
        // Outbound submissions are dropped a week after they were sent or given up.
        await DeleteInBatchesAsync(connection, "insight.OutboundSubmissions", "COALESCE(SentAt, GaveUpAt) < @cutoff", utc.AddDays(-7)).ConfigureAwait(false);
    }

    /// <summary>
    /// Deletes matching rows in chunks of DeleteBatchSize until a chunk comes back short. The table
    /// and predicate are placed directly into the SQL text; only the cutoff travels as a parameter.
    /// </summary>
    private static async Task DeleteInBatchesAsync(SqlConnection connection, string table, string predicate, DateTime cutoff)
    {
        // Holds the affected-row count of the latest chunk, which decides whether another round is
        // needed.
        int rows;
        do
        {
            // When the remaining row count is an exact multiple of the batch size, the loop runs
            // one extra delete that removes nothing and then stops.
            rows = await connection.ExecuteAsync(
                $"DELETE TOP ({DeleteBatchSize}) FROM {table} WHERE {predicate};",
                new { cutoff }, commandTimeout: 300).ConfigureAwait(false);
        }
        while (rows == DeleteBatchSize);
    }

    // The snapshot's running operations go as one JSON batch, reconciled in a single MERGE.
    private static async Task SaveLongOperationsAsync(SqlConnection connection, int instanceId, LongOperationSnapshot snapshot)
    {
        // An empty snapshot makes no database call and leaves every stored operation unchanged.
        if (snapshot.Running.Count == 0)
        {
            return;
        }
        // Rows are identified by instance, start time, session and command. A match refreshes only
        // progress, estimated end and last-seen time, so database and login keep their
        // first-inserted values. There is no delete branch: an operation missing from this
        // snapshot keeps its row, with LastSeenAt frozen at its last sighting. Timestamps go as
        // round-trip strings and land in datetime2(0), which holds whole seconds. The command is
        // cut to 32 characters to fit its nvarchar(32) column; the same cut applies on every call,
        // so a long command keeps matching its earlier row.
        await connection.ExecuteAsync(
            """
            MERGE insight.LongOperations AS t
            USING (SELECT * FROM OPENJSON(@json) WITH (SessionId int, StartedAt datetime2(0), Command nvarchar(32), DatabaseName nvarchar(128),
                                           LoginName nvarchar(128), PercentComplete float, EstimatedEnd datetime2(0), LastSeenAt datetime2(0))) AS s
            ON t.InstanceId = @instanceId AND t.StartedAt = s.StartedAt AND t.SessionId = s.SessionId AND t.Command = s.Command
            WHEN MATCHED THEN UPDATE SET PercentComplete = s.PercentComplete, EstimatedEnd = s.EstimatedEnd, LastSeenAt = s.LastSeenAt
            WHEN NOT MATCHED THEN INSERT (InstanceId, SessionId, StartedAt, Command, DatabaseName, LoginName, PercentComplete, EstimatedEnd, LastSeenAt)
                VALUES (@instanceId, s.SessionId, s.StartedAt, s.Command, s.DatabaseName, s.LoginName, s.PercentComplete, s.EstimatedEnd, s.LastSeenAt);
            """,
            new
            {
                instanceId,
                json = JsonSerializer.Serialize(snapshot.Running.Select(o => new
                {
                    o.SessionId,
                    StartedAt = o.StartedAt.ToString("O"),
                    Command = o.Command.Length <= 32 ? o.Command : o.Command[..32],
                    o.DatabaseName,
                    o.LoginName,
                    o.PercentComplete,
                    EstimatedEnd = o.EstimatedEnd?.ToString("O"),
                    LastSeenAt = o.LastSeenAt.ToString("O"),
                }), Json),
            }).ConfigureAwait(false);
    }

    /// <summary>Running statement operations overlapping the window, most recently started first —
    /// the read model for the long-operations view.</summary>
    public async Task<IReadOnlyList<StoredLongOperation>> GetLongOperationsAsync(int instanceId, DateTimeOffset from, DateTimeOffset to, int top = 200, CancellationToken cancellationToken = default)
    {
        // The read uses its own connection, which is disposed when the method returns.
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Keeps operations whose lifetime overlaps the window. Example: a window of 10:00–11:00
        // includes one that started at 09:30 and was last seen at 10:05, and excludes one that
        // started at 11:10. At most @top rows are returned, newest start first.
        var rows = await connection.QueryAsync<StoredLongOperation>(
            """
            SELECT TOP (@top) SessionId, StartedAt, Command, DatabaseName, LoginName, PercentComplete, EstimatedEnd, LastSeenAt
            FROM insight.LongOperations
            WHERE InstanceId = @instanceId AND StartedAt <= @to AND LastSeenAt >= @from
            ORDER BY StartedAt DESC;
            """,
            new { instanceId, from = from.UtcDateTime, to = to.UtcDateTime, top }).ConfigureAwait(false);
        return rows.ToList();
    }

    /// <summary>Privilege changes detected in the window, newest first, for one instance or all.</summary>
    public async Task<IReadOnlyList<StoredPrivilegeChange>> GetPrivilegeChangesAsync(int? instanceId, DateTimeOffset from, DateTimeOffset to, int top = 1000, CancellationToken cancellationToken = default)
    {
        // Results are joined to the instance name, so a change whose instance row does not exist
        // is left out.
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // A null instanceId turns the first condition true and returns all instances. ChangeId
        // breaks ties between changes detected in the same second.
        var rows = await connection.QueryAsync<StoredPrivilegeChange>(
            """
            SELECT TOP (@top) c.ChangeId, c.InstanceId, i.Name AS InstanceName, c.DetectedAt, c.Kind, c.Privilege, c.Principal, c.PrincipalType,
                   c.ViaGroup, c.ChangedBy, c.ChangedAt
            FROM insight.PrivilegeChanges c JOIN insight.Instances i ON i.InstanceId = c.InstanceId
            WHERE (@instanceId IS NULL OR c.InstanceId = @instanceId) AND c.DetectedAt >= @from AND c.DetectedAt <= @to
            ORDER BY c.DetectedAt DESC, c.ChangeId DESC;
            """,
            new { instanceId, from = from.UtcDateTime, to = to.UtcDateTime, top }).ConfigureAwait(false);
        return rows.ToList();
    }

    // Principals, groups and authors are stored upper-cased; timestamps go as round-trip strings.
    private static async Task SavePrivilegeChangesAsync(SqlConnection connection, int instanceId, IReadOnlyList<PrivilegeChange> changes)
    {
        // Nothing is written for an empty list.
        if (changes.Count == 0)
        {
            return;
        }
        // A plain INSERT with no duplicate check: each call adds every change it receives as a new
        // row. Upper-casing the principal, group and author here gives them the same form that the
        // late-author update later compares against.
        await connection.ExecuteAsync(
            """
            INSERT insight.PrivilegeChanges (InstanceId, DetectedAt, Kind, Privilege, Principal, PrincipalType, ViaGroup, ChangedBy, ChangedAt)
            SELECT @instanceId, DetectedAt, Kind, Privilege, Principal, PrincipalType, ViaGroup, ChangedBy, ChangedAt
            FROM OPENJSON(@json) WITH (DetectedAt datetime2(0), Kind nvarchar(20), Privilege nvarchar(40), Principal nvarchar(260),
                                       PrincipalType nvarchar(40), ViaGroup nvarchar(260), ChangedBy nvarchar(260), ChangedAt datetime2(0));
            """,
            new
            {
                instanceId,
                json = JsonSerializer.Serialize(changes.Select(c => new
                {
                    DetectedAt = c.DetectedAt.ToString("O"),
                    c.Kind,
                    c.Privilege,
                    Principal = c.Principal.ToUpperInvariant(),
                    c.PrincipalType,
                    ViaGroup = c.ViaGroup?.ToUpperInvariant(),
                    ChangedBy = c.ChangedBy?.ToUpperInvariant(),
                    ChangedAt = c.ChangedAt?.ToString("O"),
                }), Json),
            }).ConfigureAwait(false);
    }

    // Fills in the author of stored direct changes that were saved without one.
    private static async Task SaveLatePrivilegeAuthorsAsync(SqlConnection connection, int instanceId,
        IReadOnlyList<PrivilegeChange> recent)
    {
        // Only direct grants that now carry an author qualify; changes inherited through a group
        // are never given an author by this path.
        var candidates = recent.Where(c => c.ChangedBy != null && c.ViaGroup == null).ToList();
        // With no qualifying changes, no statement is sent.
        if (candidates.Count == 0)
        {
            return;
        }
        // Matches stored rows on detection time, kind, privilege and upper-cased principal. It
        // updates only rows that still lack an author and have no group, so an author already
        // stored is never overwritten and a repeated call changes nothing more.
        await connection.ExecuteAsync(
            """
            UPDATE c SET ChangedBy = j.ChangedBy, ChangedAt = j.ChangedAt
            FROM insight.PrivilegeChanges c
            JOIN OPENJSON(@json) WITH (DetectedAt datetime2(0), Kind nvarchar(20), Privilege nvarchar(40), Principal nvarchar(260),
                                       ChangedBy nvarchar(260), ChangedAt datetime2(0)) j
              ON c.DetectedAt = j.DetectedAt AND c.Kind = j.Kind AND c.Privilege = j.Privilege AND c.Principal = j.Principal
            WHERE c.InstanceId = @instanceId AND c.ChangedBy IS NULL AND c.ViaGroup IS NULL;
            """,
            new
            {
                instanceId,
                json = JsonSerializer.Serialize(candidates.Select(c => new
                {
                    DetectedAt = c.DetectedAt.ToString("O"),
                    c.Kind,
                    c.Privilege,
                    Principal = c.Principal.ToUpperInvariant(),
                    ChangedBy = c.ChangedBy!.ToUpperInvariant(),
                    ChangedAt = c.ChangedAt?.ToString("O"),
                }), Json),
            }).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns every known instance, ordered by name, with open-finding counts per severity,
    /// rule-outcome counts, and pause and removal flags.
    /// </summary>
    public async Task<IReadOnlyList<InstanceOverview>> GetInstancesAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // The configuration table is read only if it exists; otherwise @configured stays empty,
        // and every instance reports Paused and Removed as false. Per name, Active is 1 if any
        // configuration row is not removed, and Paused is 1 if any such active row is paused.
        // Removed is set when configuration rows exist but none is active. Severity 4 down to 0
        // maps to Critical through Info. Outcomes 2 and 3 count as not measurable and 5 as a
        // manual check. Each OUTER APPLY aggregate always yields one row, and its NULL sums over
        // no rows become 0 through ISNULL.
        var rows = await connection.QueryAsync<InstanceOverview>(
            """
            DECLARE @configured TABLE (Name nvarchar(128) NOT NULL PRIMARY KEY, Configured int NOT NULL, Active int NOT NULL, Paused int NOT NULL);
            IF OBJECT_ID(N'insight.ConfiguredInstances') IS NOT NULL
                INSERT @configured (Name, Configured, Active, Paused)
                SELECT Name, COUNT(*), MAX(CASE WHEN RemovedAt IS NULL THEN 1 ELSE 0 END), MAX(CASE WHEN RemovedAt IS NULL AND Paused = 1 THEN 1 ELSE 0 END)
                FROM insight.ConfiguredInstances
                GROUP BY Name;

            SELECT i.InstanceId, i.Name, i.ServerName, i.ProductVersion, i.ProductLevel, i.ProductUpdateLevel, i.Edition, i.EngineEdition, i.ConnectionProvider,
                   i.UsedLegacyFallback, i.LastSeenAt, i.LastErrorAt, i.LastError,
                   ISNULL(f.Critical, 0) AS Critical, ISNULL(f.High, 0) AS High, ISNULL(f.Medium, 0) AS Medium, ISNULL(f.Low, 0) AS Low, ISNULL(f.Info, 0) AS Info,
                   ISNULL(r.NotMeasurable, 0) AS NotMeasurable, ISNULL(r.ManualChecks, 0) AS ManualChecks,
                   CAST(ISNULL(c.Paused, 0) AS bit) AS Paused, CAST(CASE WHEN c.Configured > 0 AND c.Active = 0 THEN 1 ELSE 0 END AS bit) AS Removed
            FROM insight.Instances i
            LEFT JOIN @configured c ON c.Name = i.Name
            OUTER APPLY (SELECT SUM(CASE WHEN Severity = 4 THEN 1 ELSE 0 END) AS Critical, SUM(CASE WHEN Severity = 3 THEN 1 ELSE 0 END) AS High,
                                SUM(CASE WHEN Severity = 2 THEN 1 ELSE 0 END) AS Medium, SUM(CASE WHEN Severity = 1 THEN 1 ELSE 0 END) AS Low,
                                SUM(CASE WHEN Severity = 0 THEN 1 ELSE 0 END) AS Info
                         FROM insight.Findings WHERE InstanceId = i.InstanceId AND ResolvedAt IS NULL) f
            OUTER APPLY (SELECT SUM(CASE WHEN Outcome IN (2, 3) THEN 1 ELSE 0 END) AS NotMeasurable, SUM(CASE WHEN Outcome = 5 THEN 1 ELSE 0 END) AS ManualChecks
                         FROM insight.RuleStates WHERE InstanceId = i.InstanceId) r
            ORDER BY i.Name;
            """).ConfigureAwait(false);
        return rows.ToList();
    }

    /// <summary>
    /// Loads the full overview list and picks the first name that matches case-insensitively; null
    /// when no instance matches.
    /// </summary>
    public async Task<InstanceOverview?> GetInstanceAsync(string name, CancellationToken cancellationToken = default)
        => (await GetInstancesAsync(cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A null instanceId returns open findings across all instances. They are ordered by severity,
    /// highest first, then by oldest first sighting, and each row is passed through Map.
    /// </summary>
    public async Task<IReadOnlyList<StoredFinding>> GetActiveFindingsAsync(int? instanceId = null, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.QueryAsync<FindingRow>(
            """
            SELECT f.FindingId, f.InstanceId, i.Name AS InstanceName, f.RuleId, f.Subject, f.Severity, f.Title, f.Explanation, f.Recommendation,
            f.EvidenceJson, f.ReferencesJson, f.FixScript, f.FirstSeenAt, f.LastSeenAt, f.ResolvedAt
            FROM insight.Findings f JOIN insight.Instances i ON i.InstanceId = f.InstanceId
            WHERE f.ResolvedAt IS NULL AND (@instanceId IS NULL OR f.InstanceId = @instanceId)
            ORDER BY f.Severity DESC, f.FirstSeenAt;
            """, new { instanceId }).ConfigureAwait(false);
        return rows.Select(Map).ToList();
    }

    /// <summary>
    /// The day window is measured from the database server's own UTC clock, not from the caller's
    /// time. Example: days = 7 returns findings resolved in the last seven days by that clock,
    /// newest resolution first, capped at 50.
    /// </summary>
    public async Task<IReadOnlyList<StoredFinding>> GetRecentlyResolvedAsync(int instanceId, int days, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var rows = await connection.QueryAsync<FindingRow>(
            """
            SELECT TOP (50) f.FindingId, f.InstanceId, i.Name AS InstanceName, f.RuleId, f.Subject, f.Severity, f.Title, f.Explanation, f.Recommendation,
            f.EvidenceJson, f.ReferencesJson, f.FixScript, f.FirstSeenAt, f.LastSeenAt, f.ResolvedAt
            FROM insight.Findings f JOIN insight.Instances i ON i.InstanceId = f.InstanceId
            WHERE f.InstanceId = @instanceId AND f.ResolvedAt >= DATEADD(day, -@days, SYSUTCDATETIME())
            ORDER BY f.ResolvedAt DESC;
            """, new { instanceId, days }).ConfigureAwait(false);
        return rows.Select(Map).ToList();
    }

    /// <summary>
    /// Returns null when the id does not exist. QuerySingleOrDefault would throw if the query
    /// returned more than one row.
    /// </summary>
    public async Task<StoredFinding?> GetFindingAsync(long findingId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var row = await connection.QuerySingleOrDefaultAsync<FindingRow>(
            """
            SELECT f.FindingId, f.InstanceId, i.Name AS InstanceName, f.RuleId, f.Subject, f.Severity, f.Title, f.Explanation, f.Recommendation,
            f.EvidenceJson, f.ReferencesJson, f.FixScript, f.FirstSeenAt, f.LastSeenAt, f.ResolvedAt
            FROM insight.Findings f JOIN insight.Instances i ON i.InstanceId = f.InstanceId
            WHERE f.FindingId = @findingId;
            """, new { findingId }).ConfigureAwait(false);
        // Map is applied only to a found row, so a missing finding stays null rather than being
        // mapped.
        return row == null ? null : Map(row);
    }

    /// <summary>
    /// Rule states come back ordered by rule id for one instance.
    /// </summary>
    public async Task<IReadOnlyList<StoredRuleState>> GetRuleStatesAsync(int instanceId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Outcome is read as a byte into a tuple rather than mapped straight onto the record type.
        var rows = await connection.QueryAsync<(string RuleId, string RuleTitle, byte Outcome, string Reason, DateTime EvaluatedAt)>(
            "SELECT RuleId, RuleTitle, Outcome, Reason, EvaluatedAt FROM insight.RuleStates WHERE InstanceId = @instanceId ORDER BY RuleId;",
            new { instanceId }).ConfigureAwait(false);
        // The stored byte is cast directly to RuleOutcome, so a stored value with no named member
        // still comes through as that number.
        return rows.Select(r => new StoredRuleState(r.RuleId, r.RuleTitle, (OblaLin.Rules.Engine.RuleOutcome)r.Outcome, r.Reason, r.EvaluatedAt)).ToList();
    }
}
