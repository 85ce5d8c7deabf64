using System;

namespace OblaLin.Core.Data;

/// <summary>
/// A request running on the engine, with its wait and blocking state.
/// </summary>
public sealed record LongRunningRequest(int SessionId, DateTimeOffset StartedAt,
	long ElapsedMs, string Command, string Status, string? WaitType, long WaitTimeMs,
	string? DatabaseName, string? LoginName, string? HostName, string? ProgramName,
	int BlockingSessionId, string? Statement);
