/*
 * Flags a single sp_configure option whose running value matches a problem predicate. The
 * constructor holds everything that varies, so many one-option checks can share one evaluation
 * path. Evaluate first asks the optional applicability predicate and then reads the option through
 * ConfigurationValues.Get. It builds a finding only when isProblem returns true. The finding shows
 * the running value as evidence and, when a recommended value was given, includes a fix script
 * from ConfigurationValues.FixScript.
 */
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Configuration;

/// <summary>Rule som flager en indstilling, der har en forkert eller forældet værdi.</summary>
public sealed class ConfigurationOptionRule : Rule
{
    private readonly string id;
    private readonly string option;
    /// <summary>
    /// Receives the value in use, not the configured value, so a change made with sp_configure but
    /// not yet active neither raises nor clears the finding.
    /// </summary>
    private readonly Func<long, bool> isProblem;
    private readonly Severity severity;
    private readonly string title;
    private readonly string explanation;
    private readonly string recommendation;
    /// <summary>
    /// When null, the finding is reported without a fix script.
    /// </summary>
    private readonly long? recommendedValue;
    private readonly Reference reference;
    /// <summary>
    /// When null, the rule applies to every context; when it returns false, Evaluate passes without
    /// reading the option at all.
    /// </summary>
    private readonly Func<RuleContext, bool>? appliesTo;
    private readonly IReadOnlyCollection<Capability>? requires;

    public ConfigurationOptionRule(string id, string option, Func<long, bool> isProblem, Severity severity, string title, string explanation, string recommendation, long? recommendedValue, Reference reference, Func<RuleContext, bool>? appliesTo = null, IReadOnlyCollection<Capability>? requires = null)
    {
        this.id = id;
        this.option = option;
        this.isProblem = isProblem;
        this.severity = severity;
        this.title = title;
        this.explanation = explanation;
        this.recommendation = recommendation;
        this.recommendedValue = recommendedValue;
        this.reference = reference;
        this.appliesTo = appliesTo;
        this.requires = requires;
    }

    public override string Id => id;

    public override string Title => title;

    /// <summary>
    /// A null requirement list becomes an empty collection, so the rule then declares no required
    /// capabilities.
    /// </summary>
    public override IReadOnlyCollection<Capability> RequiredCapabilities => requires ?? [];

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (appliesTo is not null && !appliesTo(context))
        {
            return RuleEvaluation.Passed();
        }

        // A missing option throws DataUnavailableException instead of passing, so an instance
        // without the option yields no verdict rather than a false pass.
        var configured = ConfigurationValues.Get(context, option);
        if (!isProblem(configured.ValueInUse))
        {
            return RuleEvaluation.Passed();
        }

        return RuleEvaluation.Found(
            CreateFinding(
                severity,
                title,
                explanation,
                recommendation,
                [new Evidence(option, configured.ValueInUse.ToString(System.Globalization.CultureInfo.InvariantCulture))],
                fixScript: recommendedValue is { } value ? ConfigurationValues.FixScript(option, value) : null,
                references: [reference]));
    }
}
