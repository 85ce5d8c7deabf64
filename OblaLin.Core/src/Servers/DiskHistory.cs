using System;
using System.Globalization;

namespace OblaLin.Core.Servers;

/// <param name="At">Hvornår målingen blev taget.</param>
/// <param name="SizeGb">Disken i alt, for ét volumen.</param>
/// <param name="FreeGb">Den del af den der er fri lige nu.</param>
public sealed record DiskHistoryPoint(
    DateTimeOffset At,
    double SizeGb,
    double FreeGb);

/// <summary>
/// Fremskrivningen for ét volumen.
/// </summary>
/// <param name="DaysUntilFull">
/// Dage til volumenet er fuldt ved den aktuelle hastighed; <c>null</c> når
/// der ikke er nogen fyldningsdato.
/// </param>
/// <param name="GrowthGbPerDay">GiB om dagen; negativt når volumenet skrumper.</param>
/// <param name="Fit">0–1; hvor tæt punkterne ligger på den rette linje.</param>
public sealed record DiskForecast(
    string Volume,
    double? DaysUntilFull,
    double GrowthGbPerDay,
    int Samples,
    double HistoryDays,
    double Fit,
    string? Note = null,
    bool EnoughHistory = true)
{
    /// <summary>Hvornår volumenet er fuldt, regnet fra <paramref name="madeAt"/>.</summary>
    public DateTimeOffset? FullAt(DateTimeOffset madeAt)
        => DaysUntilFull is { } days ? madeAt.AddDays(days) : null;

    /// <summary>
    /// Til forklaringen til operatøren, i almindeligt sprog: hvad
    /// tallet betyder, ikke hvor det kom fra.
    /// </summary>
    public string Describe() => DaysUntilFull switch
    {
        null => Note ?? "fyldes ikke op",
        <= 0d => "fuld nu",
        < 1d => "fuld inden for et døgn",
        double days => string.Create(CultureInfo.InvariantCulture, $"fuld om ca. {Math.Round(days):0} dage")
    };
}

/// <summary>
/// Tærsklerne for disk-fremskrivningen, samlet ét sted.
/// </summary>
public sealed record DiskForecastSettings
{
    public int HistoryDays { get; init; } = 14;
    public double MinimumHistoryDays { get; init; } = 2;
    public int MinimumSamples { get; init; } = 12;
    /// <summary>
    /// Same 0–1 scale as DiskForecast.Fit, so 0.5 sits halfway between no fit and a perfect line.
    /// </summary>
    public double MinimumFit { get; init; } = 0.5;
    /// <summary>
    /// Measured in the same days as DiskForecast.DaysUntilFull.
    /// </summary>
    public double MaximumDays { get; init; } = 365;
    /// <summary>
    /// In GiB per day, like GrowthGbPerDay; 0.01 is about 10 MiB a day, so 100 GiB free would last
    /// 10,000 days.
    /// </summary>
    public double MinimumGrowthGbPerDay { get; init; } = 0.01;
    /// <summary>
    /// At one hour, the 14-day window holds 14 × 24 = 336 slots, far above MinimumSamples.
    /// </summary>
    public TimeSpan Resolution { get; init; } = TimeSpan.FromHours(1);
}
