/*
 * Record pairing a rule id with an outcome string and optional reason.
 */
namespace OblaLin.Contracts;

public sealed record RuleOutcomeDto
{
    public required string RuleId { get; init; }

    public required string Outcome { get; init; }

    public string? Reason { get; init; }
}
