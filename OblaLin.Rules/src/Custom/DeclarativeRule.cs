/*
 * Turns a custom rule definition into a rule outcome. It first checks the instance version, then
 * looks up the query result stored under this rule's id in CustomQueryResults and maps each
 * returned row to a finding. The outcomes are tried in a fixed order: not applicable for a version
 * that is too old or a result marked not relevant, not measurable on a permission error, an
 * exception for any other error or a missing result, passed on zero rows, and found otherwise.
 */
using OblaLin.Core.CustomRules;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Custom;

/// <summary>
/// Eksekverer en lokal, erklærende regel: reglens forespørgsel er kørt under indsamlingen, og hver række i
/// resultatet bliver til et fund.
/// </summary>
public sealed class DeclarativeRule : IRule
{
    public DeclarativeRule(CustomRuleDefinition definition)
    {
        // Rejecting null here lets every other member use Definition without a null check.
        Definition = definition ?? throw new ArgumentNullException(nameof(definition));
    }

    public CustomRuleDefinition Definition { get; }

    public string Id => Definition.Id;
    public string Title => Definition.Title;
    /// <summary>
    /// No capabilities are declared, so whether the rule applies is decided only inside Evaluate.
    /// </summary>
    public IReadOnlyCollection<Capability> RequiredCapabilities => Array.Empty<Capability>();

    public RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The version check runs before the result lookup, so an instance that is too old gets
        // NotApplicable even when no result was stored for it.
        if (context.Instance.Version < Definition.MinimumSqlVersion)
        {
            return RuleEvaluation.NotApplicable(
                $"Ikke relevant for {context.Instance.Release.DisplayName()}: reglen kræver SQL Server {Definition.MinimumVersion} eller nyere.");
        }

        // A missing entry is treated as unavailable data and thrown, not reported as passed.
        if (!context.Data.Get<CustomQueryResults>().Results.TryGetValue(Definition.Id, out var result))
        {
            throw new Core.Collection.DataUnavailableException("Reglens forespørgsel er ikke kørt endnu.");
        }

        if (result.NotRelevant is { } irrelevant)
        {
            return RuleEvaluation.NotApplicable(irrelevant);
        }

        if (result.Error is { } error)
        {
            // Only errors flagged as permission denied become NotMeasurable; any other error text
            // is rethrown as InvalidOperationException.
            if (result.PermissionDenied)
            {
                return RuleEvaluation.NotMeasurable(
                    "Agentens login mangler rettigheder til reglens forespørgsel: " + error);
            }

            throw new InvalidOperationException("Reglens forespørgsel fejlede: " + error);
        }

        if (result.Rows.Count == 0)
        {
            return RuleEvaluation.Passed();
        }

        // The reference array is built once and shared by every finding from this evaluation.
        var references = Definition.References.Select(static r => new Core.Findings.Reference(r.Title, r.Url)).ToArray();
        // A null Evidence list keeps every column of the row; otherwise only the listed columns
        // are kept, matched case-insensitively. Null values appear as "(null)". When the result
        // was truncated, the note about the row limit is appended to each finding's evidence.
        return RuleEvaluation.Found(result.Rows.Select(row => new Finding
        {
            RuleId = Definition.Id,
            Severity = Definition.Severity,
            Title = CustomRuleDefinition.Fill(Definition.FindingTitle, row),
            Subject = Subject(row),
            Explanation = CustomRuleDefinition.Fill(Definition.Explanation, row)
                + (Definition.Origin == "community"
                    ? " (Community-regel" + (Definition.Author is null ? "" : " af " + Definition.Author) + ".)"
                    : " (Lokal regel.)"),
            Recommendation = CustomRuleDefinition.Fill(Definition.Recommendation, row),
            Evidence = row.Where(kvp => Definition.Evidence is null
                    || Definition.Evidence.Contains(kvp.Key, StringComparer.OrdinalIgnoreCase))
                .Select(kvp => new Evidence(kvp.Key, kvp.Value ?? "(null)", Definition.SensitiveColumns.Contains(kvp.Key, StringComparer.OrdinalIgnoreCase)))
                .Concat(result.Truncated
                    ? new[] { new Evidence("Bemærk", $"Kun de første {CustomRuleDefinition.MaxRowsPerRule} rækker er medtaget.") }
                    : Array.Empty<Evidence>())
                .ToList(),
            References = references
        }).ToArray());
    }

    /// <summary>
    /// Uses the filled Subject pattern if one is set, otherwise the row's first value. For
    /// DynamicsAx rules with a non-null "database" column, the subject is passed on without
    /// duplication: for database AX01 and subject "database: AX01", null is sent instead of the
    /// repeated text.
    /// </summary>
    private string? Subject(System.Collections.Generic.IReadOnlyDictionary<string, string> row)
    {
        string? subject = Definition.Subject is { } pattern
            ? CustomRuleDefinition.Fill(pattern, row)
            : row.Values.FirstOrDefault();
        return Definition.DynamicsAx && row.TryGetValue("database", out var database) && database is not null
            ? Core.Configuration.DynamicsAxFindings.Subject(
                database, subject is null || subject == "database: " + database ? null : subject)
            : subject;
    }
}
