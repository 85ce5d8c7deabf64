using System;

namespace OblaLin.Core.Data;

/// <summary>
/// The Key pairs SessionId with UtcTicks, so equal instants in different offsets give one key.
/// </summary>
public sealed record TempdbSession(
    int SessionId,
    DateTimeOffset Since,
    double UsedMegabytes,
    string? LoginName,
    string? ProgramName,
    string? HostName,
    string Status)
{
    // Identity for the session table / alert key: (id, since) — a SessionId alone
    // can be reused by a new session after the old one disconnects.
    public string Key => $"{SessionId}|{Since.UtcTicks}";
}
