using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using OblaLin.Core.Configuration;

namespace OblaLin.Agent.Configuration;

/// <summary>
/// The agent's own RSA key pair. The public half is published in the repository
/// (<c>insight.AgentKeys</c>), and the web seals SQL-login passwords to it with
/// <see cref="CredentialEnvelope"/>; only this agent, holding the private half, can open them.
/// </summary>
public sealed partial class AgentCredentialKey
{
    /// <summary>The private key file in the key folder.</summary>
    public const string FileName = "agent-key.pem";

    private readonly RSA _key;

    private AgentCredentialKey(RSA key)
    {
        _key = key;
        PublicKey = key.ExportSubjectPublicKeyInfo();
        // The id names the key pair, so an envelope sealed to an earlier installation's key is
        // recognised as such instead of failing as a broken envelope.
        KeyId = Convert.ToHexString(SHA256.HashData(PublicKey), 0, 8);
    }

    public string KeyId { get; }

    /// <summary>SubjectPublicKeyInfo (DER), as <see cref="CredentialEnvelope.Seal"/> takes it.</summary>
    public byte[] PublicKey { get; }

    /// <summary>Reads the key pair from <paramref name="directory"/>, creating it there on first start.</summary>
    public static AgentCredentialKey LoadOrCreate(string directory, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        string path = Path.Combine(directory, FileName);
        RSA key = RSA.Create();
        if (File.Exists(path))
        {
            key.ImportFromPem(File.ReadAllText(path));
            return new AgentCredentialKey(key);
        }

        key.KeySize = 2048;
        Directory.CreateDirectory(directory);
        // The file is readable by the service account alone where the platform has file modes.
        using (var stream = OperatingSystem.IsWindows()
            ? new FileStream(path, FileMode.CreateNew, FileAccess.Write)
            : new FileStream(path, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
        using (var writer = new StreamWriter(stream))
        {
            writer.Write(key.ExportPkcs8PrivateKeyPem());
        }

        var created = new AgentCredentialKey(key);
        LogCreated(logger, created.KeyId, path);
        return created;
    }

    /// <summary>Opens a password stored for <paramref name="dataSource"/> and <paramref name="userName"/>.</summary>
    /// <exception cref="CredentialException">The envelope was sealed to another key, login or server, or is damaged.</exception>
    public string Open(byte[] cipher, string dataSource, string? userName) =>
        OpenContext(cipher, CredentialEnvelope.Context(dataSource, userName ?? string.Empty));

    /// <summary>Opens an envelope sealed with the given context.</summary>
    /// <exception cref="CredentialException">The envelope was sealed to another key or context, or is damaged.</exception>
    public string OpenContext(byte[] cipher, string context) => CredentialEnvelope.Open(cipher, KeyId, _key, context);

    [LoggerMessage(Level = LogLevel.Information, Message = "Created the agent's credential key {KeyId} in {Path}.")]
    private static partial void LogCreated(ILogger logger, string keyId, string path);
}
