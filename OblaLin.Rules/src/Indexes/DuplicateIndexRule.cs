/*
 * Finds nonclustered indexes that another index on the same table makes redundant, either as an
 * exact key duplicate or as a key prefix whose included columns the other index also holds.
 * Evaluate groups each database's enabled clustered and nonclustered indexes by table and asks
 * Covers whether another index covers each candidate. An index reported as redundant is then
 * barred from serving as a cover. Exact duplicates are critical, covered indexes are medium, and
 * the output is capped at IndexText.MaxFindingsPerRule.
 */
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Indexes;

/// <summary>Duplicate and overlapping indexes: cost on every write without benefit.</summary>
public sealed class DuplicateIndexRule : Rule
{
    public override string Id => "SQLI-IDX-003";
    public override string Title => "Duplikeret eller overlappende index";
    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.DynamicManagementViews];

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var found = new List<Finding>();
        foreach (var db in IndexText.Snapshot(context).Databases)
        foreach (var table in db.Indexes.Where(i => i.Type is "CLUSTERED" or "NONCLUSTERED" && !i.IsDisabled).GroupBy(i => (i.Schema, i.Table)))
        {
            var list = table.ToList();
            // Holds the ids of indexes already reported. Take two identical indexes A and B, with
            // A first in the list: A is reported as a duplicate of B. When B is checked, A cannot
            // cover it because A is in this set, so the pair yields a single finding.
            var reported = new HashSet<int>();
            // Only nonclustered indexes that back neither a primary key nor a unique constraint
            // can be reported. Clustered and constraint indexes can still act as covers.
            foreach (var redundant in list.Where(i => i.Type == "NONCLUSTERED" && !i.IsPrimaryKey && !i.IsUniqueConstraint))
            {
                // The first matching cover in list order wins. The candidate itself and any index
                // already reported are excluded.
                var other = list.FirstOrDefault(o => o.IndexId != redundant.IndexId && !reported.Contains(o.IndexId) && Covers(o, redundant));
                if (other is null) continue;
                reported.Add(redundant.IndexId);
                // When the keys are equal, ignoring case and in the same order, the candidate is a
                // duplicate. Otherwise Covers has already shown that its keys are a strictly
                // shorter prefix of the cover's keys.
                var duplicate = other.KeyColumns.SequenceEqual(redundant.KeyColumns, StringComparer.OrdinalIgnoreCase);
                found.Add(CreateFinding(
                    duplicate ? Severity.Critical : Severity.Medium,
                    $"{db.Name}.{redundant.QualifiedTable}: {redundant.Name} er {(duplicate ? "en dublet af" : "dækket af")} {other.Name}",
                    duplicate ? "To indexes har samme nøglekolonner i samme rækkefølge. Begge vedligeholdes ved hver skrivning, men kun det ene er nødvendigt." :
                        $"Nøglekolonnerne i {redundant.Name} er de første kolonner i {other.Name}, og dets øvrige kolonner findes også dér. " +
                        $"Alle forespørgsler, der kan bruge {redundant.Name}, kan også bruge {other.Name}.",
                    $"Deaktivér {redundant.Name}, og følg med i en forretningscyklus, før det slettes. Tjek, at det ikke er nævnt i index-hints.",
                    [
                        new Evidence(redundant.Name, $"({IndexText.Columns(redundant.KeyColumns)}){(redundant.IncludedColumns.Count > 0 ? " INCLUDE (" + IndexText.Columns(redundant.IncludedColumns) + ")" : string.Empty)}, {Format.Number(redundant.SizeMb, 0)} MB, {Format.Number(redundant.Reads)} læsninger", false),
                        new Evidence(other.Name ?? "(heap)", $"({IndexText.Columns(other.KeyColumns)}){(other.IncludedColumns.Count > 0 ? " INCLUDE (" + IndexText.Columns(other.IncludedColumns) + ")" : string.Empty)}, {Format.Number(other.Reads)} læsninger", false)
                    ],
                    $"index: {db.Name}.{redundant.QualifiedTable}.{redundant.Name}",
                    $"{IndexText.Use(db.Name)}\nALTER INDEX {IndexText.Quote(redundant.Name)} ON {IndexText.Table(redundant)} DISABLE;",
                    IndexText.Docs("Index design guide", "relational-databases/sql-server-index-design-guide")));
            }
        }
        // Findings are not sorted before the cap, so the kept ones follow the snapshot's database,
        // table and index order.
        return Result(found.Take(IndexText.MaxFindingsPerRule));
    }

    /// <summary>True when <paramref name="cover"/> makes <paramref name="candidate"/> redundant.</summary>
    internal static bool Covers(IndexInfo cover, IndexInfo candidate)
    {
        // Different filters mean different row sets, so the filters must match, ignoring case. Two
        // unfiltered indexes match because both filters are null.
        if (!string.Equals(cover.Filter, candidate.Filter, StringComparison.OrdinalIgnoreCase)) return false;
        // A candidate with no key columns is never treated as covered, and the cover needs at
        // least as many keys as the candidate.
        if (candidate.KeyColumns.Count == 0 || cover.KeyColumns.Count < candidate.KeyColumns.Count) return false;
        // The candidate's keys must be the cover's leading keys in the same order: (A,B) is
        // covered by (A,B,C), but not by (B,A) or (A,C,B).
        if (!cover.KeyColumns.Take(candidate.KeyColumns.Count).SequenceEqual(candidate.KeyColumns, StringComparer.OrdinalIgnoreCase)) return false;
        if (candidate.IsUnique && (!cover.IsUnique || cover.KeyColumns.Count != candidate.KeyColumns.Count)) return false; // a non-unique or wider key does not enforce the same uniqueness
        // A clustered cover counts only when its key count is the same. Included columns are not
        // checked here, because the clustered leaf level holds every column of the table.
        if (cover.Type == "CLUSTERED") return cover.KeyColumns.Count == candidate.KeyColumns.Count;
        // Every included column of the candidate must be a key or included column of the cover,
        // compared ignoring case. A candidate with no included columns passes.
        var covered = cover.KeyColumns.Concat(cover.IncludedColumns).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return candidate.IncludedColumns.All(covered.Contains);
    }
}
