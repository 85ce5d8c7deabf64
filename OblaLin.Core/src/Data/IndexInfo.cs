namespace OblaLin.Core.Data;

/// <summary>One index (or heap) of a table, with its size and its cumulative usage counters.</summary>
public sealed record IndexInfo
{
    public required string Schema { get; init; }
    public required string Table { get; init; }
    public int IndexId { get; init; }

    /// <summary>Null for a heap.</summary>
    public string? Name { get; init; }

    /// <summary>type_desc: HEAP, CLUSTERED, NONCLUSTERED, ...</summary>
    public required string Type { get; init; }

    public bool IsUnique { get; init; }
    public bool IsPrimaryKey { get; init; }
    public bool IsUniqueConstraint { get; init; }
    public bool IsDisabled { get; init; }
    public string? Filter { get; init; }
    public IReadOnlyList<string> KeyColumns { get; init; } = [];
    public IReadOnlyList<string> IncludedColumns { get; init; } = [];
    public long Rows { get; init; }
    public long UsedPages { get; init; }
    public long UserSeeks { get; init; }
    public long UserScans { get; init; }
    public long UserLookups { get; init; }
    public long UserUpdates { get; init; }
    public long ForwardedFetches { get; init; }

    /// <summary>Reads accumulated by <see cref="IndexUsageTracking"/> across captures and restarts.</summary>
    public long TrackedReads { get; init; }

    /// <summary>Writes accumulated by <see cref="IndexUsageTracking"/> across captures and restarts.</summary>
    public long TrackedWrites { get; init; }

    /// <summary>When tracking of this index began; null until the first capture.</summary>
    public DateTimeOffset? TrackedSince { get; init; }

    /// <summary>Seeks, scans and lookups since the counters were last reset.</summary>
    public long Reads => UserSeeks + UserScans + UserLookups;

    /// <summary>Used pages of 8 KB in megabytes.</summary>
    public double SizeMb => UsedPages * 8 / 1024.0;

    public string QualifiedTable => $"{Schema}.{Table}";

    /// <summary>Identifies the index within its database from one capture to the next.</summary>
    public string Key => $"{Schema}.{Table}.{IndexId}";
}
