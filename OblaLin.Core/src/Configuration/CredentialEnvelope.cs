using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace OblaLin.Core.Configuration;

/// <summary>
/// Envelope with which OblaLin hands agent and sink credentials to the server.
/// The password is encrypted with a fresh AES-GCM key, and that key in turn with the public half of the
/// receiving component's RSA key (RSA-OAEP). The server passes the envelope on without being able to read it.
/// The key ID and the context (server and login) travel as associated data, so an envelope cannot be reused for another login.
/// </summary>
public static class CredentialEnvelope
{
    /// <summary>Format version (byte 0 of the envelope).</summary>
    public const byte FormatVersion = 1;

    /// <summary>
    /// AES-GCM nonce length; Open slices exactly this many bytes after the wrapped key, so both
    /// sides must agree.
    /// </summary>
    private const int NonceSize = 12;
    /// <summary>
    /// Full 16-byte GCM tag, written between nonce and ciphertext and passed to the AesGcm
    /// constructor on both sides.
    /// </summary>
    private const int TagSize = 16;
    /// <summary>
    /// A 32-byte data key, so AES-256.
    /// </summary>
    private const int KeySize = 32;

    /// <summary>The context an envelope is bound to. Normalized, so it survives a changed case or stray spaces.</summary>
    public static string Context(string server, string userName)
        => "oblalin-credential-v1\n" + (server ?? string.Empty).Trim().ToUpperInvariant()
           + "\n" + (userName ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>Encrypts <paramref name="secret"/> for the holder of the private key.</summary>
    public static byte[] Seal(string secret, string keyId, byte[] publicKey, string context)
    {
        // An empty secret is allowed and gives an empty ciphertext; only null is refused.
        ArgumentNullException.ThrowIfNull(secret);
        ArgumentException.ThrowIfNullOrEmpty(keyId);
        ArgumentNullException.ThrowIfNull(publicKey);
        ArgumentNullException.ThrowIfNull(context);

        byte[] keyIdBytes = Encoding.UTF8.GetBytes(keyId);
        // The key ID length is stored in one byte, so at most 255 UTF-8 bytes; a longer ID would
        // wrap the length and corrupt the layout.
        if (keyIdBytes.Length > byte.MaxValue) throw new ArgumentException("Nøgle-id'et er for langt.", nameof(keyId));

        using var rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(publicKey, out _);

        // A fresh data key per envelope, so one nonce per key is never reused.
        byte[] dataKey = RandomNumberGenerator.GetBytes(KeySize);
        try
        {
            // Only the holder of the matching private key can unwrap the data key.
            byte[] wrappedKey = rsa.Encrypt(dataKey, RSAEncryptionPadding.OaepSHA256);

            byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
            byte[] secretBytes = Encoding.UTF8.GetBytes(secret);
            byte[] ciphertext = new byte[secretBytes.Length];
            byte[] tag = new byte[TagSize];

            using (var aes = new AesGcm(dataKey, TagSize))
            {
                // Key ID and context are authenticated but not encrypted; opening with a different
                // login or key ID fails the tag check.
                aes.Encrypt(nonce, secretBytes, ciphertext, tag, AssociatedData(keyId, context));
            }
            // Plaintext bytes are wiped once encrypted; the original string itself cannot be
            // wiped.
            CryptographicOperations.ZeroMemory(secretBytes);

            // Layout: version, key ID length, key ID, 2-byte big-endian wrapped-key length,
            // wrapped key, nonce, tag, ciphertext. With a 2048-bit RSA key, a 4-byte key ID and a
            // 10-byte secret: 2+4+2+256+12+16+10 = 302 bytes.
            var envelope = new byte[2 + keyIdBytes.Length + 2 + wrappedKey.Length + NonceSize + TagSize + ciphertext.Length];
            int offset = 0;
            envelope[offset++] = FormatVersion;
            envelope[offset++] = (byte)keyIdBytes.Length;
            keyIdBytes.CopyTo(envelope, offset); offset += keyIdBytes.Length;
            // Big-endian 16-bit length; Open reads it back the same way.
            BinaryPrimitives.WriteUInt16BigEndian(envelope.AsSpan(offset), (ushort)wrappedKey.Length); offset += 2;
            wrappedKey.CopyTo(envelope, offset); offset += wrappedKey.Length;
            nonce.CopyTo(envelope, offset); offset += NonceSize;
            tag.CopyTo(envelope, offset); offset += TagSize;
            ciphertext.CopyTo(envelope, offset);
            return envelope;
        }
        finally
        {
            // Wiped in finally, so the data key is cleared even if encryption throws.
            CryptographicOperations.ZeroMemory(dataKey);
        }
    }

    /// <summary>The key ID an envelope was encrypted to, without decrypting it. <c>null</c> if <paramref name="envelope"/> is not an envelope this format understands.</summary>
    public static string? KeyIdOf(byte[]? envelope)
        => envelope is not { Length: >= 2 } || envelope[0] != FormatVersion || envelope.Length < 2 + envelope[1]
            ? null
            : Encoding.UTF8.GetString(envelope, 2, envelope[1]);

    /// <summary>
    /// Decrypts an envelope with the receiving component's private key.
    /// If the envelope was encrypted to another key ID (reinstallation), it raises <see cref="CredentialException"/> rather than
    /// running the decryption — so error messages stay unambiguous, and a broken envelope is recognized as such.
    /// </summary>
    public static string Open(byte[] envelope, string keyId, RSA privateKey, string context)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(privateKey);
        ArgumentNullException.ThrowIfNull(context);

        // Fails before any slicing when the version byte is unknown or the key ID is cut short.
        string envelopeKeyId = KeyIdOf(envelope)
            ?? throw new CredentialException("Adgangskoden er ikke gemt i et format, agenten kender.");
        // Ordinal comparison: a key ID differing only in case counts as another key.
        if (!string.Equals(envelopeKeyId, keyId, StringComparison.Ordinal))
            throw new CredentialException("Adgangskoden er krypteret til en anden agent-nøgle (fx før agenten blev geninstalleret). Indtast den igen.");

        try
        {
            // Any length field that points past the end throws ArgumentException from AsSpan,
            // which the catch below turns into a CredentialException.
            int offset = 2 + envelope[1];
            ushort wrappedKeyLength = BinaryPrimitives.ReadUInt16BigEndian(envelope.AsSpan(offset)); offset += 2;
            byte[] wrappedKey = envelope.AsSpan(offset, wrappedKeyLength).ToArray(); offset += wrappedKeyLength;
            ReadOnlySpan<byte> nonce = envelope.AsSpan(offset, NonceSize); offset += NonceSize;
            ReadOnlySpan<byte> tag = envelope.AsSpan(offset, TagSize); offset += TagSize;
            ReadOnlySpan<byte> ciphertext = envelope.AsSpan(offset);

            byte[] dataKey = privateKey.Decrypt(wrappedKey, RSAEncryptionPadding.OaepSHA256);
            try
            {
                var plaintext = new byte[ciphertext.Length];
                using var aes = new AesGcm(dataKey, TagSize);
                // A wrong context, key ID, tag or ciphertext throws here rather than returning
                // wrong text.
                aes.Decrypt(nonce, ciphertext, tag, plaintext, AssociatedData(keyId, context));
                string secret = Encoding.UTF8.GetString(plaintext);
                CryptographicOperations.ZeroMemory(plaintext);
                return secret;
            }
            finally
            {
                // The unwrapped data key is wiped whether or not decryption succeeds.
                CryptographicOperations.ZeroMemory(dataKey);
            }
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            // Bad padding / broken MAC / short envelope — no cryptographic jargon in the message.
            throw new CredentialException("Adgangskoden kan ikke dekrypteres. Er server eller login ændret, uden at adgangskoden blev indtastet igen? Indtast den igen.", ex);
        }
    }

    /// <summary>
    /// Must match byte for byte between Seal and Open; the newline separates key ID from context.
    /// </summary>
    private static byte[] AssociatedData(string keyId, string context) => Encoding.UTF8.GetBytes(keyId + "\n" + context);
}
