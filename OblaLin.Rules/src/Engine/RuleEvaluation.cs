using OblaLin.Core.Findings;

namespace OblaLin.Rules.Engine;

/// <summary>Det en regels evaluering giver tilbage: et udfald og evt. findings.</summary>
public sealed record RuleEvaluation
{
    /// <summary>
    /// Only reachable through the factories, so Findings is non-empty exactly when Outcome is
    /// Findings.
    /// </summary>
    public RuleOutcome Outcome { get; }
    public IReadOnlyList<Finding> Findings { get; }
    public string? Reason { get; }

    private RuleEvaluation(RuleOutcome outcome, IReadOnlyList<Finding> findings, string? reason)
    {
        Outcome = outcome;
        Findings = findings;
        Reason = reason;
    }

    /// <summary>Reglen er undersøgt og der er intet at rapportere.</summary>
    public static RuleEvaluation Passed() => new(RuleOutcome.Passed, [], null);

    /// <summary>Reglen har fundet et eller flere forhold der kræver handling.</summary>
    public static RuleEvaluation Found(params Finding[] findings)
    {
        ArgumentNullException.ThrowIfNull(findings);
        // An empty array is rejected so an empty Findings outcome cannot pose as a result; callers
        // with possibly empty lists use Result.
        return findings.Length == 0
            ? throw new ArgumentException("At least one finding is required. Use Passed() when there is none.", nameof(findings))
            : new RuleEvaluation(RuleOutcome.Findings, findings, null);
    }

    /// <summary>Evalueringen gav ikke nok grundlag til et svar.</summary>
    public static RuleEvaluation NotMeasurable(string reason) => new(RuleOutcome.NotMeasurable, [], reason);
    /// <summary>
    /// For conditions the rule itself finds irrelevant; the reason shows in RuleResult.Reason.
    /// </summary>
    public static RuleEvaluation NotApplicable(string reason) => new(RuleOutcome.NotApplicable, [], reason);
}
