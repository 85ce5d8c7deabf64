namespace OblaLin.Web;

/// <summary>
/// Webstedets egne indstillinger — tidszonen, begge links og hvem der får lov til at se
/// webstedet. Alle har en standard og kan overskrives under <c>OblaLin:Web</c>.
/// </summary>
public sealed class WebOptions
{
    /// <summary>
    /// Configuration section bound to this class.
    /// </summary>
    public const string SectionName = "OblaLin:Web";

    /// <summary>
    /// S-1-5-32-544: den indbyggede gruppe Administratorer.
    /// </summary>
    public const string BuiltinAdministratorsSid = "S-1-5-32-544";

    /// <summary>
    /// Autentificering; standard er <c>Windows</c>.
    /// </summary>
    public string Authentication { get; set; } = "Windows";

    /// <summary>
    /// Gruppenavne der må se webstedet.
    /// </summary>
    public IList<string> AllowedGroups { get; } = [];

    /// <summary>
    /// Administratorgrupper; se <see cref="AdminGroupNames"/>.
    /// </summary>
    public IList<string> AdminGroups { get; } = [];

    /// <summary>Organisationens navn.</summary>
    public string Organization { get; set; } = "SQL Server-miljøet";

    /// <summary>Community-linket.</summary>
    public Uri CommunityUrl { get; set; } = new("https://oblalin.example/");

    /// <summary>Forum-linket.</summary>
    public Uri ForumUrl { get; set; } = new("https://forum.oblalin.example/c/oblalin");

    /// <summary>
    /// Tidszonen datoerne vises i.
    /// </summary>
    public string? TimeZone { get; set; }

    /// <summary>Administratorgrupperne, hvor hver post kan rumme flere navne adskilt af semikolon.</summary>
    public IReadOnlyList<string> AdminGroupNames => [.. AdminGroups.SelectMany(g => (g ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))];

    /// <summary>Om API'et tager følsom evidens med.</summary>
    public bool ApiIncludesSensitiveEvidence { get; set; }
}
