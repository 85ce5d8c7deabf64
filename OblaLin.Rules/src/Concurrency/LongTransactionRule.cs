/*
 * Flags transactions that had been open for at least the configured TransactionMinutes when the
 * snapshot was captured. Ages are measured against the snapshot's CapturedAt rather than the
 * current clock, so evaluating the same snapshot twice gives the same findings. Up to ten are
 * reported, oldest first, and each becomes High once its age reaches six times the limit.
 */
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Concurrency;

/// <summary>
/// En aaben transaktion holder sine laase, og den holder transaktionsloggen
/// aaben. Det er en brugeratfaerd lige saa tit som en databasefejl.
/// </summary>
public sealed class LongTransactionRule : Rule
{
    public override string Id => "SQLI-TRAN-001";
    public override string Title => "Transaktion har været åben længe";

    public override IReadOnlyCollection<Capability> RequiredCapabilities =>
        [Capability.ViewServerStatePermission];

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var snapshot = context.Data.Get<ActivitySnapshot>();
        // The limit is built from the configured minutes in the snapshot. It is also scaled below
        // to decide severity.
        var limit = TimeSpan.FromMinutes(snapshot.TransactionMinutes);

        // Filter, sort and severity all call Age with the same CapturedAt, so they always agree on
        // each transaction's age.
        return Result(snapshot.Transactions
            .Where(t => t.Age(snapshot.CapturedAt) >= limit)
            .OrderByDescending(t => t.Age(snapshot.CapturedAt))
            .Take(10)
            .Select(t =>
            {
                var age = t.Age(snapshot.CapturedAt);
                // With a 30 minute limit, High starts at 3 hours. A transaction open for 2 hours
                // is Medium.
                var severity = age >= limit * 6 ? Severity.High : Severity.Medium;

                var title = $"Transaktion i {t.DatabaseName ?? "en database"} har været åben i {ActivityEvidence.Duration(age)}";

                var explanation =
                    "En åben transaktion holder sine låse, så andre kan blive blokeret, og den forhindrer, " +
                    "at transaktionsloggen (og tempdb's version store) kan genbruges, så de vokser. Det " +
                    "skyldes typisk en bruger, der har en dialog åben midt i en ændring, eller et program, " +
                    "der har glemt COMMIT.";

                var action =
                    "Find sessionen (sp_who2 eller Aktivitetsmonitor) og programmet bag. Afslut " +
                    "transaktionen i programmet, eller luk sessionen med KILL, hvis ejeren er enig (det " +
                    "ruller ændringerne tilbage, hvilket kan tage lige så lang tid). Ret programmet, så " +
                    "transaktioner holdes korte.";

                Evidence[] evidence =
                [
                    new("Åben siden", ActivityEvidence.Utc(t.BeganAt)),
                    new("Database", t.DatabaseName ?? "–"),
                    new("Log brugt og reserveret", Format.Number(t.LogMegabytes, 0) + " MB"),
                    new("Status", t.SessionStatus ?? "–"),
                    .. ActivityEvidence.Session(t.SessionId, t.LoginName, t.HostName, t.ProgramName, t.Statement)
                ];

                // The subject uses session id and begin time to the second, so the same open
                // transaction maps to the same subject on each run.
                return CreateFinding(
                    severity, title, explanation, action, evidence,
                    subject: $"transaction: {t.SessionId}/{t.BeganAt.UtcDateTime:yyyyMMddHHmmss}");
            }));
    }
}
