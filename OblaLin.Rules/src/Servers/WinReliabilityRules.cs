/*
 * Five server rules read collected Windows data from a ServerRuleContext and turn it into
 * findings: watched services that are missing or stopped, repeated or serious event-log groups, a
 * recent restart and whether it was unexpected, long uptime, and enabled scheduled tasks whose
 * last result counts as a failure. Each rule fetches its snapshot from context.Data and compares
 * it with context.Settings or context.Now. Each builds findings through CreateFinding, whose last
 * argument is a key string such as "watched: " plus a name or the fixed "restart".
 * WatchedServiceRule reuses StoppedAutomaticServiceRule.GraceReason. The restart rule reads event
 * data through TryGet, so it still reports a restart when no event snapshot exists.
 */
using System.Globalization;
using OblaLin.Core.Findings;
using OblaLin.Core.Servers;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Servers;

/// <summary>
/// For each configured watched name, this rule adds one Medium finding when no service in the
/// snapshot matches it, or one High finding per matching service that is not running.
/// </summary>
public sealed class WatchedServiceRule : ScopedRule<ServerRuleContext>
{
    public override string Id => "SQLI-WIN-008";

    public override string Title => "En overvåget tjeneste kører ikke";

    public override RuleEvaluation Evaluate(ServerRuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // An empty watch list returns NotApplicable before any snapshot is read, so servers with
        // nothing to watch never touch service data.
        if (context.Server.WatchedServices.Count == 0)
        {
            return RuleEvaluation.NotApplicable("Der er ikke valgt tjenester at overvåge på serveren.");
        }

        var snapshot = context.Data.Get<ServerServiceSnapshot>();
        // A non-null reason from the shared grace check turns the whole rule into NotMeasurable
        // with that text, so no service findings are produced while it applies.
        var grace = StoppedAutomaticServiceRule.GraceReason(context);

        if (grace != null)
        {
            return RuleEvaluation.NotMeasurable(grace);
        }

        var findings = new List<Finding>();
        // The set tracks service names already reported, ignoring case. If two watched names match
        // the same stopped service, only the first one loop pass reaches produces a finding for
        // it.
        var reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var name in context.Server.WatchedServices)
        {
            // Sorting matches by name, ignoring case, keeps the order of findings for one watched
            // name stable between runs.
            var matches = snapshot.Services
                .Where(s => WindowsServerRules.IsService(s, name))
                .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // An unmatched name gets its own finding, with the number of services the agent could
            // see as evidence. The continue skips the not-running check, which has nothing to look
            // at.
            if (matches.Count == 0)
            {
                findings.Add(CreateFinding(
                    Severity.Medium,
                    "Den overvågede tjeneste " + name + " findes ikke eller kan ikke ses",
                    "Tjenesten står på listen over tjenester, der skal køre på serveren, men Windows viser den"
                        + " ikke. Den kan være afinstalleret eller omdøbt, eller agenten må ikke se den"
                        + " (tjenestens egne sikkerhedsindstillinger).",
                    "Tjek tjenestens navn eller visningsnavn i services.msc (en * til sidst matcher alle, der"
                        + " begynder sådan), og ret listen. Kør tildelingsscriptet igen, hvis agenten mangler"
                        + " rettigheder.",
                    [
                        new Evidence("Tjeneste", name, false),
                        new Evidence("Tjenester agenten kan se", snapshot.Services.Count.ToString(CultureInfo.InvariantCulture), false)
                    ],
                    "watched: " + name));

                continue;
            }

            // Because of the &&, reported.Add runs only for stopped services. It returns false for
            // a name already added, which filters out the duplicates. Running services are never
            // added to the set.
            foreach (var service in matches.Where(s => !s.IsRunning && reported.Add(s.Name)))
            {
                findings.Add(CreateFinding(
                    Severity.High,
                    $"Tjenesten {service.DisplayName} ({service.Name}) kører ikke",
                    "Tjenesten er valgt som en, der skal køre på serveren, men står som"
                        + $" \"{service.State}\". Det den leverer (fx AOS'en for AX-brugerne, IIS, SQL Server)"
                        + " er ikke tilgængeligt.",
                    "Se Windows' hændelseslog (System og Application) for hvorfor den stoppede, og start den"
                        + " igen. OblaLin starter aldrig selv tjenester.",
                    [
                        new Evidence("Tjeneste", service.Name, false),
                        new Evidence("Status", service.State, false),
                        new Evidence("Start", service.StartMode, false),
                        new Evidence(
                            "Afslutningskode",
                            service.ExitCode?.ToString(CultureInfo.InvariantCulture) ?? "–",
                            false)
                    ],
                    "watched: " + service.Name));
            }
        }

        return Result(findings);
    }
}

/// <summary>
/// Each event group that survives the filters becomes its own finding, up to a configured cap. Any
/// remaining groups are folded into one summary finding.
/// </summary>
public sealed class WindowsEventLogRule : ScopedRule<ServerRuleContext>
{
    public override string Id => "SQLI-WIN-009";

    public override string Title => "Fejl i Windows' hændelseslog";

    public override RuleEvaluation Evaluate(ServerRuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var snapshot = context.Data.Get<ServerEventSnapshot>();
        var settings = context.Settings.EventLog;

        // Unexpected-shutdown groups are left to ServerRestartRule. Plain Error groups must reach
        // the repeat threshold, clamped to at least 1. For example, with a threshold of 5 an Error
        // group seen 3 times is dropped, while a Disk group seen once is kept. Sorting is by
        // descending enum value of the category, then earliest FirstAt, then key.
        var groups = snapshot.Recent
            .Where(g => g.Category != ServerEventCategory.UnexpectedShutdown)
            .Where(g => g.Category != ServerEventCategory.Error || g.Count >= Math.Max(1, settings.RepeatThreshold))
            .OrderByDescending(g => g.Category)
            .ThenBy(g => g.FirstAt)
            .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Only the first cap groups in the sorted order get individual findings, so the ordering
        // above decides which groups are named separately.
        var cap = WindowsServerRules.Bounded(settings.MaxFindings);
        var findings = groups.Take(cap).Select(g => CreateFinding(
            SeverityOf(g),
            $"{ServerEventAnalysis.Display(g.Category)}: {g.Source} {g.EventId}"
                + $" ({g.Count} {(g.Count == 1 ? "gang" : "gange")} i {g.Log}-loggen)",
            Explanation(g.Category),
            Recommendation(g.Category),
            [
                new Evidence("Log", g.Log, false),
                new Evidence("Kilde", g.Source, false),
                new Evidence("Hændelses-id", g.EventId.ToString(CultureInfo.InvariantCulture), false),
                new Evidence("Niveau", g.Level == 1 ? "Kritisk" : "Fejl", false),
                new Evidence("Antal (24 timer)", g.Count.ToString(CultureInfo.InvariantCulture), false),
                new Evidence("Første", WindowsServerRules.Time(g.FirstAt), false),
                new Evidence("Seneste", WindowsServerRules.Time(g.LastAt), false),
                new Evidence("Eksempel", g.Sample ?? "(ingen tekst)", true)
            ],
            "event: " + g.Key)).ToList();

        // With 12 groups and a cap of 10, ten findings are built and this adds one more
        // summarising the last 2. Its severity is the highest SeverityOf among those 2. Its fixed
        // key means there is never more than one summary finding.
        if (groups.Count > cap)
        {
            var rest = groups.Skip(cap).ToList();

            findings.Add(CreateFinding(
                rest.Max(SeverityOf),
                $"{rest.Count} hændelser mere i Windows' hændelseslog",
                $"Ud over de {cap} hændelser med egne fund er der yderligere {rest.Count} slags fejl i"
                    + " hændelsesloggen det seneste døgn. Så mange forskellige fejl på én gang har ofte en"
                    + " fælles årsag (en disk, netværket, en tjeneste mange andre afhænger af).",
                "Se hændelserne i Logbog (Event Viewer) på serveren, de vigtigste først. Harmløse kilder kan"
                    + " ignoreres under OblaLin:Servers:EventLog:Ignore.",
                [
                    new Evidence(
                        "Hændelser",
                        WindowsServerRules.List(rest.Select(g => $"{g.Source} {g.EventId} ({g.Count})").ToList()),
                        false),
                    new Evidence("Fund pr. hændelse", $"højst {cap} (OblaLin:Servers:EventLog:MaxFindings)", false)
                ],
                "event: (flere)"));
        }

        return Result(findings);
    }

    /// <summary>
    /// Disk, Resources and Critical groups are High. ServiceFailure becomes High from 3
    /// occurrences, so a service failing twice is Medium. ApplicationCrash and DynamicsAx are
    /// Medium, and every other category is Low.
    /// </summary>
    private static Severity SeverityOf(ServerEventGroup group) => group.Category switch
    {
        ServerEventCategory.Disk
            or ServerEventCategory.Resources
            or ServerEventCategory.Critical => Severity.High,
        ServerEventCategory.ServiceFailure => group.Count >= 3 ? Severity.High : Severity.Medium,
        ServerEventCategory.ApplicationCrash or ServerEventCategory.DynamicsAx => Severity.Medium,
        _ => Severity.Low
    };

    /// <summary>
    /// The default branch covers plain Error groups, which are only present after passing the
    /// repeat threshold; that is why its text speaks of repeated errors.
    /// </summary>
    private static string Explanation(ServerEventCategory category) => category switch
    {
        ServerEventCategory.Disk =>
            "Windows har haft fejl mod en disk, controller eller filsystemet: timeouts, nulstillinger eller"
            + " sider, der ikke kunne læses eller skrives. Det går forud for datatab og meget langsom I/O,"
            + " også i SQL Server (fejl 823/824/833).",
        ServerEventCategory.Resources =>
            "Windows er løbet tør for en ressource (hukommelse, nonpaged pool, virtuel hukommelse). Programmer"
            + " og tjenester fejler, når de ikke kan få mere.",
        ServerEventCategory.Critical =>
            "Windows har logget en kritisk hændelse: den højeste alvorsgrad, som bruges, når noget vigtigt"
            + " ikke virker.",
        ServerEventCategory.ServiceFailure =>
            "En tjeneste stoppede uventet eller kunne ikke starte. Det, tjenesten leverer, er væk, indtil den"
            + " startes igen (eller Windows genstarter den).",
        ServerEventCategory.DynamicsAx =>
            "Dynamics AX' Application Object Server (AOS) har logget fejl. De kan betyde, at brugere eller"
            + " batchjob får fejl, eller at AOS'en har problemer med databasen.",
        ServerEventCategory.ApplicationCrash =>
            "Et program eller en tjeneste er gået ned eller holdt op med at svare. Det, programmet lavede,"
            + " blev afbrudt.",
        _ =>
            "Den samme fejl er logget gentagne gange det seneste døgn. Gentagne fejl er sjældent tilfældige."
    };

    /// <summary>
    /// Critical has no branch here, so it falls through to the generic advice to look the event up
    /// and possibly ignore its source.
    /// </summary>
    private static string Recommendation(ServerEventCategory category) => category switch
    {
        ServerEventCategory.Disk =>
            "Se hændelsen i Logbog (Event Viewer) på serveren, og tjek disk, controller, drivere og"
            + " SAN/hypervisor. Kør CHECKDB på databaser på drevet, og sørg for gyldige backups.",
        ServerEventCategory.Resources =>
            "Find processen, der bruger ressourcen (Jobliste, poolmon for nonpaged pool), og se SQLI-WIN-002"
            + " og -004.",
        ServerEventCategory.ServiceFailure =>
            "Se den næste hændelse fra tjenesten selv for årsagen, og tjek tjenestekontoens adgangskode og"
            + " afhængigheder.",
        ServerEventCategory.DynamicsAx =>
            "Se hele hændelsen i Logbog på AOS-serveren og AOS'ens egen log. Gentagne databasefejl: se også"
            + " SQL Server-fundene for AX-databasen.",
        ServerEventCategory.ApplicationCrash =>
            "Hændelsen nævner programmet og modulet, der fejlede. Søg på dem, installér opdateringer, og se"
            + " om nedbruddet gentager sig.",
        _ =>
            "Se hændelsen i Logbog (Event Viewer) og slå kilden og hændelses-id'et op. Er den harmløs, kan"
            + " den ignoreres under OblaLin:Servers:EventLog:Ignore."
    };
}

/// <summary>
/// Reports a restart inside the recent window as Medium when the event data shows an unexpected
/// shutdown. Otherwise it reports Info, or NotMeasurable while the event data is older than the
/// boot.
/// </summary>
public sealed class ServerRestartRule : ScopedRule<ServerRuleContext>
{
    public override string Id => "SQLI-WIN-010";

    public override string Title => "Serveren er genstartet";

    public override RuleEvaluation Evaluate(ServerRuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var os = context.Data.Get<ServerPerformanceSnapshot>().Os;

        // Without a boot time nothing can be judged, so the rule returns NotMeasurable instead of
        // passing.
        if (os.LastBootUpTime is not { } boot)
        {
            return RuleEvaluation.NotMeasurable(
                "Starttidspunktet kunne ikke aflæses (Win32_OperatingSystem.LastBootUpTime).");
        }

        // Restarts older than ServerEventAnalysis.RecentWindow pass, so these findings drop out on
        // their own once the window has gone by.
        if (context.Now - boot >= ServerEventAnalysis.RecentWindow)
        {
            return RuleEvaluation.Passed();
        }

        // The event snapshot is optional here, and events is handled as possibly null below.
        context.Data.TryGet<ServerEventSnapshot>(out var events);

        // A shutdown group counts if it was last seen no earlier than an hour before boot. With a
        // boot at 08:00, a group last seen at 07:05 qualifies, while one last seen at 06:30 does
        // not.
        var unexpected = events?.Recent.FirstOrDefault(g =>
            g.Category == ServerEventCategory.UnexpectedShutdown
            && g.LastAt >= boot.AddHours(-1));

        var evidence = new List<Evidence>
        {
            new("Startet", WindowsServerRules.Time(boot), false),
            new("Oppe i", Format.Age(context.Now - boot), false)
        };

        // The unexpected case is checked first because it needs event data to exist; the Medium
        // finding carries the event source, id and sample text.
        if (unexpected is not null)
        {
            evidence.Add(new Evidence("Hændelse", $"{unexpected.Source} {unexpected.EventId}", false));
            evidence.Add(new Evidence("Tekst", unexpected.Sample ?? "–", true));

            return RuleEvaluation.Found(CreateFinding(
                Severity.Medium,
                "Serveren genstartede uventet " + WindowsServerRules.Time(boot),
                "Windows blev ikke lukket ned ordentligt: strømmen forsvandt, serveren gik ned (blå skærm)"
                    + " eller blev nulstillet hårdt, fx af hypervisoren. Alt, der kørte, blev afbrudt midt i"
                    + " det, og databaser og AX skal gendanne sig selv ved start.",
                "Se Logbog (System) omkring tidspunktet: Kernel-Power 41, EventLog 6008 og BugCheck 1001"
                    + " fortæller hvorfor. Ved blå skærm: se dumpfilen i C:\\Windows\\Minidump. Tjek hypervisor-"
                    + " og strømlogs, og at SQL Server-databaser og AOS kom korrekt op.",
                evidence,
                "restart"));
        }

        // Without any event snapshot the restart is still reported as Info, but the title and text
        // say that the cause cannot be seen.
        if (events is null)
        {
            return RuleEvaluation.Found(CreateFinding(
                Severity.Info,
                "Serveren er genstartet " + WindowsServerRules.Time(boot)
                    + " (årsagen kan ikke ses)",
                "Serveren er genstartet det seneste døgn. Agenten kan ikke læse Windows' hændelseslog på"
                    + " serveren, så det vides ikke, om genstarten var planlagt (fx Windows-opdateringer)"
                    + " eller uventet (strøm, blå skærm, hård nulstilling). Fundet forsvinder af sig selv efter"
                    + " et døgn.",
                "Se Logbog (System) omkring tidspunktet: User32 1074 er en planlagt genstart; Kernel-Power 41,"
                    + " EventLog 6008 og BugCheck 1001 en uventet. Giv agenten læseret til hændelsesloggen"
                    + " (Event Log Readers, se tildelingsscriptet), så OblaLin selv kan skelne.",
                evidence,
                "restart"));
        }

        // If the log was read only up to a point before the boot, or captured at or before it, the
        // absence of a shutdown event proves nothing. For example, a boot at 08:00 with a capture
        // at 07:55 gives NotMeasurable rather than calling the restart planned.
        if (events.ReadUntil < boot || events.CapturedAt <= boot)
        {
            return RuleEvaluation.NotMeasurable(
                "Hændelsesloggen er ikke læst efter genstarten endnu, så det vides ikke, om den var planlagt"
                + " eller uventet. Det vurderes, når hændelsesloggen er indsamlet igen.");
        }

        // Only when the event data covers the time after boot and shows no unexpected shutdown is
        // the restart reported as planned-looking Info.
        return RuleEvaluation.Found(CreateFinding(
            Severity.Info,
            "Serveren er genstartet " + WindowsServerRules.Time(boot),
            "Serveren er genstartet det seneste døgn, uden tegn på at det skete uventet (fx planlagte"
                + " Windows-opdateringer). Fundet er til orientering og forsvinder af sig selv efter et døgn.",
            "Ingen handling, hvis genstarten var planlagt. Var den ikke, så se Logbog (System, User32 1074)"
                + " for hvem eller hvad der genstartede serveren.",
            evidence,
            "restart"));
    }
}

/// <summary>
/// Reports Low once the time since boot reaches the configured number of days.
/// </summary>
public sealed class ServerUptimeRule : ScopedRule<ServerRuleContext>
{
    public override string Id => "SQLI-WIN-011";

    public override string Title => "Serveren er ikke genstartet i lang tid";

    public override RuleEvaluation Evaluate(ServerRuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Setting UptimeDays to zero or below switches the rule off.
        if (context.Settings.UptimeDays <= 0)
        {
            return RuleEvaluation.NotApplicable("Slået fra (OblaLin:Servers:UptimeDays er 0).");
        }

        var os = context.Data.Get<ServerPerformanceSnapshot>().Os;

        if (os.LastBootUpTime is not { } boot)
        {
            return RuleEvaluation.NotMeasurable("Starttidspunktet kunne ikke aflæses.");
        }

        var uptime = context.Now - boot;

        // The comparison uses fractional days. With UptimeDays 90, an uptime of 89.9 days passes
        // and an uptime of exactly 90.0 days produces a finding.
        if (uptime.TotalDays < context.Settings.UptimeDays)
        {
            return RuleEvaluation.Passed();
        }

        return RuleEvaluation.Found(CreateFinding(
            Severity.Low,
            "Serveren har kørt i " + WindowsServerRules.Number(uptime.TotalDays, 0) + " dage uden genstart",
            "De fleste Windows-opdateringer kræver en genstart for at virke. En server, der ikke er genstartet"
                + " i flere måneder, mangler derfor næsten sikkert sikkerhedsopdateringer.",
            "Planlæg et servicevindue og installér Windows-opdateringer. Tjek at opdateringsværktøjet (WSUS,"
                + " Intune, …) faktisk når serveren.",
            [
                new Evidence("Startet", WindowsServerRules.Time(boot), false),
                new Evidence("Grænse", $"{context.Settings.UptimeDays} dage", false)
            ],
            "uptime"));
    }
}

/// <summary>
/// Produces one Medium finding for each enabled, watched task whose last result counts as a
/// failure.
/// </summary>
public sealed class FailedScheduledTaskRule : ScopedRule<ServerRuleContext>
{
    public override string Id => "SQLI-WIN-012";

    public override string Title => "En planlagt opgave fejlede sidste gang, den kørte";

    public override RuleEvaluation Evaluate(ServerRuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var snapshot = context.Data.Get<ServerTaskSnapshot>();

        // All three conditions must hold for a task to be reported. The LastTaskResult!.Value
        // reads below depend on IsFailure rejecting a null result, so that filter order must be
        // kept.
        return Result(snapshot.Tasks
            .Where(t => t.Enabled
                && TaskResults.IsFailure(t.LastTaskResult)
                && context.Settings.Tasks.Watches(t.FullName))
            .Select(t => CreateFinding(
                Severity.Medium,
                "Opgaven " + TaskResults.Display(t.FullName) + " fejlede: "
                    + TaskResults.Describe(t.LastTaskResult!.Value),
                "Opgaven i Opgavestyring (Task Scheduler) sluttede med en fejlkode sidste gang, den kørte."
                    + " Planlagte opgaver er ofte oprydning, eksport, integrationer eller backup af filer: når"
                    + " de fejler, opdager ingen det, før noget mangler.",
                "Åbn opgaven i Opgavestyring, se fanen Historik og opgavens egen log. Tjek kontoen, opgaven"
                    + " kører som (adgangskode, rettigheder), og at programmet eller scriptet findes.",
                [
                    new Evidence(
                        "Opgave",
                        t.FullName,
                        TaskResults.HasUserSid(t.FullName)),
                    new Evidence("Resultat", TaskResults.Describe(t.LastTaskResult!.Value), false),
                    new Evidence("Seneste kørsel", WindowsServerRules.Time(t.LastRunTime), false),
                    new Evidence("Næste kørsel", WindowsServerRules.Time(t.NextRunTime), false)
                ],
                "task: " + TaskResults.Display(t.FullName))));
    }
}
