using System.Text;
using System.Text.RegularExpressions;

namespace OblaLin.Core.Configuration;

/// <summary>
/// The T-SQL script that grants an agent login the least privileges it needs to collect its data.  <br/>
/// </summary>
public static partial class GrantScript
{
    /// <summary>A script with <paramref name="login"/> already filled in.</summary>
    /// <param name="login">Windows login, with or without domain, or a SQL login.</param>
    /// <param name="windowsLogin">Whether <paramref name="login"/> is a Windows login, which is created from the Windows account if it does not exist yet.</param>
    public static string For(string login, bool windowsLogin)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(login);
        // Doubling single quotes keeps the login inside the N'…' literal, so O'Brien becomes
        // N'O''Brien'.
        var quoted = "N'" + login.Trim().Replace("'", "''", StringComparison.Ordinal) + "'";
        // Only the first SET @LoginName line in the template is replaced; the rest of that line
        // goes too.
        var script = LoginPlaceholder().Replace(Template(), _ => $"SET @LoginName = {quoted};", count: 1);

        var preamble = new StringBuilder();
        preamble.Append("/* Kør som sysadmin på instansen. Giver OblaLin-agentens login ").Append(InComment(login.Trim())).Append(" de rettigheder, den skal bruge. */\r\n");
        if (windowsLogin)
        {
            // Bracket-quoted, since CREATE LOGIN takes an identifier, not a string.
            preamble.Append("IF SUSER_ID(").Append(quoted).Append(") IS NULL\r\n    CREATE LOGIN ").Append(Quote(login.Trim())).Append(" FROM WINDOWS;\r\nGO\r\n");
        }
        else
        {
            // Left as a comment so a password is never written into the script.
            preamble.Append("/* SQL-login: opret det først, hvis det mangler, fx\r\n   CREATE LOGIN ").Append(InComment(Quote(login.Trim()))).Append(" WITH PASSWORD = N'…', CHECK_POLICY = ON; */\r\n");
        }
        return preamble.Append(script).ToString();
    }

    /// <summary>The script with the account left as a placeholder.</summary>
    public static string Template()
    {
        // Embedded resource name; renaming the file or namespace makes this throw.
        using var stream = typeof(GrantScript).Assembly.GetManifestResourceStream("OblaLin.Core.grant-least-privilege.sql")
                           ?? throw new InvalidOperationException("grant-least-privilege.sql mangler i programmet.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Breaks comment delimiters so a login name cannot end or nest the surrounding comment.
    /// </summary>
    private static string InComment(string text) => text.Replace("*/", "* /", StringComparison.Ordinal).Replace("/*", "/ *", StringComparison.Ordinal);

    /// <summary>
    /// Quotes a login for T-SQL as a bracketed identifier.  <br/>
    /// </summary>
    private static string Quote(string name) => "[" + name.Replace("]", "]]", StringComparison.Ordinal) + "]";

    /// <summary>
    /// The template must hold a line of this form or no login is set.
    /// </summary>
    [GeneratedRegex(@"SET @LoginName = N'[^']*';[^\r\n]*")]
    private static partial Regex LoginPlaceholder();
}
