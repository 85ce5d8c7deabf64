using OblaLin.Core.Findings;
using OblaLin.Core.Instances;

namespace OblaLin.Rules.Engine;

/// <summary>Resultatet af at køre én regel mod én instans.</summary>
public sealed record RuleResult
{
    public required string RuleId { get; init; }
    public required string RuleTitle { get; init; }
    /// <summary>
    /// For Error, NotApplicable and NotMeasurable results the engine sets Reason and leaves
    /// Findings empty.
    /// </summary>
    public required RuleOutcome Outcome { get; init; }
    public IReadOnlyList<Finding> Findings { get; init; } = [];

    /// <summary>Hvilke kapabiliteter der manglede, hvis instansen ikke kunne måle.</summary>
    public IReadOnlyList<Capability> MissingCapabilities { get; init; } = [];

    /// <summary>Begrundelse når outcome ikke er almindeligt.</summary>
    public string? Reason { get; init; }
}
