/*
 * Pairs a counter value with the UTC time it was read, as used by AxForecast.
 */
namespace OblaLin.Core.DynamicsAx;

public sealed record AxSample(DateTime SampledUtc, long Value);
