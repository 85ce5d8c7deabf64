using OblaLin.Core.Data;
using OblaLin.Core.Instances;

namespace OblaLin.Collectors.Instance;

/// <summary>
/// SQL Server Agent state: whether Agent sessions are connected, and the last-known outcome
/// of every job with its most recent failed step and the number of failed runs since the
/// start of the previous day.
/// </summary>
public sealed class AgentJobCollector : Collector<AgentJobSnapshot>
{
    // Agent is considered running when any session's program name starts with 'SQLAgent - '.
    internal const string RunningSql =
        """
        SELECT COUNT(*) FROM sys.dm_exec_sessions WHERE program_name LIKE N'SQLAgent - %'
        """;

    // Latest run per job from the job-outcome rows (step_id = 0: Agent writes one per execution),
    // with the most recent failing step row of the job joined in. OUTER APPLY keeps jobs that
    // have never run.
    internal const string JobsSql =
        """
        DECLARE @since int;
        SET @since = CONVERT(int, CONVERT(char(8), DATEADD(day, -1, GETDATE()), 112));
        SELECT j.name, j.enabled, last_run.run_status, last_run.run_date, last_run.run_time,
               failed_step.step_name, LEFT(failed_step.message, 2000), failures.n
        FROM msdb.dbo.sysjobs j
        OUTER APPLY (SELECT TOP (1) h.run_status, h.run_date, h.run_time FROM msdb.dbo.sysjobhistory h
                     WHERE h.job_id = j.job_id AND h.step_id = 0 ORDER BY h.instance_id DESC) last_run
        OUTER APPLY (SELECT TOP (1) h.step_name, h.message FROM msdb.dbo.sysjobhistory h
                     WHERE h.job_id = j.job_id AND h.step_id > 0 AND h.run_status = 0 ORDER BY h.instance_id DESC) failed_step
        OUTER APPLY (SELECT COUNT(*) AS n FROM msdb.dbo.sysjobhistory h
                     WHERE h.job_id = j.job_id AND h.step_id = 0 AND h.run_status = 0 AND h.run_date >= @since) failures
        """;

    public override string Name => "agent-jobs";

    public override TimeSpan DefaultInterval => TimeSpan.FromMinutes(5);

    // VIEW SERVER STATE applies to the running-session count (sys.dm_exec_sessions).
    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.ViewServerStatePermission];

    protected override async Task<AgentJobSnapshot?> CollectAsync(CollectorContext context, AgentJobSnapshot? previous)
    {
        var ct = context.CancellationToken;
        // COUNT(*) always returns exactly one row, so sessions[0] exists.
        var sessions = await Db.QueryAsync(context.Connection, RunningSql, r => r.Int(0), ct).ConfigureAwait(false);
        // The first outer apply picks the latest outcome row per job. The second picks the job's
        // latest failed step from any run, so it can predate a later success. @since is yesterday
        // as yyyymmdd, so the failure count covers up to about 48 hours.
        var jobs = await Db.QueryAsync(context.Connection, JobsSql, r => new AgentJob
        {
            Name = r.String(0),
            IsEnabled = r.Bool(1),
            LastRunStatus = r.NullableInt(2),
            LastRunAt = r.IsNull(3) ? null : ToDateTime(r.Int(3), r.Int(4)),
            LastFailedStepName = r.NullableString(5),
            LastFailedStepMessage = r.NullableString(6),
            FailuresLastDay = r.NullableInt(7) ?? 0,
        }, ct).ConfigureAwait(false);

        return new AgentJobSnapshot { CapturedAt = context.Now, IsAgentRunning = sessions[0] > 0, Jobs = jobs };
    }

    // Agent stores the outcome instant as two integers: yyyymmdd and hhmmss. Returns null for a
    // value it can't parse rather than a wrong date.
    internal static DateTime? ToDateTime(int runDate, int runTime)
    {
        // Zero padding keeps the fixed 14-character layout. For example 20240105 and 93000 give
        // "20240105093000" for 09:30:00. A run_date of 0 fails to parse and yields null.
        var text = $"{runDate:00000000}{runTime:000000}";
        return DateTime.TryParseExact(text, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture,
                                      System.Globalization.DateTimeStyles.None, out var value)
            ? value : null;
    }
}
