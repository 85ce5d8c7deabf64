/*
 * Flags a server whose available memory has stayed low. It averages available megabytes and
 * available percent over a fixed five-minute window. It raises a finding only when both averages
 * are under their configured limits. When an average is missing, it passes if some megabyte
 * reading exists and is not measurable otherwise. The finding carries total memory, the limits and
 * a link to the SQL Server memory settings.
 */
using OblaLin.Core.Findings;
using OblaLin.Core.Servers;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Servers;

public sealed class ServerMemoryRule : ScopedRule<ServerRuleContext>
{
    public override string Id => "SQLI-WIN-002";
    public override string Title => "Serveren har næsten ingen ledig hukommelse";

    public override RuleEvaluation Evaluate(ServerRuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var snapshot = context.Data.Get<ServerPerformanceSnapshot>();
        var threshold = context.Settings.Memory;
        // The window is fixed at five minutes, matching the evidence label, and does not follow
        // any setting.
        var period = TimeSpan.FromMinutes(5);
        var availableMb = ServerPerformanceMath.SustainedAverage(snapshot.Samples, s => s.AvailableMb, period, context.Now, context.PerformanceInterval);
        var availablePercent = ServerPerformanceMath.SustainedAverage(snapshot.Samples, s => s.AvailablePercent, period, context.Now, context.PerformanceInterval);
        if (availableMb is null || availablePercent is null)
        {
            // Only AvailableMb is checked here, so a snapshot that has megabyte readings but no
            // percentage average still passes.
            return snapshot.Samples.Any(s => s.AvailableMb is not null)
                ? RuleEvaluation.Passed()
                : RuleEvaluation.NotMeasurable("Ledig hukommelse kunne ikke aflæses.");
        }

        // Either metric at or above its limit passes. Example with limits of 10 % and 1024 MB: 8 %
        // with 2000 MB passes, but 8 % with 800 MB gives a finding.
        if (availablePercent >= threshold.AvailablePercent || availableMb >= threshold.AvailableMegabytes)
            return RuleEvaluation.Passed();

        // Both metrics must be very low to escalate. 1.5 % with 200 MB gives High, while 1.5 %
        // with 300 MB stays Medium, and this rule never reports Critical.
        var critical = availablePercent < 2 && availableMb < 256;
        return RuleEvaluation.Found(CreateFinding(critical ? Severity.High : Severity.Medium,
            $"Kun {WindowsServerRules.Number(availableMb.Value)} MB ledig hukommelse ({WindowsServerRules.Number(availablePercent.Value, 1)} %)",
            "Når Windows løber tør for ledig hukommelse, flyttes data til sidefilen på disken, og alt bliver langsomt. Processer kan fejle med \"out of memory\", og SQL Server kan blive tvunget til at give hukommelse tilbage.",
            "Find den proces, der bruger hukommelsen (Jobliste, kolonnen Hukommelse/Commit). På en SQL Server-host: sæt max server memory, så Windows har mindst 2–4 GB (mere på store servere). På en AOS eller terminalserver: se antal sessioner og brugere. Overvej mere RAM.",
            [
                new Evidence("Ledig hukommelse (5 min.)", WindowsServerRules.Number(availableMb.Value) + " MB"),
                new Evidence("Andel ledig", WindowsServerRules.Number(availablePercent.Value, 1) + " %"),
                new Evidence("Hukommelse i alt", snapshot.Os.TotalMemoryMb is { } total ? WindowsServerRules.Number(total) + " MB" : "–"),
                new Evidence("Grænse", $"under {WindowsServerRules.Number(threshold.AvailablePercent)} % og {WindowsServerRules.Number(threshold.AvailableMegabytes)} MB")
            ],
            "memory",
            [WindowsServerRules.Learn("Server memory configuration options", "sql/database-engine/configure-windows/server-memory-server-configuration-options")]));
    }
}
