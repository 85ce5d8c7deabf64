/*
 * Holds one stored synthetic-check run and turns it into the core SyntheticCheckResult through
 * ToResult, which reads the Details property, so the JSON is parsed at that point.
 */
using System.Text.Json;
using Dapper;
using OblaLin.Core.SyntheticChecks;

namespace OblaLin.Repository;

public sealed record StoredSyntheticCheckResult
{
    public long ResultId { get; init; }
    public int CheckId { get; init; }
    public DateTime RunAt { get; init; }
    public bool Success { get; init; }
    public int DurationMs { get; init; }
    public string Message { get; init; } = string.Empty;
    public string? DetailsJson { get; init; }
    public DateTime? CertificateExpiresAt { get; init; }
    public string? CertificateSubject { get; init; }
    public string? ServiceState { get; init; }
    public bool Partial { get; init; }

    /// <summary>
    /// The JSON is parsed again on each read and never cached. Null, empty or whitespace text,
    /// malformed JSON, or a literal JSON null all give an empty list instead of throwing.
    /// </summary>
    public IReadOnlyList<SyntheticCheckDetail> Details
    {
        get
        {
            if (string.IsNullOrWhiteSpace(DetailsJson))
            {
                return [];
            }

            try
            {
                return JsonSerializer.Deserialize<List<SyntheticCheckDetail>>(DetailsJson, InsightRepository.Json) ?? [];
            }
            catch (JsonException)
            {
                return [];
            }
        }
    }

    /// <summary>
    /// RunAt and a present CertificateExpiresAt are relabelled as UTC whatever their stored Kind,
    /// so each offset is zero. A null expiry stays null.
    /// </summary>
    public SyntheticCheckResult ToResult() =>
        new()
        {
            At = new DateTimeOffset(DateTime.SpecifyKind(RunAt, DateTimeKind.Utc)),
            Success = Success,
            DurationMs = DurationMs,
            Message = Message,
            Details = Details,
            CertificateExpiresAt = CertificateExpiresAt is { } expires
                ? new DateTimeOffset(DateTime.SpecifyKind(expires, DateTimeKind.Utc))
                : null,
            CertificateSubject = CertificateSubject,
            ServiceState = ServiceState,
            Partial = Partial
        };
}
