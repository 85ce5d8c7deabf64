using System;
using System.Collections.Generic;
using OblaLin.Core.Findings;

namespace OblaLin.Repository;

/// <summary>One finding joined to its scope, optionally carrying inventory attribution.</summary>
public sealed record StoredServerFinding
{
    public long FindingId { get; init; }
    /// <summary>"Server" or "SqlInstance". Drives per-scope attribution.</summary>
    public string Scope { get; init; } = "Server";
    /// <summary>
    /// ScopeId and ScopeName refer to whichever row Scope names, so the same id can mean a server
    /// in one record and a SQL instance in another.
    /// </summary>
    public int ScopeId { get; init; }
    public string ScopeName { get; init; } = string.Empty;
    public string RuleId { get; init; } = string.Empty;
    public string Subject { get; init; } = string.Empty;
    /// <summary>
    /// Left unset, this holds the enum's default member, not an absence of severity.
    /// </summary>
    public Severity Severity { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Explanation { get; init; } = string.Empty;
    public string Recommendation { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty list rather than null, so a record built without evidence or references
    /// can be enumerated without a null check.
    /// </summary>
    public IReadOnlyList<Evidence> Evidence { get; init; } = Array.Empty<Evidence>();
    public IReadOnlyList<Reference> References { get; init; } = Array.Empty<Reference>();
    public DateTime FirstSeenAt { get; init; }
    public DateTime LastSeenAt { get; init; }
    public DateTime? ResolvedAt { get; init; }
    /// <summary>True when its server row has RemovedAt set: retirement archived it once, occurrences stopped but the row is intact.</summary>
    public bool ScopeRemoved { get; init; }
    /// <summary>True when its server row has Paused set: an operator paused detection on this server.</summary>
    public bool ScopePaused { get; init; }
    /// <summary>True when detection is executing against this finding's server: it is neither archived nor paused.</summary>
    public bool ScopeMonitored => !ScopeRemoved && !ScopePaused;
}
