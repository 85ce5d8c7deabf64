// Stand-in for SQL Server: value comparison as under SQL_Latin1_General_CP1_CI_AS (case-insensitive, accent-sensitive,
// trailing spaces ignored), SQL Server's uniqueidentifier order, and LIKE.
using System.Globalization;

namespace SqlServerStandIn.Engine;

internal static class Collation
{
    private const CompareOptions Options = CompareOptions.IgnoreCase | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth;
    private static readonly CompareInfo Info = CultureInfo.InvariantCulture.CompareInfo;

    public static int CompareStrings(string a, string b) => Info.Compare(a.TrimEnd(' '), b.TrimEnd(' '), Options);

    public static int HashString(string s) => Info.GetHashCode(s.TrimEnd(' '), Options);

    /// <summary>Compares two non-null values after converting the lower-precedence one, as a comparison operator does.</summary>
    public static int Compare(object a, object b)
    {
        if (a is string sa && b is string sb) return CompareStrings(sa, sb);
        if (IsNumber(a) && IsNumber(b))
        {
            if (a is double or float || b is double or float) return SqlTypes.ToDouble(a).CompareTo(SqlTypes.ToDouble(b));
            if (a is decimal || b is decimal) return ToDecimal(a).CompareTo(ToDecimal(b));
            return ToLong(a).CompareTo(ToLong(b));
        }
        if (a.GetType() != b.GetType())
        {
            var ta = SqlTypes.OfValue(a);
            var tb = SqlTypes.OfValue(b);
            if (SqlTypes.Precedence(ta.Kind) >= SqlTypes.Precedence(tb.Kind)) b = SqlTypes.ConvertImplicit(b, ta)!;
            else a = SqlTypes.ConvertImplicit(a, tb)!;
            if (a is string s1 && b is string s2) return CompareStrings(s1, s2);
            if (IsNumber(a) && IsNumber(b)) return Compare(a, b);
        }
        return a switch
        {
            Guid g => CompareGuids(g, (Guid)b),
            byte[] x => CompareBytes(x, (byte[])b),
            DateTimeOffset o => o.UtcDateTime.CompareTo(((DateTimeOffset)b).UtcDateTime),
            IComparable c => c.CompareTo(b),
            _ => 0,
        };
    }

    public static bool IsNumber(object v) => v is bool or byte or short or int or long or decimal or double or float;

    private static long ToLong(object v) => v switch
    {
        bool b => b ? 1 : 0,
        _ => Convert.ToInt64(v, CultureInfo.InvariantCulture),
    };

    private static decimal ToDecimal(object v) => v switch
    {
        bool b => b ? 1 : 0,
        _ => Convert.ToDecimal(v, CultureInfo.InvariantCulture),
    };

    /// <summary>SQL Server orders uniqueidentifier by bytes 10-15, then 8-9, 6-7, 4-5 and 0-3 of its storage form.</summary>
    public static int CompareGuids(Guid a, Guid b)
    {
        Span<byte> x = stackalloc byte[16];
        Span<byte> y = stackalloc byte[16];
        a.TryWriteBytes(x);
        b.TryWriteBytes(y);
        ReadOnlySpan<int> order = [10, 11, 12, 13, 14, 15, 8, 9, 6, 7, 4, 5, 0, 1, 2, 3];
        foreach (var i in order)
        {
            var c = x[i].CompareTo(y[i]);
            if (c != 0) return c;
        }
        return 0;
    }

    private static int CompareBytes(byte[] a, byte[] b)
    {
        var n = Math.Min(a.Length, b.Length);
        for (var i = 0; i < n; i++)
        {
            var c = a[i].CompareTo(b[i]);
            if (c != 0) return c;
        }
        return a.Length.CompareTo(b.Length);
    }

    /// <summary>Equality for keys, DISTINCT and GROUP BY: NULLs are equal to each other here.</summary>
    public static bool KeyEquals(object? a, object? b) => a is null ? b is null : b is not null && Compare(a, b) == 0;

    public static int KeyHash(object? v) => v switch
    {
        null => 0,
        string s => HashString(s),
        bool or byte or short or int or long or decimal or double or float => SqlTypes.ToDouble(v).GetHashCode(),
        byte[] b => b.Length,
        DateTimeOffset o => o.UtcDateTime.GetHashCode(),
        _ => v.GetHashCode(),
    };

    /// <summary>Compares rows of values column by column, for composite keys.</summary>
    public sealed class RowComparer : IEqualityComparer<object?[]>
    {
        public static readonly RowComparer Instance = new();

        public bool Equals(object?[]? x, object?[]? y)
        {
            if (x is null || y is null) return x == y;
            for (var i = 0; i < x.Length; i++)
                if (!KeyEquals(x[i], y[i])) return false;
            return true;
        }

        public int GetHashCode(object?[] row)
        {
            var h = new HashCode();
            foreach (var v in row) h.Add(KeyHash(v));
            return h.ToHashCode();
        }
    }

    /// <summary>T-SQL LIKE: % any run, _ one character, [set], [^set], an optional escape character; case-insensitive.</summary>
    public static bool Like(string text, string pattern, char? escape)
    {
        text = text.TrimEnd(' ');
        pattern = pattern.EndsWith(' ') && !pattern.TrimEnd(' ').EndsWith('%') ? pattern.TrimEnd(' ') : pattern;
        return Match(text, 0, pattern, 0, escape);
    }

    private static bool Match(string t, int ti, string p, int pi, char? escape)
    {
        while (pi < p.Length)
        {
            var c = p[pi];
            if (escape is { } e && c == e && pi + 1 < p.Length)
            {
                if (ti >= t.Length || !SameChar(t[ti], p[pi + 1])) return false;
                ti++;
                pi += 2;
                continue;
            }
            if (c == '%')
            {
                while (pi < p.Length && p[pi] == '%') pi++;
                if (pi == p.Length) return true;
                for (var k = ti; k <= t.Length; k++)
                    if (Match(t, k, p, pi, escape)) return true;
                return false;
            }
            if (ti >= t.Length) return false;
            if (c == '_')
            {
                ti++;
                pi++;
                continue;
            }
            if (c == '[')
            {
                var close = p.IndexOf(']', pi + 1);
                if (close > pi)
                {
                    var set = p.Substring(pi + 1, close - pi - 1);
                    if (!InSet(t[ti], set)) return false;
                    ti++;
                    pi = close + 1;
                    continue;
                }
            }
            if (!SameChar(t[ti], c)) return false;
            ti++;
            pi++;
        }
        return ti == t.Length;
    }

    private static bool InSet(char ch, string set)
    {
        var negate = set.StartsWith('^');
        if (negate) set = set[1..];
        var found = false;
        for (var i = 0; i < set.Length; i++)
        {
            if (i + 2 < set.Length && set[i + 1] == '-')
            {
                var u = char.ToUpperInvariant(ch);
                // A range such as [a-f] is tested here by upper-cased code points. SQL Server
                // orders ranges by the collation's sort order, so accented letters can fall in or
                // out of a range differently.
                if (u >= char.ToUpperInvariant(set[i]) && u <= char.ToUpperInvariant(set[i + 2])) found = true;
                i += 2;
            }
            else if (SameChar(ch, set[i])) found = true;
        }
        return found != negate;
    }

    private static bool SameChar(char a, char b) => a == b || char.ToUpperInvariant(a) == char.ToUpperInvariant(b);
}
