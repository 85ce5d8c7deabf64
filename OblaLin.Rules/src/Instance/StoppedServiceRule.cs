/*
 * Reports each SQL Server service whose startup type is "Automatic" but whose status is anything
 * other than "Running", as one critical finding per service. It reads the services from the
 * InstanceConfigurationSnapshot in the rule context. Both comparisons ignore case. The explanation
 * in each finding is chosen by matching words in the service name.
 */
using OblaLin.Core.Collection;
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Instance;

/// <summary>
/// En SQL Server-tjeneste, der står til at starte automatisk, men ikke kører: backup, integritetstjek og
/// indexvedligehold ligger linket til den, og fallet opdages ofte først næste dag, når et job fejler.
/// </summary>
public sealed class StoppedServiceRule : Rule
{
    public override string Id => "SQLI-SVC-001";
    public override string Title => "En SQL Server-tjeneste, der skal starte automatisk, kører ikke";

    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.ViewServerStatePermission];

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var snapshot = context.Data.Get<InstanceConfigurationSnapshot>();
        // Throwing here, rather than returning no findings, keeps an unreadable service list from
        // passing as "all services run".
        if (!snapshot.ServicesAvailable)
        {
            throw new DataUnavailableException("Tjenesterne kunne ikke læses (sys.dm_server_services).");
        }

        // A null Status never equals "Running", so that service is reported and its status is
        // shown as "ukendt". A null StartupType never equals "Automatic", so that service is
        // skipped. Example: "automatic"/"Stopped" gives a finding, while "Automatic"/"running"
        // does not. The "Agent" test comes first, so a name that contains both "Agent" and
        // "Full-text" gets the scheduled-job text.
        return Result(snapshot.Services
            .Where(s => string.Equals(s.StartupType, "Automatic", StringComparison.OrdinalIgnoreCase)
                     && !string.Equals(s.Status, "Running", StringComparison.OrdinalIgnoreCase))
            .Select(s => CreateFinding(
                Severity.Critical,
                $"Tjenesten {s.Name} kører ikke",
                $"{s.Name} er sat til at starte automatisk, men står som \"{s.Status}\". " +
                (s.Name.Contains("Agent", StringComparison.OrdinalIgnoreCase) ? "Uden SQL Server Agent kører hverken backup, integritetstjek, indexvedligehold eller andre planlagte job." :
                 s.Name.Contains("Full-text", StringComparison.OrdinalIgnoreCase) || s.Name.Contains("Launcher", StringComparison.OrdinalIgnoreCase) ? "Uden den virker fulltext-søgning og -opdatering ikke." :
                 "Funktionerne, der bruger tjenesten, virker ikke."),
                "Start tjenesten i SQL Server Configuration Manager, og find i Windows' hændelseslog (System) eller tjenestens egen " +
                "log, hvorfor den stoppede. Tjek også, at tjenestekontoens kodeord ikke er udløbet.",
                [
                    new Evidence("Tjeneste", s.Name),
                    new Evidence("Status", s.Status ?? "ukendt"),
                    new Evidence("Start", s.StartupType ?? "–"),
                    new Evidence("Konto", s.Account ?? "–", Sensitive: true),
                ],
                subject: $"service: {s.Name}")));
    }
}
