using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Indexes;

/// <summary>Fælles hjælpere til indexreglerne.</summary>
internal static class IndexText
{
    /// <summary>
    /// Brackets inside a name are doubled, e.g. "a]b" becomes "[a]]b]", so the name can never close
    /// the identifier early.
    /// </summary>
    public static string Quote(string name) => "[" + name.Replace("]", "]]", StringComparison.Ordinal) + "]";

    public static string Table(IndexInfo i) => Quote(i.Schema) + "." + Quote(i.Table);

    /// <summary>Under denne oppetid vurderes brug ikke; så har målingerne ikke fået noget at vise.</summary>
    public static readonly TimeSpan MinUptimeForUsage = TimeSpan.FromDays(7);

    /// <summary>Højst 10 fund pr. regel, ellers bliver rapporten ubrugelig.</summary>
    public const int MaxFindingsPerRule = 10;

    /// <summary>Indekskolonner som SQL-liste; DESC kommer efter kolonnenavnet.</summary>
    public static string Columns(IEnumerable<string> columns)
    {
        // Only a trailing " DESC" is kept outside the brackets; "Date DESC" becomes "[Date] DESC",
        // anything else is quoted whole.
        return string.Join(", ", columns.Select(c =>
            c.EndsWith(" DESC", StringComparison.Ordinal) ? Quote(c[..^5]) + " DESC" : Quote(c)));
    }

    /// <summary>Ren SQL-liste ("A ASC, B") som en kolonneliste: ASC ryger, DESC bevares.</summary>
    public static List<string> ParseColumnList(string? list)
    {
        if (string.IsNullOrWhiteSpace(list))
        {
            return [];
        }

        // Each name is unbracketed and doubled brackets undone, the inverse of Quote. Empty or
        // null input gives an empty list, not a list with one empty name.
        return list.Split(',').Select(c => c.Trim().TrimStart('[').TrimEnd(']').Replace("]]", "]", StringComparison.Ordinal)).ToList();
    }

    /// <summary>"[Database].[dbo].[Sales]" til ("dbo", "Sales").</summary>
    public static (string Schema, string Table) ParseTable(string statement)
    {
        var parts = statement.Split("].[", StringSplitOptions.None).Select(p => p.Trim('[', ']')).ToArray();
        // With three parts or more the last two are schema and table; a lone name falls back to
        // schema "dbo". "[Db].[dbo].[Sales]" splits into "Db", "dbo", "Sales".
        return parts.Length >= 3 ? (parts[^2], parts[^1]) : ("dbo", parts[^1]);
    }

    public static Reference Docs(string title, string path) => Engine.Docs.Learn(title, path);

    /// <summary>"USE [Database];" i begyndelsen af et afhjælpningsforslag.</summary>
    public static string Use(string database) => "USE " + Quote(database) + ";";

    public static IndexSnapshot Snapshot(RuleContext context) => context.Data.Get<IndexSnapshot>();

    /// <summary>Målingerne dækker tiden siden seneste genstart; korte oppetider giver korte, misvisende målinger.</summary>
    public static IndexSnapshot RequireUptime(RuleContext context)
    {
        var snapshot = Snapshot(context);
        // Usage counters start over at restart, so under seven days of uptime the rule is reported
        // as unavailable instead of judging too few numbers.
        if (snapshot.Uptime < MinUptimeForUsage)
        {
            throw new Core.Collection.DataUnavailableException(
                "Index-brug nulstilles ved genstart; SQL Server har kun kørt i " + Format.Age(snapshot.Uptime) +
                ". Vurderes efter 7 dages oppetid.");
        }

        return snapshot;
    }
}

/// <summary>Manglende indexes med stor påvirkning: planer, der kunne have været billigere med et index.</summary>
public sealed class MissingIndexRule : Rule
{
    public override string Id => "SQLI-IDX-001";
    public override string Title => "Manglende index med stor effekt";

    /// <summary>Estimeret påvirkning under denne tærskel anmeldes ikke.</summary>
    public const double MinImprovementMeasure = 50000;

    /// <summary>Forslag, som er efterspurgt færre gange end dette (seeks plus scans), anmeldes ikke.</summary>
    public const long MinUses = 100;

    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.ViewServerStatePermission];

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var snapshot = IndexText.Snapshot(context);
        var findings = new List<(double Impact, Finding Finding)>();
        foreach (var db in snapshot.Databases)
        {
            // Both limits must hold: impact of at least 50000 and at least 100 seeks plus scans. A
            // suggestion with high impact but few uses is skipped.
            foreach (var m in db.MissingIndexes.Where(m => m.ImprovementMeasure >= MinImprovementMeasure && m.Seeks + m.Scans >= MinUses))
            {
                findings.Add((m.ImprovementMeasure, Evaluate(snapshot, db, m)));
            }
        }

        // Største påvirkning først, men ikke flere fund end IndexText.MaxFindingsPerRule tillader.
        return Result(findings.OrderByDescending(c => c.Impact).Take(IndexText.MaxFindingsPerRule).Select(c => c.Finding));
    }

    private Finding Evaluate(IndexSnapshot snapshot, IndexDatabase db, MissingIndex m)
    {
        var (schema, table) = IndexText.ParseTable(m.Table);
        var equality = IndexText.ParseColumnList(m.EqualityColumns);
        var inequality = IndexText.ParseColumnList(m.InequalityColumns);
        var include = IndexText.ParseColumnList(m.IncludedColumns);
        // Equality columns come before inequality columns, matching the key order the suggestion
        // is built from.
        var keyColumns = equality.Concat(inequality).ToList();

        var existing = db.Indexes.Where(i => i.Schema == schema && i.Table == table).ToList();
        var notes = new List<string>();

        // Forslaget dublerer nemmest noget, der allerede findes: hvis et index begynder præcis som det, skal det
        // tilpasses det, ikke erstattes af et ny nummer mere på listen.
        var partial = existing
            .Where(i => i.Type == "NONCLUSTERED" && !i.IsDisabled && i.Filter is null
                        && equality.Count > 0 && i.KeyColumns.Count >= equality.Count
                        && i.KeyColumns.Take(equality.Count).Select(k => k.Replace(" DESC", string.Empty, StringComparison.Ordinal))
                            .ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(equality)
                        && inequality.All(c => i.KeyColumns.Skip(equality.Count)
                            .Select(k => k.Replace(" DESC", string.Empty, StringComparison.Ordinal))
                            .Contains(c, StringComparer.OrdinalIgnoreCase)))
            .OrderBy(i => i.IncludedColumns.Count)
            .FirstOrDefault();

        // Skrives tabellen langt mere, end den læses, er hvert ekstra index en dyr investering.
        var baseIndex = existing.FirstOrDefault(i => i.IndexId <= 1);
        // Max(1, …) keeps the comparison meaningful when there are no reads: 50 updates against 0
        // reads compares with 10, so the note is added.
        if (baseIndex is not null && baseIndex.UserUpdates > 10 * Math.Max(1, existing.Sum(i => i.Reads)))
        {
            notes.Add("Tabellen skrives langt oftere, end den læses; hvert ekstra index gør alle skrivninger dyrere.");
        }

        // Ten or more nonclustered indexes on the table adds a note; the proposal is still made.
        if (existing.Count(i => i.Type == "NONCLUSTERED") >= 10)
        {
            notes.Add($"Tabellen har allerede {existing.Count(i => i.Type == "NONCLUSTERED")} nonclustered indexes. Overvej at samle forslag frem for at tilføje flere.");
        }

        if (include.Count > 5)
        {
            notes.Add($"Forslaget inkluderer {include.Count} kolonner. Et smallere index dækker ofte det meste af gevinsten til en brøkdel af pladsen.");
        }

        // Unlike the usage rules, this one does not require seven days of uptime; short uptime
        // only adds a note.
        if (snapshot.Uptime < IndexText.MinUptimeForUsage)
        {
            notes.Add("Tallene dækker kun " + Format.Age(snapshot.Uptime) + " siden seneste genstart.");
        }

        // Konkret forslag, så det kan vurderes og afprøves i stedet for at være bedt om på prosaisk vis.
        string quotedTable = IndexText.Quote(schema) + "." + IndexText.Quote(table);
        string includeClause = include.Count > 0 ? " INCLUDE (" + IndexText.Columns(include) + ")" : string.Empty;
        // The name uses at most the first three key columns, unquoted, e.g.
        // "IX_Sales_CustomerId_Date". Quote is applied when it is written into the script.
        string suggestedName = "IX_" + table + "_" + string.Join('_', keyColumns.Take(3));
        string fix;
        string action;
        if (partial is not null)
        {
            // Det eksisterende index dækker nøglerne; forslaget er at udvide i stedet for at oprette et nyt.
            var mergedIncludes = partial.IncludedColumns.Union(include, StringComparer.OrdinalIgnoreCase)
                .Except(partial.KeyColumns, StringComparer.OrdinalIgnoreCase).ToList();
            // DROP_EXISTING rebuilds the existing index under the same name and keys, so it is
            // extended rather than duplicated.
            fix = IndexText.Use(db.Name) + "\n" +
                  $"CREATE INDEX {IndexText.Quote(partial.Name)} ON {quotedTable} ({IndexText.Columns(partial.KeyColumns)})" +
                  (mergedIncludes.Count > 0 ? " INCLUDE (" + IndexText.Columns(mergedIncludes) + ")" : string.Empty) +
                  " WITH (DROP_EXISTING = ON);";
            action = "Udvid det eksisterende index " + partial.Name + ", som allerede har de rigtige nøglekolonner, i stedet for at oprette et nyt.";
        }
        else
        {
            fix = IndexText.Use(db.Name) + "\n" +
                  $"CREATE INDEX {IndexText.Quote(suggestedName)} ON {quotedTable} ({IndexText.Columns(keyColumns)}){includeClause};";
            action = "Opret indexet efter at have vurderet det: lighedskolonnerne står først; sæt den mest selektive forrest. Tjek i den aktuelle " +
                     "forespørgselsplan, at indexet bliver brugt, og hold øje med skrivelatens bagefter.";
        }

        var evidence =
            new List<Evidence>
            {
                new("Tabel", $"{db.Name}.{schema}.{table}"),
                new("Lighed", m.EqualityColumns ?? "–"),
                new("Ulighed", m.InequalityColumns ?? "–"),
                new("Inkluder", m.IncludedColumns ?? "–"),
                new("Brug", Format.Number(m.Seeks) + " seeks, " + Format.Number(m.Scans) + " scans siden genstart"),
                new("Estimeret forbedring", Format.Number(m.AverageUserImpact) + " % af forespørgslernes omkostning (mål: " + Format.Number(m.ImprovementMeasure) + ")"),
            };
        evidence.AddRange(notes.Select(n => new Evidence("Bemærk", n)));

        // Impact of 1000000 or more raises severity to warning; below that the finding is
        // informational.
        var severity = m.ImprovementMeasure >= 1000000 ? Severity.Medium : Severity.Info;
        return CreateFinding(
            severity,
            $"{db.Name}.{schema}.{table}: manglende index på ({string.Join(", ", keyColumns)})",
            "Optimizeren har gentagne gange kompileret planer, der ville være billigere med dette index. Forslagene er et godt spor, " +
            "men ikke et færdigt design: de ignorerer eksisterende indexes, kolonnerækkefølge og skriveomkostninger. Derfor er " +
            "forslaget her sammenholdt med tabellens nuværende indexes.",
            action,
            evidence,
            subject: $"missing-index: {db.Name}.{schema}.{table}({string.Join(",", keyColumns)})",
            fixScript: fix,
            IndexText.Docs("Tune nonclustered indexes with missing index suggestions", "relational-databases/indexes/tune-nonclustered-missing-index-suggestions"));
    }
}
