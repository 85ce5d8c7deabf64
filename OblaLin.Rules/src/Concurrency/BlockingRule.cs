/*
 * Reports long blocking by looking at each head blocker in the blocking snapshot. It collects
 * every session waiting on that head, directly or further down a chain, and skips the head when
 * none of them has waited 30 seconds. The longest wait, the number of victims and whether the head
 * sits idle in an open transaction together choose the severity and the wording. The evidence
 * names the head and its SQL, then appends the three longest-waiting victims.
 */
using System.Globalization;
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Concurrency;

/// <summary>
/// Kigger kun på head blockers — kæde-sessioner rapporteres ikke særskilt.
/// Grænsen er 30 sekunder, så et kortvarigt laaskonflikt ikke udløser alarm.
/// </summary>
public sealed class BlockingRule : Rule
{
    /// <summary>
    /// The threshold is in milliseconds. Ten times this value (300 000 ms, five minutes) is also
    /// the wait at which severity becomes High.
    /// </summary>
    public const long MinBlockedMs = 30_000;

    public override string Id => "SQLI-BLK-001";
    public override string Title => "Langvarig blocking";

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var snapshot = context.Data.Get<BlockingSnapshot>();
        var findings = new List<Finding>();

        foreach (var head in snapshot.HeadBlockers)
        {
            var victims = AllBlockedBy(snapshot, head.SessionId);
            // A victim with no recorded wait counts as 0 here, so it can never lift the head over
            // the threshold on its own.
            var longestWaitMs = victims.Max(v => v.WaitTimeMs ?? 0);

            if (longestWaitMs < MinBlockedMs)
                continue;

            // Severity is High when either condition holds. A 45 s wait with 12 victims is High
            // because of the count, while a 4 minute wait with 3 victims stays Medium.
            var severity = longestWaitMs >= MinBlockedMs * 10 || victims.Count >= 10
                ? Severity.High
                : Severity.Medium;

            // A sleeping head with open transactions runs nothing itself, yet its locks stay held.
            // This flag selects the explanation, the action and the title.
            var idle = head.Status == "sleeping" && head.OpenTransactionCount > 0;

            var explanation = idle
                ? "Head blocker er 'sleeping' med en åben transaktion: applikationen har startet en transaktion, " +
                  "udført en ændring og venter nu på noget andet (brugerinput, en webservice, en fejl der ikke " +
                  "blev håndteret) uden at committe. Låsene holdes, til transaktionen afsluttes."
                : "En session holder låse, som andre venter på. Så længe den kører, står alle bag den i kø.";

            var action = idle
                ? "Find koden ud fra program, host og seneste SQL. Sørg for, at transaktioner altid afsluttes " +
                  "(også ved fejl: try/finally, SET XACT_ABORT ON), og at der aldrig ventes på noget eksternt " +
                  "inde i en transaktion. Akut: KILL af sessionen ruller transaktionen tilbage (det kan tage tid)."
                : "Optimér head blockers forespørgsel (typisk manglende index), del store opdateringer i " +
                  "mindre batches, og overvej READ_COMMITTED_SNAPSHOT, så læsere ikke blokeres.";

                // Victims are sorted by wait time, descending, and a null wait sorts after every
                // real value. Only the first three are spread into the evidence after the fixed
                // entries.
                Evidence[] evidence =
                [
                    new("Head blocker", $"session {head.SessionId} ({head.Status}), {head.LoginName} fra {head.HostName} / {head.ProgramName}", Sensitive: true),
                    new("Åbne transaktioner", head.OpenTransactionCount.ToString(CultureInfo.InvariantCulture)),
                    new("Blokerede sessioner", victims.Count.ToString(CultureInfo.InvariantCulture)),
                    new("Længste ventetid", Format.Number(longestWaitMs / 1000.0, 0) + " s"),
                    new("Head blockers SQL", head.SqlText ?? "(ukendt)", Sensitive: true),
                    .. victims
                        .OrderByDescending(v => v.WaitTimeMs)
                        .Take(3)
                        .Select(v => new Evidence(
                            $"Blokeret session {v.SessionId}",
                            $"{v.WaitType} på {v.WaitResource}: {v.SqlText}",
                            Sensitive: true))
                ];

                // The subject carries only the head's session id, so the same head yields the same
                // subject on every run.
                findings.Add(CreateFinding(
                    severity,
                    idle
                        ? $"Session {head.SessionId} har en åben transaktion uden at lave noget og blokerer {victims.Count} session(er)"
                        : $"Session {head.SessionId} blokerer {victims.Count} session(er) i op til {Format.Number(longestWaitMs / 1000.0, 0)} s",
                    explanation, action, evidence,
                    subject: $"session: {head.SessionId}",
                    references: [Docs.Learn(
                        "Understand and resolve blocking",
                        "relational-databases/sql-server-transaction-locking-and-row-versioning-guide")]));
        }

        return Result(findings);
    }

    /// <summary>Alle sessioner, der venter på headen (direkte eller via kæder).</summary>
    private static List<SessionInfo> AllBlockedBy(BlockingSnapshot snapshot, int headSessionId)
    {
        // Walks the chain breadth-first from the head. For example, if head 51 blocks 60 and 60
        // blocks 72, the result is [60, 72].
        var found = new List<SessionInfo>();
        var frontier = new Queue<int>([headSessionId]);
        // Seeding seen with the head means a chain that leads back to the head, or reaches a
        // session twice, adds nobody twice. It also makes the loop end.
        var seen = new HashSet<int> { headSessionId };

        while (frontier.Count > 0)
        {
            foreach (var victim in snapshot.BlockedBy(frontier.Dequeue()))
            {
                // HashSet.Add returns false for an id already visited, so that session is neither
                // counted again nor re-queued.
                if (!seen.Add(victim.SessionId))
                    continue;

                found.Add(victim);
                frontier.Enqueue(victim.SessionId);
            }
        }

        return found;
    }
}
