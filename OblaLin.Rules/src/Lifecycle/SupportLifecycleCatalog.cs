using System.Text.Json;
using System.Text.Json.Serialization;
using OblaLin.Core.Instances;

namespace OblaLin.Rules.Lifecycle;

/// <summary>Oversigt over supportdatoerne for SQL Server-versionerne.</summary>
public sealed class SupportLifecycleCatalog
{
    private const string ResourceName = "OblaLin.Rules.support-lifecycle.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly Dictionary<SqlServerRelease, SupportLifecycle> _entries;

    public SupportLifecycleCatalog(IEnumerable<SupportLifecycle> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        // A release listed twice makes ToDictionary throw ArgumentException, so each release may
        // appear only once.
        _entries = entries.ToDictionary(e => e.Release);
    }

    private sealed record CatalogDocument(IReadOnlyList<SupportLifecycle> Releases);

    public static SupportLifecycleCatalog LoadEmbedded()
    {
        using Stream stream = typeof(SupportLifecycleCatalog).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"Embedded resource '{ResourceName}' is missing.");
        return From(JsonSerializer.Deserialize<CatalogDocument>(stream, JsonOptions));
    }

    public static SupportLifecycleCatalog FromJson(JsonElement element) =>
        From(element.Deserialize<CatalogDocument>(JsonOptions));

    private static SupportLifecycleCatalog From(CatalogDocument? document)
    {
        // A null document, a missing releases list and an empty list are all rejected, so a loaded
        // catalog always has at least one entry.
        if (document?.Releases is not { Count: > 0 } releases)
            throw new InvalidDataException("The support lifecycle catalog is empty.");
        try
        {
            return new SupportLifecycleCatalog(releases);
        }
        catch (ArgumentException ex)
        {
            throw new InvalidDataException("The support lifecycle catalog is invalid: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// An unlisted release gives null rather than an exception.
    /// </summary>
    public SupportLifecycle? Find(SqlServerRelease release) => _entries.GetValueOrDefault(release);
}
