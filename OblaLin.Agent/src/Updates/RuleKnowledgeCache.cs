using OblaLin.Rules.Lifecycle;
using OblaLin.Updates;

namespace OblaLin.Agent.Updates;

/// <summary>En verificeret regelpakke i cachen.</summary>
public sealed record CachedRulePack(string Path, RulePack Pack);

/// <summary>Henter manifestets regelpakke til cachen, medmindre den allerede ligger der med samme SHA-256.</summary>
public sealed class RuleKnowledgeCache(string cacheDirectory)
{
    /// <returns>Null, når manifestet ikke nævner nogen regelpakke.</returns>
    public async Task<CachedRulePack?> PullAsync(UpdateManifest manifest, Func<FileRef, Task<byte[]>> fetch, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        if (manifest.RulePack is not { } reference)
        {
            return null;
        }

        var path = System.IO.Path.Combine(cacheDirectory, "rulepack-" + reference.File.Sha256.ToLowerInvariant() + ".json");
        byte[] bytes;
        if (File.Exists(path))
        {
            bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
            // A cached file is used only while it still matches the manifest.
            UpdateFeed.Verify(reference.File, bytes.Length, System.Security.Cryptography.SHA256.HashData(bytes));
        }
        else
        {
            bytes = await fetch(reference.File).ConfigureAwait(false);
            UpdateDirectories.WriteAtomic(path, bytes);
        }

        try
        {
            return new CachedRulePack(path, RulePack.Parse(bytes, $"regelpakke fra {manifest.Channel}-kanalen, {manifest.PublishedAt:yyyy-MM-dd}"));
        }
        catch (InvalidDataException ex)
        {
            throw new UpdateException(ex.Message, ex);
        }
    }
}
