namespace OblaLin.Repository;

/// <summary>A stored privilege change plus its instance's name.</summary>
public sealed record StoredPrivilegeChange(
    long ChangeId,
    int InstanceId,
    string InstanceName,
    DateTime DetectedAt,
    string Kind,
    string Privilege,
    string Principal,
    string PrincipalType,
    string? ViaGroup,
    string? ChangedBy,
    DateTime? ChangedAt);
