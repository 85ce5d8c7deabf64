using System;
using System.Collections.Generic;
using System.Linq;
using OblaLin.Core.Data;
using OblaLin.Repository;

namespace OblaLin.Reports;

/// <summary>
/// One instance's privilege story for the report — the latest snapshot plus the recent change events.
/// A null Snapshot means privilege data hasn't been collected for that instance yet.
/// </summary>
public sealed record PrivilegeAuditInstance(
    InstanceOverview Instance,
    PrivilegeSnapshot? Snapshot,
    IReadOnlyList<StoredPrivilegeChange> Changes)
{
    /// <summary>
    /// With no snapshot this is empty, the same as an instance that has no sysadmin accounts.
    /// </summary>
    public IReadOnlyList<PrivilegedAccount> Sysadmins =>
        Snapshot is null ? Array.Empty<PrivilegedAccount>() : PrivilegeAnalysis.Accounts(Snapshot, "sysadmin");
    /// <summary>
    /// This is null both when there is no snapshot and when no login is flagged as sa.
    /// </summary>
    public SqlLoginInfo? Sa => Snapshot?.SqlLogins.FirstOrDefault(l => l.IsSa);
    /// <summary>
    /// Only enabled logins whose policy check is off are listed, and service identities are left
    /// out by name. A null Snapshot gives an empty list rather than null.
    /// </summary>
    public IReadOnlyList<SqlLoginInfo> LoginsWithoutPolicy =>
        Snapshot?.SqlLogins.Where(l => !l.IsDisabled && !l.PolicyChecked && !PrivilegeAnalysis.IsServiceIdentity(l.Name)).ToList()
            ?? new List<SqlLoginInfo>();
}
