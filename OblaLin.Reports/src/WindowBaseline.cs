using OblaLin.Core.Data;
using OblaLin.Repository;

namespace OblaLin.Reports;

/// <summary>
/// One metric over the window, read against the same weekday-hours of the weeks before it
/// (<see cref="WindowBaseline.NormalAverage"/>). It is <b>unusual</b> when the window's average
/// runs half as much again as that normal (and at least one unit more), or, for a metric where
/// lower is worse, when it falls to half of it or less. An unknown or zero normal is never unusual.
/// </summary>
public sealed record MetricComparison(
    string Metric,
    string Label,
    string Unit,
    int Decimals,
    bool LowerIsWorse,
    double? Max,
    IReadOnlyList<MetricPoint> Points,
    double? NormalAverage)
{
    /// <summary>
    /// An empty window gives null rather than zero, which keeps IsUnusual false.
    /// </summary>
    public double? Average => Points.Count == 0 ? null : Points.Average(p => p.Value);

    public double? Peak => Points.Count == 0 ? null : Points.Max(p => p.Value);

    /// <summary>
    /// A zero or unknown normal, or an empty window, is never unusual. With a normal of 10, 15 is
    /// unusual and 5 is unusual where lower is worse. With a normal of 1, 1.5 is not, because it is
    /// only 0.5 above.
    /// </summary>
    public bool IsUnusual => Average is { } now && NormalAverage is { } normal && normal > 0
        && (LowerIsWorse ? now <= normal * 0.5 : now >= normal * 1.5 && now - normal >= 1);
}

/// <summary>
/// How a chosen window is judged against the past — pure, so the arithmetic is testable
/// without a SQL Server.
/// </summary>
/// <remarks>
/// Four *like* weekday-hours: the same hours, the same weekday, the four
/// whole weeks before the window. That is why the question says "during Tuesday's peak hours"
/// and means it — a Monday afternoon is not Tuesday, and Tuesday's own morning is not its peak.
/// Exactly like the windows it is judged against, it reads the counters persisted earlier;
/// nothing here touches SQL Server.
/// </remarks>
public static class WindowBaseline
{
    /// <summary>The weeks of like history behind every "normal" below — four weeks of, say, Tuesday 14:00-15:00.</summary>
    public const int Weeks = 4;

    /// <summary>
    /// The window's waits set beside the same weekday-hours waits of the <see cref="Weeks"/> weeks
    /// before it, worst first. A wait type the window saw while no earlier week is known keeps its
    /// normal <b>unknown</b> (null) rather than a flattering zero.
    /// The two inputs are the same counter measured differently — the window's is cumulative
    /// against its first sample, the hours' is one hour long at least and usually one sample;
    /// both are per-minute rates before they are compared.
    /// </summary>
    public static IReadOnlyList<WaitComparison> CompareWaits(
        IReadOnlyList<WaitTotal> window,
        double windowMinutes,
        IReadOnlyList<IReadOnlyList<HourlyWaitTotal>> earlierWeeks)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(earlierWeeks);

        // Weeks with no rows or zero hours are dropped. This keeps Rate from dividing by zero and
        // makes an all-empty history unknown rather than zero.
        var weeks = earlierWeeks.Where(w => w.Count > 0 && w[0].Hours > 0).ToList();
        // The floor of 1 guards the share against a window whose waits are all zero. Each share is
        // then 0.
        var total = Math.Max(1, window.Sum(w => w.WaitTimeMs));
        // A window shorter than a minute counts as one minute. For example, 600 ms over 30 seconds
        // gives 600 per minute, not 1200.
        var minutes = Math.Max(1.0, windowMinutes);
        return window
            .OrderByDescending(w => w.WaitTimeMs)
            .Select(w => new WaitComparison(
                w.WaitType, w.Category, w.WaitTimeMs, w.WaitingTasks, w.SignalWaitTimeMs,
                w.WaitTimeMs / minutes,
                weeks.Count == 0 ? null
                    : weeks.Average(week => Rate(week.FirstOrDefault(x => x.WaitType == w.WaitType), week[0].Hours)),
                (double)w.WaitTimeMs / total))
            .ToList();

        // One hour as a rate — a wait type an hour of those weeks never saw is zero, which is
        // different from unknown: the weeks existed, it did not happen.
        static double Rate(HourlyWaitTotal? hour, double hours) => (hour?.WaitTimeMs ?? 0) / (hours * 60.0);
    }

    /// <summary>The average of a metric's points over the like hours of <paramref name="earlierWeeks"/>: same hours, same weekday.</summary>
    /// <remarks>
    /// Unknown, not zero, when no earlier week reaches those hours — an empty history is not a
    /// clean one.
    /// </remarks>
    public static double? NormalAverage(IEnumerable<IReadOnlyList<MetricPoint>> earlierWeeks)
    {
        ArgumentNullException.ThrowIfNull(earlierWeeks);
        var samples = earlierWeeks.SelectMany(w => w).Select(p => p.Value).ToList();
        // All samples are pooled, so a week with more points weighs more. Two points of 10 and one
        // point of 40 average 20, not 25.
        return samples.Count == 0 ? null : samples.Average();
    }

    /// <summary>
    /// The window's disks beside the same weekday-hours of the <see cref="Weeks"/> weeks
    /// before it, in the window's order. A volume the window's disks did not touch is left out, and one
    /// the window saw but those hours never did keeps its <see cref="DiskComparison.Normal"/>
    /// <b>unknown</b> rather than inventing a baseline. The earlier hours' counters are summed
    /// together with their seconds, so the normal's rates are taken over the whole of those hours.
    /// </summary>
    public static IReadOnlyList<DiskComparison> CompareDisks(
        IReadOnlyList<DiskActivity> window, IReadOnlyList<IReadOnlyList<DiskActivity>> earlierWeeks)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(earlierWeeks);
        // Every earlier week's rows for the volume are summed into one DiskActivity. The averages
        // then come from the summed counters over the summed seconds. If the seconds total zero,
        // the normal is null, so no rate is taken over no time.
        return window
            .Select(d => new DiskComparison(d, earlierWeeks
                .SelectMany(w => w)
                .Where(e => string.Equals(e.Volume, d.Volume, StringComparison.OrdinalIgnoreCase))
                .ToList() is { Count: > 0 } week && week.Sum(e => e.Seconds) > 0
                    ? new DiskActivity(d.Volume, 0, 0,
                        week.Sum(e => e.Reads), week.Sum(e => e.Writes),
                        week.Sum(e => e.BytesRead), week.Sum(e => e.BytesWritten),
                        week.Sum(e => e.ReadStallMs), week.Sum(e => e.WriteStallMs),
                        week.Sum(e => e.Seconds))
                    : null))
            .ToList();
    }
}

/// <summary>
/// One volume's throughput inside the window next to the same weekday-hours of the weeks before
/// it (<see cref="WindowBaseline"/>): <b>window</b> is what the volume did inside it, <b>normal</b>
/// what its hours by weekday did in those weeks. A null <see cref="Normal"/> is real: a volume the
/// window saw on hours those weeks never did keeps an unknown baseline.
/// </summary>
public sealed record DiskComparison(DiskActivity Window, DiskActivity? Normal)
{
    /// <summary>The absolute breach that counts as slow whether or not the volume has a normal to compare with.</summary>
    public bool IsSlow
    {
        get
        {
            // A volume whose window shows no data files is held to a 5 ms write stall. Others are
            // held to 20 ms.
            var threshold = Window.DataFiles == 0 ? 5 : 20;
            // At least 100 operations are required, so a handful of slow reads or writes cannot
            // flag a volume.
            return (Window.AverageReadMs >= 20 && Window.Reads >= 100)
                || (Window.AverageWriteMs >= threshold && Window.Writes >= 100);
        }
    }

    /// <summary>
    /// Slow outright (<see cref="IsSlow"/>), or the stall jumped at least the multiple and the
    /// milliseconds <b>against the earlier weeks</b> (<see cref="Normal"/>).
    /// </summary>
    public bool IsUnusual => IsSlow
        || Worse(Window.AverageReadMs, Normal?.AverageReadMs)
        || Worse(Window.AverageWriteMs, Normal?.AverageWriteMs);

    /// <summary>
    /// Both the doubling and a 2 ms gap are needed. A normal of 1 and a window of 2.5 doubles but
    /// is only 1.5 ms worse, so it is not counted. A normal of 3 and a window of 6 is counted.
    /// </summary>
    private static bool Worse(double? now, double? normal) =>
        now is { } n && normal is { } b && b > 0
        && n >= b * 2 && n - b >= 2; // the multiple and the floor
}
