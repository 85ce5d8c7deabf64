/*
 * Defines a rule type whose behaviour comes entirely from constructor arguments, and a factory
 * that builds four database-setting checks from it. Each check supplies a predicate over
 * DatabaseInfo, a severity, a finding title, an explanation, a recommendation and an ALTER
 * DATABASE script generator. Evaluate applies the predicate to the databases that Databases.Online
 * yields for the context. It turns every match into one finding that carries a single reference.
 * The script generators go through Name, so database names in the scripts are bracket-quoted.
 */
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Databases;

/// <summary>
/// En regel over databaseegenskaberne, som alle har samme form: en egenskab med
/// en anbefalet værdi og et script, der sætter den. Regler, der er mere
/// end det, får deres egen klasse.
/// </summary>
public sealed class DatabaseSettingRule(
    string id,
    string title,
    Func<DatabaseInfo, bool> isProblem,
    Severity severity,
    Func<DatabaseInfo, string> findingTitle,
    string explanation,
    string recommendation,
    Func<DatabaseInfo, string> fixScript,
    Reference reference) : Rule
{
    /// <summary>
    /// Id and Title are captured once from the constructor, which is how one sealed class serves
    /// every rule id the factory creates.
    /// </summary>
    public override string Id { get; } = id;
    public override string Title { get; } = title;

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        // The predicate, the title delegate and the script delegate run once per matching
        // database. Each finding's title and fix script therefore name that database, while the
        // explanation, recommendation and reference are shared by all findings of the rule. No
        // matches give an empty result.
        return Result(Databases.Online(context)
            .Where(isProblem)
            .Select(d => CreateFinding(
                severity,
                findingTitle(d),
                explanation,
                recommendation,
                subject: Databases.Subject(d),
                fixScript: fixScript(d),
                references: [reference])));
    }
}

/// <summary>
/// Faste regler over databaseegenskaberne. Hver enkelt tilbydes med et
/// ALTER DATABASE-script, der retter egenskaben.
/// </summary>
public static class SimpleDatabaseRules
{
    /// <summary>Databasenavne kan indeholde ], som escapes til ]].</summary>
    private static string Name(DatabaseInfo d) => "[" + d.Name.Replace("]", "]]", StringComparison.Ordinal) + "]";

    /// <summary>
    /// Each call builds four new rule instances. Finding titles show the raw database name, while
    /// fix scripts use Name, so a database called a]b gets ALTER DATABASE [a]]b] SET ... . A null
    /// PageVerify produces no finding for SQLI-DB-004, and msdb is exempt from SQLI-DB-005 whatever
    /// its casing, so MSDB is skipped too.
    /// </summary>
    public static IEnumerable<IRule> Create() =>
    [
        new DatabaseSettingRule(
            "SQLI-DB-002",
            "AUTO_SHRINK er slået til",
            d => d.IsAutoShrink,
            Severity.High,
            d => $"AUTO_SHRINK er slået til på {d.Name}",
            explanation: "Auto shrink flytter sider rundt for at frigive plads, hvilket fragmenterer indexes fuldstændigt og koster CPU og I/O. Filerne vokser bagefter igen med autogrowth, så cyklussen gentager sig.",
            recommendation: "Slå AUTO_SHRINK fra. Hvis der reelt skal frigives plads, gøres det én gang manuelt og efterfulgt af index-vedligehold.",
            fixScript: d => $"ALTER DATABASE {Name(d)} SET AUTO_SHRINK OFF;",
            Docs.Learn("AUTO_SHRINK", "relational-databases/policy-based-management/set-the-auto-shrink-database-option-to-off")),

        new DatabaseSettingRule(
            "SQLI-DB-003",
            "AUTO_CLOSE er slået til",
            d => d.IsAutoClose,
            Severity.Medium,
            d => $"AUTO_CLOSE er slået til på {d.Name}",
            explanation: "Databasen lukkes, når den sidste forbindelse slipper den. Næste forbindelse skal åbne filerne og genopbygge cachen, og plan cache for databasen tømmes hver gang. Det giver ujævne svartider og mange logbeskeder.",
            recommendation: "Slå AUTO_CLOSE fra.",
            fixScript: d => $"ALTER DATABASE {Name(d)} SET AUTO_CLOSE OFF;",
            Docs.Learn("AUTO_CLOSE", "relational-databases/policy-based-management/set-the-auto-close-database-option-to-off")),

        new DatabaseSettingRule(
            "SQLI-DB-004",
            "Sidekontrol er ikke CHECKSUM",
            d => d.PageVerify is not null and not "CHECKSUM",
            Severity.Medium,
            d => $"{d.Name} bruger PAGE_VERIFY {d.PageVerify}",
            explanation: "Med CHECKSUM beregner SQL Server en kontrolsum for hver side, der skrives, og opdager dermed korruption fra disk, controller eller driver, så snart siden læses. TORN_PAGE_DETECTION fanger kun en brøkdel, NONE intet.",
            recommendation: "Skift til CHECKSUM. Det gælder kun sider, der skrives efterfølgende, så kør også DBCC CHECKDB regelmæssigt.",
            fixScript: d => $"ALTER DATABASE {Name(d)} SET PAGE_VERIFY CHECKSUM;",
            Docs.Learn("ALTER DATABASE SET options", "t-sql/statements/alter-database-transact-sql-set-options")),

        new DatabaseSettingRule(
            "SQLI-DB-005",
            "TRUSTWORTHY er slået til",
            d => d.IsTrustworthy && !string.Equals(d.Name, "msdb", StringComparison.OrdinalIgnoreCase),
            Severity.Medium,
            d => $"TRUSTWORTHY er slået til på {d.Name}",
            explanation: "TRUSTWORTHY får SQL Server til at stole på kode i databasen, når den efterligner (impersonerer) brugere på serverniveau. Ejes databasen af en sysadmin, kan en bruger med db_owner blive sysadmin.",
            recommendation: "Slå TRUSTWORTHY fra, og brug certifikat- eller modulsignering til de få moduler, der har brug for adgang uden for databasen.",
            fixScript: d => $"ALTER DATABASE {Name(d)} SET TRUSTWORTHY OFF;",
            Docs.Learn("TRUSTWORTHY database property", "relational-databases/security/trustworthy-database-property")),
    ];
}
