using Dapper;

namespace OblaLin.Repository;

/// <summary>
/// Settings columns default to the repository's feed, channel and mode constants when a row leaves
/// them unset.
/// </summary>
public sealed record UpdateStatusRow
{
    public string? Feed { get; init; } = InsightRepository.DefaultFeed;
    public string Channel { get; init; } = InsightRepository.DefaultChannel;
    public string Mode { get; init; } = InsightRepository.DefaultUpdateMode;
    public bool RulePacks { get; init; }
    public string InstalledVersion { get; init; } = string.Empty;
    public string RulePackVersion { get; init; } = string.Empty;
    public string RulePackSource { get; init; } = string.Empty;
    public string? AvailableVersion { get; set; }
    public bool AvailableSecurity { get; init; }
    public string? AvailableNotesUrl { get; init; }
    public string? StagedVersion { get; init; }
    public DateTime? LastCheckAt { get; init; }
    public string? LastError { get; set; }
    public string? LastResultOutcome { get; init; }
    public string? LastResultMessage { get; init; }
    public DateTime? LastResultAt { get; init; }
    public DateTime UpdatedAt { get; init; }
    /// <summary>The highest update-manifest serial recorded, see <see cref="InsightRepository.ManifestSerialAsync"/>.</summary>
    public long? ManifestSerial { get; init; }
    /// <summary>What the agent's last check came to, for the command line; not stored.</summary>
    public string? Status { get; set; }
}

/// <summary>
/// One query's share of samples for a single wait type, with the sample and wait totals behind that
/// share.
/// </summary>
public sealed record WaitTypeStatement(
    string QueryKey,
    string DatabaseName,
    string Text,
    long Samples,
    double Share,
    double EstimatedWaitSeconds,
    double AverageWaitMs,
    long MaxWaitMs,
    long BlockedSamples);
