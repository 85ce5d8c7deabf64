using System.Globalization;

namespace OblaLin.Core.Servers;

/// <summary>
/// Forudsiger hvornår et serverdrev løber fuldt, ud fra lineær regression over dets målinger
/// (<see cref="DiskHistoryPoint"/>): fri plads (y) som funktion af tid i dage (x), udvidet til den dag
/// den rammer nul.
///
/// Prognosen regnes fra betragtningstidspunktet. Målinger fra før drevets størrelse sidst ændrede sig
/// holdes ude, så en udvidelse af drevet ikke forskyder prognosen.
///
/// Rent domæne uden tidsafhængighed: alt afhænger af målingerne og betragtningstidspunktet, som kaldes
/// udefra, så prognosen er test-deterministisk.
/// </summary>
public static class DiskForecaster
{
    /// <summary>
    /// Prognosen for et drev, ud fra dets historik.
    ///
    /// <paramref name="now"/> er betragtningstidspunktet: der hvor snapshottet blev taget, ikke kaldetidspunktet.
    /// Med <c>DateTimeOffset.UtcNow</c> ville prognosen afhænge af, hvornår den blev beregnet.
    /// </summary>
    public static DiskForecast Forecast(string volume, IReadOnlyList<DiskHistoryPoint> history, DateTimeOffset now,
        DiskForecastSettings? settings = null)
    {
        ArgumentNullException.ThrowIfNull(volume);
        ArgumentNullException.ThrowIfNull(history);
        settings ??= new DiskForecastSettings();

        // Samples after now or older than the history window are dropped, as are samples with no
        // size, so a later snapshot cannot leak into an earlier forecast.
        var points = history
            .Where(p => p.At <= now && p.At >= now.AddDays(-settings.HistoryDays) && p.SizeGb > 0)
            .OrderBy(p => p.At)
            .ToList();

        if (points.Count == 0)
            return new DiskForecast(volume, null, 0, 0, 0, 0, "ingen målinger endnu", EnoughHistory: false);

        // Kun målingerne siden drevets størrelse sidst ændrede sig (mere end 0,5 GB eller 1 procent) tæller:
        // fri plads fra før en udvidelse hører til et andet drev.
        var latestSize = points[^1].SizeGb;
        // FindLastIndex returns -1 when every kept sample matches the latest size within
        // tolerance, so the Skip below keeps all points. At 200 GB the tolerance is max(0.5, 2) =
        // 2 GB.
        var currentRun = points.FindLastIndex(p =>
            Math.Abs(p.SizeGb - latestSize) > Math.Max(0.5, latestSize * 0.01));
        // The list stays non-empty, because the latest point always matches its own size and so
        // survives the cut.
        points = points.Skip(currentRun + 1).ToList();

        var span = points[^1].At - points[0].At;

        // Both span and count are measured after the resize cut, so a drive that was just grown
        // reports too little history even if older samples exist.
        if (points.Count < settings.MinimumSamples || span.TotalDays < settings.MinimumHistoryDays)
            return new DiskForecast(volume, null, 0, points.Count, span.TotalDays, 0,
                string.Create(CultureInfo.InvariantCulture,
                    $"for lidt historik til en prognose ({span.TotalDays:0.#} af {settings.MinimumHistoryDays:0.#} dage)"), EnoughHistory: false);

        // The slope is in free GB per day, so growth is its negation: positive growth means the
        // free space is shrinking.
        var (slope, fit) = Regression(points);
        var growthPerDay = -slope;
        var freeNow = points[^1].FreeGb;

        // Den seneste målings alder ud over opløsningen trækkes fra, så prognosen gælder fra betragtningstidspunktet.
        var elapsedDays = Math.Max(0, (now - points[^1].At - settings.Resolution).TotalDays);

        // A full drive reports 0 days whatever the trend, before growth or fit are looked at.
        if (freeNow <= 0)
            return new DiskForecast(volume, 0, growthPerDay, points.Count, span.TotalDays, fit, null, EnoughHistory: true);

        // This is checked before the fit, so a flat or growing free space is reported as never
        // filling even when the points scatter.
        if (growthPerDay < settings.MinimumGrowthGbPerDay)
            return new DiskForecast(volume, null, growthPerDay, points.Count, span.TotalDays, fit, "fyldes ikke op", EnoughHistory: true);

        if (fit < settings.MinimumFit)
            return new DiskForecast(volume, null, growthPerDay, points.Count, span.TotalDays, fit, "ingen tydelig tendens (pladsen svinger)", EnoughHistory: true);

        // Days to full is free space over daily growth, less the time since the latest sample. For
        // example, 50 GB free at 2 GB/day with 3 elapsed days gives 25 - 3 = 22 days, clamped at
        // 0.
        var days = Math.Max(0, freeNow / growthPerDay - elapsedDays);
        return days > settings.MaximumDays
            ? new DiskForecast(volume, null, growthPerDay, points.Count, span.TotalDays, fit, "fuld om mere end et år", EnoughHistory: true)
            : new DiskForecast(volume, days, growthPerDay, points.Count, span.TotalDays, fit, EnoughHistory: true);
    }

    /// <summary>
    /// Mindste kvadraters hældning på fri plads (GB pr. dag) og determinationskoefficienten <c>R²</c> ∈ [0,1].
    ///
    /// Med færre end to målinger, eller når alle målinger har samme tidspunkt, er svaret (0, 0).
    /// Er den fri plads konstant, er pasningen 1.
    /// </summary>
    public static (double FreePerDay, double Fit) Regression(IReadOnlyList<DiskHistoryPoint> points)
    {
        ArgumentNullException.ThrowIfNull(points);
        if (points.Count < 2) return (0, 0);

        var origin = points[0].At;
        // Times are taken relative to the first point, which keeps the day values small and
        // precise.
        var t = points.Select(p => (p.At - origin).TotalDays).ToArray();
        var y = points.Select(p => p.FreeGb).ToArray();
        var meanT = t.Average();
        var meanY = y.Average();

        double slope = 0, varT = 0, varY = 0;
        for (var i = 0; i < t.Length; i++)
        {
            var dt = t[i] - meanT;
            var dy = y[i] - meanY;
            slope += dt * dy;
            varT += dt * dt;
            varY += dy * dy;
        }
        // varT is zero only when every timestamp is equal, in which case no slope can be defined.
        if (varT <= 0) return (0, 0);

        var freePerDay = slope / varT;
        // Konstant fri plads passer præcist på en vandret linje.
        var fit = varY <= 1e-12 ? 1 : (slope * slope) / (varT * varY);

        return (freePerDay, fit);
    }
}
