using OblaLin.Core.Findings;

namespace OblaLin.Repository;

/// <summary>A finding on a SQL Server instance as stored, with its instance's name.</summary>
public sealed record StoredFinding
{
    public long FindingId { get; init; }
    public int InstanceId { get; init; }
    public string InstanceName { get; init; } = string.Empty;
    public string RuleId { get; init; } = string.Empty;
    /// <summary>Empty for a finding on the instance as a whole.</summary>
    public string Subject { get; init; } = string.Empty;
    public Severity Severity { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Explanation { get; init; } = string.Empty;
    public string Recommendation { get; init; } = string.Empty;
    public IReadOnlyList<Evidence> Evidence { get; init; } = Array.Empty<Evidence>();
    public IReadOnlyList<Reference> References { get; init; } = Array.Empty<Reference>();
    /// <summary>Corrective T-SQL, or null for analysis-only findings.</summary>
    public string? FixScript { get; init; }
    public DateTime FirstSeenAt { get; init; }
    public DateTime LastSeenAt { get; init; }
    /// <summary>Null while the finding is active.</summary>
    public DateTime? ResolvedAt { get; init; }
}
