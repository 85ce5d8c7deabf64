namespace OblaLin.Core.Data;

/// <summary>
/// Query Store statistics for one query-plan pair.
/// </summary>
public sealed record QueryPlanStats
{
    /// <summary>Query identifier.</summary>
    public required long QueryId { get; init; }

    /// <summary>Execution-plan identifier. Together with <see cref="QueryId"/>
    /// this identifies the exact plan <c>sp_query_store_force_plan</c> acts on.</summary>
    public required long PlanId { get; init; }

    /// <summary>
    /// True if the plan is recent.
    /// </summary>
    public required bool IsRecent { get; init; }

    /// <summary>Total executions during the selected period.</summary>
    public required long Executions { get; init; }

    /// <summary>Total duration in microseconds during the selected period.</summary>
    public required double TotalDurationUs { get; init; }

    /// <summary>Total CPU time in microseconds during the selected period.</summary>
    public required double TotalCpuUs { get; init; }

    /// <summary>Total logical IO during the selected period.</summary>
    public required double TotalLogicalReads { get; init; }

    /// <summary>Largest per-interval duration standard deviation.</summary>
    public required double MaxStdevDurationUs { get; init; }

    /// <summary>Maximum duration recorded by Query Store.</summary>
    public required double MaxDurationUs { get; init; }

    /// <summary>Minimum duration recorded by Query Store.</summary>
    public required double MinDurationUs { get; init; }

    /// <summary>Time of the most recent recorded execution.</summary>
    public DateTimeOffset? LastExecution { get; init; }

    /// <summary>True if the plan is currently forced by Query Store.</summary>
    public bool IsForced { get; init; }

    /// <summary>SQL text of the query.</summary>
    public string? QueryText { get; init; }

    /// <summary>Schema-qualified object name, if the query belongs to one.</summary>
    public string? ObjectName { get; init; }

    /// <summary>Average duration in microseconds.</summary>
    public double AverageDurationUs => Executions == 0 ? 0 : TotalDurationUs / Executions;
    /// <summary>Average CPU time in microseconds.</summary>
    public double AverageCpuUs => Executions == 0 ? 0 : TotalCpuUs / Executions;
    /// <summary>Average logical IO.</summary>
    public double AverageLogicalReads => Executions == 0 ? 0 : TotalLogicalReads / Executions;
}

/// <summary>
/// Most recent forcing failure for a query.
/// </summary>
public sealed record FailedForcedPlan(
    long QueryId,
    long PlanId,
    long FailureCount,
    string? Reason,
    string? QueryText);
