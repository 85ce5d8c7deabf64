/*
 * Reports replication agents that have not failed but whose delivery latency has reached the
 * snapshot's threshold, one medium-severity finding per agent. Evaluate reads the replication
 * snapshot from the context, filters its agents and wraps the resulting findings with Result. The
 * rule declares that it needs the self-managed infrastructure capability.
 */
using System.Globalization;
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Availability;

/// <summary>
/// Peger på abonnenter, der er langt bagud.
/// </summary>
public sealed class ReplicationLatencyRule : Rule
{
    public override string Id => "SQLI-REPL-002";

    public override string Title => "Replikering er forsinket";

    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.SelfManagedInfrastructure];

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var snapshot = ReplicationData.Readable(context);

        // The >= means an agent exactly at the threshold is reported. A null latency makes the
        // lifted comparison false, so such agents are dropped and the later .Value reads always
        // have a value. For example, 150000 ms shows as 2.5 minutes in the title and as 150 s in
        // the evidence.
        return Result(snapshot.Agents
            .Where(a => !a.Failed && a.DeliveryLatencyMs >= snapshot.LatencyThresholdMs)
            .Select(a => CreateFinding(
                Severity.Medium,
                $"Ændringer til {a.PublisherDatabase ?? a.Name} er {Format.Number(a.DeliveryLatencyMs!.Value / 60000.0, 1)} minutter forsinket",
                "Distributionsagenten leverer, men det tager lang tid, før ændringer når abonnenten. Rapporter og systemer, der læser hos abonnenten, ser gamle data.",
                "Se om abonnenten eller netværket er belastet, om der er store transaktioner på publicisten, og om distributionsdatabasen er stor (oprydningsjob).",
                [
                    new Evidence("Agent", a.Name),
                    new Evidence("Forsinkelse", Format.Number(a.DeliveryLatencyMs!.Value / 1000.0, 0) + " s"),
                    new Evidence("Seneste kørsel", a.LastRunAt?.UtcDateTime.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture) ?? "–")
                ],
                $"replication latency: {a.Name}")));
    }
}
