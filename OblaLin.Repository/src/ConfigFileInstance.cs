namespace OblaLin.Repository;

/// <summary>Instance definitions read from a local client configuration file.</summary>
public sealed record ConfigFileInstance(
    string Name,
    string Server,
    string Authentication,
    string UserName,
    string Encryption,
    bool TrustServerCertificate);
