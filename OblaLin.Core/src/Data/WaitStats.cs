using System;
using System.Collections.Generic;

namespace OblaLin.Core.Data;

/// <summary>One wait type's accumulated wait on an instance.</summary>
public sealed record WaitStat(string WaitType, long WaitingTasks, long WaitTimeMs, long SignalWaitTimeMs)
{
    /// <summary>Resource wait = total wait - signal wait.</summary>
    public long ResourceWaitTimeMs => WaitTimeMs - SignalWaitTimeMs;
}

/// <summary>
/// An instance's wait stats at one moment — and the point: a diagnosis is a DIFFERENCE between two of
/// these, since the raw stats are cumulative since the server (re)started and mean nothing on their own.
/// </summary>
public sealed record WaitStatsSnapshot
{
    /// <summary>
    /// Together with the other snapshot's time, this gives the span a difference covers.
    /// </summary>
    public required DateTimeOffset CapturedAt { get; init; }

    /// <summary>
    /// sys.dm_os_sys_info.sqlserver_start_time on the other end: tells you whether a restart lies between
    /// two snapshots.
    /// </summary>
    public required DateTime SqlServerStartTime { get; init; }

    /// <summary>
    /// Subtracting an earlier snapshot from a later one is only meaningful when both share the same
    /// start time, since a restart resets the counters.
    /// </summary>
    public required IReadOnlyList<WaitStat> Waits { get; init; }
}
