using OblaLin.Core.Data;

namespace OblaLin.Agent;

/// <summary>The privilege audit (<c>OblaLin:Privileges</c>).</summary>
public sealed class PrivilegeOptions
{
    /// <summary>How many sysadmin accounts an instance may have before it is a finding.</summary>
    public int MaxSysadminAccounts { get; set; } = SecurityConstants.DefaultMaxSysadmins;

    /// <summary>Expand Windows groups to their members through Active Directory (Windows only).</summary>
    public bool ExpandWindowsGroups { get; set; } = true;
}
