/*
 * Holds six database-health rules. Each reads snapshot data from the rule context, filters it and
 * maps every hit to a finding through CreateFinding, with the collection handed to Result. Most
 * start from Databases.Online and measure time thresholds with Databases.Age against the context.
 * The state rule and the suspect-pages rule read their snapshots directly. The two backup rules,
 * the CHECKDB rule and the suspect-pages rule declare RequiredCapabilities, and the CHECKDB rule
 * also supplies a ManualCheck text.
 */
using System.Globalization;
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Databases;

public sealed class DatabaseStateRule : Rule
{
    public override string Id => "SQLI-DB-001";
    public override string Title => "Database er ikke tilgængelig";

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Reads every database in the DatabaseSnapshot directly, not through Databases.Online. The
        // state match is exact and case-sensitive, so only these four spellings produce a finding.
        return Result(context.Data.Get<DatabaseSnapshot>().Databases
            .Where(d => d.State is "SUSPECT" or "RECOVERY_PENDING" or "EMERGENCY" or "OFFLINE")
            .Select(d =>
            {
                // OFFLINE can be deliberate, so it is Low, while the other three states are
                // Critical. The switch below follows the same split; because of the filter above,
                // its default arm is reached only for OFFLINE.
                var severity = d.State == "OFFLINE" ? Severity.Low : Severity.Critical;
                var why = d.State switch
                {
                    "SUSPECT" => "SQL Server kunne ikke gennemføre recovery, typisk på grund af korruption eller en manglende/ødelagt fil. Databasen kan ikke bruges.",
                    "RECOVERY_PENDING" => "Recovery kunne ikke starte, typisk fordi en fil mangler, er låst eller disken er fuld. Databasen kan ikke bruges.",
                    "EMERGENCY" => "Databasen er sat i EMERGENCY-tilstand, normalt som led i en nødreparation. Kun sysadmin kan læse den.",
                    _ => "Databasen er taget offline. Det kan være bevidst, men den bliver hverken backet op eller tjekket.",
                };

                return CreateFinding(
                    severity,
                    $"{d.Name} er {d.State}",
                    why,
                    d.State == "OFFLINE"
                        ? "Bekræft, at det er bevidst. Ellers: sæt den online eller fjern den."
                        : "Se SQL Server error log for årsagen. Gendan fra backup, hvis filerne er beskadigede. Kør ikke DBCC CHECKDB med REPAIR_ALLOW_DATA_LOSS uden at forstå konsekvensen: den sletter data.",
                    evidence: [new Evidence("Tilstand", d.State)],
                    subject: Databases.Subject(d));
            }));
    }
}

public sealed class CompatibilityLevelRule : Rule
{
    public override string Id => "SQLI-DB-006";
    public override string Title => "Database kører med et ældre compatibility level";

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Compatibility levels follow the major version times ten, so Major 16 gives 160 and a
        // user database at 150 is reported. Levels at or above native are not reported, and system
        // databases are always skipped.
        var native = context.Instance.Version.Major * 10;

        return Result(Databases.Online(context)
            .Where(d => !d.IsSystemDatabase && d.CompatibilityLevel < native)
            .Select(d => CreateFinding(
                Severity.Low,
                $"{d.Name} kører med compatibility level {d.CompatibilityLevel} (instansen understøtter {native})",
                "Databasen bruger query optimizer og T-SQL-adfærd fra en ældre version og går glip af forbedringer som adaptive joins, batch mode på rowstore og bedre kardinalitetsestimering.",
                "Hæv compatibility level kontrolleret: slå Query Store til, saml en baseline, hæv niveauet, og brug Query Store til at finde og låse eventuelle regredierede planer.",
                evidence:
                [
                    new Evidence("Compatibility level", d.CompatibilityLevel.ToString(CultureInfo.InvariantCulture)),
                    new Evidence("Instansens niveau", native.ToString(CultureInfo.InvariantCulture)),
                ],
                subject: Databases.Subject(d),
                references: [Docs.Learn("Compatibility level", "relational-databases/databases/view-or-change-the-compatibility-level-of-a-database")])));
    }
}

public sealed class FullBackupRule : Rule
{
    /// <summary>Hvornår en backup end senest er for gammel.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);

    public override string Id => "SQLI-DB-007";
    public override string Title => "Database mangler en nylig fuld backup";

    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.SelfManagedInfrastructure];

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var findings = new List<Finding>();

        foreach (var d in Databases.Online(context))
        {
            // This check runs before any age check, so replicas, mirrors and model never get this
            // finding, whatever their backup history.
            if (d.IsReplicaOrMirror || string.Equals(d.Name, "model", StringComparison.OrdinalIgnoreCase))
                continue;

            // Nye databaser har ikke haft tid til en backup endnu, og model bliver
            // legitimt ved med ikke at have en.
            if (Databases.Age(context, d.CreateDate) < TimeSpan.FromDays(1))
                continue;

            // Age is computed before the null check. When LastFullBackup is null, the age plays no
            // part in the decision or the title. A backup exactly seven days old passes because
            // the test is <= MaxAge; one eight days old is reported as High.
            var age = Databases.Age(context, d.LastFullBackup);

            if (d.LastFullBackup is not null && age <= MaxAge)
                continue;

            // A database that was never backed up is Critical, and a stale backup is High.
            // Availability-group membership overrides both to Medium and adds a note to the
            // explanation; otherwise spread stays empty and adds nothing.
            var severity = d.LastFullBackup is null ? Severity.Critical : Severity.High;
            var spread = string.Empty;

            // Backups taget på en AG-sekundær tælles ikke med i instansens backuphistorik.
            if (d.IsInAvailabilityGroup)
            {
                severity = Severity.Medium;
                spread = " Databasen er i en availability group, så backups kan være taget på en anden replika; tjek den.";
            }

            findings.Add(CreateFinding(
                severity,
                d.LastFullBackup is null
                    ? $"{d.Name} har aldrig haft en fuld backup"
                    : $"{d.Name}: seneste fulde backup er {Format.Age(age)} gammel",
                "Uden en nylig fuld backup kan databasen ikke gendannes efter en diskfejl, korruption eller en fejlagtig sletning, og hver differentiel og log-backup er afhængig af den." + spread,
                "Planlæg fulde backups mindst ugentligt (dagligt for vigtige databaser) til et andet medie end databasefilerne, og test en gendannelse jævnligt. En backup, der aldrig er testet, er ikke en backup.",
                evidence:
                [
                    new Evidence("Seneste fulde backup", Format.Date(d.LastFullBackup)),
                    new Evidence("Recovery model", d.RecoveryModel),
                ],
                subject: Databases.Subject(d),
                references: [Docs.Learn("Backup and restore", "relational-databases/backup-restore/back-up-and-restore-of-sql-server-databases")]));
        }

        return Result(findings);
    }
}

public sealed class LogBackupRule : Rule
{
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(24);

    public override string Id => "SQLI-DB-008";
    public override string Title => "Database i FULL recovery uden log-backups";

    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.SelfManagedInfrastructure];

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // The filters run in order. The database must use FULL or BULK_LOGGED recovery, must not
        // be a replica or mirror, must be writable and must not be model. It must then have a full
        // backup. Finally, its log backup must be missing or older than 24 hours, so 25 hours is
        // reported and exactly 24 is not. Availability-group databases get Medium instead of High.
        // The age is recomputed for the title rather than carried over from the filter.
        return Result(Databases.Online(context)
            .Where(d => d.RecoveryModel is "FULL" or "BULK_LOGGED"
                && !d.IsReplicaOrMirror
                && !d.IsReadOnly
                && !string.Equals(d.Name, "model", StringComparison.OrdinalIgnoreCase))
            // Der er ingen log-backup at mangle, hvis der slet ikke er nogen fuld backup endnu.
            .Where(d => d.LastFullBackup is not null)
            .Where(d => d.LastLogBackup is null || Databases.Age(context, d.LastLogBackup) > MaxAge)
            .Select(d => CreateFinding(
                d.IsInAvailabilityGroup ? Severity.Medium : Severity.High,
                d.LastLogBackup is null
                    ? $"{d.Name} er i {d.RecoveryModel} recovery, men har aldrig haft en log-backup"
                    : $"{d.Name}: seneste log-backup er {Format.Age(Databases.Age(context, d.LastLogBackup))} gammel",
                $"I {d.RecoveryModel} recovery frigives plads i transaktionsloggen først, når loggen er backet op. Uden log-backups vokser loggen, til disken er fuld, og al data siden seneste fulde backup går tabt ved et nedbrud.",
                $"Tag log-backups med et interval, der passer til det datatab, forretningen kan tåle (typisk 5-15 minutter). Er point-in-time restore ikke nødvendigt, så skift til SIMPLE recovery i stedet.",
                evidence:
                [
                    new Evidence("Recovery model", d.RecoveryModel),
                    new Evidence("Seneste log-backup", Format.Date(d.LastLogBackup)),
                    new Evidence("Seneste fulde backup", Format.Date(d.LastFullBackup)),
                ],
                subject: Databases.Subject(d),
                references: [Docs.Learn("Transaction log backups", "relational-databases/backup-restore/transaction-log-backups-sql-server")])));
    }
}

public sealed class CheckDbRule : Rule
{
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);

    public override string Id => "SQLI-DB-009";
    public override string Title => "DBCC CHECKDB er ikke kørt for nylig";

    /// <summary>
    /// Declares two required capabilities, including LastGoodCheckDbTime for the value this rule
    /// reads. The ManualCheck text explains how to get the same value by hand.
    /// </summary>
    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.SelfManagedInfrastructure, Capability.LastGoodCheckDbTime];

    // dbi_dbccLastKnownGood findes kun fra SQL Server 2016 SP2.
    public override string? ManualCheck =>
        "Se seneste gode DBCC CHECKDB pr. database: kør som sysadmin DBCC DBINFO ('databasenavn') WITH TABLERESULTS og find feltet dbi_dbccLastKnownGood, eller se historikken for vedligeholdelsesjobbet med CHECKDB i SQL Server Agent (msdb.dbo.sysjobhistory). Opgradér til SQL Server 2016 SP2 eller nyere, så måles det automatisk.";

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var findings = new List<Finding>();

        foreach (var d in Databases.Online(context))
        {
            // Databases without a LastGoodCheckDb value are skipped silently, so a missing reading
            // never counts as an overdue check. Databases created within the last seven days are
            // also skipped, a longer grace period than the one day FullBackupRule allows.
            if (d.LastGoodCheckDb is not { } lastGoodCheck)
                continue;

            // Nye databaser har ikke haft tid til et CHECKDB endnu.
            if (Databases.Age(context, d.CreateDate) < MaxAge)
                continue;

            // Sentinelværdien fra DBCC DBINFO, hvor CHECKDB aldrig har kørt.
            var never = lastGoodCheck.Year <= 1900;
            // Age is also computed for the sentinel date. When never is true it does not affect
            // the outcome, and the title and evidence show the never-run wording instead of it.
            var age = Databases.Age(context, lastGoodCheck);

            // A check exactly seven days old produces no finding, because the test is <= MaxAge.
            if (!never && age <= MaxAge)
                continue;

            // Never run, or older than 30 days, is High; anything in between is Medium. For
            // example, 10 days gives Medium and 40 days gives High.
            findings.Add(CreateFinding(
                never || age > TimeSpan.FromDays(30) ? Severity.High : Severity.Medium,
                never ? $"DBCC CHECKDB har aldrig kørt fejlfrit på {d.Name}" : $"{d.Name}: seneste fejlfri DBCC CHECKDB er {Format.Age(age)} gammel",
                "Korruption opdages først, når en beskadiget side læses, og kan brede sig til backups i ugevis. Jo længere siden seneste CHECKDB, jo længere tilbage skal man måske gendanne, og jo større datatab.",
                "Kør DBCC CHECKDB WITH NO_INFOMSGS, ALL_ERRORMSGS mindst ugentligt, gerne på en gendannet kopi, hvis vinduet er for kort. Behold backups længere end intervallet mellem to CHECKDB.",
                evidence: [new Evidence("Seneste fejlfri CHECKDB", never ? "aldrig" : Format.Date(lastGoodCheck))],
                subject: Databases.Subject(d),
                references: [Docs.Learn("DBCC CHECKDB", "t-sql/database-console-commands/dbcc-checkdb-transact-sql")]));
        }

        return Result(findings);
    }
}

/// <summary>Databaser med registreret korruption i msdb.dbo.suspect_pages.</summary>
public sealed class SuspectPagesRule : Rule
{
    public override string Id => "SQLI-DB-010";
    public override string Title => "Korrupte sider registreret i suspect_pages";

    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.SelfManagedInfrastructure];

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Only unresolved pages count. Grouping by name is case-insensitive, so pages recorded
        // under Sales and sales form one finding titled with the group's key. The title counts
        // every page in the group, but the evidence lists at most the first 20. The subject is
        // built from the group key rather than through Databases.Subject.
        return Result(context.Data.Get<SuspectPageSnapshot>().Pages
            .Where(p => p.IsUnresolved)
            .GroupBy(p => p.DatabaseName, StringComparer.OrdinalIgnoreCase)
            .Select(g => CreateFinding(
                Severity.Critical,
                $"{g.Key}: {g.Count()} korrupte sider",
                "SQL Server har mødt sider med I/O-fejl, forkert kontrolsum eller torn pages (fejl 823/824/825). Det er næsten altid et tegn på fejl i lagersystemet, og mere korruption følger ofte efter.",
                "Kør DBCC CHECKDB straks for at se omfanget. Gendan de berørte sider eller hele databasen fra backup (page restore er muligt i FULL recovery). Undersøg disk, controller og drivere, og tjek Windows' systemlog.",
                evidence: g.Take(20).Select(p => new Evidence(
                    $"Fil {p.FileId}, side {p.PageId}",
                    $"hændelse {p.EventType}, {p.ErrorCount} fejl, senest {Format.Date(p.LastUpdate)}")),
                subject: $"database: {g.Key}",
                references: [Docs.Learn("suspect_pages", "relational-databases/backup-restore/manage-the-suspect-pages-table-sql-server")])));
    }
}
