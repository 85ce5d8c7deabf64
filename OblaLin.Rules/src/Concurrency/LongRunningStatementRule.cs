/*
 * Reports long-running user statements from the activity snapshot's LongRequests list as Medium
 * findings. The rule applies no time threshold itself. It orders the requests by elapsed time and
 * keeps at most ten, and RequestMinutes appears only in the explanation text. Each finding carries
 * the request's command, wait and blocker, plus the shared session evidence.
 */
using System.Globalization;
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Concurrency;

/// <summary>
/// En brugersætning, der har kørt længe, bør være en rapport. Hører den til i
/// kategorien, hæves grænsen i konfigurationen, i stedet for at reglen tier om den.
/// </summary>
public sealed class LongRunningStatementRule : Rule
{
    public override string Id => "SQLI-REQ-001";
    public override string Title => "Sætning har kørt længe";

    public override IReadOnlyCollection<Capability> RequiredCapabilities =>
        [Capability.ViewServerStatePermission];

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var snapshot = context.Data.Get<ActivitySnapshot>();

        return Result(snapshot.LongRequests
            .OrderByDescending(r => r.ElapsedMs)
            .Take(10)
            .Select(r =>
            {
                // Converted to a TimeSpan so that Duration picks the unit. For example, 5 400 000
                // ms is 90 minutes and shows as minutes, not hours.
                var elapsed = TimeSpan.FromMilliseconds(r.ElapsedMs);

                var title = $"Sætning i {r.DatabaseName ?? "en database"} har kørt i {ActivityEvidence.Duration(elapsed)}";

                var explanation =
                    $"En brugersætning har kørt i over {snapshot.RequestMinutes} minutter. Den bruger " +
                    "ressourcer og holder måske låse, som andre venter på. Ventetypen fortæller, hvad " +
                    "den venter på lige nu.";

                var action =
                    "Se sætningen og dens plan (sys.dm_exec_query_plan for sessionen). Er den " +
                    "blokeret (Blokeret af), så find head blocker. Er det en rapport eller et job, " +
                    "der plejer at tage så lang tid, så kan grænsen hæves med " +
                    "OblaLin:Activity:RequestMinutes.";

                Evidence[] evidence =
                [
                    new("Startet", ActivityEvidence.Utc(r.StartedAt)),
                    new("Kommando", r.Command),
                    new("Database", r.DatabaseName ?? "–"),
                    new("Ventetype", r.WaitType ?? "kører (ingen ventetid)"),
                    new("Blokeret af", r.BlockingSessionId > 0 ? r.BlockingSessionId.ToString(CultureInfo.InvariantCulture) : "–"),
                    .. ActivityEvidence.Session(r.SessionId, r.LoginName, r.HostName, r.ProgramName, r.Statement)
                ];

                // The subject is keyed on session id and start time to the second, so a later
                // statement in the same session gets its own subject.
                return CreateFinding(
                    Severity.Medium, title, explanation, action, evidence,
                    subject: $"request: {r.SessionId}/{r.StartedAt.UtcDateTime:yyyyMMddHHmmss}");
            }));
    }
}
