/*
 * Reports that deadlock graphs are captured nowhere on the instance. It passes when the instance
 * has the system_health session capability. Otherwise it reads the TraceFlagSnapshot and passes if
 * trace flag 1222 or 1204 is on. The finding lists the global trace flags and offers DBCC
 * TRACEON(1222, -1) as its fix script.
 */
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Configuration;

/// <summary>
/// Deadlocks kan ikke analyseres bagefter, når system_health ikke gemmer deadlock-grafer og hverken
/// trace flag 1222 eller 1204 er slået til.
/// </summary>
public sealed class DeadlockTraceFlagRule : Rule
{
    public override string Id => "SQLI-CFG-012";

    public override string Title => "Deadlocks bliver ikke registreret";

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Når system_health selv gemmer deadlock-grafer, er trace flaget overflødigt.
        if (context.Capabilities.Has(Capability.SystemHealthSession))
        {
            return RuleEvaluation.Passed();
        }

        // Fetched only after the capability check, so instances with system_health never need
        // trace flag data for this rule.
        var flags = context.Data.Get<TraceFlagSnapshot>();
        if (flags.IsEnabled(1222) || flags.IsEnabled(1204))
        {
            return RuleEvaluation.Passed();
        }

        // The evidence shows ingen when no global trace flag is on. The fix script enables 1222
        // only until the next restart, which is why the recommendation also mentions the -T1222
        // startup parameter.
        return RuleEvaluation.Found(
            CreateFinding(
                Severity.Low,
                Title,
                $"{context.Instance.Release.DisplayName()} har ikke system_health-sessionen, og hverken trace flag 1222 "
                + "eller 1204 er slået til. Deadlocks kan derfor ikke analyseres bagefter; applikationen ser kun fejl 1205.",
                "Slå trace flag 1222 til globalt (DBCC TRACEON(1222, -1)), og tilføj -T1222 som startparameter, så det overlever "
                + "genstart. Deadlock-grafen skrives så til error log.",
                [new Evidence("Globale trace flags", flags.GlobalTraceFlags.Count == 0 ? "ingen" : string.Join(", ", flags.GlobalTraceFlags))],
                fixScript: "DBCC TRACEON(1222, -1);",
                references: [Docs.Learn("Deadlocks guide", "relational-databases/sql-server-deadlocks-guide")]));
    }
}
