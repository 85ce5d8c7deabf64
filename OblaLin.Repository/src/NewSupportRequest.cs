using Dapper;
using Microsoft.Data.SqlClient;

namespace OblaLin.Repository;

/// <summary>
/// A new customer-to-hub support/contact request.
/// </summary>
public sealed record NewSupportRequest(
    Guid ClientRequestId,
    string Title,
    string Description,
    string ContactName,
    string ContactEmail,
    string ContactPhone,
    string RequestedBy,
    long? FindingId = null,
    string? InstanceName = null,
    string? RuleId = null,
    string? Subject = null);

/// <summary>
/// A support case as the hub sees it.
/// </summary>
public sealed record HubSupportCase(
    string Reference,
    string? Title,
    bool IsOpen,
    DateTime CreatedAt,
    DateTime? ClosedAt,
    string Source,
    Guid? ClientRequestId,
    string? ClosedBy = null);
