using System.Linq;

namespace OblaLin.Core.DynamicsAx;

/// <summary>
/// Run-finish history per batch job, keyed by database and job.
/// Each job keeps the trailing <see cref="RunsKept"/> finish events.
/// </summary>
/// <remarks>
/// A finished run is recorded at most once per job: adding a run whose
/// run key is already present is ignored.
/// </remarks>
public sealed class AxBatchHistory
{
    /// <summary>Finish events retained per job.</summary>
    public const int RunsKept = 20;

    private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<AxBatchRun>> _runs=
    new (System.StringComparer.OrdinalIgnoreCase);

    /// <summary>Scope-qualified job key, unique across databases.</summary>
    public static string Key(string database, string jobKey)
    {
        // The unit separator keeps database and job apart, so ("a", "bc") and ("ab", "c") give
        // different keys as long as neither part contains it.
        return database + "\u001F" + jobKey;
    }

    /// <summary>Scope-qualified run key, unique across databases.</summary>
    public static string ScopedRunKey(string database, string runKey)
    {
        return database + "\u001F" + runKey;
    }

    /// <summary>Scope-qualified run keys of every recorded run.</summary>
    public System.Collections.Generic.IEnumerable<string> ScopedRunKeys()
    {
        // Recovers the database as the text before the first separator, so a database name
        // containing the separator would be cut short.
        return _runs.SelectMany(kv =>
            kv.Value.Select(r =>
                ScopedRunKey(kv.Key[..kv.Key.IndexOf('\u001F', System.StringComparison.Ordinal)],
                    r.RunKey)));
    }

    /// <summary>
    /// Records a finish event for the job of <paramref name="run"/> in
    /// <paramref name="database"/>. Re-recording the same run is a no-op.
    /// </summary>
    public void Add(string database, AxBatchRun run)
    {
        System.ArgumentNullException.ThrowIfNull(run);
        string key = Key(database, run.JobKey);
        if (!_runs.TryGetValue(key, out System.Collections.Generic.List<AxBatchRun>? list))
        {
            _runs[key] = list = new System.Collections.Generic.List<AxBatchRun>();
        }

        // Duplicates are detected by run key within this job only; the same run key under another
        // job is kept.
        if (list.Any(r => r.RunKey == run.RunKey))
        {
            return;
        }

        list.Add(run);
        // Sorting by end time makes the trim below drop the oldest runs, even when runs arrive out
        // of order.
        list.Sort((a, b) => a.EndedUtc.CompareTo(b.EndedUtc));
        if (list.Count > RunsKept)
        {
            // With 21 runs this removes one, leaving the latest 20.
            list.RemoveRange(0, list.Count - RunsKept);
        }
    }

    /// <summary>Finish events recorded for a job, oldest first.</summary>
    public System.Collections.Generic.IReadOnlyList<AxBatchRun> Runs(string database, string jobKey)
    {
        // On a miss a fresh empty list is returned and nothing is added to the history.
        return _runs.TryGetValue(Key(database, jobKey), out System.Collections.Generic.List<AxBatchRun>? list)
            ? list
            : new System.Collections.Generic.List<AxBatchRun>();
    }

    /// <summary>Number of jobs with recorded history.</summary>
    public int Count
    {
        get
        {
            return _runs.Count;
        }
    }

    /// <summary>Deep copy, safe to mutate without touching this instance.</summary>
    public AxBatchHistory Clone()
    {
        AxBatchHistory copy = new AxBatchHistory();
        foreach ((string key, System.Collections.Generic.List<AxBatchRun> list) in _runs)
        {
            // Lists are copied but the runs themselves are shared with the source.
            copy._runs[key] = new System.Collections.Generic.List<AxBatchRun>(list);
        }

        return copy;
    }

    /// <summary>
    /// Median / 90th-percentile duration across finished runs, or
    /// <c>(null, null)</c> when the sample is empty.
    /// </summary>
    public static (double? MedianSeconds, double? P90Seconds) Statistics(
        System.Collections.Generic.IEnumerable<AxBatchRun> runs)
    {
        System.Collections.Generic.List<double> sorted = runs
            .Where(r => r.Status == AxBatchStatus.Finished)
            .Select(r => r.Duration.TotalSeconds)
            .Where(s => s >= 0)
            .Order()
            .ToList();
        if (sorted.Count == 0)
        {
            return (null, null);
        }

        return (Percentile(sorted, 0.5), Percentile(sorted, 0.9));
    }

    /// <summary>Linear-interpolation percentile over an ascending list.</summary>
    private static double Percentile(System.Collections.Generic.List<double> sorted, double p)
    {
        // Example: 5 runs at p 0.9 give rank 3.6, so the result is sorted[3] plus 0.6 of the gap
        // to sorted[4].
        double rank = p * (sorted.Count - 1);
        int lo = (int)System.Math.Floor(rank);
        // Clamping keeps a single-run sample, or p of 1, inside the list.
        int hi = System.Math.Min(lo + 1, sorted.Count - 1);
        return sorted[lo] + ((sorted[hi] - sorted[lo]) * (rank - lo));
    }
}
