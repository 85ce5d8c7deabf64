/*
 * Flags sustained CPU pressure from up to the newest 15 CPU utilization samples. It averages SQL
 * Server's share and, where it can be measured, the share of other processes. Each share is
 * checked against its own threshold, and one finding is added per share that crosses it. Too short
 * a history throws rather than passing.
 */
using OblaLin.Core.Collection;
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Performance;

/// <summary>
/// High CPU usage sustained over the last 15 minutes. Instantaneous CPU spikes are
/// normal; sustained high CPU is the problem.
/// </summary>
public sealed class CpuRule : Rule
{
    /// <summary>
    /// Number of samples kept by TakeLast, and the period shown in the evidence.
    /// </summary>
    public const int Minutes = 15;

    public override string Id => "SQLI-CPU-001";
    public override string Title => "Vedvarende højt CPU-forbrug";
    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.ViewServerStatePermission];

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var samples = context.Data.Get<CpuUtilization>().Samples.TakeLast(Minutes).ToList();
        // Fewer than 5 samples throws DataUnavailableException instead of passing, because an
        // average over so few points does not show a sustained load.
        if (samples.Count < 5)
        {
            throw new DataUnavailableException(
                "CPU-historikken har endnu for få målinger (scheduler monitor skriver én pr. minut).");
        }

        // Read again only for OtherProcessesMeasurable; the samples above come from the same data.
        var cpu = context.Data.Get<CpuUtilization>();
        var sqlShare = samples.Average(s => s.SqlServerPercent);
        // On a managed instance, or when the data says other processes can't be measured,
        // otherShare stays 0, so the other-process finding below can never fire.
        var measured = cpu.OtherProcessesMeasurable && !context.Instance.IsManagedInstance;
        var otherShare = measured ? samples.Average(s => s.OtherProcessesPercent) : 0;

        var findings = new List<Finding>();
        var evidence = new Evidence[]
        {
            new("Periode", $"{samples.Count} min"),
            new("SQL Server gns./maks.",
                $"{Format.Number(sqlShare, 0)} % / {samples.Max(s => s.SqlServerPercent)} %"),
            new("Andre processer gns.",
                measured ? Format.Number(otherShare, 0) + " %" : "kan ikke måles her"),
        };

        // Average 82 gives Medium and 93 gives Critical; below 75 there is no SQL Server finding.
        // Both findings can be added together and share one evidence array.
        if (sqlShare >= 75)
        {
            findings.Add(CreateFinding(
                sqlShare >= 90 ? Severity.Critical : Severity.Medium,
                $"SQL Server har brugt {Format.Number(sqlShare, 0)} % CPU i gennemsnit de seneste {samples.Count} minutter",
                "Vedvarende højt CPU-forbrug giver længere svartider for alle og efterlader ingen reserve til spidsbelastning.",
                "Find de forespørgsler, der bruger mest CPU (Query Store: Top Resource Consuming Queries, " +
                "eller sys.dm_exec_query_stats sorteret efter total_worker_time). Typiske årsager: manglende " +
                "indexes, implicitte konverteringer, planregressioner og for høj parallelisme.",
                evidence, "cpu: sqlserver"));
        }

        if (otherShare >= 25)
        {
            findings.Add(CreateFinding(Severity.Medium,
                "Andre processer end SQL Server har brugt " + Format.Number(otherShare, 0) + " % CPU",
                "En betydelig del af CPU'en bruges af andre processer på serveren. Det tager kapacitet fra SQL " +
                "Server, og SQL Servers egne målinger forklarer ikke langsomheden.",
                "Find processen i Jobliste/Performance Monitor. Typiske syndere: antivirus uden undtagelser for " +
                "databasefiler, SSIS/SSAS/SSRS på samme server, backup-agenter. På en VM: tjek også CPU ready time på hosten.",
                evidence, "cpu: other"));
        }

        return Result(findings);
    }
}
