/*
 * Suggests optimize for ad hoc workloads when the option is off and single-use ad hoc plans fill a
 * large part of the plan cache. It reads the option and the PlanCacheSnapshot and computes the
 * single-use share. It reports plan counts and sizes, with a fix script that sets the option to 1.
 */
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Configuration;

/// <summary>Mange engangsplaner fra ad hoc-SQL i plan cache.</summary>
public sealed class OptimizeForAdHocRule : Rule
{
    public const string Option = "optimize for ad hoc workloads";

    public override string Id => "SQLI-CFG-005";

    public override string Title => "Plan cache er fyldt med engangsplaner";

    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.DynamicManagementViews];

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var configured = ConfigurationValues.Get(context, Option).ValueInUse;
        var cache = context.Data.Get<PlanCacheSnapshot>();

        // A zero or negative total gives a share of 0 instead of dividing by zero, and the rule
        // then passes.
        var share = cache.TotalMb > 0 ? cache.SingleUseAdhocMb / cache.TotalMb : 0;
        // A finding needs the option off, at least a quarter of the cache and at least 100 MB.
        // Example: 300 MB of 1000 MB is 30 % and flagged, while 60 MB of 100 MB is 60 % but too
        // small.
        if (configured != 0 || share < 0.25 || cache.SingleUseAdhocMb < 100)
        {
            return RuleEvaluation.Passed();
        }

        return RuleEvaluation.Found(
            CreateFinding(
                Severity.Low,
                Title,
                $"{Format.Number(cache.SingleUseAdhocMb, 0)} MB ({Format.Number(share * 100, 0)} %) af plan cache er ad hoc-planer, der kun er brugt én gang. "
                + "Den hukommelse mangler i buffer pool, og applikationen sender sandsynligvis uparametriseret SQL.",
                "Slå optimize for ad hoc workloads til, så en plan først gemmes helt ved anden brug. Den egentlige løsning er at parametrisere forespørgslerne i applikationen.",
                [
                    new Evidence("Engangsplaner", Format.Number(cache.SingleUseAdhocPlans)),
                    new Evidence("Engangsplaner (MB)", Format.Number(cache.SingleUseAdhocMb, 0)),
                    new Evidence("Plan cache i alt (MB)", Format.Number(cache.TotalMb, 0)),
                ],
                fixScript: ConfigurationValues.FixScript(Option, 1),
                references: [Docs.Learn(Option, "database-engine/configure-windows/optimize-for-ad-hoc-workloads-server-configuration-option")]));
    }
}
