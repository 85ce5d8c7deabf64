namespace OblaLin.Core.Data;

/// <summary>
/// Query Store state for a single user database.
/// </summary>
public sealed record QueryStoreDatabase
{
    /// <summary>Database name.</summary>
    public required string Name { get; init; }

    /// <summary>
    /// Query-plan pairs, collapsed to one row per <c>(query_id, plan_id)</c>
    /// so forcing targets a specific plan and no identical query text is
    /// duplicated.
    /// </summary>
    public required IReadOnlyList<QueryPlanStats> Plans { get; init; }

    /// <summary>Plans whose recent forcing attempts failed.</summary>
    public IReadOnlyList<FailedForcedPlan> FailedForcedPlans { get; init; } = [];

    /// <summary>
    /// Why this database could not be analysed, or <see langword="null" />
    /// if it was analysed successfully.
    /// </summary>
    public string? Error { get; init; }
}
