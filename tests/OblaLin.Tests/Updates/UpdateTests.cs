using System.Security.Cryptography;
using System.Text;
using OblaLin.Licensing;
using OblaLin.Updates;

namespace OblaLin.Tests.Updates;

/// <summary>
/// Manifests here are signed with throwaway keys made by the test; the build trusts none of them.
/// Where a branch needs a verified manifest, the test adds its key with <see cref="TrustedKeys.With"/>,
/// which the licensing code offers for tests.
/// </summary>
public class UpdateTests
{
    private static readonly DateTimeOffset Now = new(2026, 5, 4, 8, 0, 0, TimeSpan.Zero);

    private static readonly byte[] Pack = Encoding.UTF8.GetBytes("""
        {"formatVersion":1,"version":"2026.5.1",
         "buildCatalog":{"asOf":"2026-05-01","releases":[{"release":"SqlServer2022","build":"16.0.4185.3","name":"CU18","kb":"KB5050771","released":"2026-04-10","security":false}]},
         "supportLifecycle":{"releases":[{"release":"SqlServer2022","mainstreamEnd":"2028-01-11","extendedEnd":"2033-01-11"}]}}
        """);

    private static UpdateManifest Manifest(string packPath = "stable/pack.json") => new()
    {
        KeyId = "test",
        Channel = UpdateManifest.StableChannel,
        PublishedAt = Now.AddDays(-1),
        ExpiresAt = Now.AddDays(30),
        RulePack = new RulePackRef("2026.5.1", new FileRef(packPath, Convert.ToHexString(SHA256.HashData(Pack)), Pack.Length)),
    };

    private static TrustedKeys Trusting(ECDsa key) =>
        TrustedKeys.Embedded().With([KeyValuePair.Create("test", Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()))]);

    [Fact]
    public void Manifests_verify_only_when_signed_by_a_trusted_key_for_the_channel_within_their_dates()
    {
        using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var token = SignedDocument.Sign(Manifest(), signer);

        // The build's own keys: there are none, so no manifest is ever used.
        Assert.Equal(0, TrustedKeys.Embedded().Count);
        Assert.Contains("ingen betroede nøgler", Assert.Throws<UpdateException>(() => ManifestVerifier.Verify(token, TrustedKeys.Embedded(), "stable", Now)).Message);
        // A key id the build knows does not help a manifest signed by another key, nor an edited payload.
        Assert.Contains("gyldig signatur", Assert.Throws<UpdateException>(() => ManifestVerifier.Verify(token, Trusting(stranger), "stable", Now)).Message);
        var parts = token.Split('.');
        var forged = SignedDocument.Sign(Manifest() with { ExpiresAt = Now.AddYears(5) }, stranger).Split('.')[1];
        Assert.Throws<UpdateException>(() => ManifestVerifier.Verify($"{parts[0]}.{forged}.{parts[2]}", Trusting(signer), "stable", Now));

        var keys = Trusting(signer);
        Assert.Equal("2026.5.1", ManifestVerifier.Verify(token, keys, "Stable", Now).RulePack!.Version);
        Assert.Contains("'preview'", Assert.Throws<UpdateException>(() => ManifestVerifier.Verify(token, keys, UpdateManifest.PreviewChannel, Now)).Message);
        // Valid up to and including its expiry; not older than a manifest already used.
        ManifestVerifier.Verify(token, keys, "stable", Now.AddDays(30), notBefore: Now.AddDays(-1));
        Assert.Contains("udløb", Assert.Throws<UpdateException>(() => ManifestVerifier.Verify(token, keys, "stable", Now.AddDays(30).AddSeconds(1))).Message);
        Assert.Contains("ældre", Assert.Throws<UpdateException>(() => ManifestVerifier.Verify(token, keys, "stable", Now, notBefore: Now)).Message);
        // A signed manifest still may not point out of the feed.
        var escaping = SignedDocument.Sign(Manifest("stable/../../pack.json"), signer);
        Assert.Contains("ugyldig sti", Assert.Throws<UpdateException>(() => ManifestVerifier.Verify(escaping, keys, "stable", Now)).Message);
    }

    [Fact]
    public async Task A_rule_pack_from_the_feed_is_stored_and_loads_only_under_a_trusted_untampered_manifest()
    {
        using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var root = Directory.CreateTempSubdirectory("oblalin-updates").FullName;
        try
        {
            var feedDir = Path.Combine(root, "feed", "stable");
            Directory.CreateDirectory(feedDir);
            await File.WriteAllBytesAsync(Path.Combine(feedDir, "pack.json"), Pack);
            await File.WriteAllTextAsync(Path.Combine(feedDir, UpdateFeed.ManifestFile), SignedDocument.Sign(Manifest(), signer) + "\r\n");

            var feed = new UpdateFeed(Path.Combine(root, "feed"), null!);
            var token = await feed.ReadManifestAsync("stable", CancellationToken.None);
            var manifest = ManifestVerifier.Verify(token, Trusting(signer), "stable", Now);
            var store = new RulePackStore(new UpdateDirectories(Path.Combine(root, "data")));
            Assert.Null(store.Load(Trusting(signer)));
            store.Save(await feed.DownloadAsync(manifest.RulePack!.File, CancellationToken.None), token);
            Assert.Equal(["manifest.sqli", "pack.json"], Directory.GetFiles(Path.Combine(root, "data", "rulepack")).Select(Path.GetFileName).Order());

            var pack = store.Load(Trusting(signer))!;
            Assert.Equal(new Version(2026, 5, 1), pack.Version);
            Assert.Contains("stable-kanalen", pack.Source);
            // The keys this build trusts refuse the stored manifest too.
            Assert.Throws<UpdateException>(() => store.Load(TrustedKeys.Embedded()));

            // A pack that is not the file the manifest signed is refused, from the feed and on disk.
            var tampered = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Pack).Replace("CU18", "CU19"));
            await File.WriteAllBytesAsync(Path.Combine(feedDir, "pack.json"), tampered);
            Assert.Contains("SHA-256", (await Assert.ThrowsAsync<UpdateException>(() => feed.DownloadAsync(manifest.RulePack.File, CancellationToken.None))).Message);
            UpdateDirectories.WriteAtomic(Path.Combine(root, "data", "rulepack", "pack.json"), tampered);
            Assert.Contains("SHA-256", Assert.Throws<UpdateException>(() => store.Load(Trusting(signer))).Message);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
