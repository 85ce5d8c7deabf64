using OblaLin.Core.CustomRules;
using OblaLin.Core.Instances;
using OblaLin.Rules.Custom;

namespace OblaLin.Rules.Engine;

/// <summary>
/// Kører en samling regler mod en kontekst. Én regels undtagelse sænker ikke den næste, og
/// manglende kapabiliteter giver en begrundet <see cref="RuleOutcome.NotApplicable"/> eller
/// <see cref="RuleOutcome.NotMeasurable"/> frem for en falsk "alt ok".
/// </summary>
public sealed class RuleEngine
{
    private readonly IReadOnlyList<IRule> _rules;
    private readonly CustomRuleCatalog? _custom;

    public RuleEngine(IEnumerable<IRule> rules)
    {
        ArgumentNullException.ThrowIfNull(rules);
        _rules = rules.ToList();
        // Ids are compared case-insensitively, so "ABC" and "abc" count as the same rule and the
        // constructor throws.
        var duplicate = _rules
            .GroupBy(r => r.Id, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(g => g.Count() > 1);
        if (duplicate is not null)
            throw new ArgumentException($"Rule id '{duplicate.Key}' is registered more than once.", nameof(rules));
    }

    /// <summary>
    /// Med en brugerkatalog kommer reglerne i kataloget med ud over de indbyggede - i
    /// kataloget (og dets overstyring), ikke i kodebasen. Katalogets regler bygges først
    /// når de hentes, og bygges igen når kataloget har skiftet regelsæt.
    /// </summary>
    public RuleEngine(IEnumerable<IRule> rules, CustomRuleCatalog? custom = null) : this(rules) => _custom = custom;

    public IReadOnlyList<RuleResult> Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        return Rules.Select(rule => Evaluate(rule, context)).ToList();
    }

    /// <summary>De indbyggede regler efterfulgt af katalogets. Ved samme id vinder den indbyggede.</summary>
    public IReadOnlyList<IRule> Rules
    {
        get
        {
            // Without a catalog the built-in list is returned as the same instance every time.
            if (_custom is null) return _rules;
            var definitions = _custom.Rules;
            var cache = _customRules;
            // The cache is keyed on the identity of the catalog's list, not its contents; a
            // catalog that edits its list in place would not trigger a rebuild.
            if (!ReferenceEquals(cache.Source, definitions))
            {
                // Katalogregler med samme id som en indbygget regel springes over; den
                // indbyggede beholdes.
                var builtIn = _rules.Select(r => r.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Built-in ids are compared case-insensitively here too, matching the duplicate
                // check in the constructor.
                cache = new CustomCache(definitions, definitions
                    .Where(d => !builtIn.Contains(d.Id))
                    .Select(d => (IRule)new DeclarativeRule(d)).ToList());
                // Concurrent callers may each build a cache; the last write wins, and because the
                // record is replaced whole, readers never see a half-built one.
                _customRules = cache;
            }

            // A fresh list on every call, built-ins first, so results keep that order.
            return [.. _rules, .. cache.Rules];
        }
    }

    // Katalogets regler bygges ikke om ved hver evaluering, kun når katalogets
    // regelliste er udskiftet.
    private volatile CustomCache _customRules = new([], []);

    private sealed record CustomCache(IReadOnlyList<CustomRuleDefinition> Source, IReadOnlyList<IRule> Rules);

    private static RuleResult Evaluate(IRule rule, RuleContext context)
    {
        // Capabilities are checked before Evaluate runs, so a rule never sees a context lacking
        // what it declared.
        var missing = context.Capabilities.Missing(rule.RequiredCapabilities);
        if (missing.Count > 0)
        {
            // Structural means every missing capability is inherent to the instance; a single
            // non-inherent gap makes the rule NotMeasurable instead.
            var structural = missing.All(InstanceCapabilities.IsInherent);
            var release = context.Instance.Release.DisplayName();
            // ManualCheck is used only if every gap is both inherent and a measurement gap;
            // otherwise the result falls through to NotApplicable or NotMeasurable.
            if (structural && rule.ManualCheck is { } manual
                && missing.All(InstanceCapabilities.IsMeasurement))
            {
                // Kan ikke måles hos produktet, men brugeren selv kan tjekke.
                return new RuleResult
                {
                    RuleId = rule.Id,
                    RuleTitle = rule.Title,
                    Outcome = RuleOutcome.ManualCheck,
                    MissingCapabilities = missing,
                    Reason = $"Kan ikke måles på {release} – tjek manuelt (målingen kræver "
                             + $"{InstanceCapabilities.Describe(missing)}). {manual}"
                };
            }

            // SelfManagedInfrastructure takes priority in the reason text, but the outcome still
            // follows structural.
            return new RuleResult
            {
                RuleId = rule.Id,
                RuleTitle = rule.Title,
                Outcome = structural ? RuleOutcome.NotApplicable : RuleOutcome.NotMeasurable,
                MissingCapabilities = missing,
                Reason = missing.Contains(Capability.SelfManagedInfrastructure)
                    ? $"Håndteres af Azure på {release}."
                    : structural
                        ? $"Ikke relevant for {release}: kræver {InstanceCapabilities.Describe(missing)}."
                        : $"Ikke målbar på {release}: kræver {string.Join(", ", missing)}."
            };
        }

        return Run(rule.Id, rule.Title, () => rule.Evaluate(context));
    }

    /// <summary>
    /// Exceptions from the rule are turned into results so the remaining rules still run; shared
    /// with <see cref="Servers.ScopedRuleEngine"/>.
    /// </summary>
    internal static RuleResult Run(string id, string title, Func<RuleEvaluation> evaluate)
    {
        try
        {
            var evaluation = evaluate();
            return new RuleResult
            {
                RuleId = id,
                RuleTitle = title,
                Outcome = evaluation.Outcome,
                Findings = evaluation.Findings,
                Reason = evaluation.Reason
            };
        }
        catch (Core.Collection.DataUnavailableException ex)
        {
            // Dataet mangler (tom eller for kort baggrundsindsamling): en proces-status -
            // ikke målbar, men heller ikke en fejl i koden.
            return new RuleResult
            {
                RuleId = id,
                RuleTitle = title,
                Outcome = ex.NotApplicable ? RuleOutcome.NotApplicable : RuleOutcome.NotMeasurable,
                Reason = ex.Message
            };
        }
        catch (Exception ex)
        {
            // Én regel må ikke vælte hele kørslen.
            return new RuleResult
            {
                RuleId = id,
                RuleTitle = title,
                Outcome = RuleOutcome.Error,
                Reason = $"{ex.GetType().Name}: {ex.Message}"
            };
        }
    }
}
