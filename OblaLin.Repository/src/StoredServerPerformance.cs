using OblaLin.Core.Servers;

namespace OblaLin.Repository;

/// <summary>Stored NT sample.</summary>
public sealed record StoredServerPerformance(DateTime SampledAt, double? CpuPercent, double? AvailableMb, double? AvailablePct, double? PagesPerSec, double? CommitPct);

/// <summary>Server Windows overview.</summary>
public sealed record WindowsServerOverview(int ServerId, StoredServerPerformance? Latest, ServerDiskSnapshot? Disks)
{
    /// <summary>Volume with the lowest free percentage.</summary>
    public ServerDisk? WorstDisk => Disks?.Disks.OrderBy(d => d.FreePercent).FirstOrDefault();

    /// <summary>Time to full soonest.</summary>
    public DiskForecast? SoonestFull => Disks?.Forecasts.Where(f => f.DaysUntilFull is not null).OrderBy(f => f.DaysUntilFull).FirstOrDefault();
}

/// <summary>Stored event record.</summary>
public sealed record StoredServerEvent(long EventRowId, DateTime CollectedAt, string LogName, string Source, long EventId, byte Level, string Category, int Count, DateTime FirstAt, DateTime LastAt, string Sample);

/// <summary>Per-server retention.</summary>
public sealed record ServerRetention
{
    /// <summary>Samples.</summary>
    public int SampleDays { get; init; } = 14;

    /// <summary>Disk rows.</summary>
    public int DiskHistoryDays { get; init; } = 35;

    /// <summary>Events.</summary>
    public int EventDays { get; init; } = 90;

    /// <summary>Check result rows.</summary>
    public int CheckResultDays { get; init; } = 14;

    /// <summary>Resolved findings.</summary>
    public int ResolvedFindingDays { get; init; } = 365;
}
