using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace OblaLin.Core.Configuration;

/// <summary>The string the agent connects to, and the limits on what an operator can type into the connection window.</summary>
public static partial class ServerAddress
{
    /// <summary>The longest server name accepted.</summary>
    public const int MaxServerLength = 256;

    /// <summary>The longest database or instance name the window accepts.</summary>
    public const int MaxNameLength = 128;

    /// <summary>The ADO.NET data source for <paramref name="server"/> being reached through <paramref name="port"/>.</summary>
    public static string DataSource(string server, int? port)
    {
        ArgumentNullException.ThrowIfNull(server);
        // No port gives the bare name; port 1433 gives "host,1433".
        return port is not { } p ? server.Trim() : $"{server.Trim()},{p.ToString(CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// <c>null</c> if the address is fine, otherwise the reason in the operator's own terms. Validates the raw input rather  <br/>
    /// than a joined string, so a comma embedded in the server name cannot quietly become a port.  <br/>
    /// </summary>
    public static string? Validate(string server, int? port)
    {
        // Whitespace-only counts as empty.
        if (string.IsNullOrWhiteSpace(server)) return "Angiv serveren, fx sql01 eller sql01\\PROD.";
        var trimmed = server.Trim();
        // Length is checked on the trimmed name; the pattern allows no commas, so a port cannot
        // hide in the name.
        if (trimmed.Length > MaxServerLength || !ServerPattern().IsMatch(trimmed))
            return "Servernavnet må kun indeholde bogstaver, tal, punktum, bindestreg, understregning og én omvendt skråstreg før instansnavnet (fx sql01.firma.local\\PROD).";
        // A null port is fine; only a given port is range-checked.
        if (port is { } p && (p < 1 || p > 65535))
            return "Porten skal være mellem 1 og 65535.";
        return null;
    }

    /// <summary>
    /// <c>null</c> if <paramref name="name"/> is usable as a database or instance name, otherwise the reason — the  <br/>
    /// same shape as <see cref="Validate"/>.  <br/>
    /// </summary>
    public static string? ValidateName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "Angiv et navn.";
        // Length counts the trimmed name, but control characters are checked on the untrimmed one.
        if (name.Trim().Length > MaxNameLength) return $"Navnet må højst være {MaxNameLength} tegn.";
        if (name.Any(char.IsControl)) return "Navnet må ikke indeholde kontroltegn.";
        return null;
    }

    /// <summary>
    /// Optional tcp: prefix, a host, and at most one backslash plus instance name.
    /// </summary>
    [GeneratedRegex(@"^(tcp:)?[A-Za-z0-9._\-]+(\\[A-Za-z0-9_$#\-]+)?$")]
    private static partial Regex ServerPattern();
}
