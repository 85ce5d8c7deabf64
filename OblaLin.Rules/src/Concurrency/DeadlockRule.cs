/*
 * Reports the deadlocks that the snapshot lists as new since the previous measurement, and needs
 * the system_health session capability. ManualCheck holds the manual procedure that uses trace
 * flag 1222 and the error log. With no new deadlocks the rule passes. Otherwise it returns one
 * finding with the total count and the processes of up to three deadlocks.
 */
using System.Globalization;
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Concurrency;

/// <summary>
/// Rapporterer deadlocks, som system_health-sessionen har registreret siden sidste måling.
/// </summary>
public sealed class DeadlockRule : Rule
{
    public override string Id => "SQLI-DLK-001";
    public override string Title => "Deadlocks";

    public override IReadOnlyCollection<Capability> RequiredCapabilities =>
        [Capability.SystemHealthSession];

    public override string ManualCheck =>
        "SQL Server 2005 har ingen system_health-session. Slå trace flag 1222 til " +
        "(DBCC TRACEON (1222, -1) og -T1222 i opstartsparametrene), så skrives hver deadlock " +
        "i SQL Servers fejllog, og gennemgå fejlloggen jævnligt.";

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var snapshot = context.Data.Get<DeadlockSnapshot>();
        var deadlocks = snapshot.NewDeadlocks;

        // An empty list means a clean pass rather than a finding with zero count.
        if (deadlocks.Count == 0)
            return RuleEvaluation.Passed();

        var evidence = new List<Evidence>
        {
            new("Antal", deadlocks.Count.ToString(CultureInfo.InvariantCulture))
        };

        // De seneste 3 deadlocks med alle deres processer — nok til at se hvad de traeder om.
        foreach (var deadlock in deadlocks.TakeLast(3))
        {
            // Each process becomes one evidence entry, so three deadlocks with two processes each
            // add six entries after the count. The three are the last ones in NewDeadlocks order.
            foreach (var process in deadlock.Processes)
            {
                // The label joins the deadlock time, the role (offer for the victim, vinder for
                // the others) and the session id. This keeps processes from different deadlocks
                // apart even when session ids repeat.
                evidence.Add(new($"{deadlock.Time:yyyy-MM-dd HH:mm:ss} {(process.IsVictim ? "offer" : "vinder")} session {process.SessionId}",
                    $"{process.LockMode} på {process.WaitResource}, {process.ClientApp}: {process.InputBuffer}",
                    Sensitive: true));
            }
        }

        // Ten or more deadlocks since the previous measurement give High, while one to nine give
        // Medium.
        return RuleEvaluation.Found(CreateFinding(
            deadlocks.Count >= 10 ? Severity.High : Severity.Medium,
            $"{deadlocks.Count} deadlock(s) siden sidste måling",
            "To eller flere sessioner ventede på låse, som de andre holdt. SQL Server afbrød én af dem " +
            "(offeret) med fejl 1205, og dens transaktion blev rullet tilbage. Håndterer applikationen " +
            "ikke fejlen, går arbejdet tabt.",
            "Se deadlock-grafen for, hvilke objekter og forespørgsler der er involveret. Typiske løsninger: " +
            "tilgå tabeller i samme rækkefølge i alle transaktioner, gør transaktioner kortere, tilføj " +
            "indexes så færre rækker låses, og lad applikationen genforsøge ved fejl 1205. " +
            "READ_COMMITTED_SNAPSHOT fjerner deadlocks mellem læsere og skrivere.",
            evidence,
            references: [Docs.Learn("Deadlocks guide", "relational-databases/sql-server-deadlocks-guide")]));
    }
}
