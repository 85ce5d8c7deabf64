/*
 * Turns the recent run history of one synthetic check into findings. SyntheticCheckRules.Create
 * supplies the rule set, and each rule receives a SyntheticCheckRuleContext holding the check's
 * identity, the current time, its results newest first, and the thresholds. The failing rule
 * counts the unbroken run of failures starting at the newest result. Once that count reaches the
 * threshold, it builds a critical finding whose title, explanation, evidence and advice depend on
 * the check kind and on the service state reported with the latest failed run. Times in messages
 * all go through one shared UTC formatter.
 */
using System.Globalization;

using OblaLin.Core.Findings;
using OblaLin.Core.SyntheticChecks;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Servers;

/// <summary>
/// What one check is. The check's own name leads every finding, so a message reads for
/// itself wherever the finding is shown.
/// </summary>
public sealed record SyntheticCheckIdentity(int CheckId, string Name, string Kind, string Target)
{
    /// <summary>
    /// Appears only inside the service sentences of the explanation; a null value there
    /// interpolates as an empty string.
    /// </summary>
    public string? ServerName { get; init; }
    public string? ServiceName { get; init; }
    public int? WarnMilliseconds { get; init; }
    public bool Https { get; init; }
}

/// <summary>
/// The latest results of one check, newest first, with the current date.
/// </summary>
public sealed record SyntheticCheckRuleContext(
    SyntheticCheckIdentity Check, DateTimeOffset Now,
    IReadOnlyList<SyntheticCheckResult> Recent, SyntheticCheckRuleSettings Settings);

public class SyntheticCheckRuleSettings
{
    /// <summary>A check must fail this many times in a row before it is a finding, so one
    /// passing run afterwards closes it again.</summary>
    public int FailuresBeforeFinding { get; set; } = 2;
    /// <summary>Runs that pass but say the target answered slowly, before that is a finding.</summary>
    public int SlowRunsBeforeFinding { get; set; } = 3;
    /// <summary>Certificate warn and critical levels.</summary>
    public int CertificateWarningDays { get; set; } = 21;
    public int CertificateCriticalDays { get; set; } = 7;
}

public static class SyntheticCheckRules
{
    /// <summary>
    /// Each call builds fresh rule instances, always in this order.
    /// </summary>
    public static IReadOnlyList<IScopedRule<SyntheticCheckRuleContext>> Create() =>
    [
        new SyntheticCheckFailingRule(),
        new SyntheticCheckSlowRule(),
        new CertificateExpiryRule()
    ];

    /// <summary>
    /// Converts to UTC and uses the invariant culture, so the text does not depend on the server's
    /// offset or locale; for example, 14:05 at +02:00 becomes "2024-… 12:05 UTC".
    /// </summary>
    internal static string Time(DateTimeOffset value) =>
        value.UtcDateTime.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture);
}

/// <summary>
/// A check that keeps failing is a finding; by default a single failed run is not.
/// </summary>
public sealed class SyntheticCheckFailingRule : ScopedRule<SyntheticCheckRuleContext>
{
    /// <summary>
    /// Shared by the detection below and by StateText, so both recognise the same state string.
    /// </summary>
    private const string NotFound = "NotFound";

    public override string Id => "SQLI-SYN-001";
    public override string Title => "Et syntetisk tjek fejler";

    /// <summary>
    /// No results gives NotMeasurable, a failure streak shorter than the threshold passes, and
    /// anything else is a critical finding.
    /// </summary>
    public override RuleEvaluation Evaluate(SyntheticCheckRuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        if (context.Recent.Count == 0)
        {
            return RuleEvaluation.NotMeasurable("Tjekket har ikke kørt endnu.");
        }

        // Clamps the setting so that 0 or a negative value still means one failure, never zero.
        var required = Math.Max(1, context.Settings.FailuresBeforeFinding);
        // Because Recent is newest first, this is the current streak only; for example [fail,
        // fail, pass, fail] gives 2, and a newest pass gives 0.
        var failures = context.Recent.TakeWhile(r => !r.Success).ToList();

        if (failures.Count < required)
        {
            return RuleEvaluation.Passed();
        }

        var c = context.Check;
        var latest = failures[0];
        // When every result in the window failed, the streak may reach further back than the
        // window, so the count is prefixed "mindst" (at least); for example, 5 of 5 failed reads
        // "mindst 5".
        var allFailed = failures.Count == context.Recent.Count;
        var run = (allFailed ? "mindst " : string.Empty) + failures.Count.ToString(CultureInfo.InvariantCulture);
        var serviceRunning = string.Equals(latest.ServiceState, "Running", StringComparison.OrdinalIgnoreCase);
        var serviceMissing = string.Equals(latest.ServiceState, NotFound, StringComparison.OrdinalIgnoreCase);
        // Both must be present; if the check names a service but the latest run read no state, the
        // generic streak title is used.
        var hasService = c.ServiceName is not null && latest.ServiceState is not null;

        // The service case is chosen in order: running, missing, then any other state translated
        // by StateText.
        var title = !hasService
            ? c.Name + " fejler (" + run + " gange i træk)"
            : serviceRunning
                ? c.Name + " svarer ikke, selv om tjenesten " + c.ServiceName + " kører"
                : serviceMissing
                    ? c.Name + " svarer ikke: tjenesten " + c.ServiceName + " findes ikke"
                    : $"{c.Name} svarer ikke: tjenesten {c.ServiceName} er {StateText(latest.ServiceState)}";

        // The kind text always comes first; the service sentence is appended only when hasService
        // holds.
        var what = What(c.Kind) + (!hasService ? string.Empty
            : serviceRunning
                ? $" Tjenesten {c.ServiceName} på {c.ServerName} kører, så Windows ser alt som i orden, men den svarer ikke: den kan hænge, være overbelastet, " +
                  "vente på databasen eller være blokeret af en firewall. Det er netop den slags fejl, en tjenesteovervågning alene ikke ser."
                : serviceMissing
                    ? $" Tjenesten {c.ServiceName} findes ikke på {c.ServerName} (eller agenten må ikke se den): den kan være afinstalleret eller omdøbt, " +
                      "eller tjekket er knyttet til et forkert tjenestenavn."
                    : $" Tjenesten {c.ServiceName} på {c.ServerName} kører ikke.");

        // failures[^1] is the oldest failure in the streak, so "Fejler siden" gives its start,
        // with a caveat when earlier results could not be seen.
        var evidence = new List<Evidence>
        {
            new("Fejl", latest.Message, true),
            new("Mål", c.Target, false),
            new("Fejlet i træk", run, false),
            new("Fejler siden", allFailed ? SyntheticCheckRules.Time(failures[^1].At) + " eller tidligere (ældre resultater er ikke med i vurderingen)"
                                          : SyntheticCheckRules.Time(failures[^1].At), false),
            new("Seneste forsøg", SyntheticCheckRules.Time(latest.At), false)
        };

        // Added whenever the check names a service, even if the state was not read; that case is
        // shown as "kunne ikke aflæses".
        if (c.ServiceName is not null)
        {
            evidence.Add(new("Tjenestens tilstand", c.ServiceName + ": " + (latest.ServiceState is null ? "kunne ikke aflæses" : StateText(latest.ServiceState)), false));
        }

        // The latest run's own details follow, with each detail's sensitive flag carried over.
        evidence.AddRange(latest.Details.Select(d => new Evidence(d.Name, d.Value, d.Sensitive)));

        // Service-log advice is only asked for when the service is known to be running.
        return RuleEvaluation.Found(CreateFinding(Severity.Critical, title, what, Recommendation(c.Kind, hasService && serviceRunning), evidence, "check"));
    }

    /// <summary>The service state in plain Danish.</summary>
    private static string StateText(string? state) => state switch
    {
        "Running" => "kører",
        "Stopped" => "stoppet",
        "Start Pending" => "ved at starte",
        "Stop Pending" => "ved at stoppe",
        "Continue Pending" => "ved at fortsætte",
        "Pause Pending" => "ved at gå på pause",
        "Paused" => "sat på pause",
        NotFound => "findes ikke",
        _ => "i tilstanden \"" + state + "\""
    };

    /// <summary>
    /// An unknown kind falls back to a bare "the check fails".
    /// </summary>
    private static string What(string kind) => kind switch
    {
        "Tcp" => "Porten svarer ikke: de programmer og brugere, der forbinder til den, kan heller ikke.",
        "Http" => "Siden svarer ikke som forventet: brugere og integrationer, der bruger den, får fejl eller venter.",
        "Sql" => "Login eller forespørgsel mod SQL Server fejler: applikationer, der bruger samme vej ind, kan heller ikke arbejde.",
        "Dns" => "Navnet kan ikke slås op (eller peger forkert hen): alt, der forbinder via navnet, fejler eller rammer den forkerte server.",
        "AxLogon" => "Dynamics AX kan ikke nås: AOS-porten svarer ikke, eller et logon gennem Business Connector fejler. Brugere og batchjob kan ikke arbejde.",
        _ => "Tjekket fejler."
    };

    /// <summary>
    /// Joins optional service advice, the kind's advice, and a fixed closing sentence; for an
    /// unknown kind with no running service, only the closing sentence remains.
    /// </summary>
    private static string Recommendation(string kind, bool serviceRunning)
    {
        var inService = serviceRunning
            ? "Se tjenestens egen log og Windows' hændelseslog på serveren; en tjeneste, der kører men ikke svarer, skal ofte genstartes af en driftsansvarlig. "
            : string.Empty;

        var kindText = kind switch
        {
            "Tcp" => "Tjek at serveren og tjenesten kører, og at firewallen tillader porten fra agentens server.",
            "Http" => "Åbn adressen i en browser fra agentens server, og se IIS-/webserverens log og applikationspuljen.",
            "Sql" => "Prøv at logge ind med samme login fra agentens server, og se SQL Server-fundene og fejlloggen (fx fejl 18456).",
            "Dns" => "Slå navnet op med nslookup fra agentens server, og tjek DNS-serverne og posterne.",
            "AxLogon" => "Tjek AOS-tjenesten og dens hændelseslog, at AX-databasen svarer, og at agentens konto er AX-bruger, hvis logon testes.",
            _ => string.Empty
        };

        return inService + kindText + " OblaLin genstarter aldrig selv noget.";
    }
}
