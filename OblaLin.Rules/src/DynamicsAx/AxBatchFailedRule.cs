/*
 * Reports Dynamics AX batch jobs that ended in error within a configurable lookback window. The
 * base class calls Check once per measurable database with the shared thresholds and the current
 * time. Check selects the failed jobs, newest first, and yields one High-severity finding per job
 * through JobFinding. The base Evaluate then keeps one finding per subject and caps the count per
 * database.
 */
using OblaLin.Core.DynamicsAx;
using OblaLin.Core.Findings;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.DynamicsAx;

/// <summary>Batchjob der er endt med fejl for nylig (SQLI-AX-001).</summary>
public sealed class AxBatchFailedRule : DynamicsAxBatchRule
{
    public override string Id => "SQLI-AX-001";

    public override string Title => "Dynamics AX-batchjob er endt med fejl";

    protected override IEnumerable<Finding> Check(AxBatchDatabase database, AxThresholds thresholds,
        DateTimeOffset now)
    {
        // Start of the lookback window in UTC. For example, now 12:00 with a 24-hour lookback
        // gives 12:00 the previous day.
        var since = now.UtcDateTime.AddHours(-thresholds.BatchFailedLookbackHours);

        // There are two failure cases. In the first, the job is currently in Error and its end,
        // planned start or now falls inside the window. In the second, the job is in another
        // state, but its last run ended in Error inside the window. A null LastRunEndedUtc fails
        // the comparison.
        foreach (var job in database.Jobs
                     .Where(job => (job.Status == AxBatchStatus.Error
                                    && (job.EndedUtc ?? job.PlannedStartUtc ?? now.UtcDateTime) >= since)
                                   || (job.Status != AxBatchStatus.Error
                                       && job.LastRunStatus == AxBatchStatus.Error
                                       && job.LastRunEndedUtc >= since))
                     .OrderByDescending(job => job.EndedUtc ?? job.LastRunEndedUtc))
        {
            // Takes the failure time from the field that matched the filter case. When that field
            // is null, Time shows "–".
            var failed = job.Status == AxBatchStatus.Error ? job.EndedUtc : job.LastRunEndedUtc;
            yield return JobFinding(database, job, Severity.High,
                $"Batchjobbet \"{job.Caption}\" i {database.Database} er endt med fejl",
                "Et batchjob i Dynamics AX er stoppet med fejl. Det, jobbet skulle gøre (fx bogføring, "
                + "lagerafslutning, integration eller afsendelse), er ikke gjort eller kun delvist gjort, og gentagne "
                + "job fortsætter ikke nødvendigvis af sig selv.",
                "Åbn batchjobbet i AX (Basis → Forespørgsler → Batchjob) og læs loggen/infologgen for fejlen. Ret "
                + "årsagen, og sæt jobbet til Venter igen eller kør det manuelt. Gentager fejlen sig, så kontakt "
                + "AX-partneren med loggen.",
                [new Evidence("Fejlede", Time(failed)), new Evidence("Planlagt start", Time(job.PlannedStartUtc))]);
        }
    }
}
