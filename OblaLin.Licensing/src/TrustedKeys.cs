using System.Security.Cryptography;

namespace OblaLin.Licensing;

/// <summary>The public keys that may sign licenses, <b>embedded in the product</b>.
/// Verification therefore works on a customer's offline server, and a compromised hub database
/// cannot forge a license.</summary>
public sealed class TrustedKeys
{
    private readonly Dictionary<string, byte[]> _keys;

    public TrustedKeys(IEnumerable<KeyValuePair<string, string>> keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        // Ordinal matching keeps key ids case-sensitive; a duplicate id throws here instead of
        // silently replacing a key.
        _keys = keys.ToDictionary(static k => k.Key, static k => Convert.FromBase64String(k.Value), StringComparer.Ordinal);
    }

    public int Count => _keys.Count;

    /// <summary>The keys bundled with this build, read from the assembly's embedded resource.</summary>
    public static TrustedKeys Embedded()
    {
        using Stream? stream = typeof(TrustedKeys).Assembly.GetManifestResourceStream("OblaLin.Licensing.trusted-keys.json");
        KeyFile file = System.Text.Json.JsonSerializer.Deserialize<KeyFile>(stream!, Json.Options)!;
        return new TrustedKeys(file.Keys.Select(static k => KeyValuePair.Create(k.Id, k.PublicKey)));
    }

    /// <summary>The embedded keys plus any configured at runtime. Tests and staging use the latter
    /// only; a production build of SQL Insight verifies against <see cref="Embedded"/> — a key that
    /// arrives in the database it authorises would be no key at all.</summary>
    public TrustedKeys With(IEnumerable<KeyValuePair<string, string>> extra) =>
        new(_keys.Select(static k => KeyValuePair.Create(k.Key, Convert.ToBase64String(k.Value))).Concat(extra));

    internal ECDsa? Find(string keyId)
    {
        if (!_keys.TryGetValue(keyId, out byte[]? der)) return null;
        // A fresh key object is created per lookup and handed to the caller.
        ECDsa key = ECDsa.Create();
        // Expects DER SubjectPublicKeyInfo bytes; other formats throw rather than return null.
        key.ImportSubjectPublicKeyInfo(der, out _);
        return key;
    }

    private sealed record KeyFile(IReadOnlyList<KeyEntry> Keys);
    private sealed record KeyEntry(string Id, string PublicKey);
}
