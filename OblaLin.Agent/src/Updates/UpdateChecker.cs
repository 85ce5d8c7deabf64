using System.Net.Http;
using OblaLin.Licensing;
using OblaLin.Updates;

namespace OblaLin.Agent.Updates;

/// <summary>Læser og verificerer manifestet i opdateringsfeedet og sammenligner det med den installerede version.</summary>
public sealed class UpdateChecker(HttpClient http, IEnumerable<UpdateSource> sources, TrustedKeys keys)
{
    public const string UpdateHttpClientName = "updates";

    private UpdateFeed? _feed;

    /// <summary>
    /// Det første feed med et verificeret manifest afgør svaret. Et manifest, der ikke kan
    /// verificeres, bruges aldrig; svaret er da "error" med årsagen.
    /// </summary>
    public async Task<UpdateResult> CheckAsync(AppVersion installed, CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;
        var version = installed.ToString();
        UpdateException? failure = null;
        foreach (var source in sources)
        {
            try
            {
                var feed = new UpdateFeed(source.Uri.IsAbsoluteUri ? source.Uri.AbsoluteUri : source.Uri.OriginalString, http);
                var token = await feed.ReadManifestAsync(UpdateManifest.StableChannel, cancellationToken).ConfigureAwait(false);
                var manifest = ManifestVerifier.Verify(token, keys, UpdateManifest.StableChannel, now);
                _feed = feed;
                return manifest.Release is { } release && AppVersion.Parse(release.Version) > installed
                    ? new UpdateResult(UpdateOutcome.NothingToDo, version, release.Version, $"OblaLin Pro {release.Version} er tilgængelig.", now)
                    {
                        Status = "update", Current = manifest, Available = manifest
                    }
                    : new UpdateResult(UpdateOutcome.NothingToDo, version, version, string.Empty, now) { Status = "current", Current = manifest };
            }
            catch (UpdateException ex)
            {
                failure = ex;
            }
        }

        return failure is null
            ? new UpdateResult(UpdateOutcome.NothingToDo, version, version, "Der er ikke sat noget opdateringsfeed op (OblaLin:Updates:Sources).", now) { Status = "off" }
            : new UpdateResult(UpdateOutcome.Failed, version, version, failure.Message, now) { Status = "error" };
    }

    /// <summary>En fil fra det feed, manifestet kom fra, holdt op mod manifestets størrelse og SHA-256.</summary>
    public Task<byte[]> FetchPayloadAsync(FileRef file, CancellationToken cancellationToken) =>
        (_feed ?? throw new InvalidOperationException("Der er ikke læst noget manifest.")).DownloadAsync(file, cancellationToken);
}
