namespace OblaLin.Core.Data;

/// <summary>One statistics object with the modifications made since it was last updated.</summary>
public sealed record StatisticInfo
{
    public required string Schema { get; init; }
    public required string Table { get; init; }
    public required string Name { get; init; }

    /// <summary>Null when the statistics have never been updated.</summary>
    public DateTime? LastUpdated { get; init; }

    public long Rows { get; init; }
    public long Modifications { get; init; }
}
