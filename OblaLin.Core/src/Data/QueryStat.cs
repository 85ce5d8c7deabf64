namespace OblaLin.Core.Data;

/// <summary>
/// Lifetime statistics of a single cached query plan. sys.dm_exec_query_stats
/// accumulates these from the moment the plan is compiled and they disappear
/// with the plan when memory pressure pushes it out of cache.
/// </summary>
public sealed record QueryStat
{
    /// <summary>
    /// Truncation bound avoids shipping the full text on every query.
    /// </summary>
    public const int MaxTextLength = 4000;

    /// <summary>
    /// The default! initializers only silence nullable warnings; the required modifier on Key is
    /// what forces callers to set it.
    /// </summary>
    private readonly string _key = default!;
    private readonly string _databaseName = default!;
    private readonly string _text = default!;
    private readonly long _executions;
    private readonly long _workerTimeUs;
    private readonly long _elapsedTimeUs;
    private readonly long _logicalReads;
    private readonly long _physicalReads;
    private readonly long _logicalWrites;
    private readonly DateTime _createdAt;
    private readonly DateTime _lastExecutionAt;

    /// <summary>
    /// Deltas match entries across snapshots by this key with ordinal comparison, so two keys
    /// differing only in case count as different queries.
    /// </summary>
    public required string Key { get => _key; init => _key = value; }

    /// <summary>
    /// Not required, so a record built without it leaves this value null despite the non-nullable
    /// type.
    /// </summary>
    public string DatabaseName { get => _databaseName; init => _databaseName = value; }
    public string Text { get => _text; init => _text = value; }

    /// <summary>
    /// Since plan compilation.
    /// </summary>
    public required long Executions { get => _executions; init => _executions = value; }

    /// <summary>
    /// Worker time counts CPU only; elapsed time also includes waiting, so elapsed is normally at
    /// least as large as worker time.
    /// </summary>
    public required long WorkerTimeUs { get => _workerTimeUs; init => _workerTimeUs = value; }
    public required long ElapsedTimeUs { get => _elapsedTimeUs; init => _elapsedTimeUs = value; }
    public required long LogicalReads { get => _logicalReads; init => _logicalReads = value; }
    public required long PhysicalReads { get => _physicalReads; init => _physicalReads = value; }
    public required long LogicalWrites { get => _logicalWrites; init => _logicalWrites = value; }

    /// <summary>
    /// Both timestamps come from the server, so the span between them is independent of the client
    /// clock.
    /// </summary>
    public required DateTime CreatedAt { get => _createdAt; init => _createdAt = value; }
    public required DateTime LastExecutionAt { get => _lastExecutionAt; init => _lastExecutionAt = value; }

    /// <summary>
    /// Worker time of the query as a share of the time between plan compilation and
    /// its last execution. Not available when less than a minute lies between the two:
    /// the percentage computed from such a short span looks artificially high.
    /// </summary>
    public double? ActivityPercent =>
        LastExecutionAt - CreatedAt is var span && span.TotalSeconds >= MinimumPlanAgeSeconds
            ? 100.0 * WorkerTimeUs / span.TotalMicroseconds
            : null;

    /// <summary>
    /// A plan compiled 30 seconds before its last run yields null; at exactly 60 seconds the
    /// percentage is computed. Example: 6,000,000 µs worker time over a 120 s span gives 100 * 6e6
    /// / 1.2e8 = 5%.
    /// </summary>
    private const long MinimumPlanAgeSeconds = 60;
}
