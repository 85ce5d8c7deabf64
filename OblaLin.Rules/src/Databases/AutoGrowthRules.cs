/*
 * Five database rules read the collected snapshots from the RuleContext and return findings
 * through Result and CreateFinding. They check VLF counts, autogrowth settings, files near
 * MAXSIZE, Query Store state and the tempdb data file layout. Four of them iterate
 * Databases.Online(context). The tempdb rule instead reads DatabaseSnapshot.TempdbFiles and the
 * CPU count from ServerSnapshot. None keeps state between calls; each result is computed from the
 * context alone.
 */
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;


namespace OblaLin.Rules.Databases;

/// <summary>
/// En transaktionslog, der er vokset i tusindvis af små trin, indeholder tusindvis af virtuelle logfiler (VLF'er): alle
/// transaktioner skal scanne dem, og crash recovery og restore kan tage markant længere.
/// </summary>
public sealed class VirtualLogFileRule : Rule
{
    /// <summary>Ved denne mængde VLF'er er databaser dokumenteret problematiske; Microsoft advarer typisk fra omkring 1000.</summary>
    public const int Threshold = 1000;

    public override string Id => "SQLI-DB-011";
    public override string Title => "Transaktionsloggen har for mange VLF'er";

    /// <summary>
    /// Both capabilities are required; ManualCheck gives the manual procedure text for counting
    /// VLFs.
    /// </summary>
    public override IReadOnlyCollection<Capability> RequiredCapabilities => new[] { Capability.DynamicManagementViews, Capability.LogInfoDmv };

    public override string ManualCheck =>
        "Tæl VLF'er pr. database: kør DBCC LOGINFO i databasen (én række pr. VLF; kræver sysadmin). Over ca. 1.000 bør loggen krympes og vokse igen i store, faste trin. Fra SQL Server 2016 SP2 måles det automatisk.";

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Only counts strictly above 1000 are reported: 1000 gives nothing, 1001 gives Medium,
        // 10001 gives High. A null count makes the lifted comparison false, so the ! in the Select
        // never sees null.
        return Result(Databases.Online(context)
            .Where(static d => d.VirtualLogFileCount > Threshold)
            .Select(d => CreateFinding(
                d.VirtualLogFileCount > 10000 ? Severity.High : Severity.Medium,
                $"{d.Name} har {Format.Number(d.VirtualLogFileCount!.Value)} VLF'er i transaktionsloggen",
                "Loggen er vokset i mange små trin. Hver vækst opretter nye virtuelle logfiler, og mange VLF'er gør crash recovery, restore, log-backups, replikering og AG-synkronisering markant langsommere.",
                "Tag en log-backup (eller CHECKPOINT i SIMPLE), shrink logfilen, og lad den vokse igen i få, store trin til den nødvendige størrelse. Sæt en fast autogrowth på fx 1024 MB.",
                new[] { new Evidence("VLF'er", Format.Number(d.VirtualLogFileCount!.Value)) },
                subject: Databases.Subject(d),
                references: new[] { Docs.Learn("Transaction log architecture", "relational-databases/sql-server-transaction-log-architecture-and-management-guide") }))
            .ToArray());
    }
}

public sealed class FileGrowthRule : Rule
{
    public override string Id => "SQLI-DB-012";
    public override string Title => "Uhensigtsmæssig autogrowth";

    public override IReadOnlyCollection<Capability> RequiredCapabilities => new[] { Capability.DynamicManagementViews };

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var findings = new List<Finding>();
        foreach (var database in Databases.Online(context))
        {
            // Files with a growth of zero or less, or smaller than 1024 MB, are never examined.
            foreach (var file in database.Files.Where(static f => f.Growth > 0 && f.SizeMb >= 1024))
            {
                string? problem = null;
                if (file.IsPercentGrowth)
                {
                    // Any percent growth is flagged, and the next increment is estimated as SizeMb
                    // * Growth / 100; a 2000 MB file at 10 % gives 200 MB.
                    problem = $"vokser med {file.Growth} %, dvs. ca. {Format.Number(file.SizeMb * file.Growth / 100)} MB næste gang og mere hver gang";
                }
                else if (file.Growth < 64)
                {
                    // Fixed growth is flagged only below 64 MB; 64 MB or more leaves problem null
                    // and adds no finding.
                    problem = $"vokser kun {file.Growth} MB ad gangen på en fil på {Format.Number(file.SizeMb)} MB";
                }

                if (problem != null)
                {
                    // The fix script sets FILEGROWTH to 1024 MB for LOG files and 512 MB for all
                    // others. ']' is doubled inside the bracketed database name and "'" inside the
                    // N'' literal so the names stay within their delimiters.
                    findings.Add(CreateFinding(Severity.Low,
                        $"{database.Name}/{file.LogicalName} {problem}",
                        "Procentvis vækst bliver større og langsommere, jo større filen er. Små faste trin giver mange vækster, fragmentering og, for logfiler, mange VLF'er. Logfiler (og datafiler uden instant file initialization) skal nulstilles ved vækst, så brugerne venter imens.",
                        "Sæt en fast vækst i MB, fx 256-1024 MB for datafiler og 512-1024 MB for logfiler, og størrelsesplanlæg filerne, så autogrowth kun er et sikkerhedsnet.",
                        new[]
                        {
                            new Evidence("Fil", file.PhysicalName),
                            new Evidence("Størrelse (MB)", Format.Number(file.SizeMb)),
                            new Evidence("Autogrowth", file.IsPercentGrowth ? $"{file.Growth} %" : $"{file.Growth} MB")
                        },
                        subject: "file: " + database.Name + "/" + file.LogicalName,
                        fixScript: $"ALTER DATABASE [{database.Name.Replace("]", "]]", StringComparison.Ordinal)}] MODIFY FILE (NAME = N'{file.LogicalName.Replace("'", "''", StringComparison.Ordinal)}', FILEGROWTH = {(file.Type == "LOG" ? 1024 : 512)}MB);"));
                }
            }
        }

        return Result(findings);
    }
}

/// <summary>
/// En databasefil med MAXSIZE sat til sin øjeblikkelige størrelse (eller derunder) kan ikke vokse, og alle ændringer fejler
/// med FEJL 1105 (data) eller 9002 (log), selvom der er plads tilbage på disken.
/// </summary>
public sealed class FileMaxSizeRule : Rule
{
    /// <summary>SQL Server behandler MAXSIZE som "ubegrænset" omkring 2 TB (2.147.483.648 KB).</summary>
    private const long EffectivelyUnlimitedMb = 2 * 1024 * 1024;

    public override string Id => "SQLI-DB-013";
    public override string Title => "Databasefil nærmer sig sin maksimale størrelse";

    public override IReadOnlyCollection<Capability> RequiredCapabilities => new[] { Capability.DynamicManagementViews };

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // A file is reported at 90 % of MaxSizeMb or more. Only limits above 0 and below 2,097,152
        // MB count as real limits. With a 1000 MB limit, a 900 MB file gives High and a 1000 MB
        // file gives Critical; the percentage is shown with no decimals.
        const double threshold = 0.9;
        return Result(Databases.Online(context)
            .SelectMany(d => d.Files
                .Where(f => f.MaxSizeMb > 0 && f.MaxSizeMb < EffectivelyUnlimitedMb && f.SizeMb >= f.MaxSizeMb * threshold)
                .Select(f => CreateFinding(
                    f.SizeMb >= f.MaxSizeMb ? Severity.Critical : Severity.High,
                    $"{d.Name}/{f.LogicalName} er {Format.Number(100.0 * f.SizeMb / f.MaxSizeMb, 0)} % af sin maksimale størrelse",
                    "Filen kan ikke vokse ud over MAXSIZE. Når den er fuld, fejler alle ændringer (fejl 1105 for data, 9002 for log), selvom der er plads på disken.",
                    "Hæv eller fjern MAXSIZE, eller frigør plads i filen. For logfiler: find ud af, hvad der forhindrer genbrug (log_reuse_wait_desc i sys.databases).",
                    new[] { new Evidence("Størrelse (MB)", Format.Number(f.SizeMb)), new Evidence("Maks. (MB)", Format.Number(f.MaxSizeMb)) },
                    subject: "file: " + d.Name + "/" + f.LogicalName))));
    }
}

/// <summary>
/// Query Store skal stå som READ_WRITE, men SQL Server skifter selv til READ_ONLY eller ERROR ved fejl, typisk når den er fuld.
/// </summary>
public sealed class QueryStoreStateRule : Rule
{
    public override string Id => "SQLI-DB-014";
    public override string Title => "Query Store indsamler ikke længere data";

    public override IReadOnlyCollection<Capability> RequiredCapabilities => new[] { Capability.QueryStore };

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The property pattern also excludes databases whose QueryStore is null, so the ! below
        // cannot fail. Only a READ_WRITE desired state that differs from the actual state is
        // reported.
        return Result(Databases.Online(context)
            .Where(static d => d.QueryStore is { DesiredState: "READ_WRITE" } q && q.ActualState != "READ_WRITE")
            .Select(d =>
            {
                var q = d.QueryStore!;
                const int ReadOnlyReasonSizeLimit = 0x10000; // READONLY_REASON_SIZE_LIMIT_REACHED
                // When the size-limit bit is set, "(fuld)" is added to the title and the storage
                // recommendation is used. ERROR gives High severity; any other differing state
                // gives Medium.
                bool full = (q.ReadOnlyReason & ReadOnlyReasonSizeLimit) != 0;
                return CreateFinding(
                    q.ActualState == "ERROR" ? Severity.High : Severity.Medium,
                    "Query Store på " + d.Name + " er " + q.ActualState + (full ? " (fuld)" : string.Empty),
                    "Query Store er sat til READ_WRITE, men er selv gået over i " + q.ActualState +
                    ". Der indsamles ingen nye planer eller statistikker, så planregressioner kan hverken opdages eller rettes med forcerede planer.",
                    full
                        ? "Hæv MAX_STORAGE_SIZE_MB, eller sænk opbevaringstiden (STALE_QUERY_THRESHOLD_DAYS), og sæt QUERY_CAPTURE_MODE = AUTO. Sæt derefter OPERATION_MODE = READ_WRITE igen."
                        : "Se readonly_reason i sys.database_query_store_options. Ved ERROR: kør sp_query_store_consistency_check eller slå Query Store fra og til.",
                    new[]
                    {
                        new Evidence("Tilstand", "ønsket " + q.DesiredState + ", faktisk " + q.ActualState),
                        new Evidence("Størrelse (MB)", $"{q.CurrentStorageMb} af {q.MaxStorageMb}"),
                        new Evidence("readonly_reason", q.ReadOnlyReason.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    },
                    subject: Databases.Subject(d),
                    references: new[] { Docs.Learn("Query Store", "relational-databases/performance/monitoring-performance-by-using-the-query-store") });
            })
            .ToArray());
    }
}

/// <summary>
/// tempdb med én datafil eller ulige store filer giver typisk contention på tempdb's allokeringssider (PFS/GAM/SGAM).
/// Kilde: Microsoft's anbefaling i databases/tempdb-database.
/// </summary>
public sealed class TempdbFilesRule : Rule
{
    public override string Id => "SQLI-DB-015";
    public override string Title => "tempdb har for få eller ulige store datafiler";

    public override IReadOnlyCollection<Capability> RequiredCapabilities => new[] { Capability.DynamicManagementViews };

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Only ROWS files count as data files. With none, the rule passes without findings.
        var dataFiles = context.Data.Get<DatabaseSnapshot>().TempdbFiles.Where(static f => f.Type == "ROWS").ToList();
        int logicalCpus = context.Data.Get<ServerSnapshot>().LogicalCpuCount;
        if (dataFiles.Count == 0)
        {
            return RuleEvaluation.Passed();
        }

        // Recommends one file per logical CPU, capped at 8. For example, 4 CPUs give 4 and 16 CPUs
        // give 8.
        int recommended = Math.Min(8, logicalCpus);
        var findings = new List<Finding>();
        var evidence = dataFiles.Select(f => new Evidence(f.LogicalName, Format.Number(f.SizeMb) + " MB, vækst " + (f.IsPercentGrowth ? $"{f.Growth} %" : $"{f.Growth} MB"))).ToList();

        // Both conditions must hold. With 4 CPUs and 2 files it is flagged. With 16 CPUs and 4
        // files it is not, because 4 is not below 4. With 1 CPU and 1 file it is not, because the
        // recommendation is also 1.
        if (dataFiles.Count < recommended && dataFiles.Count < 4)
        {
            findings.Add(CreateFinding(
                Severity.Medium,
                $"tempdb har {dataFiles.Count} datafil(er) på en server med {logicalCpus} logiske CPU'er",
                "Hver datafil har egne allokeringssider (PFS, GAM, SGAM). Med få filer konkurrerer sessioner om de samme sider, hvilket viser sig som PAGELATCH-ventetider på tempdb, når der oprettes mange midlertidige objekter.",
                $"Brug {recommended} lige store datafiler (én pr. logisk CPU op til 8). Tilføj flere i trin af 4, hvis der stadig er contention.",
                evidence,
                subject: "database: tempdb",
                references: new[] { Docs.Learn("tempdb", "relational-databases/databases/tempdb-database") }));
        }

        // Needs at least two files, and any difference in size or in the (growth, percent) pair
        // triggers it. It can fire together with the file-count finding, and both share the
        // evidence list built above.
        if (dataFiles.Count > 1 && (dataFiles.Select(static f => f.SizeMb).Distinct().Count() > 1 || dataFiles.Select(static f => (f.Growth, f.IsPercentGrowth)).Distinct().Count() > 1))
        {
            findings.Add(CreateFinding(
                Severity.Low,
                "tempdb's datafiler er ikke ens",
                "SQL Server fordeler allokeringer efter ledig plads (proportional fill). Er filerne forskellige i størrelse eller vækst, rammer det meste den største fil, og fordelen ved flere filer forsvinder.",
                "Giv alle tempdb-datafiler samme størrelse og samme faste autogrowth.",
                evidence,
                subject: "database: tempdb",
                references: new[] { Docs.Learn("tempdb", "relational-databases/databases/tempdb-database") }));
        }

        return Result(findings);
    }
}
