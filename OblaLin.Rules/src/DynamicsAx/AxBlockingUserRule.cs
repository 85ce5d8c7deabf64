/*
 * Reports SQL Server head blockers whose blocking chain touches a Dynamics AX database and whose
 * longest wait passes the configured threshold. For each head blocker it walks the blocked
 * sessions breadth-first and takes the longest wait in that chain. It takes the AX database from
 * the head, or else from the first blocked session that has one. It then asks AxSessionMapper to
 * turn the session into an AX identity. Thresholds come from the batch snapshot when it is
 * present, otherwise from a default AxThresholds.
 */
using System.Globalization;
using OblaLin.Core.Configuration;
using OblaLin.Core.Data;
using OblaLin.Core.DynamicsAx;
using OblaLin.Core.Findings;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.DynamicsAx;

/// <summary>
/// Finder sessioner i en AX-database, der har blokeret andre længere end tærsklen, og prøver at
/// finde AX-brugeren bag sessionen. Alle AX-brugere går gennem AOS'ens login, så SQL
/// Server-login'et alene siger ikke, hvem det er.
/// </summary>
public sealed class AxBlockingUserRule : DynamicsAxRule
{
    public override string Id => "SQLI-AX-010";
    public override string Title => "AX-bruger blokerer andre";

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var ax = context.Data.Get<AxDatabaseSnapshot>();
        // Without any AX database the rule is not applicable, and the blocking snapshot is never
        // read.
        if (ax.Databases.Count == 0) return RuleEvaluation.NotApplicable(NoAxDatabases);
        var blocking = context.Data.Get<BlockingSnapshot>();
        // Batch data is optional; a freshly constructed AxThresholds is used when it is missing.
        var thresholds = context.Data.TryGet<AxBatchSnapshot>(out var batch) ? batch.Thresholds : new AxThresholds();

        var findings = new List<Finding>();
        foreach (var head in blocking.HeadBlockers)
        {
            var chain = Chain(blocking, head.SessionId);
            // The longest wait is taken over all transitively blocked sessions, with a null wait
            // read as 0, so an empty chain gives 0.
            var waitMs = chain.Count == 0 ? 0 : chain.Max(v => v.WaitTimeMs ?? 0);
            // The head's own database wins; otherwise the first session in breadth-first chain
            // order whose database is an AX database is used. The threshold below is in seconds
            // and multiplied as a long, so BlockingSeconds 30 skips any chain whose longest wait
            // is under 30000 ms.
            var database = ax.Find(head.DatabaseName) ?? chain.Select(v => ax.Find(v.DatabaseName)).FirstOrDefault(d => d is not null);
            // Korte blokeringer er normale for AX's tilgang og advarer ingen.
            if (database is null || waitMs < thresholds.BlockingSeconds * 1000L) continue;

            // The mapping depends on the AX version and may not identify the user; Known chooses
            // both the title and the advice text.
            var identity = AxSessionMapper.Map(head, database.Version);
            // Severity is Medium when the longest wait reaches 300000 ms (five minutes) or at
            // least 10 sessions are blocked, otherwise Low; for example, 120 s with 3 blocked
            // sessions gives Low. SQL text longer than 500 characters is cut to its first 500.
            findings.Add(CreateFinding(
                waitMs >= 300_000 || chain.Count >= 10 ? Severity.Medium : Severity.Low,
                identity.Known
                    ? $"AX-brugeren bag session {head.SessionId} blokerer {chain.Count} " +
                      $"session(er) i {database.Database}"
                    : $"Session {head.SessionId} i AX-databasen blokerer {chain.Count} session(er) i {database.Database}",
                "En session i Dynamics AX-databasen holder låse, som andre AX-brugere eller batchjob " +
                "venter på (er det ikke AX selv, ses det af programmet under målingerne). I AX går alle " +
                "brugere gennem AOS'ens login, så SQL Server-login'et siger ikke, hvem det er. " +
                identity.Explanation,
                identity.Known
                    ? "Kontakt brugeren (se AX-bruger under målinger) og find ud af, hvad de er i gang med – " +
                      "typisk en stor bogføring, en rapport eller en dialog, der er efterladt midt i en " +
                      "opdatering. Kan det ikke vente, så afslut brugerens AX-session under Online brugere."
                    : "Find brugeren i AX under Online brugere ud fra tidspunktet og værten. Afslut " +
                      "sessionen der, hvis det ikke kan vente.",
                [
                    new Evidence("Database", database.Database),
                    new Evidence("AX-bruger", identity.AxUser ?? "ukendt", Sensitive: true),
                    new Evidence("AX-session", identity.AxSessionId?.ToString(CultureInfo.InvariantCulture) ?? "–"),
                    new Evidence("Kilde", identity.Source),
                    new Evidence("SQL-session", $"{head.SessionId} ({head.Status}), {head.OpenTransactionCount} åbne transaktioner"),
                    new Evidence("Vært / program", head.HostName + " / " + head.ProgramName, Sensitive: true),
                    new Evidence("CONTEXT_INFO (rå)", identity.RawContext ?? "–", Sensitive: true),
                    new Evidence("Blokerede sessioner", chain.Count.ToString(CultureInfo.InvariantCulture)),
                    new Evidence("Længste ventetid", Format.Number(waitMs / 1000.0, 0) + " s"),
                    new Evidence("Sætning", head.SqlText is { Length: > 500 } s ? s[..500] + " …" : head.SqlText ?? "–", Sensitive: true),
                    Version(database.Version)
                ], subject: DynamicsAxFindings.Subject(database.Database,
                    "blokering: session " + head.SessionId.ToString(CultureInfo.InvariantCulture))));
        }
        return Result(findings);
    }

    /// <summary>
    /// Breadth-first walk from the head through BlockedBy. The seen set is seeded with the head, so
    /// cycles end and a session reachable by several paths is counted once. The head itself is
    /// never in the result.
    /// </summary>
    private static List<SessionInfo> Chain(BlockingSnapshot snapshot, int head)
    {
        var result = new List<SessionInfo>();
        var queue = new Queue<int>([head]);
        var seen = new HashSet<int> { head };
        while (queue.Count > 0)
            foreach (var v in snapshot.BlockedBy(queue.Dequeue()).Where(s => seen.Add(s.SessionId)))
            {
                result.Add(v);
                queue.Enqueue(v.SessionId);
            }
        return result;
    }
}
