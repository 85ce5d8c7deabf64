namespace OblaLin.Core.Data;

/// <summary>
/// The analyzed statements from one plan capture.
/// </summary>
public sealed record PlanAnalysisSnapshot
{
    public required DateTimeOffset CapturedAt { get; init; }
    /// <summary>
    /// Holds the statements from a single capture taken at CapturedAt.
    /// </summary>
    public required IReadOnlyList<AnalyzedStatement> Statements { get; init; }
}
