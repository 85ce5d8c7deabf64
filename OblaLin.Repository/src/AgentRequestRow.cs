namespace OblaLin.Repository;

/// <summary>
/// A request from the web app to the agent: Pending until an agent claims it, Running while it
/// works, then Done or Failed with its result or error.
/// </summary>
public sealed record AgentRequestRow
{
    public long RequestId { get; init; }
    public string Kind { get; init; } = string.Empty;
    /// <summary>The instance the request is about, or null for a server or check.</summary>
    public int? ConfiguredInstanceId { get; init; }
    /// <summary>The server or check the request is about.</summary>
    public int? TargetId { get; init; }
    /// <summary>JSON, or null when the kind takes none.</summary>
    public string? Parameters { get; init; }
    public string Status { get; init; } = "Pending";
    public string RequestedBy { get; init; } = string.Empty;
    public DateTime RequestedAt { get; init; }
    public DateTime? StartedAt { get; init; }
    public DateTime? CompletedAt { get; init; }
    /// <summary>JSON the agent answered with.</summary>
    public string? Result { get; init; }
    public string? Error { get; init; }

    /// <summary>True once the agent is done with the request, whether it succeeded or failed.</summary>
    public bool IsFinished => Status is "Done" or "Failed";
}
