namespace OblaLin.Core.Data;

/// <summary>
/// Recent CPU usage broken down into the three buckets sampled out of
/// sys.dm_os_ring_buffers (SystemHistory):
/// <list type="bullet">
///   <item><description><b>SQL Server</b> — percentage attributable to this instance.</description></item>
///   <item><description><b>Idle</b> — host CPU not currently in use.</description></item>
///   <item><description><b>Other processes</b> — derived as <c>100 - SQL Server - Idle</c>; floored
///     at zero because the host OS doesn't always account cleanly (DCs, antivirus,
///     hypervisor accounting) and the raw difference can go negative.</description></item>
/// </list>
/// On Linux for example, the ring buffer only carries the SQL value; idle/other report
/// 0 in that case and consumers should treat the chart as informational (see
/// <see cref="HostPlatform"/>).
/// </summary>
public sealed record CpuUtilization
{
    public required System.DateTimeOffset CapturedAt { get; init; }

    /// <summary>
    /// Host OS as reported by the engine (e.g. "Windows (NT 10.0)" or "Linux").
    /// Drives whether the dianostic Idle/Other bars are trustworthy — the
    /// SystemHealth ring buffer doesn't include a SystemIdle reading on Linux,
    /// so those buckets are zero and consumers should mark the chart as
    /// diagnostic-only.
    /// </summary>
    public string? HostPlatform { get; init; }

    /// <summary>
    /// True when <see cref="HostPlatform"/> is not Linux. Idle / OtherProcesses
    /// values on Linux are zero (the SQL CPU bucket is still accurate
    /// because SQL Server emits the SQLProcessUtilization field on every host).
    /// </summary>
    public bool OtherProcessesMeasurable =>
        !string.Equals(HostPlatform, "Linux", System.StringComparison.OrdinalIgnoreCase);

    public required System.Collections.Generic.IReadOnlyList<CpuSample> Samples { get; init; }
}

public sealed record CpuSample(System.DateTimeOffset Time, int SqlServerPercent, int IdlePercent)
{
    /// <summary>
    /// Example: SQL 30 and Idle 80 give -10, reported as 0; SQL 30 and Idle 50 give 20. On Linux,
    /// where Idle is 0, this reports 100 minus SQL.
    /// </summary>
    public int OtherProcessesPercent => System.Math.Max(0, 100 - SqlServerPercent - IdlePercent);
}
