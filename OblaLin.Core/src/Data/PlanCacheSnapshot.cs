namespace OblaLin.Core.Data;

/// <summary>
/// Composition of the plan cache from <c>sys.dm_exec_cached_plans</c>.
/// </summary>
public sealed record PlanCacheSnapshot
{
    public required DateTimeOffset CapturedAt { get; init; }
    public required long TotalPlans { get; init; }
    public required double TotalMb { get; init; }
    /// <summary>
    /// Single-use ad hoc plans are a subset of TotalPlans, and the same holds for SingleUseAdhocMb
    /// within TotalMb.
    /// </summary>
    public required long SingleUseAdhocPlans { get; init; }
    public required double SingleUseAdhocMb { get; init; }
}
