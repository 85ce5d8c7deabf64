/*
 * Scans recent Query Store plans in each database, grouped by query, and flags queries whose
 * duration varies widely, either between plans or within the most-executed plan. Each finding is
 * stored with the query's total duration as its impact. All findings are then ranked by impact and
 * capped. When the instance's major version is 16 or higher, the finding adds a Query Store hint
 * remedy and mentions Parameter Sensitive Plan optimization.
 */
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Performance;

/// <summary>
/// Parameter sensitive query (parameter sniffing): one query has plans whose performance differs
/// hugely with the parameter values seen at compile time.
/// </summary>
public sealed class ParameterSensitivityRule : Rule
{
    /// <summary>
    /// Applies only to the single-plan check: the dominant plan needs at least 100 executions.
    /// </summary>
    public const int MinExecutions = 100;
    /// <summary>
    /// Equals 1 second in microseconds; the dominant plan's worst run must reach it.
    /// </summary>
    public const double MinMaxDurationUs = 1_000_000;

    public override string Id => "SQLI-QS-003";

    public override string Title => "Parameterfølsom forespørgsel (parameter sniffing)";

    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.QueryStore];

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var version = context.Instance.Version;

        var findings = new List<(double Impact, Finding Finding)>();
        foreach (var db in context.Data.Get<QueryStoreSnapshot>().Databases)
        {
            foreach (var group in db.Plans.Where(p => p.IsRecent).GroupBy(p => p.QueryId))
            {
                // Plans with fewer than 10 executions are dropped. If none remain, MaxBy returns
                // null and the query is skipped, so the Min and Max below never see an empty list.
                var plans = group.Where(p => p.Executions >= 10).ToList();
                var dominant = plans.MaxBy(p => p.Executions);
                if (dominant is null) continue;

                var fastest = plans.Min(p => p.AverageDurationUs);
                var slowest = plans.Max(p => p.AverageDurationUs);

                // For example, plans averaging 20 ms and 300 ms give 300/20 = 15 ≥ 10, and 300,000
                // µs ≥ 100,000, so this counts as spread. Requiring fastest > 0 keeps the ratio
                // from dividing by zero.
                bool planSpread = plans.Count >= 2 && fastest > 0 && slowest / fastest >= 10 && slowest >= 100_000; // ≥100 ms
                // For example, a dominant plan with 500 executions, a 50 ms average and a 2 s
                // maximum gives 2,000,000/50,000 = 40 ≥ 20. It also needs a standard deviation of
                // at least twice the average (100 ms here).
                bool oneExtreme = dominant.Executions >= MinExecutions && dominant.MaxDurationUs >= MinMaxDurationUs && dominant.AverageDurationUs > 0 &&
                                  dominant.MaxDurationUs / dominant.AverageDurationUs >= 20 && dominant.MaxStdevDurationUs / dominant.AverageDurationUs >= 2;
                if (!planSpread && !oneExtreme) continue;

                var evidence = new List<Evidence> { new("Forespørgsel", QueryStoreText.Describe(dominant), true) };
                // Lists every retained plan, fastest average first, after the query description.
                evidence.AddRange(plans.OrderBy(p => p.AverageDurationUs)
                    .Select(p => new Evidence($"Plan {p.PlanId}", $"{Format.Number(p.Executions)} udførelser, gns. {QueryStoreText.Ms(p.AverageDurationUs)}, min. {QueryStoreText.Ms(p.MinDurationUs)}, maks. {QueryStoreText.Ms(p.MaxDurationUs)}")));

                // Only on major version 16 or higher is a hint script offered; otherwise the
                // remedy is null.
                string? remedy = version.Major >= 16
                    ? $"{QueryStoreText.Use(db.Name)}\n-- Midlertidigt, uden kodeændring (SQL Server 2022+):\nEXEC sys.sp_query_store_set_hints @query_id = {group.Key}, @query_hints = N'OPTION (RECOMPILE)';"
                    : null;

                // The impact is the summed total duration of the retained plans. When both
                // conditions hold, the description uses the plan-spread wording.
                findings.Add((plans.Sum(p => p.TotalDurationUs), CreateFinding(
                    Severity.Info,
                    $"{db.Name}: query {group.Key} har meget svingende svartider",
                    planSpread
                        ? $"Forespørgslen har det seneste døgn brugt {plans.Count} planer, hvor den langsomste i gennemsnit er {Format.Number(slowest / fastest, 0)}× langsommere end den hurtigste. " +
                          "Planen vælges ud fra parameterværdierne ved kompilering; passer den ikke til de næste værdier, bliver det langsomt."
                        : $"Den samme plan tager i gennemsnit {QueryStoreText.Ms(dominant.AverageDurationUs)}, men op til {QueryStoreText.Ms(dominant.MaxDurationUs)}. " +
                          "Så store udsving skyldes typisk skævt fordelte data, hvor én plan ikke passer til alle parameterværdier.",
                    (version.Major >= 16 ? "På SQL Server 2022 med compatibility level 160 kan Parameter Sensitive Plan optimization løse det automatisk. " : string.Empty) +
                    "Ellers: vælg ud fra, hvor ofte forespørgslen kører: OPTION (RECOMPILE) til sjældne, tunge forespørgsler; OPTIMIZE FOR til en repræsentativ værdi; eller del forespørgslen op efter datafordelingen. " +
                    "Query Store hints (2022+) kan afprøve et hint uden kodeændring.",
                    evidence,
                    $"query: {db.Name}/{group.Key}",
                    remedy,
                    [Docs.Learn("Parameter Sensitive Plan optimization", "relational-databases/performance/parameter-sensitive-plan-optimization")])));
            }
        }

        // Sorting before Take means the cap keeps the highest-impact queries across all databases,
        // not the first ones found.
        return Result(findings.OrderByDescending(f => f.Impact).Take(QueryStoreText.MaxFindingsPerRule).Select(f => f.Finding));
    }
}
