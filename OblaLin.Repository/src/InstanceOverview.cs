using OblaLin.Core.Findings;

namespace OblaLin.Repository;

/// <summary>Per-instance overview: identity, version details, last contact,
/// and finding counts per severity.</summary>
public sealed record InstanceOverview
{
    public int InstanceId { get; init; }
    /// <summary>
    /// Defaults to empty rather than null, so callers can use Name without a null check.
    /// </summary>
    public string Name { get; init; } = string.Empty;
    public string? ServerName { get; init; }
    public string? ProductVersion { get; init; }
    public string? ProductLevel { get; init; }
    public string? ProductUpdateLevel { get; init; }
    public string? Edition { get; init; }
    public int? EngineEdition { get; init; }
    public string? ConnectionProvider { get; init; }
    public bool UsedLegacyFallback { get; init; }
    public DateTime? LastSeenAt { get; init; }
    public DateTime? LastErrorAt { get; init; }
    public string? LastError { get; init; }
    /// <summary>
    /// WorstSeverity checks these counts from Critical down, so one Critical finding outranks any
    /// number of lower ones.
    /// </summary>
    public int Critical { get; init; }
    public int High { get; init; }
    public int Medium { get; init; }
    public int Low { get; init; }
    public int Info { get; init; }
    /// <summary>
    /// NotMeasurable and ManualChecks are ignored by WorstSeverity, so an instance with only these
    /// counts reports null.
    /// </summary>
    public int NotMeasurable { get; init; }
    public int ManualChecks { get; init; }

    /// <summary>The last error is newer than the last successful contact
    /// (or there was never a successful contact).</summary>
    public bool IsFailing =>
        LastErrorAt.HasValue && (!LastSeenAt.HasValue || LastErrorAt.Value > LastSeenAt.Value);

    public bool Paused { get; init; }
    public bool Removed { get; init; }

    /// <summary>
    /// Both flags must be false, so a removed instance is unmonitored even when Paused is false.
    /// </summary>
    public bool IsMonitored => !Paused && !Removed;

    /// <summary>Most severe severity with a non-zero count, or null when no
    /// findings are counted.</summary>
    public Severity? WorstSeverity =>
        Critical > 0 ? Severity.Critical
        : High > 0 ? Severity.High
        : Medium > 0 ? Severity.Medium
        : Low > 0 ? Severity.Low
        : Info > 0 ? Severity.Info
        : null;
}
