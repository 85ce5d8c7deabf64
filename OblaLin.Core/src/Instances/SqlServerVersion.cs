using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace OblaLin.Core.Instances;

/// <summary>
/// A SQL Server version number in the engine's own <c>Major.Minor.Build.Revision</c> scheme, exactly
/// as SERVERPROPERTY('ProductVersion') reports it.
/// </summary>
public readonly record struct SqlServerVersion(int Major, int Minor, int Build, int Revision) : IComparable<SqlServerVersion>
{
    /// <summary>The release family this version belongs to. See <see cref="SqlServerRelease.Unknown"/> for out-of-range versions.</summary>
    public SqlServerRelease Release => Major switch
    {
        8 => SqlServerRelease.SqlServer2000,
        9 => SqlServerRelease.SqlServer2005,
        11 => SqlServerRelease.SqlServer2012,
        12 => SqlServerRelease.SqlServer2014,
        13 => SqlServerRelease.SqlServer2016,
        14 => SqlServerRelease.SqlServer2017,
        15 => SqlServerRelease.SqlServer2019,
        16 => SqlServerRelease.SqlServer2022,
        17 => SqlServerRelease.SqlServer2025,
        // 10.50 shipped as "SQL Server 2008 R2" while sharing 10.0's major version number.
        10 when Minor >= 50 => SqlServerRelease.SqlServer2008R2,
        10 => SqlServerRelease.SqlServer2008,
        _ => SqlServerRelease.Unknown
    };

    /// <summary>Parses a dotted version string such as "16.0.4150.1", tolerating two to four components.</summary>
    /// <exception cref="FormatException">The string isn't a valid dotted version.</exception>
    public static SqlServerVersion Parse(string value)
    {
        // Parse and TryParse accept the same inputs; only the failure reporting differs.
        if (!TryParse(value, out var version))
        {
            throw new FormatException($"'{value}' is not a valid SQL Server version number.");
        }

        return version;
    }

    /// <summary>Parses a dotted version string such as "16.0.4150.1", tolerating two to four components.</summary>
    /// <returns>False when the string isn't a valid dotted version (wrong component count or non-numeric).</returns>
    public static bool TryParse([NotNullWhen(true)] string? value, out SqlServerVersion version)
    {
        version = default;

        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Trim removes outer whitespace only; inner spaces such as "16. 0" still fail because
        // NumberStyles.None rejects them.
        var components = value.Trim().Split('.');
        // One component or more than four is rejected; "16.0" is the shortest accepted form.
        if (components.Length is < 2 or > 4)
        {
            return false;
        }

        Span<int> numbers = stackalloc int[4];
        for (var i = 0; i < components.Length; i++)
        {
            // NumberStyles.None rejects signs, whitespace and separators, so only plain digits
            // pass; values above int.MaxValue fail rather than wrap.
            if (!int.TryParse(components[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
            {
                return false;
            }
        }

        version = new SqlServerVersion(numbers[0], numbers[1], numbers[2], numbers[3]);
        return true;
    }

    public int CompareTo(SqlServerVersion other) =>
        Major != other.Major ? Major.CompareTo(other.Major) :
        Minor != other.Minor ? Minor.CompareTo(other.Minor) :
        Build != other.Build ? Build.CompareTo(other.Build) :
        Revision.CompareTo(other.Revision);

    /// <summary>
    /// The record's generated equality and these operators agree, since CompareTo returns 0 only
    /// when all four components match.
    /// </summary>
    public static bool operator <(SqlServerVersion left, SqlServerVersion right) => left.CompareTo(right) < 0;
    public static bool operator >(SqlServerVersion left, SqlServerVersion right) => left.CompareTo(right) > 0;
    public static bool operator <=(SqlServerVersion left, SqlServerVersion right) => left.CompareTo(right) <= 0;
    public static bool operator >=(SqlServerVersion left, SqlServerVersion right) => left.CompareTo(right) >= 0;

    /// <summary>Renders as the four-part dotted form, e.g. "16.0.4150.1".</summary>
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"{Major}.{Minor}.{Build}.{Revision}");
}
