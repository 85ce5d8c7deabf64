namespace OblaLin.Core.Configuration;

/// <summary>
/// Regel-id'er og emner (subject) for fund om Dynamics AX-databaser.  <br/>
/// </summary>
public static class DynamicsAxFindings
{
    /// <summary>Regel-id'er for de egne Dynamics AX-tjek starter med dette.</summary>
    public const string RulePrefix = "COM-AX-";

    /// <summary>Præfiks for de indbyggede OblaLin-regler om Dynamics AX.</summary>
    public const string BuiltInRulePrefix = "SQLI-AX-";

    /// <summary>
    /// Subjects are recognised by this prefix; changing it orphans existing subjects.
    /// </summary>
    private const string DatabaseSubject = "database: ";
    public const string SubjectSeparator = " · ";

    public static bool IsDynamicsAxRule(string ruleId)
        => ruleId?.StartsWith(RulePrefix, StringComparison.OrdinalIgnoreCase) == true
           || ruleId?.StartsWith(BuiltInRulePrefix, StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>Emnet et fund drejer sig om, så det er forskelligt på forskellige databaser på serveren.</summary>
    public static string Subject(string database, string? detail = null)
    {
        ArgumentNullException.ThrowIfNull(database);
        // Et "·" i databasenavnet fordobles, så navnet kan læses ud af emnet igen.
        var escapedDatabase = database.Replace("·", "··", StringComparison.Ordinal);
        // Example: "a·b" with detail "x" becomes "database: a·· · x".
        return detail is null ? (DatabaseSubject + escapedDatabase) : (DatabaseSubject + escapedDatabase + SubjectSeparator + detail);
    }

    /// <summary>Databasenavnet der står i et subject, så det kan knyttes til en database og filtreres på.</summary>
    public static string? DatabaseOf(string? subject)
    {
        // Prefix match ignores case; the prefix alone, with no name, yields null.
        if (subject is null
            || !subject.StartsWith(DatabaseSubject, StringComparison.OrdinalIgnoreCase)
            || subject.Length <= DatabaseSubject.Length)
            return null;
        var rest = subject[DatabaseSubject.Length..];
        var separator = rest.IndexOf(SubjectSeparator, StringComparison.Ordinal);
        // First separator ends the name; separator at 0 (empty name) keeps the whole rest.
        var escaped = separator > 0 ? rest[..separator] : rest;
        // Fordoblede "·" gøres enkelte igen.
        return escaped.Replace("··", "·", StringComparison.Ordinal);
    }
}
