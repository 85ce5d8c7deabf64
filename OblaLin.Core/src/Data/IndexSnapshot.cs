namespace OblaLin.Core.Data;

/// <summary>
/// Result of an index/statistics/missing-index scan across one or more databases.
/// </summary>
public sealed record IndexSnapshot
{
    /// <summary>When the snapshot was taken.</summary>
    public required DateTimeOffset CapturedAt { get; init; }

    /// <summary>SQL Server start time. Used as the fallback start of counter history when an index has no tracking start of its own.</summary>
    public required DateTime SqlServerStartTime { get; init; }

    /// <summary>Per-database results.</summary>
    public required IReadOnlyList<IndexDatabase> Databases { get; init; }

    /// <summary>Wall-clock time the server has been up at the moment the snapshot was taken.</summary>
    public TimeSpan Uptime => this.CapturedAt.UtcDateTime - this.SqlServerStartTime;

    /// <summary>
    /// How long the engine has been collecting usage counters for <paramref name="index"/>.
    /// Prefers the per-index <see cref="IndexInfo.TrackedSince"/> when present, falling back
    /// to the SQL Server <see cref="Uptime"/> otherwise.
    /// </summary>
    public TimeSpan TrackedFor(IndexInfo index)
    {
        // A null index throws here rather than being treated as untracked and silently falling
        // back to server uptime.
        ArgumentNullException.ThrowIfNull(index);
        // A per-index start takes precedence over server uptime; only a null TrackedSince falls
        // back. Uptime subtracts the start time from CapturedAt in UTC, so a capture at 10:00 UTC
        // after a 06:00 start gives four hours.
        return index.TrackedSince is { } since ? this.CapturedAt - since : this.Uptime;
    }

    /// <summary>Per-index usage deltas.</summary>
    public IReadOnlyList<IndexUsageDelta> UsageDeltas { get; init; } = Array.Empty<IndexUsageDelta>();
}
