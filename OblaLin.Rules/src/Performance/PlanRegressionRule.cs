using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Performance;

/// <summary>
/// A query whose latest plan (last 24 hours in Query Store) is markedly slower than a plan used the week
/// before: plan regression, the classic symptom of parameter sniffing, stale statistics or index changes.
/// Signature: average duration at least doubled per execution, at least a minute of extra duration in
/// the last day and at least 10 executions. Queries that only just appeared are left out.
/// </summary>
public sealed class PlanRegressionRule : Rule
{
    public const int MinExecutions = 10;
    public const double MinSlowdown = 2;
    public const double MinExtraDurationUs = 60_000_000;

    public override string Id => "SQLI-QS-001";
    public override string Title => "Planregression: forespørgsel har fået en langsommere plan";

    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.QueryStore];

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var snapshot = context.Data.Get<QueryStoreSnapshot>();

        var findings = new List<(double ExtraMicroseconds, Finding Finding)>();

        foreach (var database in snapshot.Databases)
        {
            foreach (var query in database.Plans.GroupBy(static p => p.QueryId))
            {
                // The good plan: the fastest earlier plan with enough executions to stand for anything.
                var best = query
                    .Where(static p => !p.IsRecent && p.Executions >= MinExecutions)
                    .MinBy(static p => p.AverageDurationUs);
                if (best is null)
                    continue;

                // Recent plans that are clearly slower per execution and burn time overall.
                var suspicious = query
                    .Where(p => p.IsRecent && p.PlanId != best.PlanId && p.Executions >= MinExecutions
                             && p.AverageDurationUs >= best.AverageDurationUs * MinSlowdown)
                    .Select(p => (Plan: p, ExtraUs: (p.AverageDurationUs - best.AverageDurationUs) * p.Executions))
                    .Where(static x => x.ExtraUs >= MinExtraDurationUs)
                    .ToList();
                if (suspicious.Count == 0)
                    continue;

                // Only one finding is made per query, for the recent plan that costs the most
                // extra time.
                var (worst, extraUs) = suspicious.MaxBy(static x => x.ExtraUs);
                // best's average is non-zero here whenever the slowdown test passed with a
                // positive recent average.
                var ratio = worst.AverageDurationUs / best.AverageDurationUs;
                // 600,000,000 µs is 10 minutes of extra duration in the last day.
                var severity = extraUs >= 600_000_000 ? Severity.Medium : Severity.Low;

                findings.Add((extraUs, CreateFinding(
                    severity,
                    $"{database.Name}: query {query.Key} er blevet {Format.Number(ratio, 1)}× langsommere med plan {worst.PlanId}",
                    "Forespørgslen har inden for det seneste døgn brugt en ny plan, som er markant langsommere end den bedste plan fra "
                        + "ugen før. Det skyldes typisk, at planen er genkompileret med andre parameterværdier (parameter sniffing), efter "
                        + "opdaterede statistikker eller efter en ændring af indexes. Den ekstra tid rammer hver eneste udførelse.",
                    "Sammenlign planerne i SSMS (Query Store → Regressed Queries). Er plan " + best.PlanId + " god i alle tilfælde, kan den "
                        + "forceres som akut løsning, og årsagen findes bagefter. Følg op på, om forceringen lykkes (se SQLI-QS-002). På "
                        + "Enterprise Edition kan automatic tuning (FORCE_LAST_GOOD_PLAN) gøre dette automatisk.",
                    [
                        new Evidence("Forespørgsel", QueryStoreText.Describe(worst.QueryText is null ? best : worst), true),
                        new Evidence($"Ny plan {worst.PlanId} (seneste døgn)", $"{Format.Number(worst.Executions)} udførelser, gns. "
                            + $"{QueryStoreText.Ms(worst.AverageDurationUs)}, {Format.Number(worst.AverageLogicalReads, 0)} læsninger", false),
                        new Evidence($"Bedste plan {best.PlanId} (ugen før)", $"{Format.Number(best.Executions)} udførelser, gns. "
                            + $"{QueryStoreText.Ms(best.AverageDurationUs)}, {Format.Number(best.AverageLogicalReads, 0)} læsninger", false),
                        new Evidence("Ekstra tid seneste døgn", QueryStoreText.Seconds(extraUs), false),
                    ],
                    subject: $"query: {database.Name}/{query.Key}",
                    fixScript: QueryStoreText.Use(database.Name) + "\nEXEC sys.sp_query_store_force_plan @query_id = "
                        + $"{query.Key}, @plan_id = {best.PlanId};",
                    references: [QueryStoreText.Docs])));
            }
        }

        // Findings from all databases compete together. Only the ten with the most extra time are
        // kept.
        return Result(findings
            .OrderByDescending(static f => f.ExtraMicroseconds)
            .Take(QueryStoreText.MaxFindingsPerRule)
            .Select(static f => f.Finding));
    }
}
