/*
 * Reads an update feed that is either a local folder or an http(s) base address, returning a
 * channel's manifest as text and the files it lists as verified bytes or a verified file on disk.
 * Every read goes through OpenAsync, which takes the folder or HTTP branch depending on whether
 * the constructor set _directory or _baseUri. ReadAsync caps how much is held in memory. Both
 * downloads check size and SHA-256 through Verify, and a mismatch throws UpdateException.
 */
using System.Net.Http;
using System.Security.Cryptography;

namespace OblaLin.Updates;

/// <summary>
/// Opdateringsfeedet: en lokal mappe eller en https-adresse med manifestet, én mappe pr. kanal
/// (stable, preview). Læseren rører kun manifest.sqli og de filer, manifestet peger på.
/// </summary>
public sealed class UpdateFeed
{
    public const string ManifestFile = "manifest.sqli";
    /// <summary>
    /// 64 KiB (65536 bytes). A longer manifest stops in ReadAsync with UpdateException.
    /// </summary>
    private const long MaxManifestBytes = 64 * 1024;
    private readonly Uri? _baseUri;
    private readonly string? _directory;
    private readonly HttpClient _http;

    public UpdateFeed(string location, HttpClient http)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(location);
        if (Uri.TryCreate(location, UriKind.Absolute, out var uri)
            && (uri.Scheme is "https" or "http"))
        {
            // Plain http is allowed only for loopback hosts. Any other http address throws.
            if (uri.Scheme == "http" && !uri.IsLoopback)
                throw new UpdateException("Opdateringsfeedet skal bruge https.");
            _baseUri = uri.AbsoluteUri.EndsWith('/') ? uri : new Uri(uri.AbsoluteUri + "/");
            // HttpClient is required only for the URL branch. The folder branch never reads it.
            _http = http ?? throw new ArgumentNullException(nameof(http));
        }
        else
        {
            // Lokal mappe.
            _directory = uri is { IsFile: true } ? uri.LocalPath : location;
        }
        // Keeps the string exactly as passed, not the normalised URI or path.
        Location = location;
    }

    public string Location { get; }

    /// <summary>Manifestet for kanalen som tekst.</summary>
    public async Task<string> ReadManifestAsync(string channel, CancellationToken cancellationToken)
    {
        FeedPath.Validate(channel);
        var bytes = await ReadAsync(channel + "/" + ManifestFile, MaxManifestBytes, cancellationToken)
            .ConfigureAwait(false);
        return System.Text.Encoding.UTF8.GetString(bytes).Trim();
    }

    /// <summary>
    /// En fil med SHA-256-verifikation: indholdet holdes imod manifestets størrelse og sum.
    /// En mismatch er fejlen «beskadiget».
    /// </summary>
    public async Task<byte[]> DownloadAsync(FileRef file, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(file);
        FeedPath.Validate(file.Path);
        // The manifest size is the read limit. A longer body fails in ReadAsync before hashing,
        // and a shorter one fails in Verify.
        var bytes = await ReadAsync(file.Path, file.Size, cancellationToken).ConfigureAwait(false);
        Verify(file, bytes.Length, SHA256.HashData(bytes));
        return bytes;
    }

    public async Task DownloadToFileAsync(FileRef file, string destination, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(file);
        FeedPath.Validate(file.Path);
        try
        {
            await using var source = await OpenAsync(file.Path, cancellationToken).ConfigureAwait(false);
            await using var target = File.Create(destination);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[81920];
            long total = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                total += read;
                // Checked per chunk so an oversized body stops early instead of filling the disk.
                if (total > file.Size)
                    throw new UpdateException($"{file.Path} er større end angivet i manifestet.");
                hash.AppendData(buffer, 0, read);
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            }
            // Catches a body that came up short or a hash that differs, after all bytes were
            // written.
            Verify(file, total, hash.GetHashAndReset());
        }
        catch
        {
            // Any failure removes the partial file, including cancellation and a Verify mismatch.
            // The original exception is then rethrown.
            File.Delete(destination);
            throw;
        }
    }

    /// <summary>Størrelse og SHA-256 mod manifestet — en mismatch er en fejl, aldrig en advarsel.</summary>
    public static void Verify(FileRef file, long size, byte[] sha256)
    {
        ArgumentNullException.ThrowIfNull(file);
        // The comparison ignores case because Convert.ToHexString returns uppercase hex and the
        // manifest may hold lowercase.
        if (size != file.Size || !string.Equals(
                Convert.ToHexString(sha256), file.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new UpdateException(
                $"{file.Path} matcher ikke manifestets SHA-256. Filen er beskadiget eller ændret og bliver ikke brugt.");
    }

    private async Task<byte[]> ReadAsync(string path, long maxBytes, CancellationToken cancellationToken)
    {
        await using var stream = await OpenAsync(path, cancellationToken).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[16384];
        int read;
        while ((read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            // Checked before writing, so exactly maxBytes is accepted. With a 65536 limit, 65536
            // bytes pass and 65537 throw.
            if (buffer.Length + read > maxBytes)
                throw new UpdateException($"{path} er større end tilladt.");
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    private async Task<Stream> OpenAsync(string path, CancellationToken cancellationToken)
    {
        if (_directory is not null)
        {
            // Forward slashes from the feed path become the platform separator, and GetFullPath
            // collapses dot segments.
            var target = Path.GetFullPath(Path.Combine(_directory, path.Replace('/', Path.DirectorySeparatorChar)));
            if (!File.Exists(target))
                throw new UpdateException($"Filen {path} findes ikke i opdateringsfeedet {_directory}.");
            return File.OpenRead(target);
        }
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is read as a stream
            // and the size limits apply while reading.
            var response = await _http.GetAsync(
                new Uri(_baseUri!, path), HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // Disposed here because no stream will be returned for a failed status.
                response.Dispose();
                throw new UpdateException($"Opdateringsfeedet svarede {(int)response.StatusCode} for {path}.");
            }
            return await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new UpdateException("Opdateringsfeedet kunne ikke nås: " + ex.Message, ex);
        }
    }
}
