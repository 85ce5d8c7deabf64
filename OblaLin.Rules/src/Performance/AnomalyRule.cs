/*
 * Compares current SQL Server CPU, batch requests per second and page life expectancy with the
 * instance's baseline for the current hour of the week, and reports values far outside it. Only
 * baseline metrics with at least BaselineCalculator.MinSamples samples are used. If none qualify,
 * the rule throws instead of passing. Each metric is checked on its own, and only when both its
 * baseline and its live data exist, so a run yields zero to three findings. Anomaly turns each hit
 * into a finding showing the current value next to the baseline mean, spread and sample count.
 */
using OblaLin.Core.Collection;
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Performance;

/// <summary>
/// Usaedvanlig aktivitet i forhold til hvordan instansen plejer at bruge ressourcerne,
/// og paa dette tidspunkt af ugen.
///
/// Det vi maaler aktiviteten med, er ressourceforbrug: CPU, batch requests og
/// page life expectancy.
/// </summary>
public sealed class AnomalyRule : Rule
{
    /// <summary>
    /// These keys are looked up in baseline.Metrics and must match the names the metrics are stored
    /// under there.
    /// </summary>
    public const string CpuMetric = "cpu.sqlserver";
    public const string BatchMetric = "workload.batch_requests";
    public const string PleMetric = "memory.ple";

    public override string Id => "SQLI-ANOM-001";

    public override string Title => "Usædvanlig belastning i forhold til det normale";

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var baseline = context.Data.Get<BaselineSnapshot>();
        // A metric with too few samples is simply absent from this dictionary, so its check below
        // is skipped while the others still run.
        var established = baseline.Metrics.Where(m => m.Value.Samples >= BaselineCalculator.MinSamples)
            .ToDictionary(m => m.Key, m => m.Value);

        // Throwing here, instead of returning an empty result, separates "not enough history yet"
        // from "nothing unusual".
        if (established.Count == 0)
        {
            throw new DataUnavailableException(
                "Baseline kræver data fra mindst to-tre uger for denne time på ugen; der er "
                + "endnu ikke nok historik.");
        }

        var findings = new List<Finding>();
        // HourOfWeek counts from Monday 00 UTC: /24 gives the day and %24 the hour. For example,
        // 50 gives day 2 (onsdag) and "kl. 02–03 UTC". 167 gives søndag 23–00, because (23 + 1) %
        // 24 wraps to 0.
        string slot = $"{DayName(baseline.HourOfWeek / 24)} kl. "
            + $"{baseline.HourOfWeek % 24:00}–{(baseline.HourOfWeek % 24 + 1) % 24:00} UTC";

        // ---- CPU -----------------------------------------------------------
        if (established.TryGetValue(CpuMetric, out var cpuBaseline)
            && context.Data.TryGet<CpuUtilization>(out var cpu)
            && cpu.Samples.Count >= 5)
        {
            // The rule averages the latest 15 samples, or all of them if there are fewer, with at
            // least 5 required above, so one spike alone does not trigger it.
            double recent = cpu.Samples.TakeLast(15).Average(s => s.SqlServerPercent);

            // CPU needs at least 50 % in absolute terms and a margin above the mean of at least 3σ
            // or 20 points, whichever is larger. With mean 30 and σ 4 the bar is 50, so 55 fires.
            // With σ 10 the bar is 60.
            if (recent >= 50 && recent >= cpuBaseline.Mean + Math.Max(3 * cpuBaseline.StandardDeviation, 20))
            {
                findings.Add(Anomaly("cpu", Severity.Medium,
                    $"SQL Server bruger {Format.Number(recent, 0)} % CPU; normalt {Format.Number(cpuBaseline.Mean, 0)} % på dette tidspunkt",
                    "Belastningen er markant højere end den plejer at være på netop dette tidspunkt af ugen. "
                    + "Det tyder på en ændring: en ny eller ændret forespørgsel, en planregression, et job der "
                    + "kører på et nyt tidspunkt, eller mere trafik.",
                    "Se Query Store (Top Resource Consuming Queries) for den seneste time sammenlignet med samme "
                    + "tid sidste uge, og tjek planregressioner (SQLI-QS-001) og nye deployments.",
                    slot, recent, cpuBaseline, "%"));
            }
        }

        // ---- Batch requests/sek ---------------------------------------------
        if (established.TryGetValue(BatchMetric, out var batchBaseline)
            && context.Data.TryGet<CumulativeSample<PerformanceCounterSnapshot, PerformanceCounterRates>>(out var counters)
            && counters.Delta?.BatchRequestsPerSecond is { } batches)
        {
            // Delta may be null, and then this block is skipped. The high side needs at least
            // 100/s and mean + max(3σ, mean), which means at least double the mean. With mean 200
            // and σ 30 the bar is 400.
            if (batches >= 100 && batches >= batchBaseline.Mean + Math.Max(3 * batchBaseline.StandardDeviation, batchBaseline.Mean))
            {
                findings.Add(Anomaly("batch-requests", Severity.Info,
                    Format.Number(batches, 0) + " batch requests/s; normalt "
                    + Format.Number(batchBaseline.Mean, 0) + " på dette tidspunkt",
                    "Serveren modtager langt flere forespørgsler end normalt på dette tidspunkt. Det kan være "
                    + "forventet (kampagne, månedsafslutning) eller en fejl, fx en applikation i en genforsøgs-løkke "
                    + "eller en cache der ikke virker.",
                    "Find de programmer og forespørgsler, der står for stigningen (sys.dm_exec_sessions efter "
                    + "program_name, Query Store efter antal udførelser).",
                    slot, batches, batchBaseline, "/s"));
            }
            else if (batchBaseline.Mean >= 50 && batches <= batchBaseline.Mean * 0.3)
            {
                // This branch is reached only when the high-side test failed. It needs a baseline
                // mean of at least 50 and a current rate no higher than 30 % of it. With mean 200,
                // it fires at 60/s or lower.
                findings.Add(Anomaly("batch-requests", Severity.Medium,
                    $"Kun {Format.Number(batches, 0)} batch requests/s; normalt {Format.Number(batchBaseline.Mean, 0)} på dette tidspunkt",
                    "Serveren modtager langt færre forespørgsler end normalt på dette tidspunkt. Det tyder på, at "
                    + "en applikation er nede, ikke kan forbinde, eller at trafikken er flyttet til en anden server.",
                    "Tjek applikationerne, der bruger serveren, og om de kan forbinde (login-fejl i error log, "
                    + "netværk, DNS, failover).",
                    slot, batches, batchBaseline, "/s"));
            }
        }

        // ---- Page life expectancy -------------------------------------------
        if (established.TryGetValue(PleMetric, out var pleBaseline)
            && context.Data.TryGet<CumulativeSample<PerformanceCounterSnapshot, PerformanceCounterRates>>(out var counter)
            && counter.Snapshot.PageLifeExpectancySeconds is { } ple)
        {
            // Page life expectancy is read from the current snapshot, not the delta. It fires only
            // if the baseline mean is at least 300 s and the current value is at most 30 % of it.
            // With mean 1000 s, that means 300 s or lower.
            if (pleBaseline.Mean >= 300 && ple <= pleBaseline.Mean * 0.3)
            {
                findings.Add(Anomaly("ple", Severity.Medium,
                    $"Page life expectancy er {Format.Number(ple)} s; normalt {Format.Number(pleBaseline.Mean, 0)} s på dette tidspunkt",
                    "Sider bliver smidt ud af buffer pool langt hurtigere end normalt. Noget læser meget mere data "
                    + "end det plejer, typisk en forespørgsel, der er begyndt at scanne en stor tabel, eller et "
                    + "vedligeholdelsesjob.",
                    "Find forespørgslerne med flest læsninger den seneste time (Query Store eller "
                    + "sys.dm_exec_query_stats efter total_logical_reads).",
                    slot, ple, pleBaseline, " s"));
            }
        }

        // The findings list may be empty here, which means all established metrics were within
        // range.
        return Result(findings);
    }

    /// <summary>
    /// The unit string is appended directly after the number, which is why the seconds unit is
    /// passed with a leading space.
    /// </summary>
    private Finding Anomaly(
        string what,
        Severity severity,
        string title,
        string explanation,
        string recommendation,
        string slot,
        double current,
        MetricBaseline baseline,
        string unit)
    {
        // Fingerprint uden tidspunkt og antal målepunkter, så en vedvarende anomali
        // beholder samme identitet fra kørsel til kørsel.
        return CreateFinding(
            severity,
            title,
            explanation,
            recommendation,
            new[]
            {
                Evidence("Nu", Format.Number(current, 1) + unit),
                Evidence("Normalt",
                    $"{Format.Number(baseline.Mean, 1)}{unit} ± {Format.Number(baseline.StandardDeviation, 1)} "
                    + $"({slot}, {baseline.Samples} målepunkter)"),
            },
            $"anomaly: {what}");
    }

    /// <summary>
    /// Any value outside 0–5 falls through to søndag, not only 6.
    /// </summary>
    private static string DayName(int day) => day switch
    {
        0 => "mandag",
        1 => "tirsdag",
        2 => "onsdag",
        3 => "torsdag",
        4 => "fredag",
        5 => "lørdag",
        _ => "søndag",
    };
}
