/*
 * Holds two rules that both read AgentJobSnapshot and require SelfManagedInfrastructure.
 * FailedJobRule yields one finding per enabled job whose last run failed, raising severity when
 * the job name suggests backup or integrity work. AgentStoppedRule yields at most one finding when
 * the agent is not running, and its severity depends on how many jobs are enabled.
 */
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;
using Docs = OblaLin.Rules.Engine.Docs;

namespace OblaLin.Rules.Availability;

public sealed class FailedJobRule : Rule
{
    // Jobs, hvis fejl især kræver øje.
    private static readonly string[] Critical = ["backup", "checkdb", "integrity", "dbcc"];

    public override string Id => "SQLI-JOB-001";
    public override string Title => "SQL Agent-job fejler";

    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.SelfManagedInfrastructure];

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var snapshot = context.Data.Get<AgentJobSnapshot>();

        // Disabled jobs are skipped even when their last run failed.
        return Result(snapshot.Jobs.Where(j => j.IsEnabled && j.LastRunFailed).Select(job =>
        {
            // When a name matches, the finding becomes Critical and its explanation changes to say
            // that backup or CHECKDB is not running.
            var critical = Critical.Any(c => job.Name.Contains(c, StringComparison.OrdinalIgnoreCase));
            return CreateFinding(
                critical ? Severity.Critical : Severity.Medium,
                $"Jobbet '{job.Name}' fejlede senest {Format.Date(job.LastRunAt)}",
                critical
                    ? "Jobbet ser ud til at stå for backup eller integritetskontrol. Så længe det fejler, bliver der ikke taget backup eller kørt CHECKDB."
                    : "Seneste kørsel af jobbet fejlede. Det, jobbet skulle gøre, er ikke sket.",
                "Læs fejlbeskeden fra det fejlende trin (nedenfor eller i jobhistorikken), ret årsagen, og kør jobbet igen. Sørg for, at fejlende jobs sender en notifikation til en operator.",
                [
                    new Evidence("Fejlende trin", job.LastFailedStepName ?? "–"),
                    new Evidence("Fejl", job.LastFailedStepMessage ?? "–"),
                    new Evidence("Fejl det seneste døgn", job.FailuresLastDay.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                ],
                subject: $"job: {job.Name}",
                references: [Docs.Learn("View job history", "ssms/agent/view-the-job-history")]);
        }));
    }
}

public sealed class AgentStoppedRule : Rule
{
    public override string Id => "SQLI-JOB-002";
    public override string Title => "SQL Server Agent kører ikke";

    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.SelfManagedInfrastructure];

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var snapshot = context.Data.Get<AgentJobSnapshot>();

        // Express edition always passes, whatever the snapshot reports about the agent.
        if (snapshot.IsAgentRunning || context.Instance.EngineEdition == EngineEdition.Express)
        {
            return RuleEvaluation.Passed();
        }

        // This count decides severity: 0 enabled jobs gives Info with the plain Title, while 3
        // gives Critical and a title naming "3 aktive jobs".
        var enabled = snapshot.Jobs.Count(j => j.IsEnabled);

        // No subject is passed, so this finding concerns the instance rather than a single job.
        return RuleEvaluation.Found(CreateFinding(
            enabled > 0 ? Severity.Critical : Severity.Info,
            enabled > 0 ? $"SQL Server Agent kører ikke; {enabled} aktive jobs bliver ikke udført" : Title,
            "Uden SQL Server Agent kører ingen planlagte jobs: backups, integritetskontrol, indexvedligehold og alarmer.",
            "Start tjenesten SQL Server Agent, og sæt den til at starte automatisk. Tjek dens log for, hvorfor den er stoppet.",
            [new Evidence("Aktive jobs", enabled.ToString(System.Globalization.CultureInfo.InvariantCulture))],
            references: [Docs.Learn("SQL Server Agent", "ssms/agent/sql-server-agent")]));
    }
}
