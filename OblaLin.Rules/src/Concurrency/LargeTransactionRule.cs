/*
 * Reports open transactions whose log use reaches the megabyte threshold carried on the activity
 * snapshot. Each one becomes a Medium finding. At most ten are reported, largest log use first,
 * and the rule requires the view server state permission.
 */
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Concurrency;

/// <summary>
/// Store transaktioner holder log aabent, til de afsluttes, og en afbrudt
/// transaktion ruller hele arbejdet tilbage med tilsvarende tid og log.
/// </summary>
public sealed class LargeTransactionRule : Rule
{
    public override string Id => "SQLI-TRAN-002";
    public override string Title => "Transaktion bruger meget transaktionslog";

    public override IReadOnlyCollection<Capability> RequiredCapabilities =>
        [Capability.ViewServerStatePermission];

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var snapshot = context.Data.Get<ActivitySnapshot>();

        // The comparison is inclusive, so a transaction at exactly the threshold is reported. The
        // Take(10) cap applies after sorting, so the ten largest are the ones that remain.
        return Result(snapshot.Transactions
            .Where(t => t.LogMegabytes >= snapshot.TransactionLogMegabytes)
            .OrderByDescending(t => t.LogMegabytes)
            .Take(10)
            .Select(t =>
            {
                // The title divides by 1024 to show gigabytes with one decimal, while the evidence
                // below keeps whole megabytes.
                var title = $"Transaktion i {t.DatabaseName ?? "en database"} bruger " +
                            $"{Format.Number(t.LogMegabytes / 1024, 1)} GB transaktionslog";

                var explanation =
                    "Al log, en transaktion har skrevet, skal blive i loggen, til den er afsluttet (og en " +
                    "eventuel rollback vil tage tilsvarende lang tid). Store transaktioner får loggen til " +
                    "at vokse og kan fylde disken.";

                var action =
                    "Find hvad sessionen gør. Store opdateringer og sletninger bør deles op i mindre " +
                    "batches med COMMIT imellem, og indexvedligehold bør ikke køre som én transaktion " +
                    "over mange tabeller.";

                Evidence[] evidence =
                [
                    new("Åben siden", ActivityEvidence.Utc(t.BeganAt)),
                    new("Database", t.DatabaseName ?? "–"),
                    new("Log brugt og reserveret", Format.Number(t.LogMegabytes, 0) + " MB"),
                    .. ActivityEvidence.Session(t.SessionId, t.LoginName, t.HostName, t.ProgramName, t.Statement)
                ];

                // The subject combines the session id with the begin time to the second. A long
                // transaction keeps the same subject across runs, and a new transaction in the
                // same session gets a new one.
                return CreateFinding(
                    Severity.Medium, title, explanation, action, evidence,
                    subject: $"transaction log: {t.SessionId}/{t.BeganAt.UtcDateTime:yyyyMMddHHmmss}");
            }));
    }
}
