using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OblaLin.Licensing;

public sealed record License
{
    public required string LicenseId { get; init; }
    public required string Customer { get; init; }
    public required LicensePlan Plan { get; init; }
    public required DateTimeOffset IssuedAt { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
    /// <summary>
    /// No required modifier, so a payload without it deserializes with zero.
    /// </summary>
    public int MaxInstances { get; init; }
    public required string KeyId { get; init; }

    /// <summary>Continuous monitoring and alerting are always free. Everything that connects to the
    /// Hub — the central dashboard and shared findings — requires at least a Professional plan.</summary>
    public bool IncludesFindingsSync => this.Plan is LicensePlan.Professional or LicensePlan.Enterprise;
    public bool IncludesPrioritySupport => this.Plan is LicensePlan.Professional or LicensePlan.Enterprise;
    public bool IncludesPhoneSupport => this.Plan is LicensePlan.Enterprise;
}

public enum LicensePlan
{
    Community = 0,
    Professional = 1,
    Enterprise = 2,
}

/// <summary>Shared wire format for signed licenses: <c>SQLI1.&lt;payload&gt;.&lt;signature&gt;</c>, both
/// parts base64url, signature raw P-1363 ECDSA over the payload bytes. The signer and the
/// verifier must agree on this message exactly — that is the point of keeping it here.</summary>
public static class SignedDocument
{
    public const string Prefix = "SQLI1";

    public static string Sign<T>(T payload, ECDsa privateKey)
    {
        ArgumentNullException.ThrowIfNull(privateKey);
        // The exact serialized bytes are signed and sent, so verification never depends on
        // re-serializing the payload.
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(payload, Json.Options);
        // P-1363 gives a fixed-length r||s signature, which Verify must request in the same format
        // or every check fails.
        byte[] sig = privateKey.SignData(body, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return $"{Prefix}.{Base64Url.Encode(body)}.{Base64Url.Encode(sig)}";
    }

    /// <summary>Null when the token is malformed, not one of ours, or was not signed by a key we
    /// trust. Verification is offline; the public keys travel with the product.</summary>
    public static T? Verify<T>(string? token, TrustedKeys keys, Func<T, string> keyIdOf) where T : class
    {
        ArgumentNullException.ThrowIfNull(keys);
        ArgumentNullException.ThrowIfNull(keyIdOf);

        // A null token is treated as empty, so it fails the part count rather than throwing;
        // surrounding whitespace from a pasted licence is ignored.
        string[] parts = (token ?? string.Empty).Trim().Split('.');
        if (parts.Length != 3 || parts[0] != Prefix) return null;

        byte[] body, sig;
        T? payload;
        try
        {
            body = Base64Url.Decode(parts[1]);
            sig = Base64Url.Decode(parts[2]);
            payload = JsonSerializer.Deserialize<T>(body, Json.Options);
        }
        catch (Exception ex) when (ex is FormatException or JsonException) { return null; }

        if (payload is null) return null;
        // The key id is read from the still-unverified payload, which only chooses the key; the
        // signature check below is what decides trust.
        ECDsa? key = keys.Find(keyIdOf(payload));
        if (key is null) return null;
        return key.VerifyData(body, sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)
            ? payload
            : null;
    }
}

internal static class Json
{
    /// <summary>
    /// Web defaults give camelCase names, and plans travel as names such as "Professional" rather
    /// than numbers.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };
}

internal static class Base64Url
{
    public static string Encode(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] Decode(string text)
    {
        string s = text.Replace('-', '+').Replace('_', '/');
        // Restores the '=' padding stripped by Encode: a 22-character part gets 2, one of length
        // divisible by 4 gets none.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
