using OblaLin.Core.DynamicsAx;

namespace OblaLin.Repository;

/// <summary>One AX batch-job execution row, as read back out of local history.</summary>
public sealed record StoredAxBatchRun(
    string InstanceName,
    string DatabaseName,
    string JobKey,
    string RunKey,
    string Caption,
    string Company,
    DateTime StartedAt,
    DateTime EndedAt,
    AxBatchStatus Status)
{
    /// <summary>
    /// Computed on each read, never stored; it is negative when EndedAt precedes StartedAt, e.g.
    /// 10:00 to 09:30 gives minus thirty minutes.
    /// </summary>
    public TimeSpan Duration => EndedAt - StartedAt;
}
