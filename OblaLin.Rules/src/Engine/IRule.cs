using OblaLin.Core.Instances;

namespace OblaLin.Rules.Engine;

/// <summary>One deterministic diagnostic condition.</summary>
public interface IRule
{
    string Id { get; }
    string Title { get; }
    IReadOnlyCollection<Capability> RequiredCapabilities { get; }

    RuleEvaluation Evaluate(RuleContext context);

    /// <summary>Check that the collection cannot verify; null when there is none.</summary>
    string? ManualCheck => null;
}
