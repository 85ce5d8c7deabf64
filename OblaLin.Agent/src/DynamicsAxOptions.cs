using OblaLin.Core.DynamicsAx;

namespace OblaLin.Agent;

/// <summary>The Dynamics AX thresholds (<c>OblaLin:DynamicsAx</c>); each defaults to <see cref="AxThresholds"/>.</summary>
public sealed class DynamicsAxOptions
{
    /// <summary>
    /// One shared AxThresholds instance supplies the initial value of each option below, so an
    /// option missing from configuration keeps the AxThresholds default instead of zero.
    /// </summary>
    private static readonly AxThresholds Defaults = new();

    public int BatchLateMinutes { get; set; } = Defaults.BatchLateMinutes;
    public int BatchAbandonedDays { get; set; } = Defaults.BatchAbandonedDays;
    public int BatchNeverStartedHours { get; set; } = Defaults.BatchNeverStartedHours;
    public int BatchFailedLookbackHours { get; set; } = Defaults.BatchFailedLookbackHours;
    public int BatchHistoryMinimumRuns { get; set; } = Defaults.BatchHistoryMinimumRuns;
    public double BatchLongRunningFactor { get; set; } = Defaults.BatchLongRunningFactor;
    public int BatchLongRunningMinimumMinutes { get; set; } = Defaults.BatchLongRunningMinimumMinutes;
    public int BatchStuckHours { get; set; } = Defaults.BatchStuckHours;
    public int BlockingSeconds { get; set; } = Defaults.BlockingSeconds;
    public int ForecastBasisDays { get; set; } = Defaults.ForecastBasisDays;
    public int ForecastWarnDays { get; set; } = Defaults.ForecastWarnDays;
    public int ForecastCriticalDays { get; set; } = Defaults.ForecastCriticalDays;
    public double NumberSequenceWarnPercent { get; set; } = Defaults.NumberSequenceWarnPercent;
    public double NumberSequenceCriticalPercent { get; set; } = Defaults.NumberSequenceCriticalPercent;
    public double RecId32WarnPercent { get; set; } = Defaults.RecId32WarnPercent;
    public double RecId32CriticalPercent { get; set; } = Defaults.RecId32CriticalPercent;
    public int RecId32ForecastDays { get; set; } = Defaults.RecId32ForecastDays;
    public double RecId64WarnPercent { get; set; } = Defaults.RecId64WarnPercent;
    /// <summary>
    /// The only option with no AxThresholds default: it stays null unless configured, and
    /// ToThresholds passes it on as it is.
    /// </summary>
    public string? LocalTimeZone { get; set; }

    /// <summary>
    /// Copies every option into a new AxThresholds. An option added to the class must also be added
    /// to this initializer, or the thresholds keep the AxThresholds default whatever is configured.
    /// </summary>
    public AxThresholds ToThresholds() => new()
    {
        BatchLateMinutes = BatchLateMinutes,
        BatchAbandonedDays = BatchAbandonedDays,
        BatchNeverStartedHours = BatchNeverStartedHours,
        BatchFailedLookbackHours = BatchFailedLookbackHours,
        BatchHistoryMinimumRuns = BatchHistoryMinimumRuns,
        BatchLongRunningFactor = BatchLongRunningFactor,
        BatchLongRunningMinimumMinutes = BatchLongRunningMinimumMinutes,
        BatchStuckHours = BatchStuckHours,
        BlockingSeconds = BlockingSeconds,
        ForecastBasisDays = ForecastBasisDays,
        ForecastWarnDays = ForecastWarnDays,
        ForecastCriticalDays = ForecastCriticalDays,
        NumberSequenceWarnPercent = NumberSequenceWarnPercent,
        NumberSequenceCriticalPercent = NumberSequenceCriticalPercent,
        RecId32WarnPercent = RecId32WarnPercent,
        RecId32CriticalPercent = RecId32CriticalPercent,
        RecId32ForecastDays = RecId32ForecastDays,
        RecId64WarnPercent = RecId64WarnPercent,
        LocalTimeZone = LocalTimeZone,
    };
}
