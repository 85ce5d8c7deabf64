namespace OblaLin.Core.Data;

/// <summary>Per-database scan result.</summary>
public sealed record IndexDatabase
{
    /// <summary>Database name.</summary>
    public required string Name { get; init; }

    /// <summary>Indexes discovered in this database.</summary>
    public IReadOnlyList<IndexInfo> Indexes { get; init; } = Array.Empty<IndexInfo>();

    /// <summary>Missing-index hints.</summary>
    public IReadOnlyList<MissingIndex> MissingIndexes { get; init; } = Array.Empty<MissingIndex>();

    /// <summary>Statistics found in this database.</summary>
    public IReadOnlyList<StatisticInfo> Statistics { get; init; } = Array.Empty<StatisticInfo>();

    /// <summary>Error message when the per-database scan failed; otherwise null.</summary>
    public string? Error { get; init; }
}
