namespace OblaLin.Repository;

/// <summary>An auto-resolved finding (raised on the server, now gone).</summary>
public sealed record ResolvedFinding
{
    /// <summary>
    /// Text members default to empty rather than null, so a row built without them still reads as
    /// empty strings.
    /// </summary>
    public long FindingId { get; init; }
    public string RuleId { get; init; } = string.Empty;
    public string Subject { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public byte Severity { get; init; }
}
