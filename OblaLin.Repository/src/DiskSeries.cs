namespace OblaLin.Repository;

/// <summary>Read and write MB/s and latency (ms) for one file volume over a window.</summary>
public sealed record DiskSeries(
    string Volume,
    IReadOnlyList<MetricPoint> MbPerSecond,
    IReadOnlyList<MetricPoint> LatencyMs);
