/*
 * Raises one medium finding when tempdb's version store is at or above its threshold, or when
 * TempdbAnalysis.IsGrowing judges its history to be rising. If neither holds, the rule passes. The
 * evidence adds the generating databases and the oldest snapshot transaction only when they are
 * present. The subject is fixed, so the rule yields at most one finding per evaluation.
 */
using System.Globalization;
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Instance;

/// <summary>
/// Version store i tempdb er stor, eller den vokser. Den bliver ikke ryddet, før den ældste aktuelle
/// transaktion, der kan have brug for versionerne, er afsluttet. AX 2009/2012: READ_COMMITTED_SNAPSHOT er
/// slået til, som standard, og versionering kører det meste af dagen. Væksten er udledt af de historiske
/// snapshots, ikke af et enkelt billede.
/// </summary>
public sealed class VersionStoreRule : Rule
{
    public override string Id => "SQLI-TEMP-001";
    public override string Title => "Version store i tempdb er stor eller vokser";

    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.ViewServerStatePermission];

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var t = context.Data.Get<TempdbSnapshot>();

        // The comparison is inclusive: 2048 MB against a 2048 MB threshold counts as too large.
        var tooLarge = t.VersionStoreMegabytes >= t.VersionStoreThresholdMegabytes;
        var growing = TempdbAnalysis.IsGrowing(t.VersionStoreHistory);
        // Either condition alone is enough to report. Only when both are false does the rule pass.
        if (!tooLarge && !growing)
        {
            return RuleEvaluation.Passed();
        }

        // TakeLast(6) shows at most the six newest values, or all of them if there are fewer. An
        // empty history gives an empty "Udvikling" text. The threshold is printed with the
        // invariant culture, not with Format.Number.
        List<Evidence> evidence =
        [
            new("Version store", Format.Number(t.VersionStoreMegabytes) + " MB"),
            new("Grænse", t.VersionStoreThresholdMegabytes.ToString(CultureInfo.InvariantCulture) + " MB"),
            new("Udvikling", string.Join(" → ", t.VersionStoreHistory.TakeLast(6).Select(v => Format.Number(v)))),
        ];
        if (t.VersionGenerators.Count > 0)
        {
            // The first five generators are listed in the order the snapshot holds them. No
            // sorting happens here.
            evidence.Add(new Evidence("Databaser, der laver versioner",
                string.Join(", ", t.VersionGenerators.Take(5).Select(g => g.DatabaseName + " " + Format.Number(g.Megabytes) + " MB"))));
        }
        var oldest = t.OldestSnapshotTransaction;
        // With no known snapshot transaction, both oldest-transaction evidence lines are left out.
        if (oldest is not null)
        {
            // ElapsedSeconds is turned into a TimeSpan for Format.Age. For example, 5400 seconds
            // becomes a span of 1 hour 30 minutes.
            evidence.Add(new Evidence("Ældste snapshot-transaktion",
                $"session {oldest.SessionId}, {Format.Age(TimeSpan.FromSeconds(oldest.ElapsedSeconds))}"));
            // String concatenation treats a null part as empty. Trim then drops the leftover
            // space, so a missing program still yields just the login.
            evidence.Add(new Evidence("Dens login og program", (oldest.LoginName + " " + oldest.ProgramName).Trim(), Sensitive: true));
        }

        // The title uses the size wording whenever the store is too large, even if it is also
        // growing. The growth wording is used only when growth alone triggered the finding.
        return RuleEvaluation.Found(CreateFinding(
            Severity.Medium,
            tooLarge
                ? $"Version store i tempdb fylder {Format.Number(t.VersionStoreMegabytes)} MB"
                : "Version store i tempdb vokser støt",
            "Version store holder gamle udgaver af rækker til snapshot isolation og READ_COMMITTED_SNAPSHOT (AX 2009/2012 " +
            "bruger det), triggere og online indexvedligehold. Versionerne kan først fjernes, når den ældste transaktion, " +
            "der kan have brug for dem, er afsluttet. Vokser den hele tiden, er det næsten altid en transaktion, der har " +
            "stået åben længe.",
            "Find den ældste snapshot-transaktion (se målingerne) eller lange transaktioner under Lige nu på instansens " +
            "side, og få den afsluttet. Se hvilke databaser, der laver flest versioner. Sørg for, at tempdb har plads nok, " +
            "så den ikke løber fuld imens.",
            evidence,
            subject: "tempdb: version store"));
    }
}
