namespace OblaLin.Core.DynamicsAx;

/// <summary>
/// Tærsklerne for Dynamics AX-reglerne (OblaLin:DynamicsAx). De følger med hvert øjebliksbillede,
/// så reglerne vurderer efter de værdier, der gjaldt, da det blev taget.
/// </summary>
public sealed record AxThresholds
{
    /// <summary>Et planlagt job, der ikke er startet efter så mange minutter, er forsinket.</summary>
    public int BatchLateMinutes { get; init; } = 30;

    /// <summary>Et job forsinket i så mange dage regnes som opgivet frem for forsinket.</summary>
    public int BatchAbandonedDays { get; init; } = 7;

    /// <summary>En forsinkelse på så mange timer betyder, at jobbet aldrig er startet.</summary>
    public int BatchNeverStartedHours { get; init; } = 24;

    /// <summary>Fejlede kørsler så mange timer tilbage medtages.</summary>
    public int BatchFailedLookbackHours { get; init; } = 24;

    /// <summary>Så mange kørsler i historikken, før jobbets normale varighed kendes.</summary>
    public int BatchHistoryMinimumRuns { get; init; } = 5;

    /// <summary>Et job er langsomt, når det har kørt så mange gange sin 90-percentil ...</summary>
    public double BatchLongRunningFactor { get; init; } = 3;

    /// <summary>... og mindst så mange minutter.</summary>
    public int BatchLongRunningMinimumMinutes { get; init; } = 30;

    /// <summary>Et job, der har kørt i så mange timer uden kendt normal varighed, sidder fast.</summary>
    public int BatchStuckHours { get; init; } = 12;

    /// <summary>En AX-bruger, der har blokeret andre i så mange sekunder.</summary>
    public int BlockingSeconds { get; init; } = 60;

    /// <summary>Prognoser bygger på så mange dages forbrug.</summary>
    public int ForecastBasisDays { get; init; } = 30;

    public int ForecastWarnDays { get; init; } = 90;

    public int ForecastCriticalDays { get; init; } = 30;

    public double NumberSequenceWarnPercent { get; init; } = 80;

    public double NumberSequenceCriticalPercent { get; init; } = 95;

    public double RecId32WarnPercent { get; init; } = 75;

    public double RecId32CriticalPercent { get; init; } = 90;

    /// <summary>En 32-bit-serie, der løber tør inden for så mange dage, advares (halvdelen er kritisk).</summary>
    public int RecId32ForecastDays { get; init; } = 180;

    public double RecId64WarnPercent { get; init; } = 90;

    /// <summary>AX-tidszonen (OblaLin:DynamicsAx:LocalTimeZone); null er agentens egen.</summary>
    public string? LocalTimeZone { get; init; }
}
