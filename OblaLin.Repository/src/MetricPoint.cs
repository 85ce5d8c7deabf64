namespace OblaLin.Repository;

/// <summary>One point of a time series: the UTC time and the value read at it.</summary>
public sealed record MetricPoint(DateTime At, double Value);
