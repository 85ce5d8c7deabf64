using System.Text.RegularExpressions;

namespace OblaLin.Core.Configuration;

/// <summary>Understanding a Windows service account, shared by the window and the agent.</summary>
public static partial class ServiceAccounts
{
    /// <summary>
    /// The SQL login a Windows service account is connected through — which is not always the name the service  <br/>
    /// account goes by.  <br/>
    ///  <br/>
    /// A virtual or built-in account such as <c>NT SERVICE\MSSQLSERVER</c> or <c>NT AUTHORITY\NETWORK SERVICE</c> connects  <br/>
    /// to a remote instance as the computer account <c>DOMAIN\MACHINE$</c>, not under its own name. Locally, and for  <br/>
    /// any other account, the account itself is the login, and is returned unchanged.  <br/>
    /// </summary>
    public static string LoginFor(string account, string sqlServer, string machineName, string domain)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(account);
        // LocalSystem is the service-manager name for NT AUTHORITY\SYSTEM.
        var service = account.Trim().Equals("LocalSystem", StringComparison.OrdinalIgnoreCase) ? "NT AUTHORITY\\SYSTEM" : account.Trim();
        if (!service.StartsWith(@"NT SERVICE\", StringComparison.OrdinalIgnoreCase)
            && !service.StartsWith(@"NT AUTHORITY\", StringComparison.OrdinalIgnoreCase))
            return service;                                             // a domain account: it got here as the login itself
        // Example: NT SERVICE\MSSQLSERVER against a remote server on host web01 in CORP gives
        // CORP\web01$.
        return IsLocal(sqlServer, machineName) ? service : domain + @"\" + machineName + "$";
    }

    /// <summary>
    /// Whether the instance is on this computer.  <br/>
    /// </summary>
    public static bool IsLocal(string sqlServer, string machineName)
    {
        ArgumentNullException.ThrowIfNull(sqlServer);
        // Strips a prefix before splitting, so "tcp:sql01,1433" yields "sql01".
        var host = ProtocolPrefix().Replace(sqlServer.Trim(), string.Empty)  // tcp:, np:, lpc:, admin: prefixes are not part of the name
            .Split('\\', ',')[0].Trim();                                    // nor are the instance name or a port
        // An empty host, such as from "\PROD", counts as local.
        return host is "" or "." or "(local)" or "(localdb)" or "127.0.0.1" or "::1"
               || host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
               || host.Equals(machineName, StringComparison.OrdinalIgnoreCase)
               || host.StartsWith(machineName + ".", StringComparison.OrdinalIgnoreCase);
    }

    [GeneratedRegex(@"^(tcp|np|lpc|admin):(\\\\)?", RegexOptions.IgnoreCase)]
    private static partial Regex ProtocolPrefix();
}
