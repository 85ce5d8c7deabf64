namespace OblaLin.Contracts;

/// <summary>
/// Samlet hub-indsigt: den institutionsbredde historik pr. regel×opgradering som Hubben udtrækker
/// fra de klienters rapporter eller kørsler, der når den — versionsmodellens empiri.
///
/// <para><b>Fortrolighed.</b> <see cref="Customers" /> er <i>antal klienter</i>, ikke klientnavne
/// eller instanser. Minimumstærsklen <see cref="MinCustomers" /> skjuler tal for meget smalle
/// målgrupper.</para>
/// </summary>
public sealed record HubInsights(
    DateTimeOffset GeneratedAt,
    int MinCustomers,
    IReadOnlyList<UpgradeInsight> Upgrades);

/// <summary>
/// Historik for én regel×opgradering. <see cref="ToBuild" />/<see cref="ToLevel" /> angiver
/// opgraderingens mål.
/// </summary>
public sealed record UpgradeInsight(
    string RuleId,
    int Major,
    string ToBuild,
    string ToLevel,
    int Customers,
    int Resolved,
    int Persisted)
{
    /// <summary>Andelen af klienterne med en besvarelse, der løste fundet; 0 når ingen har svaret.</summary>
    public double ResolvedShare => Resolved + Persisted == 0
        ? 0
        : (double)Resolved / (Resolved + Persisted);
}

/// <summary>
/// Kildeagnostisk matcher fra et fund til versionsmodellens historik, så <i>hvornår</i> advarslen
/// vises styres ét sted.
/// </summary>
public static class HubInsightMatcher
{
    /// <summary>
    /// Opgraderingerne, der gør <paramref name="productVersion" /> utilstrækkelig for en regel:
    /// samme regel, <i>samme</i> hovedversion og et senere mål — sorteret efter flest klienter og
    /// derefter laveste byggenummer. Tom liste, når der intet er at sige.
    /// </summary>
    public static IReadOnlyList<UpgradeInsight> For(HubInsights? insights, string ruleId, string? productVersion)
    {
        // A missing or unparseable product version yields an empty list rather than an error, so
        // callers simply show no warning.
        if (insights is null || productVersion is null || !Version.TryParse(productVersion, out var current))
        {
            return Array.Empty<UpgradeInsight>();
        }

        // Only upgrades within the same major version whose target parses and is strictly newer
        // count; an unparseable ToBuild is skipped here, so the later Version.Parse in ThenBy only
        // ever sees strings that already parsed. Example: current 15.0.4100 keeps a target of
        // 15.0.4200 but drops 16.0.1000 and 15.0.4100 itself.
        return insights.Upgrades
            .Where(i => i.RuleId == ruleId
                && i.Major == current.Major
                && Version.TryParse(i.ToBuild, out var to)
                && to > current)
            .OrderByDescending(i => i.Customers)
            .ThenBy(i => Version.Parse(i.ToBuild))
            .ToList();
    }
}

/// <summary>
/// Klientens indberetning — <b>eksplicit og af brugeren</b>.
/// </summary>
/// <param name="ClientRequestId">Idempotens: en klient-tildelt nøgle for indberetningen.</param>
/// <param name="Description">Valgfri beskrivelse.</param>
/// <param name="InstanceName">SQL Server-instans, hvis den er kendt i klientens kontekst. Valgfri.</param>
/// <param name="RuleId">Det valgte fund: når det udelades, gælder sagen rapporten som helhed.</param>
/// <param name="Subject">Specifik genstand i fundet, når klienten ved det: kolonne, job, index,
/// objekt eller databasekatalog.</param>
public sealed record SupportCaseRequest(
    Guid ClientRequestId,
    string Title,
    string? Description,
    string ContactName,
    string ContactEmail,
    string? ContactPhone,
    string RequestedBy,
    string? InstanceName = null,
    string? RuleId = null,
    string? Subject = null)
{
    /// <summary>
    /// The limits are in characters (string.Length), not bytes.
    /// </summary>
    public const int MaxTitle = 200;
    public const int MaxDescription = 8000;
    public const int MaxContactName = 200;
    public const int MaxContactEmail = 320;
    public const int MaxContactPhone = 50;
    public const int MaxRequestedBy = 256;
    public const int MaxInstanceName = 128;
    public const int MaxRuleId = 50;
    public const int MaxSubject = 400;

    /// <summary>Null når gyldig; ellers en brugervenlig årsag.</summary>
    public string? Validate()
    {
        // An empty Guid cannot serve as the idempotency key, so it is rejected before any field
        // check.
        if (ClientRequestId == Guid.Empty)
        {
            return "ClientRequestId mangler.";
        }

        // Checks run in a fixed order and the first failure is returned, so a caller sees only one
        // reason at a time.
        if (string.IsNullOrWhiteSpace(Title) || Title.Length > MaxTitle)
        {
            return $"Titel skal udfyldes (højst {MaxTitle} tegn).";
        }

        if (string.IsNullOrWhiteSpace(ContactName) || ContactName.Length > MaxContactName)
        {
            return $"Kontaktperson skal udfyldes (højst {MaxContactName} tegn).";
        }

        // The email check is deliberately minimal: it is non-blank, within 320 characters and
        // contains an '@'; no further format check is made.
        if (string.IsNullOrWhiteSpace(ContactEmail) || ContactEmail.Length > MaxContactEmail
            || !ContactEmail.Contains('@', StringComparison.Ordinal))
        {
            return "E-mail skal være en gyldig adresse.";
        }

        // The optional fields compare a nullable length, so a null value gives false and passes;
        // only a present value that is too long is rejected.
        if (Description?.Length > MaxDescription)
        {
            return $"Beskrivelsen må højst være {MaxDescription} tegn.";
        }

        if (ContactPhone?.Length > MaxContactPhone)
        {
            return $"Telefonnummeret må højst være {MaxContactPhone} tegn.";
        }

        // RequestedBy is declared non-nullable, but the check still tolerates null, so an absent
        // user name is not rejected here.
        if (RequestedBy?.Length > MaxRequestedBy)
        {
            return "Brugernavnet er for langt.";
        }

        if (InstanceName?.Length > MaxInstanceName || RuleId?.Length > MaxRuleId || Subject?.Length > MaxSubject)
        {
            return "Fundets oplysninger er for lange.";
        }

        return null;
    }
}

/// <summary>
/// En supportsag som klienten kender: reference og titel. <see cref="Source" /> skelner de sager,
/// der er sendt fra produktet, fra dem teamet selv har oprettet. Feltet er en lille streng og ikke
/// et enum, fordi nye kilder tilføjes additivt.
/// </summary>
public sealed record SupportCaseDto(
    string Reference,
    string? Title,
    bool IsOpen,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ClosedAt,
    string Source,
    Guid? ClientRequestId,
    string? ClosedBy = null,
    string? ClosedComment = null);
