/*
 * Flags batch jobs that are executing right now and have run far longer than their own history
 * suggests. Only jobs with enough historical runs and a known 90th-percentile duration are
 * considered. A job is skipped when it is not measurably running, or when IsStuck says it has run
 * so long that the stuck rule owns it. The remaining jobs are compared against an allowed duration
 * derived from the thresholds. A finding results once the job reaches that limit.
 */
using OblaLin.Core.DynamicsAx;
using OblaLin.Core.Findings;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.DynamicsAx;

/// <summary>Et batchjob der har kørt væsentligt længere end sine egne tidligere kørsler (SQLI-AX-002).</summary>
public sealed class AxBatchLongRunningRule : DynamicsAxBatchRule
{
    public override string Id => "SQLI-AX-002";

    public override string Title => "Dynamics AX-batchjob kører længere end normalt";

    protected override IEnumerable<Finding> Check(AxBatchDatabase database, AxThresholds thresholds,
        DateTimeOffset now)
    {
        // The non-null P90Seconds filter is what lets the later code read its value directly.
        foreach (var job in database.Jobs.Where(job => job.Status == AxBatchStatus.Executing
                                                       && job.HistoryRuns >= thresholds.BatchHistoryMinimumRuns
                                                       && job.P90Seconds is not null))
        {
            // RunningFor gives null when the job is not executing or its computed runtime is
            // negative. IsStuck is true past BatchStuckHours unless the runtime still fits within
            // P90 × factor.
            if (RunningFor(job, now) is not { } running || IsStuck(job, running, thresholds))
            {
                continue;
            }

            // The allowed duration is the larger of P90 × factor and the minimum minutes. For
            // example, P90 = 1200 s, factor 3 and minimum 30 gives max(3600, 1800) = 3600 s, one
            // hour.
            var allowed = TimeSpan.FromSeconds(Math.Max(job.P90Seconds!.Value * thresholds.BatchLongRunningFactor,
                thresholds.BatchLongRunningMinimumMinutes * 60d));
            if (running < allowed)
            {
                continue;
            }

            // High once runtime reaches twice the allowed duration, so 120 minutes against a
            // one-hour limit. The extra "Bemærk" evidence is spread in only when StartedUtc is
            // null.
            yield return JobFinding(database, job,
                running >= allowed * 2 ? Severity.High : Severity.Medium,
                $"Batchjobbet \"{job.Caption}\" i {database.Database} har kørt i {Duration(running)} "
                + $"– normalt {Seconds(job.MedianSeconds)}",
                $"Jobbet har kørt mere end {Format.Number(thresholds.BatchLongRunningFactor, 1)} gange så længe "
                + $"som 90 % af dets egne seneste {job.HistoryRuns} kørsler. Det kan skyldes blokering, en ændret "
                + "datamængde, en dårlig forespørgselsplan eller at jobbet hænger. Imens kan det holde låse, som "
                + "brugerne venter på.",
                "Se under Analyse af tidsrum og Blokering, hvad sessionen venter på lige nu. Sammenlign med "
                + "datamængden (fx antal posteringer) i perioden. Er jobbet gået i stå, så annullér det i AX og kør "
                + "det igen uden for åbningstiden.",
                [new Evidence("Kører siden", Time(job.RunningSince)), new Evidence("Median", Seconds(job.MedianSeconds)),
                    new Evidence("90 %-fraktil", Seconds(job.P90Seconds)),
                    new Evidence("Kørsler i historikken", job.HistoryRuns.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                    ..job.StartedUtc is null
                        ? new[] { new Evidence("Bemærk", "AX gemmer ikke det faktiske starttidspunkt i denne version; "
                               + "OblaLin måler fra første gang, den så jobbet køre.") }
                        : []]);
        }
    }
}
