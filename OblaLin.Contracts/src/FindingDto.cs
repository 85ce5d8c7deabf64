/*
 * Immutable record for one rule finding about a subject. It holds the finding's text, severity
 * string, first-seen time and name/value evidence pairs.
 */
namespace OblaLin.Contracts;

public sealed record FindingDto
{
    public required string RuleId { get; init; }

    public required string Subject { get; init; }

    public required string Severity { get; init; }

    public required string Title { get; init; }

    public required string Explanation { get; init; }

    public required string Recommendation { get; init; }

    public required DateTimeOffset FirstSeenAt { get; init; }

    /// <summary>
    /// If evidence is not set when the record is created, it is an empty list rather than null.
    /// </summary>
    public IReadOnlyList<EvidenceDto> Evidence { get; init; } = [];
}

public sealed record EvidenceDto(string Name, string Value);
