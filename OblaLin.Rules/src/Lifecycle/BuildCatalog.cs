using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using OblaLin.Core.Instances;

namespace OblaLin.Rules.Lifecycle;

/// <summary>
/// Senest kendte build pr. SQL Server-udgivelse — den datodaterede del af regelpakken. PatchLevelRule
/// (SQLI-VER-002) sammenligner installeret build med den seneste kendte build her.
/// </summary>
public sealed class BuildCatalog
{
    /// <summary>
    /// Must match the manifest name the build gives the embedded catalog file, or LoadEmbedded
    /// throws.
    /// </summary>
    private const string ResourceName = "OblaLin.Rules.build-catalog.json";

    /// <summary>
    /// With the enum converter, the release is read from its name as a string. Case-insensitive
    /// matching lets the bundled file and a pack's buildCatalog use either property casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true, // egenskaberne kan skrives PascalCase eller camelCase
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly Dictionary<SqlServerRelease, KnownBuild> _builds;

    public BuildCatalog(DateOnly asOf, IEnumerable<KnownBuild> builds)
    {
        // ToDictionary throws ArgumentException when two entries share a release. From turns that
        // into InvalidDataException, so each release has at most one latest build.
        _builds = builds.ToDictionary(b => b.Release);
        AsOf = asOf;
    }

    /// <summary>Dato for hvornår kataloget anser builds for dagsaktuelle.</summary>
    public DateOnly AsOf { get; }

    /// <summary>Seneste kendte build for en udgivelse, eller <c>null</c> når udgivelsen ikke er kendt.</summary>
    public KnownBuild? Latest(SqlServerRelease release) => _builds.GetValueOrDefault(release);

    /// <summary>Indlæser kataloget der følger med programmet.</summary>
    /// <exception cref="InvalidDataException">Kataloget kan ikke indlæses.</exception>
    public static BuildCatalog LoadEmbedded()
    {
        // The same resource is read on every call, and each call returns a new catalog.
        using var stream = typeof(BuildCatalog).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"Embedded resource '{ResourceName}' is missing.");
        return From(JsonSerializer.Deserialize<Document>(stream, JsonOptions));
    }

    /// <summary>Indlæser kataloget fra et JSON-dokument (samme format som den indbyggede fil).</summary>
    /// <exception cref="InvalidDataException">Kataloget er tomt eller har ugyldige værdier.</exception>
    public static BuildCatalog FromJson(JsonElement element) => From(element.Deserialize<Document>(JsonOptions));

    /// <summary>
    /// A JSON null document and a missing or empty releases list are all rejected, so a loaded
    /// catalog always holds at least one release.
    /// </summary>
    private static BuildCatalog From(Document? document)
    {
        var releases = document?.Releases;
        if (releases is null || releases.Count == 0)
            throw new InvalidDataException("The build catalog is empty.");

        try
        {
            // Select is lazy, so SqlServerVersion.Parse runs only when the constructor's
            // ToDictionary enumerates it. That is why the constructor call must stay inside the
            // try.
            var builds = releases.Select(r => new KnownBuild(
                r.Release,
                SqlServerVersion.Parse(r.Build),
                r.Name,
                r.Kb,
                r.Released,
                r.Security));
            return new BuildCatalog(document!.AsOf, builds);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            // The original exception is kept as the inner exception so the failing value can still
            // be traced.
            throw new InvalidDataException("The build catalog is invalid: " + ex.Message, ex);
        }
    }

    private sealed record Document(DateOnly AsOf, IReadOnlyList<Entry> Releases);

    private sealed record Entry(
        SqlServerRelease Release,
        string Build,
        string Name,
        string Kb,
        DateOnly Released,
        bool Security);
}
