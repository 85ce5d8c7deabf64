/*
 * Fetches the installer for the installed platform into a cache folder per version, then copies it
 * into a drop folder for installation. A cached file is reused when its SHA-256 matches the
 * asset's hash.
 */
using OblaLin.Updates;

namespace OblaLin.Agent.Updates;

/// <summary>En udgivelse hentet til cachen og lagt til installation.</summary>
public sealed record ReleasePull(string Version, string CachedFile, string DroppedFile);

/// <summary>Henter udgivelsens installer for denne platform til cachen og lægger en kopi til installation.</summary>
public sealed class ReleaseBundleCache(string cacheDirectory)
{
    public async Task<ReleasePull> PullAsync(AppRelease release, Func<FileRef, Task<byte[]>> fetch, string dropDirectory, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(release);
        // A platform match ignores case; a release with no matching asset throws UpdateException.
        var asset = release.Assets.FirstOrDefault(a => string.Equals(a.Platform, Platform.Installed, StringComparison.OrdinalIgnoreCase))
            ?? throw new UpdateException($"OblaLin Pro {release.Version} findes ikke til {Platform.Installed}.");
        var name = Path.GetFileName(asset.File.Path);
        var cached = Path.Combine(cacheDirectory, release.Version, name);
        // A cached file is reused only if it exists and its hex SHA-256 equals the asset's hash,
        // ignoring case. Otherwise it is fetched and written again.
        if (!File.Exists(cached)
            || !string.Equals(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(await File.ReadAllBytesAsync(cached, cancellationToken).ConfigureAwait(false))), asset.File.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            UpdateDirectories.WriteAtomic(cached, await fetch(asset.File).ConfigureAwait(false));
        }

        var dropped = Path.Combine(dropDirectory, name);
        Directory.CreateDirectory(dropDirectory);
        // The copy overwrites any earlier dropped file of the same name.
        File.Copy(cached, dropped, overwrite: true);
        return new ReleasePull(release.Version, cached, dropped);
    }
}
