using System;
using System.Collections.Generic;

namespace OblaLin.Core.SyntheticChecks;

/// <summary>
/// Resultatet af én syntetisk check-kørsel, som let-data til UI'et.
/// </summary>
public sealed record SyntheticCheckResult
{
    public required DateTimeOffset At { get; init; }
    public required bool Success { get; init; }
    /// <summary>
    /// Not required, so it stays 0 when a result omits the timing.
    /// </summary>
    public int DurationMs { get; init; }
    public required string Message { get; init; }
    /// <summary>
    /// Defaults to an empty list so callers can iterate without a null check when a check reports
    /// no details.
    /// </summary>
    public IReadOnlyList<SyntheticCheckDetail> Details { get; init; }
        = Array.Empty<SyntheticCheckDetail>();
    /// <summary>
    /// These three stay null when the check gathered no certificate or service data.
    /// </summary>
    public DateTimeOffset? CertificateExpiresAt { get; init; }
    public string? CertificateSubject { get; init; }
    public string? ServiceState { get; init; }
    /// <summary>
    /// Sand når resultatet kun er delvist.
    /// </summary>
    public bool Partial { get; init; }
}
