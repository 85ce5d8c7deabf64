/*
 * Builds a snapshot of Dynamics AX batch jobs for every database the detector reports, carrying
 * state forward from the previous snapshot. CollectAsync starts from a clone of the previous run
 * history and, if it is under the size limit, the previous set of run keys. It then calls
 * CollectDatabaseAsync for one database after another, and all of them share the same history,
 * first-seen map and key set. For each database the job table is read first; a transient failure
 * within the hold window keeps the last reading. Otherwise history rows past the stored watermark
 * become new runs, and those runs are added to the history before the jobs are interpreted again
 * for display.
 */
using System.Globalization;
using OblaLin.Core.DynamicsAx;
using OblaLin.Core.Instances;

namespace OblaLin.Collectors.DynamicsAx;

/// <summary>
/// Dynamics AX batch jobs: the current jobs of each AX database, and the runs recorded in BATCHJOBHISTORY.
/// </summary>
public sealed class AxBatchCollector : Collector<AxBatchSnapshot>
{
    private readonly AxDatabaseDetector _axDetector;

    /// <summary>Run keys remembered across captures; a set that has reached this size is started afresh.</summary>
    private const int RecentRunKeysKept = 20000;

    /// <summary>Jobs shown per database: executing, error and waiting jobs first, newest first within each.</summary>
    private const int JobsShown = 500;

    private const string LockDeferralNote =
        "Ikke målt denne gang: AX-tabellen var låst i mere end 2 sekunder, og OblaLin venter ikke på AX' låse. Prøves igen ved næste indsamling.";

    /// <summary>
    /// Passed through into every snapshot; its LocalTimeZone is used to resolve local batch times.
    /// </summary>
    private readonly AxThresholds _thresholds;

    public AxBatchCollector(AxDatabaseDetector detector, AxThresholds? thresholds = null)
    {
        _axDetector = detector;
        // A null argument falls back to a default-constructed AxThresholds.
        _thresholds = thresholds ?? new AxThresholds();
    }

    public override string Name => "dynamics-ax-batch";

    public override TimeSpan DefaultInterval => TimeSpan.FromMinutes(5);

    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.SelfManagedInfrastructure];

    protected override async Task<AxBatchSnapshot> CollectAsync(CollectorContext context, AxBatchSnapshot? previous)
    {
        var axDatabases = await _axDetector.GetAsync(context).ConfigureAwait(false);
        // Starts from a clone of the previous history, or from an empty history on the first
        // capture.
        var history = previous?.History.Clone() ?? new AxBatchHistory();

        // Rebuilt on every capture, so only jobs found executing now, or held in an unchanged
        // reading, keep a first-seen time.
        var firstSeen = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        // With 19,999 prior keys the set is copied and keeps growing; with 20,000 or more, or with
        // no previous snapshot, an empty set starts, and keys seen before that reset count as new
        // again.
        var recentKeys = previous?.RecentRunKeys is { Count: < RecentRunKeysKept } prior
            ? new HashSet<string>(prior)
            : [];
        var databases = new List<AxBatchDatabase>();
        // Databases are awaited one at a time, and the Dictionary and HashSet shared across these
        // calls are not thread-safe types.
        foreach (var axDatabase in axDatabases.Databases)
        {
            databases.Add(await CollectDatabaseAsync(
                context, axDatabase, previous, history, firstSeen, recentKeys, _thresholds.LocalTimeZone)
                .ConfigureAwait(false));
        }

        return new AxBatchSnapshot
        {
            CapturedAt = context.Now,
            Thresholds = _thresholds,
            Databases = databases,
            History = history,
            FirstSeenExecuting = firstSeen,
            RecentRunKeys = recentKeys,
        };
    }

    /// <summary>
    /// Produces one of three results: not measurable when no schema adapter fits, a held or failed
    /// reading when the job table cannot be read, or a full reading. It adds to history, firstSeen
    /// and recentKeys as a side effect.
    /// </summary>
    private static async Task<AxBatchDatabase> CollectDatabaseAsync(
        CollectorContext context,
        AxDatabase database,
        AxBatchSnapshot? previous,
        AxBatchHistory history,
        Dictionary<string, DateTime> firstSeen,
        HashSet<string> recentKeys,
        string localTimeZone)
    {
        var name = database.Database;

        // A table that timed out is not "nothing is running" and not "0 runs finished": it is one that
        // could not be measured, so the last reading is kept and marked old rather than replaced.
        AxBatchDatabase? previousDatabase = previous?.Databases.FirstOrDefault(d => string.Equals(d.Database, name, StringComparison.OrdinalIgnoreCase));

        // No table is read when the version has no adapter.
        if (AxSchemaAdapter.For(database.Version) is not { } adapter)
        {
            return new AxBatchDatabase
            {
                Database = name,
                Version = database.Version,
                NotMeasurable = "Ikke målbar: AX-versionen kunne ikke bestemmes ud fra skemaet.",
            };
        }

        var queryPlan = adapter.BatchJobs(database);
        var (rows, readFailure) = await AxReader.ReadAsync(context, database, queryPlan, Map)
            .ConfigureAwait(false);
        if (rows is null)
        {
            // A reading is held only for a transient failure, a previous reading that was
            // measurable, and an age of at most 15 minutes. Measured at 10:00, it is held at 10:15
            // but not at 10:20. MeasuredAt survives the `with` copy, so repeated timeouts never
            // extend the hold past 15 minutes from the last real read.
            if (AxReader.IsTransient(readFailure) &&
                previousDatabase is { NotMeasurable: null } &&
                context.Now - (previousDatabase.MeasuredAt ?? previous!.CapturedAt) <= KeptThroughLockTimeouts)
            {
                var heldNotes = new List<string>();
                // The deferral note is removed before it is re-added, so it appears once even
                // after several held captures.
                heldNotes.AddRange(previousDatabase.Notes.Where(
                    n => n != LockDeferralNote));
                heldNotes.Add(LockDeferralNote);
                // Without copying these times, jobs that are still executing would look newly seen
                // at the next successful capture.
                foreach (var heldJob in previousDatabase.Jobs.Where(j => j.Status == AxBatchStatus.Executing))
                {
                    var heldKey = AxBatchHistory.Key(name, "#" + heldJob.RecId.ToString(CultureInfo.InvariantCulture));
                    if (previous!.FirstSeenExecuting.TryGetValue(heldKey, out var heldSeen))
                    {
                        firstSeen[heldKey] = heldSeen;
                    }
                }
                // NewRuns is emptied so runs already reported by the earlier reading are not
                // reported again.
                return previousDatabase with { NewRuns = [], Notes = heldNotes };
            }

            return new AxBatchDatabase
            {
                Database = name,
                Version = database.Version,
                NotMeasurable = readFailure,
            };
        }

        var notes = new List<string>(queryPlan.Notes);
        // Uses the server UTC offset of the first row, and only when the adapter works in local
        // batch times and at least one row exists.
        var (zone, zoneNote) = adapter.LocalBatchTimes && rows.Count > 0
            ? AxLocalTime.Resolve(localTimeZone, rows[0].ServerUtcOffsetMinutes, context.Now.UtcDateTime)
            : (null, null);
        if (zoneNote is not null)
        {
            notes.Add(zoneNote);
        }

        var newRuns = new List<AxBatchRun>();
        long? newWatermark = previousDatabase?.HistoryWatermark;
        var historyPlan = adapter.BatchHistory(database, newWatermark);
        var (historyRows, historyFailure) = await AxReader.ReadAsync(context, database, historyPlan, MapHistory)
            .ConfigureAwait(false);
        if (historyRows is not null)
        {
            foreach (var historyRow in historyRows)
            {
                // The watermark is the highest history RecId seen. With 500 stored and rows 501
                // and 503, it becomes 503, and an empty result leaves it unchanged.
                newWatermark = Math.Max(newWatermark ?? 0, historyRow.RecId);
                var run = adapter.HistoryRun(historyRow);
                // Rows that give no run still advance the watermark, and a run is skipped when its
                // database-scoped key is already in recentKeys.
                if (run is not null && recentKeys.Add(AxBatchHistory.ScopedRunKey(name, run.RunKey)))
                {
                    newRuns.Add(run);
                }
            }
        }
        else if (historyFailure is not null)
        {
            // Without the history, runs are taken from the jobs seen leaving the executing state below.
            notes.Add($"Kørselshistorik fra BATCHJOBHISTORY: {historyFailure} " +
                "OblaLin bruger i stedet de kørsler, den selv ser.");
        }

        var interpreted = new List<(AxBatchJobRow Row, AxBatchJob Job)>();
        foreach (var row in rows)
        {
            var key = AxBatchHistory.Key(name, "#" + row.RecId.ToString(CultureInfo.InvariantCulture));
            // The previous first-seen time, if any, carries forward so that a job's executing time
            // keeps its original start.
            DateTime? firstSeenUtc = previous is not null && previous.FirstSeenExecuting.TryGetValue(key, out var prior)
                ? prior
                : null;

            // In this first pass no first-seen time is given, because only the status and the
            // observed run are used.
            var job = adapter.Interpret(row, history, name, null, zone);

            if (job.Status == AxBatchStatus.Executing)
            {
                // Jobs not seen executing before are stamped with the current time.
                firstSeen[key] = firstSeenUtc ?? context.Now.UtcDateTime;
            }
            else if (historyRows is null)
            {
                // The history could not be read: a job that left the EXECUTING set between captures
                // is counted from this collector's own observation.
                var observedRun = AxSchemaAdapter.ObservedRun(job, firstSeenUtc);
                if (observedRun is not null && recentKeys.Add(AxBatchHistory.ScopedRunKey(name, observedRun.RunKey)))
                {
                    newRuns.Add(observedRun);
                }
            }

            interpreted.Add((row, job));
        }

        // Runs are added only after every row is examined, so the second pass sees this capture's
        // runs.
        foreach (var newRun in newRuns)
        {
            history.Add(name, newRun);
        }

        var now = context.Now.UtcDateTime;
        // In the second pass the updated history and first-seen times are used, which produces the
        // jobs that are displayed.
        var jobs = interpreted
            .Select(p => adapter.Interpret(
                p.Row, history, name,
                firstSeen.TryGetValue(AxBatchHistory.Key(name, "#" + p.Row.RecId.ToString(CultureInfo.InvariantCulture)), out var seen)
                    ? seen
                    : (DateTime?)null,
                zone))
            .Where(j => j.Status is not (AxBatchStatus.Finished or AxBatchStatus.Canceled) ||
                        (j.EndedUtc ?? j.PlannedStartUtc ?? now) >= now - FinishedShown)
            .OrderBy(j => j.Status switch { AxBatchStatus.Executing => 0, AxBatchStatus.Error => 1, AxBatchStatus.Waiting => 2, _ => 3 })
            .ThenByDescending(j => j.RecId)
            .Take(JobsShown)
            .ToList();

        return new AxBatchDatabase
        {
            Database = name,
            Version = database.Version,
            Jobs = jobs,
            NewRuns = newRuns,
            StatusCounts = rows.GroupBy(r => r.Status).ToDictionary(g => g.Key, g => g.Count()),
            Notes = notes,
            HistoryWatermark = newWatermark,
            MeasuredAt = context.Now,
        };
    }

    /// <summary>
    /// This is the longest time after the last real measurement that a reading may be held through
    /// transient read failures.
    /// </summary>
    internal static readonly TimeSpan KeptThroughLockTimeouts = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Finished and cancelled jobs older than this stop being shown as jobs.
    /// </summary>
    private static readonly TimeSpan FinishedShown = TimeSpan.FromDays(7);

    /// <summary>
    /// Columns are read by position, so this order must match the select list of the batch job
    /// query plan.
    /// </summary>
    private static AxBatchJobRow Map(Row r) =>
        new(r.Long(0), r.NullableInt(1), r.NullableString(2), r.NullableString(3), r.NullableString(4),
            r.Int(5), r.NullableDateTime(6), r.NullableInt(7), r.NullableDateTime(8), r.NullableInt(9),
            r.NullableDateTime(10), r.NullableInt(11), r.Int(12));

    /// <summary>
    /// Columns are read by position, so this order must match the select list of the history query
    /// plan.
    /// </summary>
    private static AxBatchHistoryRow MapHistory(Row r) =>
        new(r.Long(0), r.NullableLong(1), r.NullableString(2), r.NullableString(3), r.Int(4),
            r.NullableDateTime(5), r.NullableDateTime(6), r.Int(7));
}
