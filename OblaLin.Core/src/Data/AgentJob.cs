namespace OblaLin.Core.Data;

/// <summary>A SQL Server Agent job with last-run and failure information.</summary>
public sealed record AgentJob
{
    /// <summary>Job name.</summary>
    public required string Name { get; init; }

    /// <summary>True if the job is enabled.</summary>
    public bool IsEnabled { get; init; }

    /// <summary>Last run status (0=Failed, 1=Succeeded, ...). Null if the job never ran.</summary>
    public int? LastRunStatus { get; init; }

    /// <summary>Timestamp of the last run. Null if the job never ran.</summary>
    public DateTime? LastRunAt { get; init; }

    /// <summary>Failure message from the most recent failed step. Null on success.</summary>
    public string? LastFailedStepMessage { get; init; }

    /// <summary>Name of the most recent failed step. Null on success.</summary>
    public string? LastFailedStepName { get; init; }

    /// <summary>Number of step failures in the last day.</summary>
    public int FailuresLastDay { get; init; }

    /// <summary>True when <see cref="LastRunStatus"/> is 0 (Failed).</summary>
    public bool LastRunFailed => this.LastRunStatus == 0;
}
