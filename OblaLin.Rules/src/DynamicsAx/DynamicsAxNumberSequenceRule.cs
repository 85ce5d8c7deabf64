/*
 * Reports Dynamics AX number sequences that are running out, or whose display format cannot hold
 * their highest number. The abstract base reads the AxSequenceSnapshot from the rule context and
 * passes its databases to Measured together with their not-measurable flag. It then calls each
 * derived rule's Check for every database, using the snapshot thresholds and the context time.
 * Derived rules sort their candidates most urgent first, because the base keeps only the first
 * MaxFindingsPerDatabase findings per database. Every finding is built through SequenceFinding, so
 * the shared sequence evidence looks the same across both rules.
 */
using OblaLin.Core.Configuration;
using OblaLin.Core.DynamicsAx;
using OblaLin.Core.Findings;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.DynamicsAx;

/// <summary>Basen for reglerne om AX-nummerserier.</summary>
public abstract class DynamicsAxNumberSequenceRule : DynamicsAxRule
{
    protected abstract IEnumerable<Finding> Check(AxSequenceDatabase database, AxThresholds thresholds, DateTimeOffset now);

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var snapshot = context.Data.Get<AxSequenceSnapshot>();
        // When Measured returns a non-null unresolved evaluation, that evaluation is returned as
        // is and no Check runs. Otherwise the findings of the returned databases are merged into
        // one result.
        var (databases, uafklaret) = Measured(snapshot.Databases, d => d.Database, d => d.NumberSequencesNotMeasurable);

        // Take stops each lazy Check iterator after MaxFindingsPerDatabase findings. The first,
        // most urgent findings are kept, and the rest are never built.
        return uafklaret ?? Result(databases.SelectMany(d => Check(d, snapshot.Thresholds, context.Now).Take(MaxFindingsPerDatabase)));
    }

    protected Finding SequenceFinding(
        AxSequenceDatabase database,
        AxNumberSequence sequence,
        Severity severity,
        string title,
        string explanation,
        string recommendation,
        IEnumerable<Evidence>? evidence = null)
    {
        // The evidence comes in a fixed order: database, company, code with optional text,
        // NEXTREC, HIGHEST and format, then the rule's own evidence, then the AX version last. The
        // version falls back to Unknown when the database has none. A null company is shown as
        // shared/unknown.
        return CreateFinding(
            severity,
            title,
            explanation,
            recommendation,
            new List<Evidence>
            {
                new("Database", database.Database),
                new("Firma", sequence.Company ?? "delt/ukendt"),
                new("Nummerserie", sequence.Code + (sequence.Text is null ? "" : $" ({sequence.Text})")),
                new("Næste nummer (NEXTREC)", Format.Number(sequence.Next)),
                new("Højeste (HIGHEST)", Format.Number(sequence.Highest)),
                new("Format", sequence.Format ?? "–"),
            }.Concat(evidence ?? [])
             .Concat([Version(database.Version ?? AxVersion.Unknown)]),
            DynamicsAxFindings.Subject(database.Database, $"nummerserie: {sequence.Key}"));
    }

    /// <summary>
    /// Gives the code alone when there is no company, and otherwise the code followed by the
    /// company in parentheses.
    /// </summary>
    protected static string Name(AxNumberSequence sequence) =>
        sequence.Company is null ? sequence.Code : $"{sequence.Code} ({sequence.Company})";
}

/// <summary>Serier, der er på vej til at løbe tør.</summary>
public sealed class AxNumberSequenceExhaustionRule : DynamicsAxNumberSequenceRule
{
    public override string Id => "SQLI-AX-005";
    public override string Title => "Dynamics AX-nummerserie er ved at løbe tør";

    protected override IEnumerable<Finding> Check(AxSequenceDatabase database, AxThresholds thresholds, DateTimeOffset now)
    {
        // Manual, cyclic and blocked sequences are never candidates. A sequence qualifies when its
        // usage is at or above the warn percent, or when its forecast is within ForecastWarnDays.
        // A null forecast makes the lifted comparison false, so only the percentage counts for it.
        // The sort puts exhausted sequences first, then those with the fewest days left, with
        // unforecast ones last, then the highest usage.
        var serier = database.NumberSequences
            .Where(s => !s.Manual && !s.Cyclic && !s.Blocked
                        && (s.UsedPercent >= thresholds.NumberSequenceWarnPercent
                            || s.Forecast?.DaysLeft <= thresholds.ForecastWarnDays))
            .OrderBy(s => s.Remaining == 0 ? 0 : 1)
            .ThenBy(s => s.Forecast?.DaysLeft ?? double.MaxValue)
            .ThenByDescending(s => s.UsedPercent);

        foreach (var sequence in serier)
        {
            var opbrugt = sequence.Remaining == 0;
            // Critical is reserved for Remaining 0. Medium applies when usage or forecast passes
            // the critical thresholds, and anything else is Info. With 80 %/95 % and 30/7 days, a
            // sequence 85 % used with 20 days left is Info, and one 85 % used with 5 days left is
            // Medium.
            var alvorlig = !opbrugt
                           && (sequence.UsedPercent >= thresholds.NumberSequenceCriticalPercent
                               || sequence.Forecast?.DaysLeft <= thresholds.ForecastCriticalDays);
            var severity = opbrugt ? Severity.Critical : alvorlig ? Severity.Medium : Severity.Info;

            // Exhaustion takes precedence. Next, a forecast inside the warn window names when the
            // sequence runs out. Otherwise the usage percentage is shown, for example for a
            // sequence that qualified on 85 % with no forecast.
            var title = opbrugt
                ? $"Nummerserien {Name(sequence)} i {database.Database} er opbrugt"
                : sequence.Forecast?.DaysLeft is { } dage && dage <= thresholds.ForecastWarnDays
                    ? $"Nummerserien {Name(sequence)} i {database.Database} løber tør {DaysText(dage)}"
                    : $"Nummerserien {Name(sequence)} i {database.Database} er {Format.Number(sequence.UsedPercent, 1)} % brugt";

            // Daily usage is shown only when the forecast has a positive PerDay; otherwise it
            // reads as not yet known.
            yield return SequenceFinding(
                database,
                sequence,
                severity,
                title,
                "Når en nummerserie er brugt op, kan AX ikke tildele flere numre: oprettelse eller bogføring af fx ordrer, fakturaer eller posteringer, der bruger serien, fejler for alle brugere. Prognosen bygger på OblaLins egne daglige målinger af NEXTREC.",
                "Hæv Højeste i nummerserien i AX (og udvid formatet med flere #, hvis numrene ikke kan være der), eller opret en ny serie og skift referencen til den, før serien løber tør. Gør det uden for travle perioder, og aftal det med regnskab, hvis numrene skal være fortløbende.",
                [
                    new("Brugt", Format.Number(sequence.UsedPercent, 1) + " %"),
                    new("Numre tilbage", Format.Number(sequence.Remaining)),
                    new("Forbrug pr. dag", sequence.Forecast is { PerDay: > 0 } f
                        ? Format.Number(f.PerDay, 1) + " (målt over " + Format.Number(f.BasisDays, 1) + " dage)"
                        : "ukendt endnu"),
                    new("Løber tør", sequence.Forecast?.DaysLeft is { } d ? DaysText(d) : "–"),
                ]);
        }
    }
}

/// <summary>Format, der er kortere end serien er nået.</summary>
public sealed class AxNumberSequenceFormatRule : DynamicsAxNumberSequenceRule
{
    public override string Id => "SQLI-AX-006";
    public override string Title => "Dynamics AX-nummerseriens format er for kort til Højeste";

    protected override IEnumerable<Finding> Check(AxSequenceDatabase database, AxThresholds thresholds, DateTimeOffset now)
    {
        // Unlike the exhaustion rule, cyclic sequences are kept here. Sorting by highest NEXTREC
        // puts the sequences closest to or past the format's limit first within the per-database
        // cap.
        var serier = database.NumberSequences
            .Where(s => s.FormatTooShort && !s.Manual && !s.Blocked)
            .OrderByDescending(s => s.Next);

        foreach (var sequence in serier)
        {
            // Medium when NEXTREC has already passed the capacity, and Info when only Highest
            // exceeds it. With capacity 9,999, NEXTREC 10,500 is Medium and 9,000 is Info. A null
            // capacity makes the comparison false, so the finding is Info and the capacity prints
            // as 0.
            var allerede = sequence.Next > sequence.FormatCapacity;
            var severity = allerede ? Severity.Medium : Severity.Info;
            var title = allerede
                ? $"Numrene i nummerserien {Name(sequence)} i {database.Database} kan ikke længere være i formatet {sequence.Format}"
                : $"Formatet {sequence.Format} for nummerserien {Name(sequence)} i {database.Database} har plads til færre numre end Højeste";

            yield return SequenceFinding(
                database,
                sequence,
                severity,
                title,
                $"Formatet har {sequence.FormatDigits} cifre (#), så det største nummer, der kan vises, er {Format.Number(sequence.FormatCapacity ?? 0)}, men Højeste er {Format.Number(sequence.Highest)}. Når serien når forbi {Format.Number(sequence.FormatCapacity ?? 0)}, fejler tildelingen af numre, selv om serien ikke er brugt op.",
                "Udvid formatet med flere #, eller sæt Højeste ned til formatets kapacitet, så serien opfører sig, som den ser ud. Tjek, at felterne, numrene gemmes i, er lange nok til det længere format.",
                [
                    new("Formatets kapacitet", Format.Number(sequence.FormatCapacity ?? 0)),
                    new("Brugt af formatet", Format.Number(sequence.UsedPercent, 1) + " %"),
                ]);
        }
    }
}
