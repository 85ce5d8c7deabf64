namespace OblaLin.Reports;

using OblaLin.Core.Data;

/// <summary>Et wait i perioden holdt op imod en sammenligningsperiode.</summary>
/// <param name="WaitType">Ventetypens navn.</param>
/// <param name="Category">Kategori værktøjet grupperer den i.</param>
/// <param name="WaitTimeMs">Sammenlagt ventetid i perioden.</param>
/// <param name="WaitingTasks">Hvor mange gange opgaver stod i kø.</param>
/// <param name="SignalWaitTimeMs">Del af ventetiden der hører til signalventning.</param>
/// <param name="PerMinute">Ventetid pr. minut i perioden.</param>
/// <param name="NormalPerMinute">Det samme i den periode der holdes op imod; <see langword="null"/> når sammenligningen ikke kan (eller må) laves.</param>
/// <param name="Share">Denne waits andel af periodens <em>samlede</em> ventetid.</param>
public sealed record WaitComparison(
    string WaitType,
    WaitCategory Category,
    long WaitTimeMs,
    long WaitingTasks,
    long SignalWaitTimeMs,
    double PerMinute,
    double? NormalPerMinute,
    double Share)
{
    /// <summary>Ventetid pr. minut i forhold til sammenligningsperioden; <see langword="null"/> uden positiv normal.</summary>
    public double? Ratio => NormalPerMinute is > 0 ? PerMinute / NormalPerMinute : null;

    /// <summary>Mindst 5 % af ventetiden og mindst dobbelt så meget som normalt – eller ny i forhold til normalen.</summary>
    public bool IsUnusual => Share >= 0.05 && (Ratio >= 2 || NormalPerMinute is 0);
}
