/*
 * Yields a Low finding for every number sequence in an AX database that is blocked yet still
 * referenced, ordered by key with ordinal comparison so the order does not depend on culture.
 */
using OblaLin.Core.DynamicsAx;
using OblaLin.Core.Findings;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.DynamicsAx;

/// <summary>
/// Finder spærrede AX-nummerserier, som en nummerseriereference stadig peger på. Alt i AX,
/// der skal have et nummer fra den reference, fejler, fordi serien er spærret.
/// </summary>
public sealed class AxNumberSequenceBlockedRule : DynamicsAxNumberSequenceRule
{
    public override string Id => "SQLI-AX-007";
    public override string Title => "Spærret Dynamics AX-nummerserie bruges stadig";

    protected override IEnumerable<Finding> Check(AxSequenceDatabase database, AxThresholds thresholds,
        DateTimeOffset now)
    {
        // Referenced is nullable: only a definite true qualifies, so sequences whose reference
        // state is unknown produce no finding.
        foreach (var s in database.NumberSequences.Where(s => s.Blocked && s.Referenced == true)
                     .OrderBy(s => s.Key, StringComparer.Ordinal))
            yield return SequenceFinding(database, s, Severity.Low,
                $"Nummerserien {Name(s)} i {database.Database} er spærret, men bruges stadig",
                "Serien er spærret (Spærret), men en nummerseriereference peger stadig på den. " +
                "Alt i AX, der skal have et nummer fra den reference, fejler med en fejl om, at " +
                "nummerserien er spærret.",
                "Find referencen under Nummerserier → Referencer (eller i modulets parametre under " +
                "Nummerserier) og skift den til en aktiv serie, eller fjern spærringen, hvis den er " +
                "sat ved en fejl.");
    }
}
