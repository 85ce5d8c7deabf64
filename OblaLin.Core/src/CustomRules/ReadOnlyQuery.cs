using System.Text;
using System.Text.RegularExpressions;

namespace OblaLin.Core.CustomRules;

/// <summary>
/// Kontrollerer, at en brugerdefineret forespørgsel kun læser: én sætning, der starter
/// med SELECT eller WITH, uden skrivende eller styrende nøgleord.
/// </summary>
public static partial class ReadOnlyQuery
{
    /// <summary>
    /// Hvorfor forespørgslen ikke må køres; tom, hvis den kun læser. Kommentarer,
    /// tekstlitteraler og navne i [..] eller "..." tælles ikke med.
    /// </summary>
    public static IEnumerable<string> Problems(string query)
    {
        ArgumentNullException.ThrowIfNull(query);
        // Checks run on the stripped code so keywords inside strings, comments or quoted names do
        // not count.
        var (code, openConstruct) = Code(query);

        if (openConstruct is not null)
        {
            yield return $"Forespørgslen har {openConstruct}, der ikke er afsluttet.";
            // With an unterminated construct the rest of the text cannot be classified, so no
            // further checks run.
            yield break;
        }

        if (!StartsWithSelect().IsMatch(code))
        {
            yield return "Forespørgslen skal starte med SELECT eller WITH.";
        }

        foreach (var keyword in ForbiddenKeywords().Matches(code)
            .Select(m => Regex.Replace(m.Value.ToUpperInvariant(), @"\s+", " "))
            .Distinct(StringComparer.Ordinal))
        {
            yield return $"Forespørgslen må ikke indeholde {keyword}: forespørgslen må kun læse (sæt [ ] om et kolonnenavn, der hedder sådan).";
        }

        // A single trailing semicolon, even with trailing spaces, is allowed; any other semicolon
        // means more than one statement.
        if (code.TrimEnd().TrimEnd(';').Contains(';', StringComparison.Ordinal) || !OneStatement(code))
        {
            yield return "Forespørgslen må kun være én sætning (intet semikolon undervejs, og flere SELECT kun med UNION, EXCEPT eller INTERSECT).";
        }
    }

    /// <summary>
    /// Forespørgslen uden kommentarer og tekstlitteraler, og hvad der er ved at blive åbnet,
    /// hvis noget ikke bliver afsluttet. Kommentarer, litteraler og citerede navne erstattes
    /// med mellemrum, så en tekst som 'INTO' ikke giver falske fund.
    /// </summary>
    internal static (string Code, string? OpenConstruct) Code(string query)
    {
        var code = new StringBuilder(query.Length);
        var i = 0;
        while (i < query.Length)
        {
            var c = query[i];
            var pair = i + 1 < query.Length ? query[i + 1] : '\0';

            if (c == '-' && pair == '-')
            {
                var end = query.IndexOf('\n', i);
                // The newline itself is kept, so the next line is still scanned as code.
                i = end < 0 ? query.Length : end;
                code.Append(' ');
            }
            else if (c == '/' && pair == '*')
            {
                var depth = 0;
                do
                {
                    if (i + 1 < query.Length && query[i] == '/' && query[i + 1] == '*')
                    {
                        depth++;
                        i += 2;
                    }
                    else if (i + 1 < query.Length && query[i] == '*' && query[i + 1] == '/')
                    {
                        depth--;
                        i += 2;
                    }
                    else
                    {
                        i++;
                    }
                } while (depth > 0 && i < query.Length);

                if (depth > 0)
                {
                    return (code.ToString(), "en kommentar (/* … */)");
                }

                // A single space stands in for the removed text so the tokens on either side stay
                // apart.
                code.Append(' ');
            }
            else if (c is '\'' or '"' or '[')
            {
                var close = c == '[' ? ']' : c;
                var j = i + 1;
                while (true)
                {
                    j = query.IndexOf(close, j);
                    if (j < 0)
                    {
                        return (code.ToString(), c == '\'' ? "en tekst ('…')" : $"et navn i {c}{close}");
                    }
                    // A doubled closing character such as 'it''s' stays inside the literal, and
                    // scanning continues past it.
                    if (j + 1 < query.Length && query[j + 1] == close)
                    {
                        j += 2; // et fordoblet sluttegn ('', "", ]]) er escapet
                        continue;
                    }
                    break;
                }
                i = j + 1;
                code.Append(' ');
            }
            else
            {
                code.Append(c);
                i++;
            }
        }
        return (code.ToString(), null);
    }

    /// <summary>
    /// Højst én sætning: på øverste niveau må et SELECT kun stå efter UNION, ALL, EXCEPT
    /// eller INTERSECT, som det første i forespørgslen eller, efter WITH, lige efter den
    /// afsluttende parentes.
    /// </summary>
    private static bool OneStatement(string code)
    {
        var depth = 0;
        var saw = false;
        // In a WITH query the first top-level SELECT must follow the closing parenthesis of the
        // CTE list.
        var withCte = StartsWithWith().IsMatch(code);
        string? before = null;
        foreach (Match token in Tokens().Matches(code))
        {
            var text = token.Value;
            if (text == "(")
            {
                depth++;
            }
            else if (text == ")")
            {
                // Depth never goes below zero, so a stray closing parenthesis does not hide later
                // top-level SELECTs.
                depth = Math.Max(0, depth - 1);
            }
            else if (depth == 0 && text.Equals("SELECT", StringComparison.OrdinalIgnoreCase))
            {
                var setOperator = before is not null && (before.Equals("UNION", StringComparison.OrdinalIgnoreCase) ||
                    before.Equals("ALL", StringComparison.OrdinalIgnoreCase) ||
                    before.Equals("EXCEPT", StringComparison.OrdinalIgnoreCase) ||
                    before.Equals("INTERSECT", StringComparison.OrdinalIgnoreCase));
                // Only the first top-level SELECT may stand without a set operator: "SELECT 1
                // SELECT 2" fails, "SELECT 1 UNION ALL SELECT 2" passes.
                var cteEnd = !saw && (withCte ? before == ")" : before is null);
                if (!setOperator && !cteEnd)
                {
                    return false;
                }
                saw = true;
            }
            before = text;
        }
        return true;
    }

    [GeneratedRegex(@"^\s*(SELECT|WITH)\b", RegexOptions.IgnoreCase)]
    private static partial Regex StartsWithSelect();

    [GeneratedRegex(@"^\s*WITH\b", RegexOptions.IgnoreCase)]
    private static partial Regex StartsWithWith();

    [GeneratedRegex(@"[()]|[A-Za-z_@#][A-Za-z0-9_@#$]*|[^\sA-Za-z_@#()]")]
    private static partial Regex Tokens();

    // Nøgleord, der skriver, styrer forløbet eller tager låse, samt systemprocedurer.
    [GeneratedRegex(@"\b(INSERT|UPDATE|DELETE|MERGE|DROP|ALTER|CREATE|TRUNCATE|EXEC|EXECUTE|GRANT|REVOKE|DENY|SHUTDOWN|KILL|BACKUP|RESTORE|DBCC|RECONFIGURE|OPENROWSET|OPENDATASOURCE|OPENQUERY|INTO|WAITFOR|USE|BULK|SETUSER|WRITETEXT|UPDATETEXT|READTEXT|CHECKPOINT|COMMIT|ROLLBACK|SAVE|BEGIN|TRAN|TRANSACTION|DECLARE|SET|PRINT|RAISERROR|THROW|IF|WHILE|GOTO|RETURN|BREAK|CONTINUE|OPEN|CLOSE|DEALLOCATE|REVERT|ADD|ENABLE|DISABLE|RECEIVE|SEND|CONVERSATION|DIALOG|LOAD|DUMP|UPDLOCK|XLOCK|TABLOCK|TABLOCKX|HOLDLOCK|PAGLOCK|SERIALIZABLE|REPEATABLEREAD)\b|\bNEXT\s+VALUE\s+FOR\b|\b(sp|xp)_\w+", RegexOptions.IgnoreCase)]
    private static partial Regex ForbiddenKeywords();
}
