using System.Diagnostics.CodeAnalysis;

namespace OblaLin.Core.Data;

/// <summary>
/// Totals are cumulative across all executions of the statement identified by QueryHash.
/// </summary>
public sealed record AnalyzedStatement
{
    public required string QueryHash { get; init; }
    public string DatabaseName { get; init; } = string.Empty;
    public string StatementText { get; init; } = string.Empty;
    public required long Executions { get; init; }
    public required long TotalWorkerTimeUs { get; init; }
    public required long TotalElapsedTimeUs { get; init; }
    public required long TotalLogicalReads { get; init; }
    /// <summary>
    /// Null means the figure was not available, which is distinct from a measured zero.
    /// </summary>
    public long? TotalSpills { get; init; }
    public long? TotalGrantKb { get; init; }
    public long? TotalUsedGrantKb { get; init; }
    public DateTime? LastExecution { get; init; }
    /// <summary>
    /// Defaults to an empty warnings set; check NotAnalyzed before treating empty lists as a clean
    /// plan.
    /// </summary>
    public PlanWarnings Warnings { get; init; } = new();

    /// <summary>
    /// Zero executions yields 0 rather than a division by zero; for example, 1,500,000 µs of worker
    /// time over 300 executions averages 5,000 µs.
    /// </summary>
    public double AverageWorkerTimeUs => Executions != 0
        ? (double)TotalWorkerTimeUs / Executions
        : 0;
}

public sealed record PlanWarnings
{
    public IReadOnlyList<string> SeekPreventingConversions { get; init; } = [];
    public bool NoJoinPredicate { get; init; }
    public IReadOnlyList<string> ScalarUdfs { get; init; } = [];
    public IReadOnlyList<string> ColumnsWithNoStatistics { get; init; } = [];

    /// <summary>True when the statement's plan XML could not be retrieved or parsed. The warning fields hold no data and should not be read as "zero warnings".</summary>
    public bool NotAnalyzed { get; init; }
}
