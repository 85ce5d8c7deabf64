using OblaLin.Core.Findings;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Servers;

/// <summary>
/// Base class for rules evaluated against a context other than <see cref="RuleContext"/>
/// (a Windows server, a synthetic check); the same helpers as <see cref="Rule"/>.
/// </summary>
public abstract class ScopedRule<TContext> : IScopedRule<TContext>
{
    public abstract string Id { get; }
    public abstract string Title { get; }

    /// <summary>
    /// Any exception thrown here becomes an Error result in <see cref="ScopedRuleEngine"/>, and a
    /// DataUnavailableException becomes NotApplicable or NotMeasurable.
    /// </summary>
    public abstract RuleEvaluation Evaluate(TContext context);

    /// <summary>RuleId is always taken from Id; a null evidence sequence becomes an empty list.</summary>
    protected Finding CreateFinding(
        Severity severity,
        string title,
        string explanation,
        string recommendation,
        IEnumerable<Evidence>? evidence = null,
        string? subject = null,
        params Reference[] references) => new()
        {
            RuleId = Id,
            Severity = severity,
            Title = title,
            Subject = subject,
            Explanation = explanation,
            Recommendation = recommendation,
            Evidence = evidence?.ToList() ?? [],
            References = references
        };

    /// <summary>Wraps the findings in a <see cref="RuleEvaluation"/>; an empty list is a pass.</summary>
    protected static RuleEvaluation Result(IEnumerable<Finding> findings)
    {
        var list = findings.ToArray();
        return list.Length == 0 ? RuleEvaluation.Passed() : RuleEvaluation.Found(list);
    }

    protected static Evidence Evidence(string name, string value, bool sensitive = false) => new(name, value, sensitive);
}
