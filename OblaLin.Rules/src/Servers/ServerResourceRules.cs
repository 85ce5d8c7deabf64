using OblaLin.Core.Findings;
using OblaLin.Core.Servers;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Servers;

/// <summary>Windows keeps reading and writing memory pages to disk (hard page faults).</summary>
public sealed class ServerPagingRule : ScopedRule<ServerRuleContext>
{
    public override string Id => "SQLI-WIN-003";
    public override string Title => "Serveren pager meget til disken";

    public override RuleEvaluation Evaluate(ServerRuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var snapshot = context.Data.Get<ServerPerformanceSnapshot>();
        // With the default 1000 pages per second, an average of exactly 1000 is reported.
        var limit = context.Settings.Memory.PagesPerSecond;
        // A fixed quarter of an hour, so the paging bursts of a backup or a file copy pass.
        var period = TimeSpan.FromMinutes(15);
        var average = ServerPerformanceMath.SustainedAverage(snapshot.Samples, s => s.PagesPerSecond, period, context.Now, context.PerformanceInterval);
        if (average is null)
        {
            // Like CPU, paging is the difference between two readings.
            return snapshot.Samples.Any(s => s.PagesPerSecond is not null)
                ? RuleEvaluation.Passed()
                : RuleEvaluation.NotMeasurable("Paging måles som forskellen mellem to målinger; der er endnu ikke to.");
        }

        if (average < limit)
            return RuleEvaluation.Passed();

        // Available memory over the same quarter hour is shown only as evidence. When it cannot be
        // computed, it shows as "–" and the verdict stays the same.
        var available = ServerPerformanceMath.SustainedAverage(snapshot.Samples, s => s.AvailableMb, period, context.Now, context.PerformanceInterval);
        // Paging alone never goes above Medium, because heavy paging with plenty of free memory is
        // often file reads.
        return RuleEvaluation.Found(CreateFinding(Severity.Medium,
            $"Serveren har pagget {WindowsServerRules.Number(average.Value)} sider pr. sekund i gennemsnit det seneste kvarter",
            "Windows læser og skriver hele tiden hukommelsessider til disken. Når det skyldes for lidt hukommelse, bliver alt på serveren langsomt, fordi diskadgang er tusinder af gange langsommere end RAM.",
            "Se ledig hukommelse (SQLI-WIN-002) i samme tidsrum og find processen med flest sidefejl (Ressourceovervågning, fanen Hukommelse: Hårde fejl/sek.). Er der rigeligt ledig hukommelse, er det ofte filer, der læses via hukommelsen (backup, antivirus), og så er det ikke et hukommelsesproblem.",
            [
                new Evidence("Sider pr. sekund (15 min.)", WindowsServerRules.Number(average.Value)),
                new Evidence("Ledig hukommelse (15 min.)", available is { } mb ? WindowsServerRules.Number(mb) + " MB" : "–"),
                new Evidence("Grænse", WindowsServerRules.Number(limit) + " sider pr. sekund")
            ],
            "paging"));
    }
}

/// <summary>Commit charge nears the commit limit (RAM plus page file).</summary>
public sealed class ServerCommitRule : ScopedRule<ServerRuleContext>
{
    /// <summary>
    /// Judges commit charge as a five-minute average against CommitPercent. It reports at most one
    /// finding, with the subject "commit".
    /// </summary>
    public override string Id => "SQLI-WIN-004";
    public override string Title => "Serveren er ved at løbe tør for virtuel hukommelse";

    public override RuleEvaluation Evaluate(ServerRuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var snapshot = context.Data.Get<ServerPerformanceSnapshot>();
        // With the default 90, an average of 92 is Medium and 98 or more is High.
        var limit = context.Settings.Memory.CommitPercent;
        // The same fixed five minutes as the memory rule.
        var period = TimeSpan.FromMinutes(5);
        var average = ServerPerformanceMath.SustainedAverage(snapshot.Samples, s => s.CommitPercent, period, context.Now, context.PerformanceInterval);
        if (average is null)
        {
            // NotMeasurable only when no sample carries a commit value at all.
            return snapshot.Samples.Any(s => s.CommitPercent is not null)
                ? RuleEvaluation.Passed()
                : RuleEvaluation.NotMeasurable("Commit charge kunne ikke aflæses.");
        }

        if (average < limit)
            return RuleEvaluation.Passed();

        // At 98 % the next large allocation fails.
        return RuleEvaluation.Found(CreateFinding(average >= 98 ? Severity.High : Severity.Medium,
            $"Commit charge er {WindowsServerRules.Number(average.Value, 1)} % af grænsen",
            "Windows har lovet processerne næsten al den virtuelle hukommelse, der findes (RAM plus sidefil). Når grænsen nås, fejler nye allokeringer: programmer og tjenester går ned med \"out of memory\", og Windows logger ressourcefejl (Resource-Exhaustion-Detector 2004).",
            "Find processen med størst commit (Jobliste, kolonnen Commit-størrelse). Det er ofte en proces, der lækker hukommelse, og som skal genstartes eller opdateres. Ellers: gør sidefilen større eller giv serveren mere RAM.",
            [
                new Evidence("Commit charge (5 min.)", WindowsServerRules.Number(average.Value, 1) + " %"),
                new Evidence("Hukommelse i alt", snapshot.Os.TotalMemoryMb is { } total ? WindowsServerRules.Number(total) + " MB" : "–"),
                new Evidence("Grænse", WindowsServerRules.Number(limit) + " %")
            ],
            "commit"));
    }
}
