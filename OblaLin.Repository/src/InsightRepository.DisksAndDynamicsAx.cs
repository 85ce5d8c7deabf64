using System.Data;
using System.Globalization;
using System.Text.Json;
using Dapper;
using Microsoft.Data.SqlClient;
using OblaLin.Core;
using OblaLin.Core.Data;
using OblaLin.Core.DynamicsAx;

namespace OblaLin.Repository;

/// <summary>
/// Data access over the insight schema. Everything is keyed by the SQL Server instance's <c>InstanceId</c>.
/// </summary>
public sealed partial class InsightRepository
{
    /// <summary>Disk activity per volume over a window.</summary>
    public async Task<IReadOnlyList<DiskActivity>> GetDiskActivityAsync(
        int instanceId, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken = default)
    {
        await using SqlConnection connection = await this.OpenAsync(cancellationToken).ConfigureAwait(false);
        // The inner query folds every file of a volume into one row per sample, so each interval's
        // length counts once when the outer SUM adds it up. Summing IntervalSeconds per file would
        // multiply it by the file count. The file counts take the MAX over the samples, not a sum.
        // The window excludes `from` and includes `to`.
        IEnumerable<(string Volume, int DataFiles, int LogFiles,
                     long Reads, long Writes, long BytesRead, long BytesWritten, long ReadStallMs, long WriteStallMs,
                     int Seconds)> rows = await connection.QueryAsync<(string, int, int, long, long, long, long,
                     long, long, int)>(
                    "SELECT Volume, MAX(DataFiles), MAX(LogFiles), SUM(Reads), SUM(Writes), SUM(BytesRead), SUM(BytesWritten), SUM(ReadStallMs), SUM(WriteStallMs), SUM(Seconds)\n" +
                    "FROM (\n" +
                    "    SELECT Volume, SampledAt,\n" +
                    "           COUNT(CASE WHEN FileType <> 'LOG' THEN 1 END) AS DataFiles, COUNT(CASE WHEN FileType = 'LOG' THEN 1 END) AS LogFiles,\n" +
                    "           SUM(Reads) AS Reads, SUM(Writes) AS Writes, SUM(BytesRead) AS BytesRead, SUM(BytesWritten) AS BytesWritten,\n" +
                    "           SUM(ReadStallMs) AS ReadStallMs, SUM(WriteStallMs) AS WriteStallMs, MAX(IntervalSeconds) AS Seconds\n" +
                    "    FROM insight.FileIoSamples\n" +
                    "    WHERE InstanceId = @instanceId AND SampledAt > @from AND SampledAt <= @to AND Volume IS NOT NULL AND IntervalSeconds IS NOT NULL\n" +
                    "    GROUP BY Volume, SampledAt\n" +
                    ") AS samples\n" +
                    "GROUP BY Volume ORDER BY Volume;",
                    new { instanceId, from = from.UtcDateTime, to = to.UtcDateTime }).ConfigureAwait(false);

        // Seconds is the total sampled time on the volume, which a caller can divide the summed
        // counters by to get rates.
        return rows.Select(r => new DiskActivity(r.Volume, r.DataFiles, r.LogFiles, r.Reads, r.Writes, r.BytesRead, r.BytesWritten,
            r.ReadStallMs, r.WriteStallMs, r.Seconds)).ToList();
    }

    /// <summary>Disk activity per volume over a window, read from the hourly store.</summary>
    public async Task<IReadOnlyList<DiskActivity>> GetDiskActivityHourlyAsync(
        int instanceId, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken = default)
    {
        await using SqlConnection connection = await this.OpenAsync(cancellationToken).ConfigureAwait(false);
        // The window runs from the start of the hour that holds `from` up to, but not including,
        // `to`. The hour in which `from` falls is counted whole.
        IEnumerable<(string Volume, long Reads, long Writes, long BytesRead, long BytesWritten, long ReadStallMs, long WriteStallMs,
                     int Seconds)> rows =
            await connection.QueryAsync<(string, long, long, long, long, long, long, int)>(
                    "SELECT Volume, SUM(Reads), SUM(Writes), SUM(BytesRead), SUM(BytesWritten), SUM(ReadStallMs), SUM(WriteStallMs), SUM(Seconds)\n" +
                    "FROM insight.DiskHourly WHERE InstanceId = @instanceId AND [Hour] >= @from AND [Hour] < @to\n" +
                    "GROUP BY Volume ORDER BY Volume;",
                    new { instanceId, from = FloorHour(from), to = to.UtcDateTime }).ConfigureAwait(false);

        // The hourly store keeps no per-file breakdown, so the data and log file counts are always
        // 0 here.
        return rows.Select(r => new DiskActivity(r.Volume, 0, 0, r.Reads, r.Writes, r.BytesRead, r.BytesWritten,
            r.ReadStallMs, r.WriteStallMs, r.Seconds)).ToList();
    }

    /// <summary>
    /// Per-volume throughput and service time over a window, one point per sampling
    /// interval. The throughput is in MiB/s over the interval; the service time is the
    /// volume's stall per operation, reads and writes alike. An interval in which the
    /// volume served no operations has no service-time point.
    /// </summary>
    public async Task<IReadOnlyList<DiskSeries>> GetDiskSeriesAsync(
        int instanceId, DateTimeOffset from, CancellationToken cancellationToken = default)
    {
        await using SqlConnection connection = await this.OpenAsync(cancellationToken).ConfigureAwait(false);
        IEnumerable<(string Volume, DateTime SampledAt, long Ops, long Bytes, long StallMs,
                     int Seconds)> rows = await connection.QueryAsync<(string, DateTime, long, long, long, int)>(
                    "SELECT Volume, SampledAt, SUM(Reads + Writes), SUM(BytesRead + BytesWritten), SUM(ReadStallMs + WriteStallMs), MAX(IntervalSeconds)\n" +
                    "FROM insight.FileIoSamples\n" +
                    "WHERE InstanceId = @instanceId AND SampledAt >= @from AND Volume IS NOT NULL AND IntervalSeconds IS NOT NULL\n" +
                    "GROUP BY Volume, SampledAt ORDER BY Volume, SampledAt;",
                    new { instanceId, from = from.UtcDateTime }).ConfigureAwait(false);

        // Worked example: 524288000 bytes over a 60 s interval is 500 MiB / 60 s, about 8.33
        // MiB/s. A stall of 1200 ms over 400 operations is a 3 ms service time. The Seconds > 0
        // and Ops > 0 filters keep a zero divisor from producing an Infinity or NaN point, so such
        // an interval simply has no point in that series.
        return rows.GroupBy(r => r.Volume).Select(g => new DiskSeries(
            g.Key,
            g.Where(r => r.Seconds > 0).Select(r => new MetricPoint(r.SampledAt, r.Bytes / 1048576.0 / r.Seconds)).ToList(),
            g.Where(r => r.Ops > 0).Select(r => new MetricPoint(r.SampledAt, (double)r.StallMs / r.Ops)).ToList())).ToList();
    }

    /// <summary>
    /// Stores the pass's batch runs, one per database and run key. A run the store already
    /// holds under the same key is skipped.
    /// </summary>
    private static Task<int> SaveAxBatchRunsAsync(SqlConnection connection, int instanceId, AxBatchSnapshot snapshot)
    {
        // Duplicates of one (database, run key) inside the same pass are collapsed here and the
        // first one is kept. The SQL DISTINCT only removes rows that are identical in every
        // column, so two differing runs under one key would both pass NOT EXISTS and be inserted.
        // Times go out as second-precision strings so OPENJSON reads them into datetime2(0).
        var rows = snapshot.Databases.SelectMany(d => d.NewRuns.Select(r => new
        {
            Database = d.Database,
            r.RunKey,
            r.JobKey,
            Caption = r.Caption is { Length: > MaxAxTextLength } caption ? InsightRepository.Truncate(caption, MaxAxTextLength) : r.Caption,
            r.Company,
            StartedAt = InsightRepository.Iso(InsightRepository.Utc(r.StartedUtc)),
            EndedAt = InsightRepository.Iso(InsightRepository.Utc(r.EndedUtc)),
            Status = (byte)r.Status
        }))
            // A key past its column width would fail the whole batch on the truncation error, where
            // losing only that run is the safe miss.
            .Where(r => r.RunKey.Length <= 100 && r.JobKey.Length <= 200 && (r.Company?.Length ?? 0) <= 10)
            .GroupBy(r => (r.Database, r.RunKey))
            .Select(g => g.First())
            .ToList();

        // A pass with no runs skips the round trip and reports 0 rows.
        return rows.Count == 0
            ? Task.FromResult(0)
            : connection.ExecuteAsync(
                "INSERT insight.AxBatchRuns (InstanceId, DatabaseName, RunKey, JobKey, Caption, Company, StartedAt, EndedAt, Status)\n" +
                "SELECT @instanceId, j.DatabaseName, j.RunKey, j.JobKey, j.Caption, j.Company, j.StartedAt, j.EndedAt, j.Status\n" +
                "FROM (SELECT DISTINCT * FROM OPENJSON(@json) WITH (DatabaseName nvarchar(128) '$.Database', RunKey nvarchar(100), JobKey nvarchar(200), Caption nvarchar(200),\n" +
                "                                Company nvarchar(10), StartedAt datetime2(0), EndedAt datetime2(0), Status tinyint)) j\n" +
                "WHERE NOT EXISTS (SELECT 1 FROM insight.AxBatchRuns r WHERE r.InstanceId = @instanceId AND r.DatabaseName = j.DatabaseName AND r.RunKey = j.RunKey);",
                new { instanceId, json = JsonSerializer.Serialize(rows, Json) });
    }

    /// <summary>
    /// Merges one sample's sequence values into the day's row per `(database, kind, key)`, so the
    /// store holds one value per day. The day is the sample's UTC date.
    /// </summary>
    private static Task<int> SaveAxSequenceSamplesAsync(SqlConnection connection, int instanceId, AxSequenceSnapshot snapshot)
    {
        // The sample's UTC date picks the day row, so samples on either side of UTC midnight land
        // in different rows.
        DateTime at = Utc(snapshot.CapturedAt);
        // 'N' marks number-sequence values and 'R' marks RecId values. Both share one table and
        // are told apart by Kind.
        var rows = snapshot.Databases.SelectMany(d => d.NumberSequences.Select(n => (Database: d.Database, Kind: 'N', Key: n.Key, Value: n.Next))
            .Concat(d.RecIds.Select(r => (Database: d.Database, Kind: 'R', Key: r.Key, Value: r.Next))))
            // The store's SequenceKey is nvarchar(100): a longer key would fail the whole batch on the
            // truncation error. Losing the sample that exceeds the store is the safe miss.
            .Where(s => s.Key.Length <= 100)
            .Select(s => new { s.Database, Kind = s.Kind.ToString(), s.Key, s.Value }).ToList();

        // MERGE fails when two source rows match the same target row. DISTINCT removes exact
        // repeats, but it does not remove two different values under one key. A later sample on
        // the same day overwrites both Value and SampledAt, so the day's row always holds the
        // latest value seen that day.
        return rows.Count == 0
            ? Task.FromResult(0)
            : connection.ExecuteAsync(
                "MERGE insight.AxSequenceSamples AS t\n" +
                "USING (SELECT DISTINCT DatabaseName, Kind, SequenceKey, Value FROM OPENJSON(@json)\n" +
                "       WITH (DatabaseName nvarchar(128) '$.Database', Kind char(1), SequenceKey nvarchar(100) '$.Key', Value bigint)) AS s\n" +
                "ON t.InstanceId = @instanceId AND t.DatabaseName = s.DatabaseName AND t.Kind = s.Kind AND t.SequenceKey = s.SequenceKey AND t.[Day] = @day\n" +
                "WHEN MATCHED THEN UPDATE SET Value = s.Value, SampledAt = @at\n" +
                "WHEN NOT MATCHED THEN INSERT (InstanceId, DatabaseName, Kind, SequenceKey, [Day], SampledAt, Value)\n" +
                "    VALUES (@instanceId, s.DatabaseName, s.Kind, s.SequenceKey, @day, @at, s.Value);",
                new { instanceId, at, day = at.Date, json = JsonSerializer.Serialize(rows, Json) });
    }

    /// <summary>An invariant timestamp to the second, as OPENJSON reads it into a datetime2(0) column.</summary>
    private static string Iso(DateTime utc) => utc.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>Cuts a text to at most <paramref name="length"/> characters.</summary>
    private static string Truncate(string value, int length) => value.Length <= length ? value : value[..length];

    /// <summary>Up to <paramref name="top"/> batch-history runs, newest first, narrowed by instance, database, job and a time range.</summary>
    public async Task<IReadOnlyList<StoredAxBatchRun>> GetAxBatchRunsAsync(
        int? instanceId, string? database, string? jobKey, DateTimeOffset from, DateTimeOffset to, int top = 500, CancellationToken cancellationToken = default)
    {
        await using SqlConnection connection = await this.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Null instance, database or job parameters switch their filter off. The range includes
        // both ends and is tested on EndedAt, so a run that started before `from` still shows up
        // if it ended inside the window.
        IEnumerable<AxBatchRunRow> rows = await connection.QueryAsync<AxBatchRunRow>(
                "SELECT TOP (@top) i.Name AS InstanceName, r.DatabaseName, r.JobKey, r.RunKey, r.Caption, r.Company, r.StartedAt, r.EndedAt, r.Status\n" +
                "FROM insight.AxBatchRuns r JOIN insight.Instances i ON i.InstanceId = r.InstanceId\n" +
                "WHERE (@instanceId IS NULL OR r.InstanceId = @instanceId) AND (@database IS NULL OR r.DatabaseName = @database) AND (@jobKey IS NULL OR r.JobKey = @jobKey)\n" +
                "  AND r.EndedAt >= @from AND r.EndedAt <= @to\n" +
                "ORDER BY r.EndedAt DESC;",
                new { instanceId, database, jobKey, from = Utc(from), to = Utc(to), top }).ConfigureAwait(false);
        // Status is stored as a tinyint and cast back to AxBatchStatus. The times are re-marked
        // as UTC.
        return rows.Select(r => new StoredAxBatchRun(
            r.InstanceName, r.DatabaseName, r.JobKey, r.RunKey, r.Caption, r.Company, AsUtc(r.StartedAt), AsUtc(r.EndedAt), (AxBatchStatus)r.Status)).ToList();
    }

    /// <summary>
    /// The stored sequence samples since <paramref name="since"/>, keyed by
    /// <see cref="AxSequenceSnapshot.HistoryKey"/> and ordered by sample time within each key.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, IReadOnlyList<AxSample>>> GetAxSequenceHistoryAsync(
        int instanceId, DateTimeOffset since, CancellationToken cancellationToken = default)
    {
        // The nulls leave database, kind, key and the count cap unfiltered. The start is widened
        // to the whole UTC day of `since`.
        IReadOnlyList<StoredAxSequenceSample> samples =
            await this.GetAxSequenceSamplesAsync(instanceId, null, null, null, since, null, cancellationToken).ConfigureAwait(false);
        // Each key is ordered by sample time here, since the query orders by day and there is one
        // row per day anyway. Ordinal comparison matches how HistoryKey strings are built.
        return samples
            .GroupBy(s => AxSequenceSnapshot.HistoryKey(s.DatabaseName, s.Kind, s.SequenceKey), StringComparer.Ordinal)
            .ToDictionary(
                g => g.Key,
                g => (IReadOnlyList<AxSample>)g.OrderBy(s => s.SampledAt).Select(s => new AxSample(s.SampledAt, s.Value)).ToList(),
                StringComparer.Ordinal);
    }

    /// <summary>
    /// Stored sequence samples from the day of <paramref name="since"/> on, ordered by database,
    /// kind, key and day, optionally narrowed by database, kind and key. <paramref name="top"/>
    /// caps the count when given.
    /// </summary>
    public async Task<IReadOnlyList<StoredAxSequenceSample>> GetAxSequenceSamplesAsync(
        int instanceId, string? database, char? kind, string? key, DateTimeOffset since, int? top = null, CancellationToken cancellationToken = default)
    {
        await using SqlConnection connection = await this.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Without `top`, int.MaxValue stands in, so TOP never cuts rows. `since` is reduced to its
        // UTC date so the first day's row is included even when it was sampled before `since`.
        IEnumerable<AxSampleRow> rows = await connection.QueryAsync<AxSampleRow>(
            new CommandDefinition(
                "SELECT TOP (@top) DatabaseName, Kind, SequenceKey, SampledAt, Value\n" +
                "FROM insight.AxSequenceSamples\n" +
                "WHERE InstanceId = @instanceId AND [Day] >= @since\n" +
                "  AND (@database IS NULL OR DatabaseName = @database) AND (@kind IS NULL OR Kind = @kind) AND (@key IS NULL OR SequenceKey = @key)\n" +
                "ORDER BY DatabaseName, Kind, SequenceKey, [Day];",
                new { instanceId, database, kind = kind?.ToString(), key, since = Utc(since).Date, top = top ?? int.MaxValue },
                cancellationToken: cancellationToken)).ConfigureAwait(false);
        // Kind comes back as char(1), and its first character restores the 'N' or 'R' flag.
        return rows.Select(r => new StoredAxSequenceSample(r.DatabaseName, r.Kind[0], r.SequenceKey, AsUtc(r.SampledAt), r.Value)).ToList();
    }

    /// <summary>
    /// Up to `top` blocking events, newest first, in which a session of one of `databases` was
    /// blocked or blocking.
    /// </summary>
    /// <remarks>
    /// The event is matched against the `DatabaseName` of every session captured in it.
    /// </remarks>
    public async Task<IReadOnlyList<StoredBlocking>> GetBlockingInDatabasesAsync(
        int instanceId, IReadOnlyCollection<string> databases, DateTimeOffset from, int top, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(databases);
        // An empty database list can match no event, so the method returns without opening a
        // connection.
        if (databases.Count == 0)
        {
            return [];
        }

        await using SqlConnection connection = await this.OpenAsync(cancellationToken).ConfigureAwait(false);
        // The database filter runs inside SQL Server over each event's stored session JSON. An
        // event matches if any captured session, blocked or blocking, is in one of the listed
        // databases.
        IEnumerable<(DateTime SampledAt, int HeadSessionId, int BlockedCount, long MaxWaitMs, string SessionsJson)> rows =
            await connection.QueryAsync<(DateTime, int, int, long, string)>(
                new CommandDefinition(
                    "SELECT TOP (@top) b.SampledAt, b.HeadSessionId, b.BlockedCount, b.MaxWaitMs, b.SessionsJson\n" +
                    "FROM insight.BlockingEvents b\n" +
                    "WHERE b.InstanceId = @instanceId AND b.SampledAt >= @from\n" +
                    "  AND EXISTS (SELECT 1 FROM OPENJSON(b.SessionsJson) WITH (DatabaseName nvarchar(128) '$.DatabaseName') s\n" +
                    "              WHERE s.DatabaseName IN (SELECT [value] FROM OPENJSON(@databases)))\n" +
                    "ORDER BY b.SampledAt DESC;",
                    new { instanceId, from = from.UtcDateTime, top, databases = JsonSerializer.Serialize(databases, Json) },
                    cancellationToken: cancellationToken)).ConfigureAwait(false);
        // A SessionsJson that deserializes to null yields an empty session list rather than a
        // null.
        return rows.Select(r => new StoredBlocking(r.SampledAt, r.HeadSessionId, r.BlockedCount, r.MaxWaitMs,
            JsonSerializer.Deserialize<List<SessionInfo>>(r.SessionsJson, Json) ?? [])).ToList();
    }

    /// <summary>
    /// Marks a DateTime read back from the store as UTC: `DateTime.Kind` is not stored, and the
    /// columns hold UTC by construction.
    /// </summary>
    private static DateTime AsUtc(DateTime value) => DateTime.SpecifyKind(value, DateTimeKind.Utc);

    /// <summary>
    /// Stores the snapshot's error-log groups, one row per group. A pass with none stores nothing.
    /// </summary>
    private static async Task SaveErrorLogAsync(SqlConnection connection, int instanceId, ErrorLogSnapshot snapshot)
    {
        // An empty group list skips the insert and its round trip.
        if (snapshot.Groups.Count == 0)
        {
            return;
        }

        // Each row is stamped with the pass's capture time and source. FirstAt and LastAt go as
        // second-precision strings for datetime2(0), and Sample is cut to 500 characters to fit
        // its nvarchar(500) column.
        await connection.ExecuteAsync(
            "INSERT insight.ErrorLogEvents (InstanceId, CollectedAt, Category, Error, Severity, [Count], FirstAt, LastAt, Sample, Source)\n" +
            "SELECT @instanceId, @at, Category, Error, Severity, [Count], FirstAt, LastAt, Sample, @source\n" +
            "FROM OPENJSON(@json) WITH (Category varchar(32), Error int, Severity int, [Count] int, FirstAt datetime2(0), LastAt datetime2(0), Sample nvarchar(500));",
            new
            {
                instanceId,
                at = Utc(snapshot.CapturedAt),
                source = snapshot.Source.ToString(),
                json = JsonSerializer.Serialize(snapshot.Groups.Select(g => new
                {
                    Category = g.Category.ToString(),
                    g.Error,
                    g.Severity,
                    g.Count,
                    FirstAt = Iso(Utc(g.FirstAt)),
                    LastAt = Iso(Utc(g.LastAt)),
                    Sample = g.Sample is { Length: > 500 } s ? s[..500] : g.Sample
                }), Json)
            }).ConfigureAwait(false);
    }
}
