/*
 * Five rules that each inspect one analyzed cache statement at a time by implementing only
 * PlanRule.Check. PlanRule feeds statements heaviest total CPU first and drops any null result,
 * and each finding counts toward its cap of ten. So returning null here means "nothing to report"
 * for that statement. Each rule tests one plan-warning field or one pair of memory or spill totals
 * against its thresholds. It then builds a finding from PlanRule.Basics plus its own evidence,
 * with Subject(s) as the subject. The spill and grant rules replace the required capability and
 * supply a manual check text.
 */
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Performance;

/// <summary>
/// Implicit conversion that prevents an index seek.
/// </summary>
public sealed class ImplicitConversionRule : PlanRule
{
    public override string Id => "SQLI-PLAN-001";
    public override string Title => "Implicit konvertering forhindrer index seek";

    /// <summary>
    /// Statements whose plan lists no seek-preventing conversions yield null. Otherwise the
    /// evidence is Basics plus at most the first five conversion strings.
    /// </summary>
    protected override Finding? Check(RuleContext context, AnalyzedStatement s) =>
        s.Warnings.SeekPreventingConversions.Count == 0
            ? null
            : CreateFinding(
                Severity.Low,
                "Implicit konvertering forhindrer index seek i en tung forespørgsel (" + s.DatabaseName + ")",
                "En kolonne sammenlignes med en værdi af en anden datatype, så SQL Server må konvertere kolonnen i hver række. "
                    + "Et index på kolonnen kan derfor ikke bruges til at søge; i stedet scannes det. Den klassiske årsag er en applikation, "
                    + "der sender strenge som nvarchar til en varchar-kolonne (.NET sender string som nvarchar som standard).",
                "Send parameteren med kolonnens datatype: i ADO.NET/Dapper SqlDbType.VarChar eller DbType.AnsiString for varchar-kolonner; "
                    + "i Entity Framework .IsUnicode(false) på egenskaben. Alternativt kan kolonnen ændres til nvarchar, hvis data kræver det.",
                [.. Basics(s), .. s.Warnings.SeekPreventingConversions.Take(5).Select(static c => new Evidence("Konvertering", c, true))],
                Subject(s),
                references: [Docs.Learn("Data type precedence", "t-sql/data-types/data-type-precedence-transact-sql")]);
}

public sealed class NoJoinPredicateRule : PlanRule
{
    public override string Id => "SQLI-PLAN-002";
    public override string Title => "Join uden join-betingelse (kartesisk produkt)";

    /// <summary>
    /// Null when the plan has no missing-join-predicate warning. It is also null when the statement
    /// text contains "CROSS JOIN" in any casing, as a plain substring test over the whole text, so
    /// an explicitly written cross join is not reported. A null StatementText counts as no match,
    /// so the warning alone then produces a finding.
    /// </summary>
    protected override Finding? Check(RuleContext context, AnalyzedStatement s) =>
        !s.Warnings.NoJoinPredicate || (s.StatementText?.Contains("CROSS JOIN", StringComparison.OrdinalIgnoreCase) ?? false)
            ? null
            : CreateFinding(
                Severity.Medium,
                "Forespørgsel joiner uden betingelse (" + s.DatabaseName + ")",
                "Planen indeholder en join uden join-prædikat: hver række i den ene tabel kombineres med hver række i den anden. "
                    + "Det er næsten altid en fejl (en glemt ON- eller WHERE-betingelse ved gammeldags komma-joins) og vokser kvadratisk med datamængden.",
                "Find forespørgslen, og tilføj den manglende join-betingelse. Brug eksplicit JOIN … ON-syntaks, så betingelsen ikke kan glemmes.",
                Basics(s),
                Subject(s),
                references: [Docs.Learn("Joins", "relational-databases/performance/joins")]);
}

/// <summary>
/// Scalar UDFs run per row and forbid parallelism for the whole plan; inlining them (automatic from SQL
/// Server 2019, compatibility level 150+, for functions without disqualifying constructs) is the main fix.
/// Only statements over a minute of CPU, in total.
/// </summary>
public sealed class ScalarUdfRule : PlanRule
{
    /// <summary>
    /// 60,000,000 µs is 60 s of CPU summed over all executions, not per execution.
    /// </summary>
    public const long MinTotalWorkerTimeUs = 60_000_000;

    public override string Id => "SQLI-PLAN-003";
    public override string Title => "Skalar funktion kaldes for hver række";

    /// <summary>
    /// Both conditions must pass. A statement with a scalar UDF but only 45 s of total CPU returns
    /// null. The advice gains a version-specific sentence only when the instance's major version is
    /// 15 or higher; older instances get only the rewrite advice.
    /// </summary>
    protected override Finding? Check(RuleContext context, AnalyzedStatement s) =>
        s.Warnings.ScalarUdfs.Count == 0 || s.TotalWorkerTimeUs < MinTotalWorkerTimeUs
            ? null
            : CreateFinding(
                Severity.Low,
                "Skalar funktion kaldes for hver række i en tung forespørgsel (" + s.DatabaseName + ")",
                "Skalare T-SQL-funktioner udføres én gang pr. række i deres egen kontekst. Det forhindrer parallelisme for hele planen og gør forespørgslen langsom på store datamængder, uden at det kan ses i planens omkostninger.",
                (context.Instance.Version.Major >= 15
                    ? "SQL Server 2019+ kan inline skalare funktioner automatisk (compatibility level 150+), men kun hvis funktionen overholder kravene (fx ingen GETDATE(), ingen tabelvariabler, ingen løkker); se is_inlineable i sys.sql_modules. "
                    : string.Empty)
                    + "Omskriv funktionen til en inline table-valued function (RETURNS TABLE AS RETURN SELECT …) og brug den med CROSS APPLY, eller flyt logikken direkte ind i forespørgslen.",
                [.. Basics(s), new Evidence("Funktioner", string.Join(", ", s.Warnings.ScalarUdfs), false)],
                Subject(s),
                references: [Docs.Learn("Scalar UDF inlining", "relational-databases/user-defined-functions/scalar-udf-inlining")]);
}

/// <summary>
/// Sort or hash spills to tempdb (measured from SQL Server 2016 SP2/2017 CU3), usually caused by
/// underestimated rows.
/// </summary>
public sealed class SpillRule : PlanRule
{
    /// <summary>1024 pages (8 MB) per execution: below this a spill is noise.</summary>
    public const double MinSpillPagesPerExecution = 1024;

    public override string Id => "SQLI-PLAN-004";
    public override string Title => "Sorteringer og hash joins spilder til tempdb";

    /// <summary>
    /// Overrides PlanRule's DynamicManagementViews requirement, so this rule asks only for the
    /// memory columns of query stats.
    /// </summary>
    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.QueryStatsMemoryColumns];

    public override string? ManualCheck => "Se efter Sort Warnings og Hash Warnings i de faktiske eksekveringsplaner for de tunge forespørgsler (SSMS: Include Actual Execution Plan), eller lyt efter hændelserne Sort Warnings/Hash Warning med SQL Profiler i en kort periode. Fra SQL Server 2016 SP2/2017 CU3 måles det automatisk.";

    /// <summary>
    /// A null TotalSpills means spills were not measured, and zero executions would otherwise be a
    /// division by zero. Both return null before any ratio is formed. Worked case: 10,240 pages
    /// over 20 executions is 512 pages per run, below 1,024, so nothing is reported. 20,480 pages
    /// over 10 runs is 2,048 and passes.
    /// </summary>
    protected override Finding? Check(RuleContext context, AnalyzedStatement s)
    {
        if (s.TotalSpills is not { } spills || s.Executions == 0
            || spills / (double)s.Executions < MinSpillPagesPerExecution)
            return null;

        // Pages are 8 KB, so pages × 8 gives KB, and ÷ 1024 turns KB into MB per execution. For
        // example, 2,048 pages per run gives 16 MB.
        List<Evidence> evidence = [.. Basics(s), new Evidence(
            "Spill pr. udførelse",
            Format.Number(spills * 8.0 / 1024.0 / s.Executions, 0) + " MB",
            false)];

        // Severity stays Low however large the spill is.
        return CreateFinding(
            Severity.Low,
            "Tung forespørgsel spilder til tempdb (" + s.DatabaseName + ")",
            "Forespørgslen fik tildelt for lidt hukommelse til sin sortering eller hash join og måtte skrive mellemresultater til tempdb. "
                + "Det gør den langsommere og belaster tempdb. Årsagen er næsten altid, at optimizeren har undervurderet antallet af "
                + "rækker.",
            "Find den dårlige estimering i den faktiske plan (estimeret mod faktisk antal rækker): forældede statistikker, tabelvariabler, "
                + "lokale variabler eller komplekse prædikater. Memory grant feedback (2019+ / batch mode fra 2017) retter gentagne tilfælde automatisk.",
            evidence,
            Subject(s),
            references: [Docs.Learn("Memory grant feedback", "relational-databases/performance/intelligent-query-processing-memory-grant-feedback")]);
    }
}

/// <summary>
/// A grant much larger than any use is reserved before the query starts, keeping other queries queued
/// (RESOURCE_SEMAPHORE).
/// </summary>
public sealed class ExcessiveGrantRule : PlanRule
{
    /// <summary>100 MB average grant.</summary>
    public const double MinAverageGrantKb = 102_400;

    public override string Id => "SQLI-PLAN-005";
    public override string Title => "Forespørgsel får langt mere hukommelse, end den bruger";

    /// <summary>
    /// Same replacement of the base requirement as the spill rule: only the memory columns are
    /// needed.
    /// </summary>
    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.QueryStatsMemoryColumns];

    public override string? ManualCheck => "Se de aktuelle memory grants under belastning: SELECT * FROM sys.dm_exec_query_memory_grants (requested_memory_kb mod used_memory_kb og max_used_memory_kb). Fra SQL Server 2016 SP2/2017 CU3 måles det automatisk.";

    protected override Finding? Check(RuleContext context, AnalyzedStatement s)
    {
        // Either total missing, or zero executions, means the ratio cannot be formed, so the
        // statement is skipped.
        if (s.TotalGrantKb is not { } grant || s.TotalUsedGrantKb is not { } used || s.Executions == 0)
            return null;

        double averageGrantKb = grant / (double)s.Executions;
        // Comparing totals gives the same ratio as comparing averages, because both share the same
        // execution count. Worked case: a grant of 2,048,000 KB over 10 runs averages 204,800 KB
        // (200 MB), which passes the 100 MB floor. Used 150,000 KB is at most 204,800, which is 10
        // % of the total grant, so a finding is made.
        if (averageGrantKb < MinAverageGrantKb || used > grant * 0.1)
            return null;

        // KB ÷ 1024 gives MB. The case above shows 200 MB granted against 150,000 / 10 / 1024 ≈ 15
        // MB used per execution.
        List<Evidence> evidence = [.. Basics(s), new Evidence(
            "Tildelt / brugt pr. udførelse",
            Format.Number(averageGrantKb / 1024, 0) + " MB / " + Format.Number(used / (double)s.Executions / 1024, 0) + " MB",
            false)];

        return CreateFinding(
            Severity.Low,
            $"Forespørgsel får tildelt {Format.Number(averageGrantKb / 1024, 0)} MB, men bruger under 10 % ({s.DatabaseName})",
            "Hukommelsen reserveres, før forespørgslen starter, og er optaget, til den er færdig. Store, overvurderede tildelinger tager "
                + "plads fra buffer pool og får andre forespørgsler til at vente i kø (RESOURCE_SEMAPHORE).",
            "Ret overvurderingen: typisk store varchar(max)/nvarchar(max)-kolonner i sortering, forkerte statistikker eller for brede "
                + "SELECT-lister. Som midlertidig løsning: MAX_GRANT_PERCENT-hint eller Resource Governor.",
            evidence,
            Subject(s),
            references: [Docs.Learn("sys.dm_exec_query_stats", "relational-databases/system-dynamic-management-views/sys-dm-exec-query-stats-transact-sql")]);
    }
}
