/*
 * Finds enabled, non-unique nonclustered indexes that have been written to but never read over a
 * long enough tracking period, and proposes disabling them. If no index in any database has been
 * tracked for IndexText.MinUptimeForUsage, IndexText.RequireUptime is called first. The rule then
 * filters, ranks, caps the list at IndexText.MaxFindingsPerRule and builds findings. Indexes of
 * 1024 MB or more are critical, the rest medium.
 */
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Indexes;

/// <summary>Index with writes but no reads: pure cost.</summary>
public sealed class UnusedIndexRule : Rule
{
    public override string Id => "SQLI-IDX-002";
    public override string Title => "Ubrugt index koster ved hver skrivning";
    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.DynamicManagementViews];

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var snapshot = IndexText.Snapshot(context);
        // This check runs only when no index at all has been tracked long enough. If at least one
        // has, evaluation goes on, and any index with shorter tracking is dropped by the filter
        // below.
        if (!snapshot.Databases.SelectMany(db => db.Indexes).Any(i => snapshot.TrackedFor(i) >= IndexText.MinUptimeForUsage))
            IndexText.RequireUptime(context);
        // Both Reads and TrackedReads must be zero, and the write count is the larger of
        // UserUpdates and TrackedWrites. An index needs 1,000 writes or 100 MB: 500 writes at 20
        // MB is dropped, but 500 writes at 150 MB is kept. The rank adds writes to UsedPages, so
        // 2,000 writes and 3,000 pages score 5,000.
        return Result(snapshot.Databases
            .SelectMany(db => db.Indexes.Select(i => (Database: db.Name, Index: i)))
            .Where(x =>
                x.Index.Type == "NONCLUSTERED" && !x.Index.IsPrimaryKey && !x.Index.IsUniqueConstraint &&
                !x.Index.IsUnique && !x.Index.IsDisabled &&
                snapshot.TrackedFor(x.Index) >= IndexText.MinUptimeForUsage &&
                x.Index.Reads == 0 && x.Index.TrackedReads == 0 &&
                // small and hardly updated: negligible cost
                (Math.Max(x.Index.UserUpdates, x.Index.TrackedWrites) >= 1000 || x.Index.SizeMb >= 100))
            .OrderByDescending(x => Math.Max(x.Index.UserUpdates, x.Index.TrackedWrites) + x.Index.UsedPages)
            .Take(IndexText.MaxFindingsPerRule)
            .Select(x => CreateFinding(
                x.Index.SizeMb >= 1024 ? Severity.Critical : Severity.Medium,
                $"{x.Database}.{x.Index.QualifiedTable}: index {x.Index.Name} er ikke læst i {Format.Age(snapshot.TrackedFor(x.Index))}",
                "Indexet opdateres ved hver INSERT, UPDATE og DELETE på tabellen, men ingen forespørgsel har læst det, så længe OblaLin har fulgt det (også hen over genstarter af SQL Server). Det koster skrivninger, transaktionslog, backup-størrelse og vedligeholdelsestid.",
                "Deaktivér indexet (ALTER INDEX … DISABLE) i stedet for at slette det, så definitionen bevares, og vent en hel forretningscyklus (måneds- og kvartalsafslutning, rapporter). Er det stadig ubrugt, kan det slettes. Genopret med ALTER INDEX … REBUILD.",
                [
                    new Evidence("Index", $"{x.Index.Name} ({IndexText.Columns(x.Index.KeyColumns)})", false),
                    new Evidence("Skrivninger / læsninger", $"{Format.Number(Math.Max(x.Index.UserUpdates, x.Index.TrackedWrites))} / 0", false),
                    new Evidence("Størrelse", $"{Format.Number(x.Index.SizeMb, 0)} MB", false),
                    new Evidence("Periode", $"fulgt i {Format.Age(snapshot.TrackedFor(x.Index))} (seneste genstart for {Format.Age(snapshot.Uptime)} siden)", false)
                ],
                $"index: {x.Database}.{x.Index.QualifiedTable}.{x.Index.Name}",
                $"{IndexText.Use(x.Database)}\nALTER INDEX {IndexText.Quote(x.Index.Name)} ON {IndexText.Table(x.Index)} DISABLE;",
                IndexText.Docs("sys.dm_db_index_usage_stats", "relational-databases/system-dynamic-management-views/sys-dm-db-index-usage-stats-transact-sql"))));
    }
}
