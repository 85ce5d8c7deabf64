namespace OblaLin.Core.Data;

/// <summary>An index the optimizer asked for (sys.dm_db_missing_index_*).</summary>
public sealed record MissingIndex
{
    public required string Table { get; init; }
    public string? EqualityColumns { get; init; }
    public string? InequalityColumns { get; init; }
    public string? IncludedColumns { get; init; }
    public long Seeks { get; init; }
    public long Scans { get; init; }
    public double AverageTotalUserCost { get; init; }

    /// <summary>Percent of the query cost the index would save.</summary>
    public double AverageUserImpact { get; init; }

    public DateTime? LastUserSeek { get; init; }

    /// <summary>Cost × impact × uses: how much the index would save in all.</summary>
    public double ImprovementMeasure => AverageTotalUserCost * AverageUserImpact * (Seeks + Scans);
}
