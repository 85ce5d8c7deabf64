/*
 * Immutable record of hub settings, license details and send history; one computed property
 * combines three of them into a single permission check.
 */
using System;
using Dapper;
using Microsoft.Data.SqlClient;

namespace OblaLin.Repository;

public sealed record HubStatusRow
{
    public bool Enabled { get; init; }
    public string HubUrl { get; init; } = string.Empty;
    public string LicenseState { get; init; } = "None";
    public string LicenseMessage { get; init; } = string.Empty;
    public string? Customer { get; init; }
    public string? LicensePlan { get; init; }
    public DateTime? LicenseExpires { get; init; }
    public bool SendSensitive { get; init; }
    public DateTime? LastSentAt { get; init; }
    public string? LastError { get; init; }
    public DateTime? LastErrorAt { get; init; }
    public DateTime UpdatedAt { get; init; }
    public int Pending { get; init; }

    /// <summary>
    /// True only when enabled, the state is Valid or ExpiredInGrace, and the plan is Professional
    /// or Enterprise; a null plan or the default state None yields false.
    /// </summary>
    public bool AllowsSupportCases => Enabled && (LicenseState is "Valid" or "ExpiredInGrace") && LicensePlan is "Professional" or "Enterprise";

}
