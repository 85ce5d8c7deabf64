namespace OblaLin.Core.Data;

/// <summary>
/// Per-query load between two sampling intervals inside a single sql server session.
/// The cumulative counters of sys.dm_exec_query_stats say nothing about whether query
/// X is crushing the server right now - the difference between two snapshots taken a
/// few seconds apart answers that.
/// </summary>
public sealed record QueryStatsDelta
{
    private readonly DateTimeOffset _from;
    private readonly DateTimeOffset _to;
    private readonly IReadOnlyList<QueryStatDelta> _queries = default!;

    public required DateTimeOffset From { get => _from; init => _from = value; }
    public required DateTimeOffset To { get => _to; init => _to = value; }
    public required IReadOnlyList<QueryStatDelta> Queries { get => _queries; init => _queries = value; }

    /// <summary>
    /// Null for the first read, after a server restart, and when the current snapshot
    /// is not newer than the previous one: the difference either equals the cumulative
    /// values (not a per-interval load) or goes negative, and a bogus breakdown would
    /// tell the user the wrong thing.
    /// </summary>
    public static QueryStatsDelta? Compute(QueryStatsSnapshot? previous, QueryStatsSnapshot current)
    {
        ArgumentNullException.ThrowIfNull(current);

        // Comparing capture times rather than server times also rejects a snapshot replayed or
        // taken out of order.
        if (previous == null ||
            previous.SqlServerStartTime != current.SqlServerStartTime ||
            current.CapturedAt <= previous.CapturedAt)
        {
            return null;
        }

        // ToDictionary throws on a duplicate key, so a previous snapshot must never hold the same
        // key twice; Remember keeps keys unique as long as the current read itself has no
        // duplicates.
        var before = previous.Queries.ToDictionary(q => q.Key, StringComparer.Ordinal);
        var changed = new List<QueryStatDelta>();
        foreach (var now in current.Queries)
        {
            // A query already held by the previous snapshot that has not run since
            // then added no load in this interval.
            if (now.LastExecutionAt < previous.ServerTime && before.ContainsKey(now.Key))
            {
                continue;
            }

            // On a key intersection the past is subtracted from the present: doing it
            // the other way round inverts which queries the list ranks as busiest.
            var diff = before.TryGetValue(now.Key, out var then) && then.CreatedAt == now.CreatedAt &&
                        !WentBackwards(then, now)
                ? Difference(now, then)
                : now.CreatedAt >= previous.ServerTime ? Difference(now, null) : null;

            // Queries that neither ran nor used CPU in the interval are dropped so the list holds
            // only active load.
            if (diff is { Executions: > 0 } or { WorkerTimeUs: > 0 })
            {
                changed.Add(diff);
            }
        }

        return new QueryStatsDelta
        {
            From = previous.CapturedAt,
            To = current.CapturedAt,
            Queries = changed
                .OrderByDescending(q => q.WorkerTimeUs)
                .ThenByDescending(q => q.ElapsedTimeUs)
                .ToList()
        };
    }

    /// <summary>
    /// The snapshot every delta is based on: queries missing from the current read are
    /// carried over from the previous one as long as the server has not restarted, most
    /// recently run first. Capped at 2000 entries, otherwise each poll that returns a
    /// disjoint set of queries would let the list grow without bound.
    /// </summary>
    public static IReadOnlyList<QueryStat> Remember(QueryStatsSnapshot? previous,
                                                    IReadOnlyList<QueryStat> current,
                                                    DateTime sqlServerStartTime)
    {
        ArgumentNullException.ThrowIfNull(current);

        // Ordinal comparison here matches the dictionary in Compute, so both agree on which keys
        // are the same query.
        var keys = current.Select(q => q.Key).ToHashSet(StringComparer.Ordinal);
        var forgotten = previous != null && previous.SqlServerStartTime == sqlServerStartTime
            ? previous.Queries.Where(q => !keys.Contains(q.Key))
            : [];

        // Current entries come first so the 2000 cap drops the oldest carried-over queries, never
        // a query from this read.
        return current.Concat(forgotten.OrderByDescending(q => q.LastExecutionAt)).Take(QueryStatsSnapshot.MaxRemembered).ToList();
    }

    /// <summary>
    /// Guard against a query whose identity (key) lived across a plan-cache flush: its
    /// cumulative values start from zero on recompilation, and plain subtraction would
    /// show a negative delta on a load that is actually positive.
    /// </summary>
    private static bool WentBackwards(QueryStat then, QueryStat now) =>
        now.Executions < then.Executions ||
        now.WorkerTimeUs < then.WorkerTimeUs ||
        now.ElapsedTimeUs < then.ElapsedTimeUs ||
        now.LogicalReads < then.LogicalReads ||
        now.PhysicalReads < then.PhysicalReads ||
        now.LogicalWrites < then.LogicalWrites;

    /// <summary>
    /// Passing null for then yields the cumulative values unchanged, used for plans compiled inside
    /// the interval.
    /// </summary>
    private static QueryStatDelta Difference(QueryStat now, QueryStat? then) => new()
    {
        Key = now.Key,
        DatabaseName = now.DatabaseName,
        Text = now.Text,
        Executions = now.Executions - (then?.Executions ?? 0),
        WorkerTimeUs = now.WorkerTimeUs - (then?.WorkerTimeUs ?? 0),
        ElapsedTimeUs = now.ElapsedTimeUs - (then?.ElapsedTimeUs ?? 0),
        LogicalReads = now.LogicalReads - (then?.LogicalReads ?? 0),
        PhysicalReads = now.PhysicalReads - (then?.PhysicalReads ?? 0),
        LogicalWrites = now.LogicalWrites - (then?.LogicalWrites ?? 0)
    };
}

/// <summary>
/// Load generated by a single query between two snapshots.
/// </summary>
public sealed record QueryStatDelta
{
    private readonly string _key = default!;
    private readonly string _databaseName = default!;
    private readonly string _text = default!;
    private readonly long _executions;
    private readonly long _workerTimeUs;
    private readonly long _elapsedTimeUs;
    private readonly long _logicalReads;
    private readonly long _physicalReads;
    private readonly long _logicalWrites;

    public required string Key { get => _key; init => _key = value; }
    public string DatabaseName { get => _databaseName; init => _databaseName = value; }
    public string Text { get => _text; init => _text = value; }
    public required long Executions { get => _executions; init => _executions = value; }
    public required long WorkerTimeUs { get => _workerTimeUs; init => _workerTimeUs = value; }
    public required long ElapsedTimeUs { get => _elapsedTimeUs; init => _elapsedTimeUs = value; }
    public required long LogicalReads { get => _logicalReads; init => _logicalReads = value; }
    public required long PhysicalReads { get => _physicalReads; init => _physicalReads = value; }
    public required long LogicalWrites { get => _logicalWrites; init => _logicalWrites = value; }
}
