using System.Globalization;
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Instance;

/// <summary>
/// En session bruger meget tempdb og har gjort det længe. Temp-tabeller, tabelvariabler, sorteringer,
/// hash-tabeller og spools i tempdb er en eller flere sessioners hukommelsesstakke, før de slippes, og de
/// store er næsten altid en forespørgsel, der sorterer flere millioner rækker. Hver store sort skriver hele
/// resultatet til tempdb og læser det igen.
/// </summary>
public sealed class TempdbSessionRule : Rule
{
    public override string Id => "SQLI-TEMP-003";
    public override string Title => "Session bruger meget tempdb i lang tid";

    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.ViewServerStatePermission];

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var t = context.Data.Get<TempdbSnapshot>();

        return Result(t.TopSessions
            .Where(s => t.HeavySessionsSince.TryGetValue(s.Key, out var since)
                        && t.CapturedAt - since >= TimeSpan.FromMinutes(TempdbAnalysis.HeavySessionMinutes))
            .Select(s => CreateFinding(
                Severity.Medium,
                $"Session {s.SessionId} har brugt over {Format.Number(t.SessionThresholdMegabytes)} MB tempdb i over 15 minutter",
                "En session holder store temp-tabeller, tabelvariabler eller interne objekter (sorteringer, hash-tabeller, spools) " +
                "i tempdb. Det fylder tempdb for alle andre og tyder på en tung forespørgsel eller temp-tabeller, der ikke ryddes " +
                "op.",
                "Se hvad sessionen kører (Lige nu på instansens side). Ryd temp-tabeller op, når de ikke bruges, og se på " +
                "forespørgsler, der spilder til tempdb.",
                [
                    new Evidence("Brugt", Format.Number(s.UsedMegabytes) + " MB"),
                    new Evidence("Over grænsen siden", t.HeavySessionsSince[s.Key].UtcDateTime.ToString("yyyy-MM-dd HH:mm 'UTC'",
                        CultureInfo.InvariantCulture)),
                    new Evidence("Session", s.SessionId.ToString(CultureInfo.InvariantCulture)),
                    new Evidence("Login", s.LoginName ?? "–", Sensitive: true),
                    new Evidence("Program", s.ProgramName ?? "–", Sensitive: true),
                ],
                subject: $"tempdb session: {s.SessionId}/{s.Since.UtcDateTime:yyyyMMddHHmmss}")));
    }
}
