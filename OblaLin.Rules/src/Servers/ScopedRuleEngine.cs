using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Servers;

/// <summary>
/// Runs rules against a server or a synthetic check as <see cref="RuleEngine"/> does for an
/// instance: one rule's exception does not stop the next, and missing data gives NotMeasurable.
/// </summary>
public static class ScopedRuleEngine
{
    public static IReadOnlyList<RuleResult> Evaluate<TContext>(IEnumerable<IScopedRule<TContext>> rules, TContext context)
    {
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(context);
        return rules.Select(rule => RuleEngine.Run(rule.Id, rule.Title, () => rule.Evaluate(context))).ToList();
    }
}
