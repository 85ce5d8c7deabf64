using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;
using Docs = OblaLin.Rules.Engine.Docs;

namespace OblaLin.Rules.Availability;

/// <summary>
/// Warns when a secondary database would lose too much data or take too long to recover if it
/// failed over now.
/// </summary>
public sealed class AvailabilityGroupLagRule : Rule
{
    /// <summary>Så mange sekunders datatab ved en failover nu udløser et fund.</summary>
    public const double MaxDataLossSeconds = 60;

    /// <summary>Større end dette vil en failover tage for lang tid.</summary>
    public const double MaxRecoverySeconds = 600;

    public override string Id => "SQLI-AG-002";
    public override string Title => "Sekundær replika er langt bagud";

    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.HadrEnabled];

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var snapshot = context.Data.Get<AvailabilityGroupSnapshot>();

        var findings = new List<Finding>();
        // Suspended secondaries are skipped here because the health rule already reports them, and
        // their queues would only add a duplicate finding.
        foreach (var secondary in snapshot.Databases.Where(d => !d.IsPrimaryReplica && !d.IsSuspended))
        {
            // The matching primary must share both group and database name. Without one, data loss
            // cannot be estimated and the check falls back to redo time alone.
            var primary = snapshot.Databases.FirstOrDefault(p => p.IsPrimaryReplica &&
                p.Group == secondary.Group && p.Database == secondary.Database);

            // Data loss is the primary's last commit minus the secondary's, clamped at zero so
            // clock skew cannot produce a negative value. For example, commits at 12:01:30 and
            // 12:00:00 give 90 s, which is over the 60 s limit.
            var dataLoss = primary?.LastCommitTime is { } p && secondary.LastCommitTime is { } s
                ? Math.Max(0, (p - s).TotalSeconds)
                : (double?)null;

            // Redo-tid: hvor lang tid replikaen skal bruge på at indhente det, der ligger
            // i redo queue, al den stund den anvender det.
            var redoSeconds = secondary.RedoQueueKb is { } queue && secondary.RedoRateKbPerSecond is > 0
                ? queue / (double)secondary.RedoRateKbPerSecond.Value
                : (double?)null;

            // Unknown values count as 0, so a missing measurement never triggers a finding on its
            // own. Either limit being reached is enough to report.
            if ((dataLoss ?? 0) < MaxDataLossSeconds && (redoSeconds ?? 0) < MaxRecoverySeconds) continue;

            findings.Add(CreateFinding(
                Severity.Medium,
                $"{secondary.Group}: {secondary.Database} på {secondary.Replica} er bagud" +
                (dataLoss >= MaxDataLossSeconds ? $" (op til {Format.Number(dataLoss!.Value, 0)} s datatab)" : string.Empty) +
                (redoSeconds >= MaxRecoverySeconds ? $" (redo ca. {Format.Number(redoSeconds!.Value / 60, 0)} min)" : string.Empty),
                "En stor send queue betyder, at ændringer endnu ikke er nået til replikaen; ved en failover nu mistes de. En stor redo queue betyder, at replikaen har loggen, men mangler at anvende den; en failover tager så tilsvarende længere tid.",
                "Tjek netværksbåndbredde og latens mellem replikaerne, og I/O på den sekundære (redo er ofte begrænset af skrivelatens eller læsetrafik på en readable secondary). Store indexvedligehold og bulk loads giver midlertidige køer.",
                [
                    new Evidence("Log send queue", secondary.LogSendQueueKb is { } q ? $"{Format.Number(q / 1024d, 0)} MB" : "–"),
                    new Evidence("Redo queue", secondary.RedoQueueKb is { } r ? $"{Format.Number(r / 1024d, 0)} MB" : "–"),
                    new Evidence("Redo rate", secondary.RedoRateKbPerSecond is { } rr ? $"{Format.Number(rr / 1024d, 1)} MB/s" : "–"),
                ],
                subject: $"ag-database: {secondary.Group}/{secondary.Replica}/{secondary.Database}",
                references: [Docs.Learn(
                    "Monitor performance for availability groups",
                    "database-engine/availability-groups/windows/monitor-performance-for-always-on-availability-groups")]));
        }

        return Result(findings);
    }
}
