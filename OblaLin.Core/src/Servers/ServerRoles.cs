/*
 * Keeps the four server roles as fixed strings, checks a text against them by exact match, and
 * maps each role to a Danish display label.
 */
namespace OblaLin.Core.Servers;

/// <summary>En serverrolle er et stabilt tekstnavn, ikke en enum.</summary>
public static class ServerRoles
{
    public const string Sql = "Sql";
    public const string Application = "Application";
    public const string File = "File";
    public const string Other = "Other";

    /// <summary>Alle kendte roller.</summary>
    public static readonly IReadOnlyList<string> All = [Sql, Application, File, Other];

    /// <summary>
    /// The ordinal comparison is case-sensitive, so "sql" is not known, and null gives false.
    /// </summary>
    public static bool IsKnown(string? role) => role is not null && All.Contains(role, StringComparer.Ordinal);

    /// <summary>
    /// Other and any unknown text both fall through to "Anden server".
    /// </summary>
    public static string Display(string role) => role switch
    {
        Sql => "SQL Server",
        Application => "Applikationsserver (AOS)",
        File => "Filserver",
        _ => "Anden server",
    };
}
