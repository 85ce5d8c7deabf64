/*
 * Two Windows server rules judge drives from the same ServerDiskSnapshot. The first flags drives
 * whose free share is below a configured percentage. The second flags drives whose growth forecast
 * reaches full within a configured number of days. Both return NotMeasurable when there is nothing
 * to judge, and otherwise give one finding per drive. Subjects are prefixed "disk: " or "forecast:
 * ", so one drive can carry a finding from each rule at once.
 */
using System.Globalization;
using OblaLin.Core.Findings;
using OblaLin.Core.Servers;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Servers;

/// <summary>
/// Flags drives whose current free share is below the configured FreePercent limit.
/// </summary>
public sealed class DiskFreeSpaceRule : ScopedRule<ServerRuleContext>
{
    public override string Id => "SQLI-WIN-005";
    public override string Title => "Et drev er næsten fuldt";

    public override RuleEvaluation Evaluate(ServerRuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var snapshot = context.Data.Get<ServerDiskSnapshot>();
        // Every Windows host has a disk, so an empty list means none could be read.
        if (snapshot.Disks.Count == 0)
            return RuleEvaluation.NotMeasurable("Der er ikke aflæst nogen drev.");

        // The comparison is strict and severity splits at half the limit. Example with a limit of
        // 10: 4 % free is High, 7 % is Medium, and exactly 10 % gives no finding. Findings are
        // ordered by volume name, ignoring case.
        var limit = context.Settings.Disks.FreePercent;
        // Drives without a size (an empty card reader) are left out; FreePercent would read 0.
        return Result(snapshot.Disks
            .Where(d => d.SizeGb > 0 && d.FreePercent < limit)
            .OrderBy(d => d.Volume, StringComparer.OrdinalIgnoreCase)
            .Select(d => CreateFinding(
                // Under half the limit (5 % by default) the drive is close to stopping everything on it.
                d.FreePercent < limit / 2 ? Severity.High : Severity.Medium,
                $"Drevet {d.Volume} har kun {WindowsServerRules.Number(d.FreeGb, 1)} GB ledig ({WindowsServerRules.Number(d.FreePercent, 1)} %)",
                "Når et drev løber fuldt, kan filerne på det ikke vokse: SQL Server-databaser og transaktionslogs stopper (fejl 1105 og 9002), backups fejler, og Windows og programmer kan ikke skrive logs og midlertidige filer.",
                "Find det, der fylder (fx TreeSize eller WinDirStat): gamle backups, logfiler, dumpfiler og midlertidige filer. Bruges pladsen som den skal, så udvid drevet.",
                [
                    new Evidence("Drev", d.Volume + (string.IsNullOrEmpty(d.Label) ? string.Empty : $" ({d.Label})")),
                    new Evidence("Størrelse", WindowsServerRules.Number(d.SizeGb, 1) + " GB"),
                    new Evidence("Ledig", $"{WindowsServerRules.Number(d.FreeGb, 1)} GB ({WindowsServerRules.Number(d.FreePercent, 1)} %)"),
                    new Evidence("Grænse", WindowsServerRules.Number(limit) + " % ledig"),
                    new Evidence("Prognose", snapshot.Forecasts.FirstOrDefault(f => string.Equals(f.Volume, d.Volume, StringComparison.OrdinalIgnoreCase))?.Describe() ?? "–")
                ],
                "disk: " + d.Volume)));
    }
}

/// <summary>
/// Flags drives whose forecast reaches full within ForecastWarnDays, with High severity at or below
/// ForecastCriticalDays.
/// </summary>
public sealed class DiskForecastRule : ScopedRule<ServerRuleContext>
{
    public override string Id => "SQLI-WIN-006";
    public override string Title => "Et drev bliver fuldt inden længe";

    public override RuleEvaluation Evaluate(ServerRuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var snapshot = context.Data.Get<ServerDiskSnapshot>();
        // Without a single forecast built on enough history, no drive can be said to be safe.
        if (!snapshot.Forecasts.Any(f => f.EnoughHistory))
        {
            // When there are forecasts but none has enough history, the message describes only the
            // first of them.
            return RuleEvaluation.NotMeasurable(snapshot.Forecasts.Count == 0
                ? "Der er endnu ingen prognose for drevene."
                : "Prognosen kræver mere historik: " + snapshot.Forecasts[0].Describe() + ".");
        }

        var settings = context.Settings.Disks;
        // EnoughHistory is checked again per forecast, because one good forecast above lets the
        // others through the guard. Drives are ordered soonest-full first. Example with warn 30
        // and critical 7: 5 days is High, 20 is Medium, and 40 gives no finding.
        return Result(snapshot.Forecasts
            .Where(f => f.EnoughHistory && f.DaysUntilFull <= settings.ForecastWarnDays)
            .OrderBy(f => f.DaysUntilFull)
            .Select(f => CreateFinding(
                f.DaysUntilFull <= settings.ForecastCriticalDays ? Severity.High : Severity.Medium,
                $"Drevet {f.Volume} løber fuldt ({f.Describe()})",
                $"Den ledige plads på drevet er faldet støt de seneste {WindowsServerRules.Number(f.HistoryDays)} dage. Fortsætter det, er drevet fuldt omkring {WindowsServerRules.Time(f.FullAt(snapshot.CapturedAt))}, og så kan databaser, logfiler og backups på det ikke vokse.",
                "Find det, der vokser (backups der ikke ryddes op, logfiler, en database i vækst), og ryd op eller udvid drevet i god tid.",
                [
                    new Evidence("Drev", f.Volume),
                    new Evidence("Vækst", WindowsServerRules.Number(f.GrowthGbPerDay, 1) + " GB pr. dag"),
                    new Evidence("Fuldt omkring", WindowsServerRules.Time(f.FullAt(snapshot.CapturedAt))),
                    new Evidence("Grundlag", $"{f.Samples.ToString(CultureInfo.InvariantCulture)} målinger over {WindowsServerRules.Number(f.HistoryDays, 1)} dage (pasning {WindowsServerRules.Number(f.Fit, 2)})"),
                    new Evidence("Grænse", $"{settings.ForecastWarnDays} dage")
                ],
                "forecast: " + f.Volume)));
    }
}
