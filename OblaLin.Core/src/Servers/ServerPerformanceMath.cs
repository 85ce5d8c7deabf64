namespace OblaLin.Core.Servers;

/// <summary>
/// Beregninger på en maskines ydelsesmålinger: CPU, hukommelse og paging.
/// </summary>
public static class ServerPerformanceMath
{
    /// <summary>
    /// Gør en rå måling til en prøve. Ledig hukommelse tages som <b>Available Mbytes</b>, som den er.
    /// </summary>
    /// <param name="previous">Foregående måling, eller <see langword="null"/> ved den første.</param>
    /// <param name="current">Denne måling.</param>
    /// <param name="os">Maskinens oplysninger med <see cref="ServerOsInfo.TotalMemoryMb"/>.</param>
    /// <param name="interval">
    /// Det forventede interval mellem målinger. Ligger den foregående måling mere end tre intervaller
    /// tilbage, regnes der ikke videre fra den.
    /// </param>
    public static ServerPerformanceSample Sample(
        ServerPerformanceRaw? previous, ServerPerformanceRaw current, ServerOsInfo os, TimeSpan? interval = null)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(os);

        // After a gap longer than three intervals, rates are not computed across it, so CPU and
        // paging become null for this sample.
        if (previous is not null && interval is { } span && span > TimeSpan.Zero
            && current.CapturedAt - previous.CapturedAt > 3 * span)
        {
            previous = null;
        }

        return new ServerPerformanceSample(
            current.CapturedAt,
            Cpu(previous, current),
            current.AvailableMb,
            os.TotalMemoryMb,
            PagesPerSecond(previous, current),
            current.CommittedBytes is { } committed && current.CommitLimit is { } limit && limit > 0
                ? Math.Clamp(100.0 * committed / limit, 0, 100)
                : null);
    }

    /// <summary>
    /// CPU-forbruget i procent (0–100) mellem to målinger, ud fra tomgangstid og tidsstempel.
    /// </summary>
    public static double? Cpu(ServerPerformanceRaw? previous, ServerPerformanceRaw current)
    {
        ArgumentNullException.ThrowIfNull(current);

        // Returns null when a counter is missing, time has not moved forward, or idle time went
        // backwards, as after a counter reset.
        if (previous?.ProcessorIdle100Ns is not { } idleBefore
            || previous.ProcessorTimestamp100Ns is not { } stampBefore
            || current.ProcessorIdle100Ns is not { } idleNow
            || current.ProcessorTimestamp100Ns is not { } stampNow
            || stampNow <= stampBefore || idleNow < idleBefore)
        {
            return null;
        }

        // For example, 2,000,000 idle ticks over 10,000,000 timestamp ticks gives 100 × (1 − 0.2)
        // = 80 %.
        return Math.Clamp(100.0 * (1 - (double)(idleNow - idleBefore) / (stampNow - stampBefore)), 0, 100);
    }

    /// <summary>
    /// Sider pr. sekund mellem to målinger, regnet med målerens frekvens.
    /// </summary>
    public static double? PagesPerSecond(ServerPerformanceRaw? previous, ServerPerformanceRaw current)
    {
        ArgumentNullException.ThrowIfNull(current);

        // A zero frequency would divide by zero, and a counter that went down is treated as a
        // reset.
        if (previous?.Pages is not { } before || previous.MemoryPerfTime is not { } stampBefore
            || current.Pages is not { } now || current.MemoryPerfTime is not { } stampNow
            || current.MemoryPerfFrequency is not { } frequency || frequency == 0
            || stampNow <= stampBefore || now < before)
        {
            return null;
        }

        // For example, 600 pages over 30,000,000 ticks at 10,000,000 Hz is 600 / 3 s = 200 pages
        // per second.
        return (double)(now - before) / ((double)(stampNow - stampBefore) / frequency);
    }

    /// <summary>Historikken med den nye måling tilføjet: det, der ligger mere end <see cref="Window"/> tilbage, falder bort.</summary>
    public static IReadOnlyList<ServerPerformanceSample> Append(
        IReadOnlyList<ServerPerformanceSample> samples, ServerPerformanceSample sample)
    {
        ArgumentNullException.ThrowIfNull(samples);
        ArgumentNullException.ThrowIfNull(sample);

        // Målinger på samme eller et senere tidspunkt end den nye falder også bort.
        return samples.Where(s => s.At > sample.At - Window && s.At < sample.At).Append(sample).ToList();
    }

    /// <summary>
    /// Gennemsnittet over <paramref name="period"/> frem til <paramref name="now"/>, men kun når mindst 80 %
    /// af de målinger, der ud fra <paramref name="interval"/> kunne forventes, er der.
    /// </summary>
    public static double? SustainedAverage(
        IReadOnlyList<ServerPerformanceSample> samples, Func<ServerPerformanceSample, double?> value,
        TimeSpan period, DateTimeOffset now, TimeSpan interval)
    {
        ArgumentNullException.ThrowIfNull(samples);
        ArgumentNullException.ThrowIfNull(value);

        // Samples without a value, where the selector returns null, do not count toward the 80 %
        // threshold.
        var values = samples.Where(s => s.At > now - period && s.At <= now).Select(value).OfType<double>().ToList();
        // An interval of zero or less falls back to one minute, and at least one sample is always
        // expected.
        var expected = Math.Max(1, (int)Math.Floor(period / (interval <= TimeSpan.Zero ? TimeSpan.FromMinutes(1) : interval)));

        // For example, a 15-minute period at 1-minute intervals expects 15, so at least 12 values
        // are needed.
        return values.Count < Math.Ceiling(expected * 0.8) ? null : values.Average();
    }

    /// <summary>
    /// Hvor lang historik <see cref="Append"/> beholder.
    /// </summary>
    public static readonly TimeSpan Window = TimeSpan.FromHours(1);
}
