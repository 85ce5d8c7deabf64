using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace OblaLin.Rules.Lifecycle;

/// <summary>
/// Datodateret videns-pakke: katalogerne over seneste builds og produktets support-levetid samt
/// community-regler. Indbygget i programmet, så det også virker uden internet, og udskiftelig via
/// <see cref="Parse"/>.
/// </summary>
public sealed class RulePack
{
    /// <summary>Formatversionen pakken læses med.</summary>
    public const int FormatVersion = 1;

    public RulePack(Version version, string source, BuildCatalog builds, SupportLifecycleCatalog lifecycle,
        IReadOnlyList<OblaLin.Core.CustomRules.CustomRuleDefinition>? communityRules = null)
    {
        // Community rules are never null, so callers can enumerate them without checking.
        CommunityRules = communityRules ?? Array.Empty<OblaLin.Core.CustomRules.CustomRuleDefinition>();
        Version = version ?? throw new ArgumentNullException(nameof(version));
        Source = source ?? throw new ArgumentNullException(nameof(source));
        Builds = builds ?? throw new ArgumentNullException(nameof(builds));
        Lifecycle = lifecycle ?? throw new ArgumentNullException(nameof(lifecycle));
    }

    /// <summary>Regelpakkens version (<c>ÅÅÅÅ.M.D</c>): hvornår dens videns-katalog var dagsaktuel.</summary>
    public Version Version { get; }

    /// <summary>Hvor pakken kommer fra, f.eks. «indbygget».</summary>
    public string Source { get; }

    public BuildCatalog Builds { get; }

    public SupportLifecycleCatalog Lifecycle { get; }

    /// <summary>
    /// Community-regler fra regelpakken. En pakke uden community-regler har en tom liste.
    /// </summary>
    public IReadOnlyList<OblaLin.Core.CustomRules.CustomRuleDefinition> CommunityRules { get; }

    /// <summary>Pakken der følger med programmet.</summary>
    public static RulePack Embedded()
    {
        var builds = BuildCatalog.LoadEmbedded();
        return new RulePack(VersionOf(builds.AsOf), "indbygget", builds, SupportLifecycleCatalog.LoadEmbedded(),
            communityRules: EmbeddedCommunityRules());
    }

    /// <summary>
    /// Community-regler der følger med programmet som indbyggede ressourcer (<c>community/*.json</c>),
    /// så regelpakken virker uden netværk.
    /// </summary>
    private static List<OblaLin.Core.CustomRules.CustomRuleDefinition> EmbeddedCommunityRules()
    {
        var assembly = typeof(RulePack).Assembly;
        var definitions = new List<OblaLin.Core.CustomRules.CustomRuleDefinition>();
        // Ordinal sorting fixes the load order of community files regardless of the order in which
        // the runtime lists resources.
        foreach (var name in assembly.GetManifestResourceNames()
                     .Where(n => n.StartsWith("OblaLin.Rules.community.", StringComparison.Ordinal))
                     .Order(StringComparer.Ordinal))
        {
            using var stream = assembly.GetManifestResourceStream(name)!;
            using var reader = new StreamReader(stream);
            var result = OblaLin.Core.CustomRules.CustomRuleLoader.Parse(
                reader.ReadToEnd(), name, "community");
            // A single invalid embedded file stops the whole load, rather than shipping a partial
            // rule set.
            if (result.Errors.Count > 0)
                throw new InvalidOperationException(
                    $"Indbyggede community-regler er ugyldige: {string.Join(" ", result.Errors)}");
            definitions.AddRange(result.Rules);
        }
        return definitions;
    }

    /// <summary>Regelpakkens version for en katalogdato: <c>ÅÅÅÅ.M.D</c> (uden nuller i måned og dag).</summary>
    public static Version VersionOf(DateOnly date) => new(date.Year, date.Month, date.Day);

    /// <summary>
    /// Læser og validerer en regelpakke.
    /// </summary>
    /// <exception cref="InvalidDataException">Pakken er ugyldig eller på et formatversion udover dette program.</exception>
    public static RulePack Parse(ReadOnlySpan<byte> json, string source)
    {
        try
        {
            // The span is copied because JsonDocument.Parse takes memory it can hold on to. The
            // document owns that copy until disposal.
            using var document = JsonDocument.Parse(json.ToArray());
            var root = document.RootElement;

            // GetInt32 throws InvalidOperationException for a non-number and FormatException for a
            // non-Int32 number. Both are caught below and reported as invalid JSON.
            if (!root.TryGetProperty("formatVersion", out var format) || format.GetInt32() != FormatVersion)
                throw new InvalidDataException(
                    $"Regelpakken har et formatVersion, som denne version ikke kender (forventet {FormatVersion}). Opdater OblaLin Pro.");
            // GetString throws InvalidOperationException when version is not a string. It returns
            // null for JSON null, which TryParse rejects.
            if (!root.TryGetProperty("version", out var versionElement) || !Version.TryParse(versionElement.GetString(), out var version))
                throw new InvalidDataException("Regelpakken mangler et gyldigt versionsnummer.");
            if (!root.TryGetProperty("buildCatalog", out var buildsElement) || !root.TryGetProperty("supportLifecycle", out var lifecycleElement))
                throw new InvalidDataException("Regelpakken mangler buildCatalog eller supportLifecycle.");

            // communityRules er valgfrit (pakker uden community-regler læses som tom).
            IReadOnlyList<OblaLin.Core.CustomRules.CustomRuleDefinition> rules = Array.Empty<OblaLin.Core.CustomRules.CustomRuleDefinition>();
            if (root.TryGetProperty("communityRules", out var rulesElement))
            {
                var loaded = OblaLin.Core.CustomRules.CustomRuleLoader.Parse(rulesElement.GetRawText(), "regelpakken", "community");
                if (loaded.Errors.Count > 0)
                    throw new InvalidDataException(
                        $"Regelpakkens community-regler er ugyldige: {string.Join(" ", loaded.Errors)}");
                rules = loaded.Rules;
            }

            // FromJson already throws InvalidDataException, which is not in the filter and passes
            // through with its own message.
            return new RulePack(
                version,
                source,
                BuildCatalog.FromJson(buildsElement),
                SupportLifecycleCatalog.FromJson(lifecycleElement),
                rules);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            throw new InvalidDataException("Regelpakken er ikke gyldig JSON: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Sammenstiller en regelpakke af build-katalog, support-levetid og community-regler, og validerer
    /// resultatet som <see cref="Parse"/> ville det. Uddata er indrykket UTF-8, så filerne kan læses
    /// direkte i en editor.
    /// </summary>
    public static byte[] Create(
        Version version,
        ReadOnlySpan<byte> buildCatalogJson,
        ReadOnlySpan<byte> supportLifecycleJson,
        ReadOnlySpan<byte> communityRulesJson = default)
    {
        ArgumentNullException.ThrowIfNull(version);
        // The catalogs are parsed with default options, so comments or trailing commas in them are
        // rejected. Only the community file is parsed leniently.
        using var builds = JsonDocument.Parse(buildCatalogJson.ToArray());
        using var lifecycle = JsonDocument.Parse(supportLifecycleJson.ToArray());
        using var rules = JsonDocument.Parse(
            (communityRulesJson.IsEmpty ? "[]"u8.ToArray() : communityRulesJson.ToArray()),
            new JsonDocumentOptions
            {
                // The curated file may carry // comments; the parser would then reject it.
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            });

        // The parsed elements are written back as plain JSON, so comments in the community file
        // are dropped and the output passes Parse's strict reader.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(
            new
            {
                formatVersion = FormatVersion,
                version = version.ToString(),
                createdAt = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                buildCatalog = builds.RootElement,
                supportLifecycle = lifecycle.RootElement,
                communityRules = rules.RootElement,
            },
            Indented);

        // Round-trip validation: an input that Parse would reject throws InvalidDataException
        // here, and no bytes are returned.
        Parse(bytes, "validering");
        return bytes;
    }

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
}
