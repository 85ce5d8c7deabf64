/*
 * Reports availability group replicas and databases that are not synchronizing normally, both read
 * from one AvailabilityGroupSnapshot. A first pass covers replicas that are disconnected or
 * partially or not healthy, and a second pass covers databases that are suspended or in those same
 * health states. Each match produces one finding, and both passes add to a single list that is
 * returned together. Only suspended databases get a fix script.
 */
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Availability;

public sealed class AvailabilityGroupHealthRule : Rule
{
    /// <summary>
    /// A single reference, built once, that every finding from both loops points to.
    /// </summary>
    private static readonly Reference Docs = OblaLin.Rules.Engine.Docs.Learn(
        "Monitor availability groups",
        "database-engine/availability-groups/windows/monitoring-of-availability-groups-sql-server");

    public override string Id => "SQLI-AG-001";
    public override string Title => "Always On availability group er ikke sund";

    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.HadrEnabled];

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Both loops read this one snapshot, so replica and database findings always describe the
        // same collection.
        var snapshot = context.Data.Get<AvailabilityGroupSnapshot>();

        var findings = new List<Finding>();
        // A replica that matches more than one condition, for example DISCONNECTED and also
        // PARTIALLY_HEALTHY, still yields only one finding.
        foreach (var replica in snapshot.Replicas.Where(r => r.ConnectedState == "DISCONNECTED"
            || r.SynchronizationHealth is "NOT_HEALTHY" or "PARTIALLY_HEALTHY"))
        {
            // Disconnected or NOT_HEALTHY gives Critical, and a connected PARTIALLY_HEALTHY
            // replica gives Medium. When disconnected, the title shows "afbrudt" instead of the
            // raw health value, so a disconnected replica never shows its health string there.
            findings.Add(CreateFinding(
                replica.ConnectedState == "DISCONNECTED" || replica.SynchronizationHealth == "NOT_HEALTHY"
                    ? Severity.Critical : Severity.Medium,
                $"{replica.Group}: replika {replica.Replica} er {(replica.ConnectedState == "DISCONNECTED" ? "afbrudt" : replica.SynchronizationHealth)}",
                "Replikaen synkroniserer ikke normalt. Så længe det står på, er en failover til den enten umulig eller vil miste data, og på den primære kan transaktionsloggen ikke genbruges, fordi loggen skal gemmes til replikaen.",
                "Tjek netværk og endpoint mellem replikaerne, SQL Server error log og AlwaysOn_health-sessionen på begge noder. Tjek også, om databaserne er suspenderet (se de enkelte databasefund).",
                [
                    new Evidence("Rolle", replica.Role ?? "ukendt"),
                    new Evidence("Forbindelse", replica.ConnectedState ?? "ukendt"),
                    new Evidence("Sundhed", replica.SynchronizationHealth ?? "ukendt"),
                    new Evidence("Tilstand", $"{replica.AvailabilityMode}, {replica.FailoverMode}"),
                ],
                subject: $"replica: {replica.Group}/{replica.Replica}",
                references: [Docs]));
        }

        // This loop ignores the replica results, so a disconnected replica can produce findings
        // for its databases as well.
        foreach (var database in snapshot.Databases.Where(d => d.IsSuspended
            || d.SynchronizationHealth is "NOT_HEALTHY" or "PARTIALLY_HEALTHY"))
        {
            // Suspension takes precedence over health for the severity, title and advice. A
            // suspended database is Critical even if its health is PARTIALLY_HEALTHY. The queue is
            // stored in KB and shown in MB, so 2048 becomes "2 MB", and a null queue shows a dash.
            // In the resume script, each ] in the name is doubled, so a]b becomes [a]]b].
            findings.Add(CreateFinding(
                database.IsSuspended || database.SynchronizationHealth == "NOT_HEALTHY" ? Severity.Critical : Severity.Medium,
                database.IsSuspended
                    ? $"{database.Group}: data movement for {database.Database} på {database.Replica} er suspenderet ({database.SuspendReason})"
                    : $"{database.Group}: {database.Database} på {database.Replica} er {database.SynchronizationHealth}",
                "Databasen synkroniserer ikke til replikaen. Den primære skal gemme al log, til synkroniseringen genoptages, så logfilen vokser, og en failover vil miste de ændringer, der ikke er nået frem.",
                database.IsSuspended
                    ? "Find årsagen (suspend_reason og error log), ret den, og genoptag: ALTER DATABASE … SET HADR RESUME. Er den suspenderet længe, kan det være hurtigere at gen-seede databasen."
                    : "Tjek synkroniseringstilstand, netværk og redo på den sekundære. Se AlwaysOn_health-sessionen.",
                [
                    new Evidence("Synkronisering", database.SynchronizationState ?? "ukendt"),
                    new Evidence("Sundhed", database.SynchronizationHealth ?? "ukendt"),
                    new Evidence("Log send queue", database.LogSendQueueKb is { } q ? $"{Format.Number(q / 1024d, 0)} MB" : "–"),
                ],
                subject: $"ag-database: {database.Group}/{database.Replica}/{database.Database}",
                fixScript: database.IsSuspended
                    ? $"ALTER DATABASE [{database.Database.Replace("]", "]]", StringComparison.Ordinal)}] SET HADR RESUME;"
                    : null,
                references: [Docs]));
        }

        return Result(findings);
    }
}
