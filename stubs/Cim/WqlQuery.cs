// Stand-in for Microsoft.Management.Infrastructure: the WQL it evaluates, SELECT columns FROM class [WHERE property op literal [AND ...]].
using System.Globalization;
using System.Text.RegularExpressions;

namespace Microsoft.Management.Infrastructure;

/// <summary>A parsed query; Columns is null for <c>SELECT *</c>.</summary>
internal sealed partial record WqlQuery(IReadOnlyList<string>? Columns, string Class, IReadOnlyList<WqlCondition> Conditions)
{
    public static WqlQuery Parse(string text)
    {
        List<string> tokens = [];
        int at = 0;
        while (at < text.Length)
        {
            Match match = Token().Match(text, at);
            if (!match.Success || match.Index != at || match.Length == 0)
            {
                throw Invalid(text);
            }

            if (match.Groups[1].Length > 0)
            {
                tokens.Add(match.Groups[1].Value);
            }

            at += match.Length;
        }

        int next = 0;
        string Take() => next < tokens.Count ? tokens[next++] : throw Invalid(text);
        bool Word(string word)
        {
            if (next < tokens.Count && tokens[next].Equals(word, StringComparison.OrdinalIgnoreCase))
            {
                next++;
                return true;
            }

            return false;
        }

        if (!Word("SELECT"))
        {
            throw Invalid(text);
        }

        List<string>? columns = null;
        if (!Word("*"))
        {
            columns = [Take()];
            while (Word(","))
            {
                columns.Add(Take());
            }
        }

        if (!Word("FROM"))
        {
            throw Invalid(text);
        }

        string className = Take();
        List<WqlCondition> conditions = [];
        if (Word("WHERE"))
        {
            do
            {
                // Conditions are read only as property, operator and literal joined by AND. OR,
                // NOT, parentheses, LIKE, ISA or IS NULL make the query invalid in this stub,
                // unlike WMI, whose WQL accepts them.
                conditions.Add(new WqlCondition(Take(), Take(), Literal(Take(), text)));
            }
            while (Word("AND"));
        }

        return next == tokens.Count && conditions.All(c => c.Operator is "=" or "<>" or "!=" or "<" or ">" or "<=" or ">=")
            ? new WqlQuery(columns, className, conditions)
            : throw Invalid(text);
    }

    /// <summary>
    /// Only single-quoted strings are string literals here. WMI also accepts double-quoted ones,
    /// which this stub rejects as an invalid query.
    /// </summary>
    private static object Literal(string token, string text) => token switch
    {
        ['\'', .., '\''] => Regex.Replace(token[1..^1], @"\\(.)", "$1"),
        _ when token.Equals("TRUE", StringComparison.OrdinalIgnoreCase) => true,
        _ when token.Equals("FALSE", StringComparison.OrdinalIgnoreCase) => false,
        _ when decimal.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal number) => number,
        _ => throw Invalid(text),
    };

    private static CimException Invalid(string text) => new(NativeErrorCode.InvalidQuery, 0x80041017, "Invalid query: " + text);

    /// <summary>Whitespace, then a quoted string (backslash escapes), an operator, a comma, a star or a word.</summary>
    [GeneratedRegex(@"\s*('(?:\\.|[^'\\])*'|<>|!=|<=|>=|[=<>,*]|[A-Za-z0-9_.+-]+)?\s*")]
    private static partial Regex Token();
}

internal sealed record WqlCondition(string Property, string Operator, object Literal)
{
    /// <summary>
    /// Strings compare ignoring case, a datetime against a CIM datetime literal, numbers and
    /// booleans by value; a null property meets no condition.
    /// </summary>
    public bool Matches(object? value)
    {
        if (value is null)
        {
            return false;
        }

        int order;
        try
        {
            order = value switch
            {
                DateTime at => at.CompareTo(Literal is string s && HostDescription.ParseDateTime(s) is { } d ? d : throw new FormatException()),
                string text => string.Compare(text, Convert.ToString(Literal, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase),
                bool flag => flag.CompareTo(Convert.ToBoolean(Literal, CultureInfo.InvariantCulture)),
                _ => Convert.ToDecimal(value, CultureInfo.InvariantCulture).CompareTo(Convert.ToDecimal(Literal, CultureInfo.InvariantCulture)),
            };
        }
        catch (Exception exception) when (exception is FormatException or InvalidCastException)
        {
            throw new CimException(NativeErrorCode.TypeMismatch, 0x80041005, $"Type mismatch: {Property} {Operator} {Literal}.");
        }

        return Operator switch
        {
            "=" => order == 0,
            "<>" or "!=" => order != 0,
            "<" => order < 0,
            ">" => order > 0,
            "<=" => order <= 0,
            _ => order >= 0,
        };
    }
}
