namespace OblaLin.Core.Models;

/// <summary>Sessioner der lige nu venter på noget. Fra sys.dm_exec_requests.</summary>
public sealed record WaitingRequest(
    int SessionId,
    string WaitType,
    long WaitTimeMs,
    string? DatabaseName,
    string QueryKey,
    string? Text,
    int BlockingSessionId);
