/*
 * Flags continuous AX number sequences as Info findings when their last cleanup is older than the
 * allowed wait or they were never cleaned. The wait is twice the cleanup interval but never below
 * MinimumDays. The evidence shows the last cleanup time and the interval.
 */
using OblaLin.Core.DynamicsAx;
using OblaLin.Core.Findings;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.DynamicsAx;

/// <summary>
/// Finder kontinuerlige nummerserier, der ikke er ryddet op inden for to oprydningsintervaller
/// (dog mindst <see cref="MinimumDays"/> dage). Numre, der er reserveret af afbrudte sessioner,
/// bliver ellers liggende som optagede.
/// </summary>
public sealed class AxNumberSequenceContinuousRule : DynamicsAxNumberSequenceRule
{
    public const int MinimumDays = 7;

    public override string Id => "SQLI-AX-008";
    public override string Title => "Kontinuerlig Dynamics AX-nummerserie er ikke ryddet op";

    protected override IEnumerable<Finding> Check(AxSequenceDatabase database, AxThresholds thresholds,
        DateTimeOffset now)
    {
        foreach (var s in database.NumberSequences)
        {
            // Only continuous, unblocked, non-manual sequences with known cleanup data are
            // checked, and only when Next is above Lowest; a sequence with Next at or below Lowest
            // is skipped.
            if (!s.Continuous || s.Blocked || s.Manual || !s.CleanupKnown || s.Next <= s.Lowest) continue;

            // Der ventes to oprydningsintervaller, dog mindst MinimumDays dage; et ukendt
            // interval giver blot minimummet.
            var wait = TimeSpan.FromDays(Math.Max(MinimumDays,
                2 * (s.CleanIntervalHours ?? 0) / 24.0));
            // For example, a 120-hour interval gives max(7, 2·120/24 = 10) = 10 days, while 48
            // hours or no interval gives 7 days. A missing LastCleanUtc leaves age null, which
            // never skips and selects the never-cleaned title.
            var age = s.LastCleanUtc is { } last ? now.UtcDateTime - last : (TimeSpan?)null;
            if (age is { } days && days < wait)
                continue;

            // The interval evidence reads as not set when the hours are null or not above zero,
            // and the title rounds the age to whole days.
            yield return SequenceFinding(database, s, Severity.Info,
                age is { } a
                    ? $"Den kontinuerlige nummerserie {Name(s)} i {database.Database} er ikke ryddet " +
                      $"op i {Format.Number(a.TotalDays, 0)} dage"
                    : $"Den kontinuerlige nummerserie {Name(s)} i {database.Database} er aldrig ryddet op",
                "En kontinuerlig nummerserie må ikke have huller. Numre, der er reserveret af en " +
                "session, som blev afbrudt (fx en klient, der gik ned), bliver liggende som optagede, " +
                "til serien ryddes op. Uden oprydning opstår huller og fejl om optagede numre, og " +
                "serien bliver en flaskehals, fordi hver tildeling låser rækken i NUMBERSEQUENCETABLE " +
                "til transaktionen er færdig.",
                "Kør Oprydning på nummerserien (Nummerserier → Funktioner → Oprydning) eller slå " +
                "automatisk oprydning til med et passende interval. Overvej om serien virkelig skal " +
                "være kontinuerlig: ikke-kontinuerlige serier låser ikke.",
                [
                    new Evidence("Seneste oprydning", s.LastCleanUtc is null ? "aldrig" : Time(s.LastCleanUtc)),
                    new Evidence("Oprydningsinterval", s.CleanIntervalHours is { } h and > 0
                        ? Format.Number(h, 1) + " timer" : "ikke sat")
                ]);
        }
    }
}
