/*
 * Flags each online, writable database that has automatic statistics creation or automatic
 * statistics updating turned off, giving one critical finding per database. The snapshot is read
 * straight from the context data. For each match, the list of disabled settings feeds the title,
 * the evidence rows and an ALTER DATABASE script with one line per setting.
 */
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Indexes;

/// <summary>Auto-create/auto-update statistics switched off: the optimizer works with guesses, and the statistics that do exist do not move.</summary>
public sealed class AutoStatisticsRule : Rule
{
    public override string Id => "SQLI-STAT-002";
    public override string Title => "Automatisk statistik er slået fra";

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The filter keeps only databases where at least one of the two settings is off, so the
        // list built below is never empty.
        return Result(context.Data.Get<DatabaseSnapshot>().Databases
            .Where(d => d.State == "ONLINE" && !d.IsReadOnly &&
                        (!d.IsAutoCreateStatistics || !d.IsAutoUpdateStatistics))
            .Select(d =>
            {
                // Keeps only the names of settings that are off: a switched-on setting yields
                // null, which OfType<string> drops. For example, create on and update off gives
                // [AUTO_UPDATE_STATISTICS], so the title names one setting and the script has one
                // line. With both off, the title joins the two names with " og " and the script
                // has two lines.
                var off = new[] { d.IsAutoCreateStatistics ? null : "AUTO_CREATE_STATISTICS", d.IsAutoUpdateStatistics ? null : "AUTO_UPDATE_STATISTICS" }
                    .OfType<string>().ToList();
                return CreateFinding(
                    Severity.Critical,
                    $"{d.Name}: {string.Join(" og ", off)} er slået fra",
                    "Uden automatisk statistik har optimizeren ofte ingen eller forældede oplysninger om data, og planerne bliver derefter. Det er kun rigtigt, hvis et gennemtestet vedligehold selv holder alle statistikker opdaterede, hvilket sjældent er tilfældet.",
                    "Slå automatisk statistik til. Oplever I kompileringspauser ved opdatering, så brug AUTO_UPDATE_STATISTICS_ASYNC i stedet for at slå det fra.",
                    off.Select(o => new Evidence(o, "OFF", false)),
                    $"database: {d.Name}",
                    string.Join('\n', off.Select(o => $"ALTER DATABASE {IndexText.Quote(d.Name)} SET {o} ON;")),
                    IndexText.Docs("Statistics", "relational-databases/statistics/statistics"));
            }));
    }
}
