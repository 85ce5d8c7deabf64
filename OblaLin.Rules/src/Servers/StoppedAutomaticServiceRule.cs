using System.Globalization;
using OblaLin.Core.Findings;
using OblaLin.Core.Servers;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Servers;

/// <summary>
/// A service set to start automatically is not running. Watched services have their own rule
/// (SQLI-WIN-008), and services on the server's ignore list are left out.
/// </summary>
public sealed class StoppedAutomaticServiceRule : ScopedRule<ServerRuleContext>
{
    /// <summary>
    /// How long after a start the services are left alone: Windows starts the delayed services two
    /// minutes after the others, and a slow server takes longer.
    /// </summary>
    public static readonly TimeSpan StartupGrace = TimeSpan.FromMinutes(15);

    /// <summary>Automatic services that stop by themselves when their work is done.</summary>
    private static readonly string[] StopsByItself =
    [
        "sppsvc", "clr_optimization_*", "RemoteRegistry", "MapsBroker", "BITS", "wuauserv", "UsoSvc",
        "TrustedInstaller", "gupdate", "GoogleUpdater*", "edgeupdate", "MozillaMaintenance", "tiledatamodelsvc", "WbioSrvc"
    ];

    public override string Id => "SQLI-WIN-007";

    public override string Title => "En automatisk tjeneste kører ikke";

    /// <summary>
    /// Why the services cannot be judged right now (the server has just started, or they were
    /// read before the restart), or null when they can.
    /// </summary>
    public static string? GraceReason(ServerRuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var services = context.Data.Get<ServerServiceSnapshot>();
        // Without a boot time the services are judged as read.
        if (!context.Data.TryGet<ServerPerformanceSnapshot>(out var performance) || performance.Os.LastBootUpTime is not { } boot)
            return null;

        if (services.CapturedAt < boot)
            return "Tjenesterne er ikke aflæst siden serverens genstart " + WindowsServerRules.Time(boot) + ".";

        return services.CapturedAt - boot < StartupGrace
            ? $"Serveren startede {WindowsServerRules.Time(boot)}; tjenesterne vurderes først {StartupGrace.TotalMinutes.ToString(CultureInfo.InvariantCulture)} minutter efter start, når Windows har startet dem alle."
            : null;
    }

    public override RuleEvaluation Evaluate(ServerRuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var snapshot = context.Data.Get<ServerServiceSnapshot>();
        if (GraceReason(context) is { } grace)
            return RuleEvaluation.NotMeasurable(grace);

        return Result(snapshot.Services
            .Where(s => s.IsAutomatic && !s.IsRunning
                && !WindowsServerRules.IsService(s, context.Server.WatchedServices)
                && !WindowsServerRules.IsService(s, context.Server.IgnoredServices)
                && !WindowsServerRules.IsService(s, StopsByItself))
            .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .Select(s => CreateFinding(
                Severity.Medium,
                $"Den automatiske tjeneste {s.DisplayName} ({s.Name}) kører ikke",
                $"Tjenesten skal starte automatisk med Windows, men står som \"{s.State}\"."
                    + (s.ExitCode is { } code and not 0
                        ? $" Den sluttede med fejlkode {code.ToString(CultureInfo.InvariantCulture)}, så den er gået ned eller kunne ikke starte."
                        : " Den er stoppet uden fejlkode, fx af en administrator.")
                    + " Det, den leverer, er ikke tilgængeligt.",
                "Se Windows' hændelseslog (System) for hvorfor den stoppede, og start den igen. Skal den ikke køre, så sæt starttypen til Manuel, eller ignorér den under serverens indstillinger. OblaLin starter aldrig selv tjenester.",
                [
                    new Evidence("Tjeneste", s.Name),
                    new Evidence("Status", s.State),
                    new Evidence("Start", s.DelayedAutoStart ? "Automatisk (forsinket)" : "Automatisk"),
                    new Evidence("Afslutningskode", s.ExitCode?.ToString(CultureInfo.InvariantCulture) ?? "–")
                ],
                "service: " + s.Name)));
    }
}
