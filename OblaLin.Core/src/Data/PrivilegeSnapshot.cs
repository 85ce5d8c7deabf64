/*
 * Immutable records holding a timestamped capture of privileged principals, plus SQL logins, trace
 * settings, a sysadmin limit and two lists of privilege changes.
 */
using System.Diagnostics.CodeAnalysis;

namespace OblaLin.Core.Data;

public sealed record PrivilegeSnapshot
{
    public required DateTimeOffset CapturedAt { get; init; }
    public required IReadOnlyList<PrivilegedPrincipal> Principals { get; init; }
    public IReadOnlyList<SqlLoginInfo> SqlLogins { get; init; } = [];
    public bool? DefaultTraceEnabled { get; init; }
    public string? TraceStatus { get; init; }
    /// <summary>
    /// Falls back to SecurityConstants.DefaultMaxSysadmins when an initializer leaves it unset.
    /// </summary>
    public int MaxSysadminAccounts { get; init; } = SecurityConstants.DefaultMaxSysadmins;
    public IReadOnlyList<PrivilegeChange> Changes { get; init; } = [];
    public IReadOnlyList<PrivilegeChange> RecentChanges { get; init; } = [];
}

/// <summary>
/// Members and ExpansionError default to null, so four positional values are enough to build one.
/// </summary>
public sealed record PrivilegedPrincipal(
    string Name,
    string Type,
    string Privilege,
    bool IsDisabled,
    IReadOnlyList<GroupMember>? Members = null,
    string? ExpansionError = null);
