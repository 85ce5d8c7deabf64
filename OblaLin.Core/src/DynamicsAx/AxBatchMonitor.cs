using System.Text.Json.Serialization;

namespace OblaLin.Core.DynamicsAx;

/// <summary>One row of <c>BATCHJOBHISTORY</c> - a single execution of a job.</summary>
public sealed record AxBatchRun(
    string JobKey,
    string RunKey,
    string Caption,
    string Company,
    DateTime StartedUtc,
    DateTime EndedUtc,
    AxBatchStatus Status)
{
    /// <summary>
    /// Negative when EndedUtc precedes StartedUtc; excluded from JSON because it is derived from
    /// the two stored times.
    /// </summary>
    [JsonIgnore] public TimeSpan Duration => EndedUtc - StartedUtc;
}

/// <summary>
/// A scheduled job from <c>BATCHJOB</c>, either with the outcome of its last run taken from
/// <c>BATCHJOBHISTORY</c>. Run statistics are in seconds (<c>ENDDATETIME - STARTDATETIME</c>).
/// </summary>
public sealed record AxBatchJob
{
    /// <summary>Job key: <c>Name|GroupId|BatchServerGroupId|CompanyId</c>.</summary>
    public required string Key { get; init; }

    /// <summary><c>RECID</c> of the <c>BATCHJOB</c> row; the stable part of the key.</summary>
    public long RecId { get; init; }

    public required string Caption { get; init; }
    public string? Company { get; init; }
    public string? Group { get; init; }

    /// <summary>
    /// Raw BATCHJOB status value, kept beside Status and used as the key in StatusCounts.
    /// </summary>
    public int StatusCode { get; init; }
    public AxBatchStatus Status { get; init; }

    /// <summary><c>STARTDATETIME</c>, only a schedule for recurring jobs.</summary>
    public DateTime? PlannedStartUtc { get; init; }

    /// <summary>
    /// Null while the job has not started; RunningSince falls back to FirstSeenExecutingUtc when
    /// this is null.
    /// </summary>
    public DateTime? StartedUtc { get; init; }
    public DateTime? EndedUtc { get; init; }

    /// <summary>
    /// When <b>this tool</b> first saw the job in <c>Executing</c>, if inside the window. Fallback
    /// for the "it has been running since" time when there is no <c>STARTDATETIME</c>.
    /// </summary>
    public DateTime? FirstSeenExecutingUtc { get; init; }

    /// <summary>
    /// Number of past runs behind MedianSeconds and P90Seconds; the statistics are null when there
    /// is nothing to compute them from.
    /// </summary>
    public int HistoryRuns { get; init; }
    public double? MedianSeconds { get; init; }
    public double? P90Seconds { get; init; }

    /// <summary>Duration of the last run, in seconds.</summary>
    public double? LastRunSeconds { get; init; }

    /// <summary>
    /// Null when the job has no run in history; LastRunSeconds and LastRunEndedUtc follow the same
    /// rule.
    /// </summary>
    public AxBatchStatus? LastRunStatus { get; init; }
    public DateTime? LastRunEndedUtc { get; init; }

    /// <summary>Start of the current <c>Executing</c> run, or <c>null</c>.</summary>
    [JsonIgnore]
    public DateTime? RunningSince => Status is not AxBatchStatus.Executing
        ? null
        : StartedUtc ?? FirstSeenExecutingUtc;

    /// <summary>How long it has been executing, or <c>null</c>.</summary>
    public TimeSpan? Running(DateTimeOffset now)
        => RunningSince is { } since ? now.UtcDateTime - since : null;

    /// <summary>
    /// How late the job is: it has reached its planned start but has not started yet. A qualitative
    /// signal - no progress is measured, it just shows how long the job has been stuck.
    /// </summary>
    public TimeSpan? Late(DateTimeOffset now)
        => Status == AxBatchStatus.Waiting && PlannedStartUtc is { } planned && now.UtcDateTime > planned
            ? now.UtcDateTime - planned
            : null;
}

/// <summary>Point-in-time state of the <c>BATCHJOB</c> queue for one database.</summary>
public sealed record AxBatchDatabase
{
    /// <summary>
    /// Used with Version to tell which database these counts and notes belong to.
    /// </summary>
    public required string Database { get; init; }
    /// <summary>
    /// Defaults to the enum's zero value when not set.
    /// </summary>
    public AxVersion Version { get; init; }

    /// <summary>Why <c>BATCHJOB</c> could not be read at all.</summary>
    public string? NotMeasurable { get; init; }

    /// <summary>Jobs with an activity, see <see cref="AxBatchMonitor.ActivityWindowDays"/>.</summary>
    public IReadOnlyList<AxBatchJob> Jobs { get; init; } = [];

    /// <summary>
    /// Completed runs reported for this measurement, as opposed to Jobs, which holds current queue
    /// state.
    /// </summary>
    public IReadOnlyList<AxBatchRun> NewRuns { get; init; } = [];

    /// <summary>Status code -> number of jobs, over the whole table.</summary>
    public IReadOnlyDictionary<int, int> StatusCounts { get; init; } = new Dictionary<int, int>();

    /// <summary>Results that the DB could not produce, so that a zero does not read as right.</summary>
    public IReadOnlyList<string> Notes { get; init; } = [];

    /// <summary>
    /// Marker for how far history has been read; null when none is known.
    /// </summary>
    public long? HistoryWatermark { get; init; }
    /// <summary>
    /// Null when no measurement time was recorded; Running and Late take their "now" from the
    /// caller instead.
    /// </summary>
    public DateTimeOffset? MeasuredAt { get; init; }
}
