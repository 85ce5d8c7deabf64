/*
 * Immutable payload for one collection run, holding a submission id, agent version, collection
 * time, an instance snapshot, per-rule outcomes and findings, all stamped with a schema version.
 */
namespace OblaLin.Contracts;

public sealed record FindingsSubmission
{
    public const int CurrentSchemaVersion = 1;

    public const string Redacted = "[udeladt]";

    /// <summary>
    /// Holds CurrentSchemaVersion, which is 1, unless the sender sets it.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    public required Guid SubmissionId { get; init; }

    public required string AgentVersion { get; init; }

    public required DateTimeOffset CollectedAt { get; init; }

    public required InstanceSnapshot Instance { get; init; }

    public required IReadOnlyList<RuleOutcomeDto> Rules { get; init; }

    public required IReadOnlyList<FindingDto> Findings { get; init; }
}
