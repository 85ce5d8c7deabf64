/*
 * Flags cost threshold for parallelism left at 5 on a server where parallel plans can actually
 * run. It reads this option and max degree of parallelism through ConfigurationValues, then checks
 * the logical CPU count from the ServerSnapshot. The finding proposes 50 in its fix script.
 */
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Configuration;

/// <summary>Cost threshold for parallelism på standardværdien.</summary>
public sealed class CostThresholdRule : Rule
{
    public const string Option = "cost threshold for parallelism";

    public override string Id => "SQLI-CFG-003";

    public override string Title => "cost threshold for parallelism står på standardværdien 5";

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var value = ConfigurationValues.Get(context, Option).ValueInUse;
        // Read by its literal option name; if either option is missing from the snapshot, Get
        // throws before any decision is made.
        var maxDop = ConfigurationValues.Get(context, "max degree of parallelism").ValueInUse;

        var server = context.Data.Get<ServerSnapshot>();
        // Passes unless the value is exactly 5 and parallelism is possible, because MAXDOP 1 or a
        // single CPU rules out parallel plans. Example: value 5, MAXDOP 0 and 8 CPUs give a
        // finding, while value 5 with MAXDOP 1 passes.
        if (value != 5 || maxDop == 1 || server.LogicalCpuCount <= 1)
        {
            return RuleEvaluation.Passed();
        }

        return RuleEvaluation.Found(
            CreateFinding(
                Severity.Medium,
                Title,
                "Standardværdien 5 blev fastlagt i 1990'erne. I dag betyder den, at selv små forespørgsler kører parallelt, "
                + "hvilket koster CPU og worker threads og ofte giver CXPACKET-ventetider uden at gøre noget hurtigere.",
                "Sæt cost threshold for parallelism til 50 som udgangspunkt, og justér ud fra estimerede omkostninger i plan cache eller Query Store. Planer, der hidtil kørte parallelt, kan ændre sig, så følg med i Query Store bagefter.",
                [
                    new Evidence(Option, "5"),
                    new Evidence("max degree of parallelism", maxDop.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                    new Evidence("Logiske CPU'er", server.LogicalCpuCount.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                ],
                fixScript: ConfigurationValues.FixScript(Option, 50),
                references: [Docs.Learn(Option, "database-engine/configure-windows/configure-the-cost-threshold-for-parallelism-server-configuration-option")]));
    }
}
