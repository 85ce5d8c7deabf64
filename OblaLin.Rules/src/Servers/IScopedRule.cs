/*
 * Defines a rule that is evaluated against a context type the caller chooses.
 */
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Servers;

/// <summary>
/// TContext is contravariant, so a rule written for a base context can be used where a rule for a
/// derived context is expected.
/// </summary>
public interface IScopedRule<in TContext>
{
    string Id { get; }
    string Title { get; }
    RuleEvaluation Evaluate(TContext context);
}
