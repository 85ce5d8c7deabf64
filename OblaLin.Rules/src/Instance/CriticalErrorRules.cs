using System.Globalization;
using OblaLin.Core.Collection;
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Instance;

/// <summary>Fælles for de regler der foretager kategoriopslag i de seneste fejlhændelser (SQLI-LOG-001–006).</summary>
public abstract class ErrorLogRule(ErrorLogCategory category, bool needsText) : Rule
{
    public override IReadOnlyCollection<Core.Instances.Capability> RequiredCapabilities => new[] { Core.Instances.Capability.ViewServerStatePermission };

    protected abstract Severity SeverityOf(ErrorLogGroup group);

    /// <summary>Konkret titel på gruppen: nummer, hvor mange gange og meddelelsen i korte træk.</summary>
    protected abstract string TitleOf(ErrorLogGroup group);

    /// <summary>Generelt om fejltypen: hvad den betyder og hvad den som regel skyldes.</summary>
    protected abstract string Explanation { get; }

    protected abstract string Recommendation { get; }

    /// <summary>
    /// By default, only the Recent groups of the category passed to the constructor are reported.
    /// Overrides may pick other groups, as the login rule does.
    /// </summary>
    protected virtual IEnumerable<ErrorLogGroup> Relevant(ErrorLogSnapshot snapshot) =>
        snapshot.Recent.Where(g => g.Category == category);

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        ErrorLogSnapshot snapshot = context.Data.Get<ErrorLogSnapshot>();
        // Rules that need the message text run only when the source is the error log itself. With
        // another source, the rule raises unavailable rather than reporting nothing, so a missing
        // source is not read as "no errors".
        if (needsText && snapshot.Source != ErrorLogSource.ErrorLog)
        {
            throw new DataUnavailableException(
                "Langsom I/O (833) og stack dumps står kun i selve fejlloggen (xp_readerrorlog), som kræver serverrollen " +
                "securityadmin; ALTER TRACE er ikke nok. OblaLin giver ikke agenten securityadmin som standard, " +
                "fordi rollen kan tildele rettigheder. Ønskes det alligevel: " +
                "ALTER SERVER ROLE securityadmin ADD MEMBER [agentens login]; " +
                "(SQL Server 2005-2008 R2: EXEC sp_addsrvrolemember N'agentens login', N'securityadmin';)");
        }

        return Rule.Result(Relevant(snapshot).Select(group =>
        {
            Severity severity = SeverityOf(group);
            string title = TitleOf(group);
            string explanation = Explanation;
            string recommendation = Recommendation;

            // Error and Severity may be null and show as "–". Sample is the only evidence marked
            // sensitive, because it repeats the logged message, and it gets a placeholder when the
            // source has no text. Any source other than the two named falls through to the ring
            // buffer label.
            List<Evidence> evidence =
            [
                new Evidence("Fejl", group.Error?.ToString(CultureInfo.InvariantCulture) ?? "–"),
                new Evidence("Alvor (severity)", group.Severity?.ToString(CultureInfo.InvariantCulture) ?? "–"),
                new Evidence("Antal", group.Count.ToString(CultureInfo.InvariantCulture)),
                new Evidence("Første", Utc(group.FirstAt)),
                new Evidence("Seneste", Utc(group.LastAt)),
                new Evidence("Eksempel", group.Sample ?? "(kilden har ikke teksten)", Sensitive: true),
                new Evidence("Kilde", snapshot.Source switch
                {
                    ErrorLogSource.ErrorLog => "fejlloggen",
                    ErrorLogSource.DefaultTrace => "default trace",
                    _ => "exception ring buffer",
                }),
            ];

            // The subject combines category and error number, so groups sharing both share a
            // subject, for example "errorlog: Corruption/824". A null Error leaves the part after
            // the slash empty.
            return CreateFinding(severity, title, explanation, recommendation, evidence, $"errorlog: {category}/{group.Error}");
        }));
    }

    /// <summary>
    /// Times are converted to UTC with minute precision and an invariant format, so a local 14:30
    /// at offset +02:00 prints as 12:30 UTC.
    /// </summary>
    private static string Utc(DateTimeOffset value) =>
        value.UtcDateTime.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture);
}

/// <summary>Sidekorruption (SQLI-LOG-001).</summary>
public sealed class CorruptionErrorRule : ErrorLogRule
{
    /// <summary>
    /// Corruption needs no message text, so it is evaluated from any error source.
    /// </summary>
    public CorruptionErrorRule() : base(ErrorLogCategory.Corruption, needsText: false) { }

    public override string Id => "SQLI-LOG-001";
    public override string Title => "SQL Server har læst beskadigede sider (fejl 823/824/825)";

    /// <summary>
    /// Only 825 is Medium. 823, 824 and any other number, including a null Error, are Critical.
    /// </summary>
    protected override Severity SeverityOf(ErrorLogGroup group) => group.Error == 825 ? Severity.Medium : Severity.Critical;

    protected override string TitleOf(ErrorLogGroup group) => group.Error == 825
        ? $"SQL Server måtte læse sider igen for at få dem (fejl 825, {group.Count} gange)"
        : $"SQL Server har læst beskadigede sider (fejl {group.Error}, {group.Count} gange)";

    protected override string Explanation =>
        "823 og 824 betyder, at en side i en database var beskadiget eller ikke kunne læses: data kan være tabt. " +
        "825 betyder, at læsningen først lykkedes efter flere forsøg, et tidligt varsel om fejlende storage. Begge " +
        "peger næsten altid på disk, controller, driver eller SAN.";

    protected override string Recommendation =>
        "Kør DBCC CHECKDB på databasen nu, og sørg for, at der findes en god backup og log-backups. Tjek Windows' " +
        "systemlog og storage for fejl. Se msdb.dbo.suspect_pages for de berørte sider. Ret ikke med " +
        "REPAIR_ALLOW_DATA_LOSS uden at have talt med en DBA.";
}

/// <summary>Langsom I/O, fejl 833 (SQLI-LOG-002).</summary>
public sealed class SlowIoErrorRule : ErrorLogRule
{
    /// <summary>
    /// Fails as unavailable unless the source is the error log, because error 833 needs the message
    /// text.
    /// </summary>
    public SlowIoErrorRule() : base(ErrorLogCategory.SlowIo, needsText: true) { }

    public override string Id => "SQLI-LOG-002";
    public override string Title => "I/O-forespørgsler, der tager over 15 sekunder (fejl 833)";

    protected override Severity SeverityOf(ErrorLogGroup group) => Severity.Medium;

    protected override string TitleOf(ErrorLogGroup group) => $"Storage har brugt over 15 sekunder på I/O ({group.Count} gange)";

    protected override string Explanation =>
        "SQL Server skriver fejl 833, når en læsning eller skrivning har ventet over 15 sekunder. Brugerne oplever det " +
        "som hængende forespørgsler, og det skyldes næsten altid storage: overbelastede diske, SAN, multipathing, en " +
        "virtuel disk på en travl host eller en backup der kører samtidig.";

    protected override string Recommendation =>
        "Se hvilken fil og hvilket drev meddelelsen nævner (Diskhastighed pr. drev), og tjek storage og hosten på " +
        "tidspunktet. Fejlen skal ikke ignoreres.";
}

/// <summary>Alvorlige fejl, severity 17–25 (SQLI-LOG-003).</summary>
public sealed class SevereErrorRule : ErrorLogRule
{
    public SevereErrorRule() : base(ErrorLogCategory.Severe, needsText: false) { }

    public override string Id => "SQLI-LOG-003";
    public override string Title => "Alvorlige fejl i SQL Servers fejllog (severity 17 og derover)";

    /// <summary>
    /// group.Severity is nullable, and a null compares false with 20, so a group without a severity
    /// is Info. Severity 20 gives Medium and 19 gives Info.
    /// </summary>
    protected override Severity SeverityOf(ErrorLogGroup group) => group.Severity >= 20 ? Severity.Medium : Severity.Info;

    protected override string TitleOf(ErrorLogGroup group) => $"Fejl {group.Error} med severity {group.Severity} ({group.Count} gange)";

    protected override string Explanation =>
        "Severity 17–19 er fejl, brugeren ikke selv kan rette (mangel på ressourcer som hukommelse, låse eller plads). " +
        "Severity 20 og derover er fatale: forbindelsen afbrydes, og ved 22–25 kan databasen eller instansen være berørt.";

    protected override string Recommendation =>
        "Slå fejlnummeret op (Microsofts liste over databasemotorfejl) og se meddelelsen i fejlloggen. Gentagne fejl af " +
        "samme slags skal undersøges.";
}

/// <summary>Mange mislykkede logins (SQLI-LOG-004).</summary>
public sealed class LoginFailureBurstRule : ErrorLogRule
{
    public LoginFailureBurstRule() : base(ErrorLogCategory.LoginFailed, needsText: false) { }

    public override string Id => "SQLI-LOG-004";
    public override string Title => "Mange mislykkede logins";

    protected override Severity SeverityOf(ErrorLogGroup group) => Severity.Info;

    protected override string TitleOf(ErrorLogGroup group) => $"{group.Count} mislykkede logins på kort tid";

    protected override string Explanation =>
        "Mange mislykkede logins (fejl 18456) på kort tid er enten en applikation eller tjeneste med et forkert eller " +
        "udløbet kodeord, eller et forsøg på at gætte kodeord.";

    protected override string Recommendation =>
        "Se fejlloggen for login og klientadresse (State fortæller hvorfor: 8 = forkert kodeord, 5 = ukendt login, " +
        "38 = database findes ikke). Ret applikationens forbindelse, eller blokér adressen, hvis det er et angreb. " +
        "Overvej Windows-godkendelse og at deaktivere sa.";

    /// <summary>
    /// Reads all Groups rather than only Recent, and keeps only login-failure groups whose count
    /// reaches the snapshot's LoginFailureBurst. A count equal to the threshold is reported.
    /// </summary>
    protected override IEnumerable<ErrorLogGroup> Relevant(ErrorLogSnapshot snapshot) =>
        snapshot.Groups.Where(g => g.Category == ErrorLogCategory.LoginFailed && g.Count >= snapshot.LoginFailureBurst);
}

/// <summary>Stack dumps (SQLI-LOG-005).</summary>
public sealed class StackDumpRule : ErrorLogRule
{
    /// <summary>
    /// Fails as unavailable unless the source is the error log, because stack dumps need the
    /// message text.
    /// </summary>
    public StackDumpRule() : base(ErrorLogCategory.StackDump, needsText: true) { }

    public override string Id => "SQLI-LOG-005";
    public override string Title => "SQL Server har lavet et stack dump";

    protected override Severity SeverityOf(ErrorLogGroup group) => Severity.Medium;

    protected override string TitleOf(ErrorLogGroup group) => $"SQL Server har lavet stack dump ({group.Count} gange)";

    protected override string Explanation =>
        "Et stack dump betyder en intern fejl i SQL Server (access violation, assertion, en tråd der ikke svarer). Det kan " +
        "skyldes en kendt fejl rettet i en senere CU, tredjepartssoftware i processen eller hardware.";

    protected override string Recommendation =>
        "Find SQLDump*.mdmp/.txt i SQL Servers logmappe og meddelelsen i fejlloggen. Installér seneste CU (se versionsfund), " +
        "og kontakt Microsoft eller en DBA, hvis det gentager sig.";
}

/// <summary>Availability group-fejl (SQLI-LOG-006).</summary>
public sealed class AvailabilityGroupErrorRule : ErrorLogRule
{
    public AvailabilityGroupErrorRule() : base(ErrorLogCategory.AvailabilityGroup, needsText: false) { }

    public override string Id => "SQLI-LOG-006";
    public override string Title => "Fejl i Always On availability groups";

    protected override Severity SeverityOf(ErrorLogGroup group) => Severity.Medium;

    protected override string TitleOf(ErrorLogGroup group) => $"Availability group-fejl {group.Error} ({group.Count} gange)";

    protected override string Explanation =>
        "Fejlloggen viser fejl fra Always On: failover, tabt forbindelse til en replika, lease-timeout eller en database, " +
        "der ikke synkroniserer.";

    protected override string Recommendation =>
        "Se AG-fundene og AG-dashboardet i SSMS, Windows-clusterets log og netværket mellem replikaerne på tidspunktet.";
}
