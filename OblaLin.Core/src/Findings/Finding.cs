namespace OblaLin.Core.Findings;

/// <summary>The unit everything in SQL-INSIGHT produces and consumes — one observation about one instance.</summary>
public sealed record Finding
{
    /// <summary>Stable rule identifier, e.g. "CPU.01" or "HRD.01" — never changes once shipped.</summary>
    public required string RuleId { get; init; }

    /// <summary>The finding's severity.</summary>
    public required Severity Severity { get; init; }

    /// <summary>One-line summary shown on the "Findings at a glance" page.</summary>
    public required string Title { get; init; }

    /// <summary>The specific object the finding is about (a database, a job, an AG).</summary>
    public string? Subject { get; init; }

    /// <summary>Why this matters, written for the reader who isn't the engineer.</summary>
    public required string Explanation { get; init; }

    /// <summary>What to actually do about it.</summary>
    public required string Recommendation { get; init; }

    /// <summary>The observed values behind the claim, for the collapsible "show data" section.</summary>
    public IReadOnlyList<Evidence> Evidence { get; init; } = [];

    /// <summary>A copy-ready T-SQL fix, where one exists — advise-only, SQL-INSIGHT never executes it.</summary>
    public string? FixScript { get; init; }

    /// <summary>Where the guidance comes from, if not SQL-INSIGHT's own.</summary>
    public IReadOnlyList<Reference> References { get; init; } = [];
}
