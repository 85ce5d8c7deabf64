/*
 * Holds one server's sampled metrics, each nullable except the id, with disk data kept as text.
 */
namespace OblaLin.Repository;

public sealed partial class InsightRepository
{
    private sealed record OverviewRow(int ServerId, DateTime? SampledAt, double? CpuPercent,
        double? AvailableMb, double? AvailablePct, double? PagesPerSec, double? CommitPct, string? DisksJson);
}
