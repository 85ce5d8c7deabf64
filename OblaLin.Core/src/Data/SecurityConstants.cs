namespace OblaLin.Core.Data;

public static class SecurityConstants
{
    /// <summary>Personer og konti med sysadmin, før det er for mange (OblaLin:Privileges:MaxSysadminAccounts).</summary>
    public const int DefaultMaxSysadmins = 3;
}
