/*
 * Reports queries queued for memory grants. The performance counter snapshot is required, and the
 * wait-stats delta is optional. Either a nonzero Memory Grants Pending counter or at least 10,000
 * ms of RESOURCE_SEMAPHORE waiting in the interval raises one Critical finding; otherwise the rule
 * passes.
 */
using System.Globalization;
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Performance;

/// <summary>
/// Queries waiting for memory grants (sorts, hash joins on RESOURCE_SEMAPHORE).
/// </summary>
public sealed class MemoryGrantsPendingRule : Rule
{
    public override string Id => "SQLI-MEM-001";
    public override string Title => "Forespørgsler venter på hukommelse";

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var counters = context.Data.Get<CumulativeSample<PerformanceCounterSnapshot, PerformanceCounterRates>>().Snapshot;
        var resourceSemaphoreWait = 0L;
        // Wait stats are optional: if they are absent or have no delta yet, resourceSemaphoreWait
        // stays 0 and only the counter decides.
        if (context.Data.TryGet<CumulativeSample<WaitStatsSnapshot, WaitStatsDelta>>(out var waits) && waits.Delta is { } delta)
        {
            resourceSemaphoreWait = delta.Waits.Where(w => w.WaitType == "RESOURCE_SEMAPHORE").Sum(w => w.WaitTimeMs);
        }

        // A missing counter value counts as no pending grants.
        var pending = counters.MemoryGrantsPending ?? 0;
        // Both signals must be quiet to pass. Pending 0 with 12,000 ms of waiting is a finding,
        // and pending 1 with 0 ms is one too.
        if (pending == 0 && resourceSemaphoreWait < 10_000)
        {
            return RuleEvaluation.Passed();
        }

        return RuleEvaluation.Found(CreateFinding(
            Severity.Critical,
            Title,
            "Forespørgsler med sorteringer og hash joins skal have tildelt hukommelse, før de starter. Når der " +
            "ikke er nok, står de i kø (RESOURCE_SEMAPHORE) og ser ud til at hænge uden at bruge CPU. Ofte " +
            "skyldes det få forespørgsler med enorme, overestimerede tildelinger.",
            "Find de største tildelinger i sys.dm_exec_query_memory_grants (granted_memory_kb mod used_memory_kb). " +
            "Ret dårlige kardinalitetsestimater (statistik, parameter sniffing), eller begræns med Resource " +
            "Governor eller MAX_GRANT_PERCENT-hint. Memory grant feedback (2019+) hjælper ved gentagne forespørgsler.",
            [
                new Evidence("Memory Grants Pending", pending.ToString(CultureInfo.InvariantCulture)),
                new Evidence("Memory Grants Outstanding", counters.MemoryGrantsOutstanding?.ToString(CultureInfo.InvariantCulture) ?? "?"),
                new Evidence("RESOURCE_SEMAPHORE i intervallet", Format.Number(resourceSemaphoreWait) + " ms"),
            ],
            references: [Docs.Learn("sys.dm_exec_query_memory_grants", "relational-databases/system-dynamic-management-views/sys-dm-exec-query-memory-grants-transact-sql")]));
    }
}
