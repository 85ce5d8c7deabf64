/*
 * Compares the configured MAXDOP with a ceiling derived from the scheduler count and NUMA layout.
 * Evaluate takes schedulers from the visible online schedulers, falling back to logical CPUs, and
 * splits them evenly over the NUMA nodes. It then asks Recommended for the ceiling. A finding
 * carries a fix script that sets MAXDOP to that ceiling.
 */
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Configuration;

/// <summary>MAXDOP passer ikke til antallet af schedulers og NUMA-noderne.</summary>
public sealed class MaxDopRule : Rule
{
    public const string Option = "max degree of parallelism";

    public override string Id => "SQLI-CFG-004";

    public override string Title => "MAXDOP passer ikke til serverens NUMA-layout";

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var configured = ConfigurationValues.Get(context, Option).ValueInUse;

        var server = context.Data.Get<ServerSnapshot>();
        // Falls back to the logical CPU count when the snapshot has no visible online scheduler
        // figure.
        var schedulers = server.VisibleOnlineSchedulers ?? server.LogicalCpuCount;
        // A missing or zero node count becomes 1, which keeps the division on the next line from
        // dividing by zero.
        var nodes = Math.Max(1, server.NumaNodeCount ?? 1);
        // Integer division, clamped to at least 1 so more nodes than schedulers still give a
        // positive figure. Example: 40 schedulers on 2 nodes give 20 per node.
        var schedulersPerNode = Math.Max(1, schedulers / nodes);
        var recommended = Recommended(nodes, schedulersPerNode);

        // MAXDOP 0 means no limit, so it counts as too high only when the ceiling is below the
        // full scheduler count. Example: 1 node with 4 schedulers recommends 4, so 0 passes; with
        // 12 schedulers it recommends 8, so 0 is flagged.
        var tooHigh = configured == 0 ? recommended < schedulers : configured > recommended;
        // A server with a single scheduler never gets a finding, whatever MAXDOP is set to.
        if (!tooHigh || schedulers <= 1)
        {
            return RuleEvaluation.Passed();
        }

        return RuleEvaluation.Found(
            CreateFinding(
                Severity.Medium,
                Title,
                (configured == 0
                    ? $"MAXDOP 0 lader én forespørgsel bruge alle {schedulers} schedulers. Store parallelle planer på tværs af NUMA-noder "
                      + "giver fjern-hukommelsesadgang, koordineringsoverhead og kan tømme serveren for worker threads."
                    : $"MAXDOP {configured} er højere end Microsofts vejledning for {nodes} NUMA-node(r) med {schedulersPerNode} schedulers hver."),
                "Sæt MAXDOP til " + recommended + " efter Microsofts vejledning. På SQL Server 2016 og nyere kan det også sættes pr. database "
                + "med ALTER DATABASE SCOPED CONFIGURATION.",
                [
                    new Evidence(Option, configured.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                    new Evidence("Schedulers", schedulers.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                    new Evidence("NUMA-noder", nodes.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                ],
                fixScript: ConfigurationValues.FixScript(Option, recommended),
                references: [Docs.Learn(Option, "database-engine/configure-windows/configure-the-max-degree-of-parallelism-server-configuration-option")]));
    }

    /// <summary>Microsofts MAXDOP-vejledning: én NUMA-node giver højst 8, flere noder giver schedulers pr. node, over 16 pr. node halvdelen, dog højst 16.</summary>
    internal static int Recommended(int nodes, int perNode)
    {
        // Example: 2 nodes with 20 per node give min(16, 10) = 10; 2 nodes with 12 per node give
        // 12; one node with 24 gives 8.
        if (nodes > 1)
        {
            return perNode > 16 ? Math.Min(16, perNode / 2) : perNode;
        }

        return Math.Min(8, perNode);
    }
}
