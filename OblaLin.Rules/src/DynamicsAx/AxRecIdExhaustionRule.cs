/*
 * Rates each RecId sequence in the measured AX databases against the thresholds and reports those
 * nearing their limit, highest usage first. Evaluate lets Measured drop databases whose RecIds
 * could not be measured. Check then turns each sequence that Assess rates into a finding, with
 * text and advice that differ for 32-bit and 64-bit sequences.
 */
using System.Globalization;
using OblaLin.Core.Configuration;
using OblaLin.Core.DynamicsAx;
using OblaLin.Core.Findings;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.DynamicsAx;

/// <summary>
/// Advarer, når en RecId-serie nærmer sig sin grænse, så AX ikke længere kan oprette poster i
/// tabellen. 32-bit RecId har en fast grænse på 2.147.483.647 og advares derfor tidligere end
/// 64-bit-serier.
/// </summary>
public sealed class AxRecIdExhaustionRule : DynamicsAxRule
{
    public override string Id => "SQLI-AX-009";
    public override string Title => "Dynamics AX RecId er ved at løbe tør";

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var snapshot = context.Data.Get<AxSequenceSnapshot>();
        var (measured, empty) = Measured(snapshot.Databases, d => d.Database, d => d.RecIdsNotMeasurable);
        // A non-null empty from Measured is returned instead of results. Otherwise each database
        // yields at most MaxFindingsPerDatabase findings, and because Check sorts by usage, the
        // cap keeps the most used sequences.
        return empty ?? Result(measured.SelectMany(d => Check(d, snapshot.Thresholds, context.Now).Take(MaxFindingsPerDatabase)));
    }

    /// <summary>32-bit-serier alarmerer tidligt: dem er det slet ikke muligt at hæve grænsen på.</summary>
    public static Severity? Assess(AxRecIdSequence r, AxThresholds t)
    {
        ArgumentNullException.ThrowIfNull(r);
        ArgumentNullException.ThrowIfNull(t);
        // A sequence with nothing remaining is Critical whatever the thresholds or forecast say.
        if (r.Remaining == 0) return Severity.Critical;
        var days = r.Forecast?.DaysLeft;
        // With no forecast, days is null and every day comparison is false, so usage percent alone
        // decides. For 32 bits, Critical also applies within half the forecast window: with
        // RecId32ForecastDays 365, 182 days left is Critical and 300 days is Medium. Sequences
        // that are not 32-bit reach at most Medium here.
        return r.Bits == 32
            ? r.UsedPercent >= t.RecId32CriticalPercent || days <= t.RecId32ForecastDays / 2d ? Severity.Critical
            : r.UsedPercent >= t.RecId32WarnPercent || days <= t.RecId32ForecastDays ? Severity.Medium
            : null
            : r.UsedPercent >= t.RecId64WarnPercent || days <= t.ForecastWarnDays ? Severity.Medium : null;
    }

    private IEnumerable<Finding> Check(AxSequenceDatabase database, AxThresholds thresholds, DateTimeOffset now)
    {
        // Sequences for which Assess returns null are dropped before sorting.
        foreach (var (r, severity) in database.RecIds
                     .Select(r => (r, severity: Assess(r, thresholds)))
                     .Where(x => x.severity is not null)
                     .OrderByDescending(x => x.r.UsedPercent))
        {
            // Without a table name, the numeric table id, formatted invariantly, is used in the
            // title and evidence.
            var table = r.TableName ?? $"tabel-id {r.TableId.ToString(CultureInfo.InvariantCulture)}";
            var title = $"RecId for {table}{(r.Company is { } c ? " (" + c + ")" : string.Empty)} i " +
                        $"{database.Database} er {Format.Number(r.UsedPercent, 1)} % brugt";
            var explanation = r.Bits == 32
                ? "AX 3.0 bruger 32-bit RecId (int): højst 2.147.483.647 pr. tabel/firma. Når RecId " +
                  "er brugt op, kan AX ikke oprette flere poster, og hele installationen står stille. " +
                  "Det kan ikke løses ved at hæve en grænse, kun ved et større oprydnings- eller " +
                  "omnummereringsprojekt, som tager tid at planlægge – derfor advares tidligt."
                : "RecId-serien nærmer sig sin grænse (MAXVAL i SYSTEMSEQUENCES). Når den er nået, " +
                  "kan AX ikke oprette flere poster i tabellen.";
            // Daily use shows as not yet known until the forecast has a positive per-day rate, and
            // a missing version is reported as AxVersion.Unknown.
            yield return CreateFinding(severity.Value, title, explanation, r.Bits == 32
                    ? "Kontakt AX-partneren og planlæg en løsning nu: oprydning af gamle data, " +
                      "omnummerering af RecId (særligt værktøj) eller opgradering til en AX-version med " +
                      "64-bit RecId. Følg forbruget her: prognosen bygger på OblaLins egne daglige " +
                      "målinger af NEXTVAL."
                    : "Undersøg hvorfor serien bruges så hurtigt, eller hvorfor MAXVAL er sat lavt, " +
                      "sammen med AX-partneren.",
                [
                    new Evidence("Database", database.Database),
                    new Evidence("Tabel", table),
                    new Evidence("Firma", r.Company ?? "–"),
                    new Evidence("Næste RecId (NEXTVAL)", Format.Number(r.Next)),
                    new Evidence("Grænse", Format.Number(r.Max) + (r.Bits == 32 ? " (32-bit)" : string.Empty)),
                    new Evidence("Forbrug pr. dag", r.Forecast is { PerDay: > 0 } f
                        ? Format.Number(f.PerDay, 0) : "ukendt endnu"),
                    new Evidence("Løber tør", r.Forecast?.DaysLeft is { } d ? DaysText(d) : "–"),
                    Version(database.Version ?? AxVersion.Unknown)
                ], subject: DynamicsAxFindings.Subject(database.Database, "recid: " + r.Key));
        }
    }
}
