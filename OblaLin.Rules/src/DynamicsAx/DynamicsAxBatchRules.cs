/*
 * Turns measured Dynamics AX batch jobs into findings of two kinds: jobs still waiting after their
 * planned start, and jobs left in the executing state. Both rules get one database, the thresholds
 * and the evaluation time through Check, and yield findings lazily through the JobFinding helper.
 * Each time value is computed against that single now, so a job's lateness stays the same across
 * filtering, sorting and reporting.
 */
using OblaLin.Core.DynamicsAx;
using OblaLin.Core.Findings;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.DynamicsAx;

/// <summary>Planlagte job, der ikke startede til tiden.</summary>
public sealed class AxBatchLateRule : DynamicsAxBatchRule
{
    public override string Id => "SQLI-AX-003";
    public override string Title => "Dynamics AX-batchjob er ikke startet til tiden";

    protected override IEnumerable<Finding> Check(AxBatchDatabase database, AxThresholds thresholds, DateTimeOffset now)
    {
        // Lateness must be at least BatchLateMinutes and strictly under BatchAbandonedDays, and
        // jobs whose Late returns null are never reported. With 30 minutes and 7 days, a job 2
        // hours late is kept and one 8 days late is dropped. The list is built up front so its
        // count can go into every finding.
        var late = database.Jobs
            .Where(j =>
            {
                var forsinkelse = j.Late(now);
                return forsinkelse is { } f
                       && f >= TimeSpan.FromMinutes(thresholds.BatchLateMinutes)
                       && f < TimeSpan.FromDays(thresholds.BatchAbandonedDays);
            })
            .OrderByDescending(j => j.Late(now))
            .ToList();

        foreach (var job in late)
        {
            // The filter kept only jobs that had a lateness value for this same now, so the value
            // can be read with the null-forgiving operator.
            var forsinkelse = job.Late(now)!.Value;
            // At or above BatchNeverStartedHours the job is reported as never started with Medium
            // severity; below that it is reported as late with Info. With 4 hours, a 5-hour delay
            // is Medium and a 90-minute delay is Info.
            var stor = forsinkelse >= TimeSpan.FromHours(thresholds.BatchNeverStartedHours);

            // Five or more late jobs in the database add a sentence about the batch server not
            // running to each explanation. The time-zone note is added only when HasUtcBatchTimes
            // is false for the version.
            yield return JobFinding(
                database,
                job,
                stor ? Severity.Medium : Severity.Info,
                stor
                    ? $"Batchjobbet \"{job.Caption}\" i {database.Database} er aldrig startet ({Duration(forsinkelse)} over planlagt start)"
                    : $"Batchjobbet \"{job.Caption}\" i {database.Database} er {Duration(forsinkelse)} forsinket",
                "Jobbet venter stadig, selv om dets planlagte start er passeret. Batchserveren (AOS med batch, eller batch-klienten i AX 3.0) tager det ikke: den kører ikke, er optaget af andre job, eller betjener ikke jobbets batchgruppe." +
                (late.Count >= 5
                    ? $" {late.Count} job i databasen er forsinkede, hvilket typisk betyder, at batchserveren slet ikke kører."
                    : ""),
                "Tjek at batchserveren kører (AX 3.0: batch-klienten er startet og har gruppen; AX 2009/2012: AOS-instansen er sat op som batchserver med gruppen under Batchservergrupper), og at antallet af samtidige batchtråde ikke er brugt op.",
                [
                    new("Planlagt start", Time(job.PlannedStartUtc)),
                    new("Forsinkelse", Duration(forsinkelse)),
                    new("Batchgruppe", job.Group ?? "–"),
                    .. (AxVersions.HasUtcBatchTimes(database.Version)
                        ? []
                        : new[]
                        {
                            new Evidence("Tid", "AX gemmer lokal dato + sekunder efter midnat; omregnet til UTC i AX-tidszonen med de sommertidsregler, der gjaldt på datoen (OblaLin:DynamicsAx:LocalTimeZone, ellers agentens tidszone; se datanoterne under Dynamics AX → Batchjob)."),
                        }),
                ]);
        }
    }
}

/// <summary>Job der har kørt for længe.</summary>
public sealed class AxBatchStuckRule : DynamicsAxBatchRule
{
    public override string Id => "SQLI-AX-004";
    public override string Title => "Dynamics AX-batchjob hænger i Udfører";

    protected override IEnumerable<Finding> Check(AxBatchDatabase database, AxThresholds thresholds, DateTimeOffset now)
    {
        // Only Executing jobs are looked at. A job is skipped when RunningFor gives no duration or
        // when IsStuck rejects that duration.
        foreach (var job in database.Jobs.Where(j => j.Status == AxBatchStatus.Executing))
        {
            var varighed = RunningFor(job, now);
            if (varighed is not { } v || !IsStuck(job, v, thresholds))
            {
                continue;
            }

            // Every stuck job is Medium. When StartedUtc is null, the duration counts from when
            // OblaLin first saw the job running, so a note warns that the real run time may be
            // longer.
            yield return JobFinding(
                database,
                job,
                Severity.Medium,
                $"Batchjobbet \"{job.Caption}\" i {database.Database} har stået i Udfører i {Duration(v)}",
                "Jobbet har haft status Udfører i flere timer. Typisk er AOS'en eller batch-klienten genstartet eller gået ned midt i kørslen, så jobbet aldrig blev afsluttet: det står som kørende, men intet sker, og gentagne job planlægges ikke igen. Det kan også være gået i stå på en lås.",
                "Tjek under Blokering, om der er en session for jobbet. Er der ikke, så sæt jobbet til Fejl/Venter i AX (eller annullér det) og kør det igen. Find ud af, hvorfor batchserveren stoppede (Windows-hændelseslog på AOS-serveren).",
                [
                    new("Kører siden", Time(job.RunningSince)),
                    new("Normal varighed (median)", Seconds(job.MedianSeconds)),
                    .. (job.StartedUtc is null
                        ? new[] { new Evidence("Bemærk", "Målt fra første gang OblaLin så jobbet køre; det kan have kørt længere.") }
                        : []),
                ]);
        }
    }
}
