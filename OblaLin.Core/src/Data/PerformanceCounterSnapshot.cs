namespace OblaLin.Core.Data;

/// <summary>
/// One capture of the server's own <c>sys.dm_os_performance_counters</c> figures.
/// </summary>
/// <remarks>
/// Per-second counters from this DMV are not rates. They are raw cumulative totals, so
/// reading <c>Batch&#160;Requests/sec</c> back as a single number gives the total since the
/// instance started. <see cref="PerformanceCounterRates.Compute"/> takes the difference
/// between two snapshots to recover the real rate.
///
/// Every counter is nullable. A missing counter is left empty rather than discarding the
/// figures that did come back.
/// </remarks>
public sealed record PerformanceCounterSnapshot
{
    public required DateTimeOffset CapturedAt { get; init; }
    public required DateTime SqlServerStartTime { get; init; }
    public long? MemoryGrantsPending { get; init; }
    public long? MemoryGrantsOutstanding { get; init; }
    public long? PageLifeExpectancySeconds { get; init; }
    public long? UserConnections { get; init; }
    public long? ProcessesBlocked { get; init; }
    public long? BatchRequests { get; init; }
    public long? SqlCompilations { get; init; }
    public long? SqlRecompilations { get; init; }
}

/// <summary>
/// Rates computed from the difference between two counter snapshots.
/// </summary>
/// <remarks>
/// A rate is undefined rather than zero once the instance has restarted. The counters reset
/// to zero along with it, and a negative delta is not evidence of idle traffic. A pair taken
/// across a restart therefore yields no rates at all.
/// </remarks>
public sealed record PerformanceCounterRates
{
    public required DateTimeOffset From { get; init; }
    public required DateTimeOffset To { get; init; }

    /// <summary>
    /// Batch requests per second across the whole server.
    /// </summary>
    public double? BatchRequestsPerSecond { get; init; }

    public double? CompilationsPerSecond { get; init; }
    public double? RecompilationsPerSecond { get; init; }

    public static PerformanceCounterRates? Compute(
        PerformanceCounterSnapshot? previous, PerformanceCounterSnapshot current)
    {
        // A missing previous snapshot is an expected case and returns null, but the current
        // snapshot is always required.
        ArgumentNullException.ThrowIfNull(current);

        // Rates are withheld when there is no earlier capture, when the start time differs because
        // the instance restarted, or when time did not move forward. Requiring a later capture
        // also keeps the divisor below strictly positive.
        if (previous is null || previous.SqlServerStartTime != current.SqlServerStartTime ||
            current.CapturedAt <= previous.CapturedAt)
        {
            return null;
        }

        // Example: 1,000 more batches over 20 seconds gives 50 per second.
        double seconds = (current.CapturedAt - previous.CapturedAt).TotalSeconds;

        return new PerformanceCounterRates
        {
            From = previous.CapturedAt,
            To = current.CapturedAt,
            BatchRequestsPerSecond = Rate(previous.BatchRequests, current.BatchRequests, seconds),
            CompilationsPerSecond = Rate(previous.SqlCompilations, current.SqlCompilations, seconds),
            RecompilationsPerSecond = Rate(previous.SqlRecompilations, current.SqlRecompilations, seconds),
        };
    }

    private static double? Rate(long? before, long? after, double seconds)
    {
        // A counter that went backwards, or was missing from either capture, yields no rate for
        // that counter only. The other rates are still reported.
        if (before is null || after is null || after < before)
        {
            return null;
        }

        // The subtraction is done in long and the result is converted to double for the division,
        // so fractional rates are kept.
        return (after.Value - before.Value) / seconds;
    }
}
