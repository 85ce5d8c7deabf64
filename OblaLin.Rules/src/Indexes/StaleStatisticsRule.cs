/*
 * Lists statistics of two kinds: those never updated on a table with rows, and those on a table of
 * at least MinRows rows where modifications have reached MinModifiedShare of the rows. Matches
 * from every database are sorted with never-updated statistics first, then by modification count.
 * The list is capped at IndexText.MaxFindingsPerRule and turned into medium findings with an
 * UPDATE STATISTICS script. The title shows the changed percentage when a last update time exists,
 * and the row count otherwise.
 */
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Indexes;

/// <summary>Stale statistics on large tables: the optimizer makes decisions based on old data. Auto-update lags as tables grow.</summary>
public sealed class StaleStatisticsRule : Rule
{
    /// <summary>
    /// This row floor applies only to the modification test. A never-updated statistic on any
    /// non-empty table qualifies regardless of its size.
    /// </summary>
    public const long MinRows = 10_000;
    /// <summary>
    /// The share of rows that must have changed: a table of 20,000 rows needs at least 4,000
    /// modifications.
    /// </summary>
    public const double MinModifiedShare = 0.2;

    public override string Id => "SQLI-STAT-001";
    public override string Title => "Forældede statistikker på store tabeller";
    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.DynamicManagementViews];

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // && binds tighter than ||, so the filter reads as (never updated and rows > 0) or (rows ≥
        // MinRows and modifications ≥ the share). Sorting the boolean in descending order puts
        // never-updated entries first. An entry with a last update can only pass the second test,
        // so its Rows is at least MinRows and the percentage never divides by zero. For example,
        // 12,000 modifications on 40,000 rows shows 30 %.
        return Result(IndexText.Snapshot(context).Databases
            .SelectMany(db => db.Statistics.Where(s =>
                    // never updated, or 20% or more of the rows changed
                    !s.LastUpdated.HasValue && s.Rows > 0 || s.Rows >= MinRows && s.Modifications >= s.Rows * MinModifiedShare)
                .Select(s => (Database: db.Name, Statistic: s)))
            .OrderByDescending(x => !x.Statistic.LastUpdated.HasValue)
            .ThenByDescending(x => x.Statistic.Modifications)
            .Take(IndexText.MaxFindingsPerRule)
            .Select(x => CreateFinding(
                Severity.Medium,
                x.Statistic.LastUpdated.HasValue
                    ? $"{x.Database}.{x.Statistic.Schema}.{x.Statistic.Table}: statistikken {x.Statistic.Name} er {Format.Number(100.0 * x.Statistic.Modifications / x.Statistic.Rows, 0)} % ændret"
                    : $"{x.Database}.{x.Statistic.Schema}.{x.Statistic.Table}: statistikken {x.Statistic.Name} er aldrig opdateret ({Format.Number(x.Statistic.Rows)} rækker)",
                "Optimizeren vælger planer ud fra statistikkernes billede af data. Når en stor del af rækkerne er ændret siden seneste opdatering, rammer estimaterne ved siden af: for små memory grants, forkerte join-typer og spild til tempdb.",
                "Opdatér statistikkerne som en del af det faste vedligehold (fx Ola Hallengrens IndexOptimize med @UpdateStatistics = 'ALL' og @OnlyModifiedStatistics = 'Y'). For store tabeller med stigende nøgler hjælper hyppigere opdatering eller compatibility level 130+ med den dynamiske tærskel.",
                [
                    new Evidence("Rækker", Format.Number(x.Statistic.Rows), false),
                    new Evidence("Ændringer siden opdatering", Format.Number(x.Statistic.Modifications), false),
                    new Evidence("Senest opdateret", Format.Date(x.Statistic.LastUpdated), false)
                ],
                $"statistic: {x.Database}.{x.Statistic.Schema}.{x.Statistic.Table}.{x.Statistic.Name}",
                $"{IndexText.Use(x.Database)}\nUPDATE STATISTICS {IndexText.Quote(x.Statistic.Schema)}.{IndexText.Quote(x.Statistic.Table)} {IndexText.Quote(x.Statistic.Name)};",
                IndexText.Docs("Statistics", "relational-databases/statistics/statistics"))));
    }
}
