/*
 * Carries changed connection settings for a configured instance, with an optional encrypted
 * password.
 */
namespace OblaLin.Repository;

public sealed record ConfiguredInstanceChange(
    string Server,
    int? Port,
    string Authentication,
    string UserName,
    byte[]? PasswordCipher,
    string? PasswordKeyId,
    bool ClearPassword,
    string Encryption,
    bool TrustServerCertificate);
