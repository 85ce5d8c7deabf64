/*
 * Immutable record of replication state captured at one moment: distributor role, distribution
 * database, unavailability text, agents, daily error count and latency threshold.
 */
using System;
using System.Collections.Generic;

namespace OblaLin.Core.Data;

public sealed record ReplicationSnapshot
{
    public required DateTimeOffset CapturedAt { get; init; }
    public bool IsDistributor { get; init; }
    public string? DistributionDatabase { get; init; }
    public string? Unavailable { get; init; }
    public string? UnavailableDetail { get; init; }
    /// <summary>
    /// Defaults to an empty list, so callers can enumerate Agents without a null check.
    /// </summary>
    public IReadOnlyList<DistributionAgent> Agents { get; init; } = Array.Empty<DistributionAgent>();
    public int ErrorsLastDay { get; init; }
    public long LatencyThresholdMs { get; init; } = 300_000;
}
