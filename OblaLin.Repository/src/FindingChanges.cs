using OblaLin.Core.Findings;

namespace OblaLin.Repository;

/// <summary>What changed between two scans: newly raised vs. auto-resolved.</summary>
public sealed record FindingChanges(
    IReadOnlyList<(long FindingId, Finding Finding)> Opened,
    IReadOnlyList<ResolvedFinding> Resolved)
{
    /// <summary>
    /// Shared empty result for scans with no changes; both lists are empty, never null, so callers
    /// can iterate without checks.
    /// </summary>
    public static readonly FindingChanges None = new([], []);
}
