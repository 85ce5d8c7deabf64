namespace OblaLin.Core.Configuration;

/// <summary>
/// A candidate SQL Server instance found on the network or in the Windows
/// registry. Read-only output of discovery.
/// </summary>
public sealed record DiscoveredInstance(
    string Server,          // "host" (default instance) or "host\INSTANCE"
    string InstanceName,    // "Primary", "SQLEXPRESS", or "MSSQLSERVER" for default
    string? Version,        // build like "16.0.1000.6" when readable, else null
    int? TcpPort,           // null when not known
    bool IsClustered,
    string Source           // where the instance was found
);
