/*
 * Two enums: a status filter with an All option, and a sort key.
 */
namespace OblaLin.Repository;

public enum FindingStatus
{
    Active,
    Resolved,
    All,
}

public enum FindingSort
{
    Severity,
    FirstSeen,
    LastSeen,
    Resolved,
}
