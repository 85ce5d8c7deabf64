namespace OblaLin.Rules.Servers;

/// <summary>Thresholds of the server rules (<c>OblaLin:Servers</c>).</summary>
public class ServerRuleSettings
{
    public CpuThresholds Cpu { get; set; } = new();
    public MemoryThresholds Memory { get; set; } = new();
    public DiskThresholds Disks { get; set; } = new();
    public EventLogThresholds EventLog { get; set; } = new();
    public TaskThresholds Tasks { get; set; } = new();

    /// <summary>Days without a restart before SQLI-WIN-011 reports; 0 turns the rule off.</summary>
    public int UptimeDays { get; set; } = 90;
}

public sealed class CpuThresholds
{
    public double HighPercent { get; set; } = 90;
    public int SustainedMinutes { get; set; } = 15;
}

public sealed class MemoryThresholds
{
    /// <summary>Available memory: a finding only when both the share and the megabytes are below.</summary>
    public double AvailablePercent { get; set; } = 5;
    public double AvailableMegabytes { get; set; } = 1024;

    /// <summary>Pages per second on average over a quarter of an hour (SQLI-WIN-003).</summary>
    public double PagesPerSecond { get; set; } = 1000;

    /// <summary>Commit charge in percent of the commit limit (SQLI-WIN-004).</summary>
    public double CommitPercent { get; set; } = 90;
}

public sealed class DiskThresholds
{
    /// <summary>Free space in percent below which a drive is reported; below half of it, as High.</summary>
    public double FreePercent { get; set; } = 10;

    /// <summary>Forecast days until full before a drive is reported; within the critical days, as High.</summary>
    public int ForecastWarnDays { get; set; } = 30;
    public int ForecastCriticalDays { get; set; } = 7;

    /// <summary>Days of history the forecast is computed from.</summary>
    public int ForecastHistoryDays { get; set; } = 14;
}

public sealed class EventLogThresholds
{
    /// <summary>Times a plain error must recur within a day before it is reported.</summary>
    public int RepeatThreshold { get; set; } = 5;
    public int MaxFindings { get; set; } = 10;

    /// <summary>Sources (and source:event id) ignored besides the default list.</summary>
    public IList<string> Ignore { get; } = [];
}
