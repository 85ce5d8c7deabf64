/*
 * Reports Query Store plans that are forced but that SQL Server fails to apply, in every database
 * in the snapshot, each as a medium-severity finding. Each finding carries the shortened query
 * text, how many times forcing failed and the last reason, a database/query key, and a T-SQL
 * remedy that switches to the database and unforces that query and plan pair.
 */
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Performance;

/// <summary>
/// Manually forced plans that no longer succeed. SQL Server recompiles around the force, the forced
/// plan burns CPU on every compilation, and the query keeps running the unforced (possibly worse) plan.
/// </summary>
public sealed class FailedForcedPlanRule : Rule
{
    public override string Id => "SQLI-QS-002";

    public override string Title => "Forceret plan kan ikke bruges";

    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.QueryStore];

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // The nested from clauses flatten databases × failed forced plans into one finding per
        // failed plan. A null Reason shows as fallback text in the title, while the advice picks
        // the index-restoring text only when Reason is exactly "NO_INDEX".
        var findings = from db in context.Data.Get<QueryStoreSnapshot>().Databases
                       from f in db.FailedForcedPlans
                       select CreateFinding(
                           Severity.Medium,
                           $"{db.Name}: forceret plan {f.PlanId} for query {f.QueryId} fejler ({f.Reason ?? "ukendt årsag"})",
                           "Planen er forceret i Query Store, men SQL Server kan ikke genskabe den, typisk fordi et index, den bruger, er " +
                           "slettet eller omdøbt (NO_INDEX), eller fordi skemaet er ændret. Forespørgslen kører så med en ny plan, måske " +
                           "netop den dårlige, forceringen skulle forhindre, og hver kompilering bruger ekstra tid på det mislykkede forsøg.",
                           f.Reason == "NO_INDEX"
                               ? "Genopret det index, planen bruger (se planens XML), eller fjern forceringen og find en ny god plan."
                               : "Fjern forceringen, og vurdér forespørgslen igen. Se last_force_failure_reason_desc i sys.query_store_plan.",
                           new List<Evidence>
                           {
                               new("Forespørgsel", QueryStoreText.Shorten(f.QueryText), true),
                               new("Fejl", $"{Format.Number(f.FailureCount)} gange, senest {f.Reason}")
                           },
                           $"query: {db.Name}/{f.QueryId}",
                           $"{QueryStoreText.Use(db.Name)}\nEXEC sys.sp_query_store_unforce_plan @query_id = {f.QueryId}, @plan_id = {f.PlanId};",
                           [QueryStoreText.Docs]);

        // Take keeps the first MaxFindingsPerRule findings in snapshot order (database, then
        // plan). There is no ranking, so which plans survive the cap depends on how the snapshot
        // lists them.
        return Result(findings.Take(QueryStoreText.MaxFindingsPerRule));
    }
}
