namespace OblaLin.Repository;

/// <summary>Persisted privilege change for the summary slice: the stored shim
/// row plus its instance's name.</summary>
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
