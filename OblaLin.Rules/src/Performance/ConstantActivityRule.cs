using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Performance;

/// <summary>
/// A cached plan that keeps a full CPU core busy is the classic signature of a statement something calls in a
/// loop from an application or a job (or one heavy query that just never stops). Over 100 % means it is
/// using several cores at once.
/// </summary>
public sealed class ConstantActivityRule : Rule
{
    /// <summary>
    /// Plans younger than this are skipped. On a plan cached only minutes ago, a few seconds of CPU
    /// already reads as a large share of a core, so the percentage would be too noisy.
    /// </summary>
    public static readonly TimeSpan MinimumLifetime = TimeSpan.FromHours(1);

    public override string Id => "SQLI-CPU-002";
    public override string Title => "Sætning kører næsten uafbrudt";

    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.DynamicManagementViews];

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // ActivityPercent is nullable. A null value fails the "> threshold" comparison, so only
        // plans with a value reach the ! dereferences below.
        var snapshot = context.Data.Get<CumulativeSample<QueryStatsSnapshot, QueryStatsDelta>>().Snapshot;
        var threshold = snapshot.ActivityThresholdPercent;

        // Only the five busiest qualifying statements become findings, highest activity first. The
        // 15-minute window is measured against the server's clock, not the local clock.
        IReadOnlyCollection<Finding> heavy = snapshot.Queries
            // "Currently running" needs the latest statement snapshot; here it just means "executed in the
            // last 15 minutes".
            .Where(q => q.LastExecutionAt >= snapshot.ServerTime.AddMinutes(-15)
                     && q.LastExecutionAt - q.CreatedAt >= MinimumLifetime
                     && q.ActivityPercent > threshold)
            .OrderByDescending(q => q.ActivityPercent)
            .Take(5)
            .Select(q => CreateFinding(
                Severity.Low,
                "En sætning har brugt " + Format.Number(q.ActivityPercent!.Value, 0) + " % af en CPU-kerne i "
                    + Format.Age(q.LastExecutionAt - q.CreatedAt),
                "Sætningens samlede CPU-tid er mere end " + Format.Number(threshold, 0)
                    + " % af den tid, den har ligget i plan cache. Den bruger i praksis én CPU-kerne konstant "
                    + "(over 100 % betyder flere kerner). Det er typisk en sætning, der kaldes i en løkke fra en "
                    + "applikation eller et job, eller en tung forespørgsel, der kører hele tiden.",
                "Find sætningen under tungeste forespørgsler i analysen (sorteret efter CPU), og find ud af, hvem "
                    + "der kalder den så ofte. Se planen for manglende indexes. OblaLin ændrer aldrig noget: "
                    + "tøm ikke plan cache for at få fundet væk – det skjuler kun tallet.",
                [
                    new Evidence("Aktivitet", Format.Number(q.ActivityPercent!.Value, 0) + " % af en kerne", false),
                    new Evidence("I plan cache", Format.Age(q.LastExecutionAt - q.CreatedAt), false),
                    new Evidence("CPU i alt", Format.Number(q.WorkerTimeUs / 1_000_000.0, 0) + " s", false),
                    new Evidence("Kørsler", Format.Number(q.Executions), false),
                    new Evidence("Database", q.DatabaseName ?? "–", false),
                    new Evidence("Sætning", q.Text is { Length: > 500 } ? q.Text[..500] + " …" : q.Text ?? "–", true),
                ],
                subject: "query: " + q.Key))
            .ToArray();

        // An empty array is passed on when nothing qualifies.
        return Result(heavy);
    }
}
