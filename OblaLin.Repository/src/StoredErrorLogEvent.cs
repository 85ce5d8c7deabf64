using OblaLin.Core.Findings;

namespace OblaLin.Repository;

/// <summary>A persisted error-log event, as read back from insight.ErrorLogEvents.</summary>
public sealed record StoredErrorLogEvent(
    long EventId,
    DateTime CollectedAt,
    string Category,
    int? Error,
    int? Severity,
    int Count,
    DateTime FirstAt,
    DateTime LastAt,
    string? Sample,
    string Source);

/// <summary>Filters and pagination for reading findings back. Limit defaults to 100.</summary>
public sealed record FindingQuery
{
    /// <summary>
    /// Status defaults to Active, so a query that leaves it unset reads only active findings rather
    /// than every status.
    /// </summary>
    public FindingStatus Status { get; init; } = FindingStatus.Active;
    /// <summary>
    /// From and To are optional; null leaves that side of the range unbounded.
    /// </summary>
    public DateTimeOffset? From { get; init; }
    public DateTimeOffset? To { get; init; }
    public string? Instance { get; init; }
    public string? Database { get; init; }
    public string? RuleId { get; init; }
    public Severity? MinSeverity { get; init; }
    public string? Category { get; init; }
    public FindingSort Sort { get; init; } = FindingSort.FirstSeen;
    /// <summary>
    /// Offset and Limit page the sorted results; Offset starts at zero, so the first page begins
    /// with the newest finding under the default sort.
    /// </summary>
    public int Offset { get; init; }
    public int Limit { get; init; } = 100;
}

/// <summary>A staged outbound submission envelope awaiting a sync run.</summary>
public sealed record OutboundSubmission(
    long OutboundId,
    Guid SubmissionId,
    string InstanceName,
    string Payload,
    int Attempts);
