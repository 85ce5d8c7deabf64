using System;
using System.Collections.Generic;
using System.Linq;

namespace OblaLin.Core.Data;

/// <summary>
/// Expected value of a metric for a given hour of the week (0..167, Monday 00:00 =
/// 0) with its spread. Derived from comparison: a measure is anomalous when it
/// strays further from the mean than its own history does, not when it exceeds
/// an arbitrary threshold.
/// </summary>
public sealed record BaselineSnapshot
{
	public required DateTimeOffset CapturedAt { get; init; }
	public required int HourOfWeek { get; init; }
	public required IReadOnlyDictionary<string, MetricBaseline> Metrics { get; init; }
}

/// <param name="Mean">Arithmetic mean of the comparable observations.</param>
/// <param name="StandardDeviation">Sample standard deviation (divisor N-1).</param>
/// <param name="Samples">Number of history hours that fed the estimate.</param>
public sealed record MetricBaseline(double Mean, double StandardDeviation, int Samples);

/// <summary>One hour of one metric as observed by the poller.</summary>
public sealed record HourlyValue(string Metric, DateTime Hour, double Value);

public static class BaselineCalculator
{
	/// <summary>Minimum comparable observations before a baseline is offered.</summary>
	public const int MinSamples = 6;

	/// <summary>Hour of the week from `utc`, zero-based with Monday 00:00 as zero.</summary>
	public static int HourOfWeek(DateTime utc) =>
		(((int)utc.DayOfWeek + 6) % 7) * 24 + utc.Hour;

	/// <summary>
	/// Mean and sample standard deviation, per metric, of every history hour whose
	/// hour of the week is that of `now` or one of its two neighbours. Hours less
	/// than two hours before the current one are left out, so a spike cannot
	/// inflate its own baseline.
	/// </summary>
	public static BaselineSnapshot Calculate(IEnumerable<HourlyValue> history, DateTimeOffset now)
	{
		ArgumentNullException.ThrowIfNull(history);
		// Sunday has DayOfWeek 0, so it maps to (0 + 6) % 7 = 6, and Sunday 23:00 is hour 167.
		// Monday 05:00 is hour 5.
		var hour = HourOfWeek(now.UtcDateTime);
		// The hours right before and after join the comparison to cover normal
		// drift. Modulo 168 closes the circle across Sunday/Monday.
		var neighbours = new HashSet<int> { hour, (hour + 167) % 168, (hour + 1) % 168 };
		// The current hour is truncated to the whole hour. At 14:37 the cutoff is 12:00, and
		// because the comparison is strict, 11:00 is the latest hour that counts.
		var currentHour = new DateTime(now.UtcDateTime.Year, now.UtcDateTime.Month,
			now.UtcDateTime.Day, now.UtcDateTime.Hour, 0, 0, DateTimeKind.Utc);
		// A metric with no qualifying hours is absent from the result. MinSamples is not applied
		// here, so callers must check Samples themselves.
		var metrics = history
			.Where(h => h.Hour < currentHour.AddHours(-2)
				&& neighbours.Contains(HourOfWeek(h.Hour)))
			.GroupBy(h => h.Metric)
			.ToDictionary(g => g.Key,
				g => {
					var values = g.Select(h => h.Value).ToList();
					// Average cannot see an empty list, since every group has at least one value.
					var mean = values.Average();
					// Sample standard deviation (divisor N-1). With only a handful of
					// hours in a metric population, the difference is not academic: the
					// population estimate (N) is systematically smaller, so the sample
					// estimate makes the σ-threshold harder to cross — deliberately so.
					var variance = values.Count > 1
						? values.Sum(v => (v - mean) * (v - mean)) / (values.Count - 1)
						: 0;
					// A single observation yields a deviation of 0, with Samples equal to 1.
					return new MetricBaseline(mean, Math.Sqrt(variance), values.Count);
				});
		return new BaselineSnapshot {
			CapturedAt = now,
			HourOfWeek = hour,
			Metrics = metrics
		};
	}
}
