namespace OblaLin.Core.Data;

/// <summary>
/// Enabled is the account's own state as reported by the lookup.
/// </summary>
public sealed record GroupMember(string Account, string DisplayName, bool Enabled);

public sealed record SqlLoginInfo(string Name, bool IsDisabled, bool PolicyChecked, bool ExpirationChecked, bool IsSa);

/// <summary>En privilegændring fundet ved at sammenligne to på hinanden følgende rettigheds-snapshots.</summary>
public sealed record PrivilegeChange(
    DateTimeOffset DetectedAt,
    string Kind,            // Granted / Revoked / Role added / Role removed
    string Privilege,       // f.eks. CONTROL eller db_owner
    string Principal,       // brugeren/gruppen hvis rettigheder ændrede sig
    string PrincipalType,
    string? ViaGroup = null,
    string? ChangedBy = null,
    DateTimeOffset? ChangedAt = null);

/// <summary>Et medlem af en privilegeret server-/database-rolle (sysadmin, db_owner …).</summary>
public sealed record PrivilegedAccount(string Account, string DisplayName, string Type, string Source);

/// <summary>Én linje fra et security-audit-trace.</summary>
public sealed record TraceSecurityEvent(
    DateTimeOffset StartTime,
    int EventClass,
    int EventSubClass,
    string? LoginName,
    string? TargetLoginName,
    string? RoleName);

/// <summary>
/// Members is never null. A failed expansion carries an empty list plus an Error, so callers can
/// read Members without a null check and must test Error to tell a failure from a group that really
/// has no members.
/// </summary>
public sealed record GroupExpansion(IReadOnlyList<GroupMember> Members, string? Error = null)
{
    public static GroupExpansion Failed(string error) => new(Array.Empty<GroupMember>(), error);
}

/// <summary>Bruges uden Windows-agent — siger fra at folde grupper ud.</summary>
public sealed class NoGroupResolver(string reason = "Windows-grupper foldes kun ud af en Windows-agent i domænet.") : IGroupMemberResolver
{
    /// <summary>
    /// The group name and the token are ignored, so every call fails at once with the same reason
    /// and the task never waits or gets cancelled.
    /// </summary>
    public Task<GroupExpansion> ExpandAsync(string group, CancellationToken cancellationToken)
        => Task.FromResult(GroupExpansion.Failed(reason));
}
