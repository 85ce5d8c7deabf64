using OblaLin.Core.SyntheticChecks;
using OblaLin.Rules.Servers;

namespace OblaLin.Agent.Servers;

/// <summary>Syntetiske tjek (<c>OblaLin:SyntheticChecks</c>) og reglernes grænser for dem.</summary>
public sealed class SyntheticCheckOptions : SyntheticCheckRuleSettings
{
    public bool Enabled { get; set; } = true;

    public int MaxParallelChecks { get; set; } = 4;

    public int ResultDays { get; set; } = 14;

    /// <summary>Så mange af de seneste resultater vurderes af reglerne.</summary>
    public int RecentResults { get; set; } = 20;

    /// <summary>Tjekkets interval inden for grænserne; uden interval standardintervallet.</summary>
    public static TimeSpan IntervalOf(int? seconds) => TimeSpan.FromSeconds(
        Math.Clamp(seconds ?? SyntheticCheckLimits.DefaultIntervalSeconds, SyntheticCheckLimits.MinIntervalSeconds, SyntheticCheckLimits.MaxIntervalSeconds));
}
