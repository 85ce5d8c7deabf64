/*
 * Reports heaps that have at least 10,000 rows and at least 10,000 forwarded fetches, each as a
 * critical finding. Each database's HEAP entries are paired with the database name and ordered by
 * forwarded fetches, highest first. The list is then capped at IndexText.MaxFindingsPerRule, and
 * each finding carries a script that rebuilds the heap.
 */
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Indexes;

/// <summary>Forwarded records in heaps: rows that have grown and been moved, so every time they are read another page has to be followed.</summary>
public sealed class ForwardedRecordsRule : Rule
{
    public override string Id => "SQLI-IDX-004";
    public override string Title => "Heap med mange forwarded records";
    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.DynamicManagementViews];

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Both thresholds must hold: a heap with 50,000 fetches but 5,000 rows is skipped, and so
        // is a large heap with 9,999 fetches. Ordering comes before Take, so the cap keeps the
        // heaps with the most fetches.
        return Result(IndexText.Snapshot(context).Databases
            .SelectMany(db => db.Indexes.Where(i => i.Type == "HEAP" && i.Rows >= 10000 && i.ForwardedFetches >= 10000)
                .Select(i => (Database: db.Name, Index: i)))
            .OrderByDescending(x => x.Index.ForwardedFetches)
            .Take(IndexText.MaxFindingsPerRule)
            .Select(x => CreateFinding(
                Severity.Critical,
                $"{x.Database}.{x.Index.QualifiedTable}: {Format.Number(x.Index.ForwardedFetches)} forwarded fetches",
                "Tabellen er en heap (uden clustered index). Når en række vokser og ikke kan være på sin side, flyttes den og efterlader en henvisning. Hver læsning af rækken skal derefter følge henvisningen, hvilket giver ekstra, tilfældig I/O.",
                "Giv tabellen et clustered index (typisk den bedste løsning), eller genopbyg heapen med ALTER TABLE … REBUILD, som fjerner henvisningerne indtil videre.",
                [
                    new Evidence("Rækker", Format.Number(x.Index.Rows), false),
                    new Evidence("Forwarded fetches siden genstart", Format.Number(x.Index.ForwardedFetches), false)
                ],
                $"heap: {x.Database}.{x.Index.QualifiedTable}",
                $"{IndexText.Use(x.Database)}\nALTER TABLE {IndexText.Table(x.Index)} REBUILD;",
                IndexText.Docs("Heaps", "relational-databases/indexes/heaps-tables-without-clustered-indexes"))));
    }
}
