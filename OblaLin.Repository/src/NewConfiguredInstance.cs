namespace OblaLin.Repository;

/// <summary>The fields an instance is added with in the web app.</summary>
public sealed record NewConfiguredInstance(
    string Name,
    string Server,
    int? Port,
    string Authentication,
    string? UserName,
    byte[]? PasswordCipher,
    string? PasswordKeyId,
    string Encryption,
    bool TrustServerCertificate,
    bool MonitorNewDatabases,
    bool Paused = false);
