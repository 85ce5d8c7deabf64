namespace OblaLin.Updates;

/// <summary>
/// Manifestet i opdateringsfeedet. Manifestet er ét for kanalen (stable eller preview)
/// og beskriver regelpakken og programudgivelsen.
/// </summary>
public sealed record UpdateManifest
{
    // Kanalens navn er også mappenavnet i feedet.
    public const string StableChannel = "stable";
    /// <summary>
    /// Channel values double as folder names in the feed and must pass FeedPath.Validate.
    /// </summary>
    public const string PreviewChannel = "preview";

    /// <summary>Nøglen manifestet er underskrevet med.</summary>
    public required string KeyId { get; init; }

    /// <summary>
    /// The channel this manifest was published for.
    /// </summary>
    public required string Channel { get; init; }

    /// <summary>
    /// Publication time of the manifest.
    /// </summary>
    public required DateTimeOffset PublishedAt { get; init; }

    /// <summary>Løbenummer; et feed, der går tilbage til et ældre manifest, ses på et lavere nummer.</summary>
    public long Serial { get; init; }

    /// <summary>Tidspunktet, hvor manifestet udløber.</summary>
    public required DateTimeOffset ExpiresAt { get; init; }

    /// <summary>Nyeste regelpakke for kanalen.</summary>
    public RulePackRef? RulePack { get; init; }

    /// <summary>Nyeste udgivelse i kanalen — null når manifestet kun opdaterer regelpakken.</summary>
    public AppRelease? Release { get; init; }
}

/// <summary>En fil i opdateringsfeedet: stien i feedet, SHA-256 og størrelse.</summary>
public sealed record FileRef(string Path, string Sha256, long Size);

/// <summary>Nyeste regelpakke for kanalen: regelpakkens version + fil.</summary>
public sealed record RulePackRef(string Version, FileRef File);

/// <summary>
/// A program release; Release is null when only the rule pack changes.
/// </summary>
public sealed record AppRelease
{
    /// <summary>Releaseversion.</summary>
    public required string Version { get; init; }

    /// <summary>Udgivelsesdato.</summary>
    public required DateOnly Released { get; init; }

    /// <summary>Manifestet markerer versionen som sikkerhedsopdatering.</summary>
    public bool Security { get; init; }

    /// <summary>
    /// Optional link to release notes; null when none is given.
    /// </summary>
    public string? NotesUrl { get; init; }

    /// <summary>Hvordan udgivelsen leveres, se <see cref="ReleaseDelivery"/>.</summary>
    public string Delivery { get; init; } = ReleaseDelivery.Installer;

    /// <summary>Installere i releasen, én pr. platform.</summary>
    public IReadOnlyList<ReleaseAsset> Assets { get; init; } = [];
}

/// <summary>
/// One installer file for the named platform.
/// </summary>
public sealed record ReleaseAsset(string Platform, FileRef File);

/// <summary>Hvordan en udgivelse leveres.</summary>
public static class ReleaseDelivery
{
    /// <summary>En opdateringspakke, som OblaLin Update kan installere stille.</summary>
    public const string UpdateBundle = "UpdateBundle";

    /// <summary>En installer, som en administrator kører.</summary>
    public const string Installer = "Installer";
}
