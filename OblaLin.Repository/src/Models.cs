/*
 * Immutable records carry repository results: per-query execution and I/O totals, wait totals
 * summed over hours, and detected configuration changes with their old and new values.
 */
namespace OblaLin.Repository;

public sealed record TopQuery
{
    /// <summary>
    /// Required, so every initializer must set QueryKey, while the other members may stay at their
    /// defaults.
    /// </summary>
    public required string QueryKey { get; init; }
    public string DatabaseName { get; init; }
    public string Text { get; init; }
    public long Executions { get; init; }
    public long WorkerTimeUs { get; init; }
    public long ElapsedTimeUs { get; init; }
    public long LogicalReads { get; init; }
    public long PhysicalReads { get; init; }
    public long LogicalWrites { get; init; }
}

public sealed record HourlyWaitTotal(string WaitType, long WaitTimeMs, long WaitingTasks, int Hours);

public sealed record StoredConfigurationChange(
    long ChangeId,
    int InstanceId,
    string InstanceName,
    DateTime DetectedAt,
    string Area,
    string Name,
    string OldValue,
    string NewValue);
