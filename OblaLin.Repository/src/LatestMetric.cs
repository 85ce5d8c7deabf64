/*
 * Holds one sampled metric value for an instance, with its sample time.
 */
namespace OblaLin.Repository;

public sealed record LatestMetric(string Instance, string Metric, double Value, DateTime SampledAt);
