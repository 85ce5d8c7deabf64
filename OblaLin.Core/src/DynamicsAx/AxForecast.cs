/*
 * Picks the oldest sample dated between windowDays days and one day before nowUtc, and divides
 * growth since then by the elapsed days. Example: a sample of 1000 taken 10 days ago, current 2000
 * and max 12000 give PerDay 100 and DaysLeft 100.
 */
namespace OblaLin.Core.DynamicsAx;

public sealed record AxForecast(double PerDay, double? DaysLeft, double BasisDays)
{
    public static AxForecast? From(
        IEnumerable<AxSample> samples,
        DateTime nowUtc,
        long current,
        long max,
        int windowDays = 30)
    {
        ArgumentNullException.ThrowIfNull(samples);

        AxSample? a = samples
            .Where(s => s.SampledUtc <= nowUtc.AddDays(-1) && s.SampledUtc >= nowUtc.AddDays(-windowDays))
            .OrderBy(s => s.SampledUtc)
            .FirstOrDefault();
        // No sample in that window means there is no forecast at all, rather than a zero one.
        if (a is null)
        {
            return null;
        }

        var basisDays = (nowUtc - a.SampledUtc).TotalDays;
        var perDay = (current - a.Value) / basisDays;
        // A flat or falling value gives a zero rate and null DaysLeft, so no division by zero or a
        // negative rate.
        if (perDay <= 0)
        {
            return new AxForecast(0, null, basisDays);
        }

        // Math.Max keeps DaysLeft at zero once current has already passed max.
        return new AxForecast(perDay, Math.Max(0, (max - current) / perDay), basisDays);
    }
}
