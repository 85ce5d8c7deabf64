/*
 * Immutable records carry server performance data from raw counter readings to display values.
 * ServerPerformanceRaw holds one capture of nullable counters, and ServerPerformanceSample holds
 * values already computed from them. ServerPerformanceSnapshot bundles OS info, the latest raw
 * capture and a sample series, while ServerDiskSnapshot pairs volume sizes with DiskForecast
 * entries.
 */
using System.Text.Json;

namespace OblaLin.Core.Servers;

public sealed record ServerPerformanceRaw
{
    public required DateTimeOffset CapturedAt { get; init; }
    public ulong? ProcessorIdle100Ns { get; init; }
    public ulong? ProcessorTimestamp100Ns { get; init; }
    public ulong? Pages { get; init; }
    public ulong? MemoryPerfTime { get; init; }
    public ulong? MemoryPerfFrequency { get; init; }
    public double? AvailableMb { get; init; }
    public double? CommittedBytes { get; init; }
    public double? CommitLimit { get; init; }
}

/// <summary>App-computed, display-ready sample derived from raw counters.</summary>
public sealed record ServerPerformanceSample(
    DateTimeOffset At,
    double? CpuPercent,
    double? AvailableMb,
    double? TotalMb,
    double? PagesPerSecond,
    double? CommitPercent)
{
    /// <summary>
    /// Null unless AvailableMb is present and TotalMb is above zero, so a missing or zero total
    /// never divides; for example 2048 available of 8192 gives 25.
    /// </summary>
    public double? AvailablePercent => AvailableMb is { } available && TotalMb is > 0
        ? 100d * available / TotalMb.Value
        : null;
}

/// <summary>
/// Hot, short-lived performance snapshot. OS-level metrics are intentionally
/// kept fresh; SQL Server health/counter parsing must remain outside this record.
/// </summary>
public sealed record ServerPerformanceSnapshot
{
    public required DateTimeOffset CapturedAt { get; init; }
    public required ServerOsInfo Os { get; init; }
    public ServerPerformanceRaw? Raw { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a snapshot built without samples still enumerates.
    /// </summary>
    public IReadOnlyList<ServerPerformanceSample> Samples { get; init; } = [];
    public DateTimeOffset? PreviousBootUpTime { get; init; }
    public DateTimeOffset? RestartSeenAt { get; init; }
    public string? Protocol { get; init; }
}

public sealed record ServerDisk(string Volume, string Label, string FileSystem, double SizeGb, double FreeGb)
{
    /// <summary>
    /// Returns 0 rather than dividing when SizeGb is zero or negative; 50 free of 200 gives 25.
    /// </summary>
    public double FreePercent => SizeGb > 0 ? 100d * FreeGb / SizeGb : 0;
}

public sealed record ServerDiskSnapshot
{
    public required DateTimeOffset CapturedAt { get; init; }
    public IReadOnlyList<ServerDisk> Disks { get; init; } = [];
    public IReadOnlyList<DiskForecast> Forecasts { get; init; } = [];
}
