using System.Collections.Immutable;

namespace OblaLin.Core.Configuration;

/// <summary>
/// Result of re-enumerating databases on a monitored instance — the database
/// list is captured once at init, so databases added later stay invisible
/// until this runs.
/// </summary>
public sealed record DatabaseDiscoveryResult
{
    /// <summary>Total databases discovered this time.</summary>
    public int Databases { get; init; }

    /// <summary>Databases seen this time that weren't already monitored (added to the config).</summary>
    public IReadOnlyList<string> New { get; init; } = [];

    /// <summary>Databases that were monitored last time but weren't discovered this time (kept, flagged in the note).</summary>
    public IReadOnlyList<string> Gone { get; init; } = [];

    /// <summary>True when at least one new database was added to the monitored list.</summary>
    public bool NewMonitored { get; init; }

    /// <summary>Populated when the discovery query failed, so the caller can surface it instead of a misleading zero-result.</summary>
    public string? Error { get; init; }

    /// <summary>Actionable hint paired with <see cref="Error"/>.</summary>
    public string? Hint { get; init; }
}
