using System.Net;
using System.Text.RegularExpressions;

namespace OblaLin.Core.Servers;

/// <summary>
/// Serveren, som OblaLin observerer, identificeres med det navn den kendes under på nettet:
/// <c>aos01.firma.local</c> eller en IP-adresse. En SQL-instans er det derimod ikke – den bor
/// <em>på</em> serveren og hedder efter den: <c>.\SQLEXPRESS</c>, <c>SERVER\TEST</c>, <c>sqlserver,1433</c>.
///
/// At bruge instansnavnet eller en adresse med port som servernavn ville gøre hver instans på samme
/// maskine til sin egen server.
///
/// Rent domæne: ordningen af en værtsstreng, som administratoren har skrevet (<see cref="Normalize"/> og
/// <see cref="ShortName"/>), og <em>validering</em> – der kaster aldrig, men svarer med en dansk tekst pr. fejl,
/// som kan vises som den er.
/// </summary>
public static partial class ServerHost
{
    /// <summary>Det længste tilladte servernavn.</summary>
    public const int MaxLength = 255;

    /// <summary>Kontrollerer et servernavn, som administratoren har skrevet.</summary>
    /// <param name="host">Et egentligt DNS-navn eller en IP-adresse, ikke et instansnavn (<c>SERVER\TEST</c>) og ikke med port (<c>host,1433</c>).</param>
    /// <returns>Den danske tekst, der kan vises med den samme, eller <c>null</c> ved gyldigt.</returns>
    public static string? Validate(string? host)
    {
        if (string.IsNullOrWhiteSpace(host))
            return "Angiv serverens navn, fx aos01 eller fil01.firma.local.";

        var name = host.Trim();
        // The length is checked on the trimmed name, so surrounding whitespace does not count
        // against the limit.
        if (name.Length > MaxLength)
            return $"Servernavnet må højst være {MaxLength} tegn.";

        // En IPv6-adresse passer ikke på navnemønsteret, men er gyldig.
        if (IPAddress.TryParse(name, out _) && name.Contains(':', StringComparison.Ordinal))
            return null;

        return HostPattern().IsMatch(name)
            ? null
            : "Servernavnet må kun indeholde bogstaver, tal, punktum og bindestreg (fx aos01.firma.local) – uden instansnavn og port.";
    }

    /// <summary>Til sammenligning: store og små bogstaver er det samme navn, og et afsluttende punktum betyder det samme.</summary>
    public static string Normalize(string host)
    {
        ArgumentNullException.ThrowIfNull(host);
        // Trimming the trailing dot means "aos01.firma.local." and "AOS01.firma.local" compare as
        // the same name.
        return host.Trim().TrimEnd('.').ToLowerInvariant();
    }

    /// <summary>Det navn serveren vises med på rapporten: for et DNS-navn den første del med store bogstaver, en IP-adresse uændret.</summary>
    public static string ShortName(string host)
    {
        ArgumentNullException.ThrowIfNull(host);
        var trimmed = host.Trim();
        // IP addresses are kept whole, because splitting on the dot would reduce an IPv4 address
        // to its first octet.
        return IPAddress.TryParse(trimmed, out _)
            ? trimmed
            : trimmed.Split('.')[0].ToUpperInvariant();
    }

    /// <summary>
    /// Hvilken Windows-server en SQL-instans sidder på, ud fra instansens forbindelsesnavn, eller en forklaring på hvorfor der er ingen.
    /// </summary>
    /// <param name="dataSource">Forbindelsens <c>Data Source</c> (fx <c>.\SQLEXPRESS,1433</c>, <c>SERVER\TEST</c> eller <c>aos.database.windows.net</c>).</param>
    /// <param name="localMachineName">Navnet på den maskine, OblaLin kører på.</param>
    public static (string? Host, string? Why) FromDataSource(string dataSource, string localMachineName)
    {
        ArgumentNullException.ThrowIfNull(dataSource);
        ArgumentException.ThrowIfNullOrWhiteSpace(localMachineName);

        // Protokolpræfikset (tcp:, np: …) fjernes; værtsnavnet står før et instansnavn (\) eller en port (,).
        var text = ProtocolPrefix().Replace(dataSource.Trim(), string.Empty);
        // Only the part before the first backslash or comma is kept. For example,
        // "tcp:SRV01\\TEST,1433" becomes "SRV01".
        var name = text.Split(['\\', ','])[0].Trim();

        // Each of these spellings is resolved to this machine's own name, so a local instance is
        // recorded under the same server as the machine it runs on.
        if (name.Length == 0
            || name == "."           // SQL Server-notationen for den lokale server
            || name == "(local)"
            || name.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || name == "127.0.0.1"
            || name == "::1")
            return (Normalize(localMachineName), null);

        // This must come before validation, because "(localdb)" would otherwise just be rejected
        // as an invalid host name without the specific reason.
        if (name.StartsWith("(localdb)", StringComparison.OrdinalIgnoreCase))
            return (null, "LocalDB er ikke en server.");

        // Azure names are valid DNS names, so they have to be caught before Validate would accept
        // them.
        if (IsAzure(name))
            return (null, "Azure SQL Database og Managed Instance har ingen Windows-server, OblaLin kan se.");

        // Only a name that passes the host rules becomes a server, and it is stored in normalized
        // form so that it compares equal across sources.
        return Validate(name) is not null
            ? (null, "Servernavnet kan ikke bruges som Windows-server.")
            : (Normalize(name), null);
    }

    /// <summary>Om navnet peger på Microsoft Azure SQL: en central tjeneste, der ikke ligger på et Windows-drev, som indsamlingen kan læse.</summary>
    public static bool IsAzure(string host)
    {
        ArgumentNullException.ThrowIfNull(host);
        var name = host.Trim().TrimEnd('.');
        return name.EndsWith(".database.windows.net", StringComparison.OrdinalIgnoreCase)      // Azure SQL Database og Managed Instance
            || name.EndsWith(".database.azure.com", StringComparison.OrdinalIgnoreCase)         // Azure Database for PostgreSQL og MySQL Flexible Server
            || name.EndsWith(".database.usgovcloudapi.net", StringComparison.OrdinalIgnoreCase) // Azure Government
            || name.EndsWith(".sql.azuresynapse.net", StringComparison.OrdinalIgnoreCase);      // Synapse-arbejdsområde
    }

    /// <summary>Om navnet peger på <see cref="Environment.MachineName">denne maskine</see>.</summary>
    public static bool IsLocal(string host, string machineName)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(machineName);
        var name = host.Trim();
        // Unlike FromDataSource, "(local)" is not treated as local here, and a name counts as
        // local when it is the machine name followed by any domain suffix.
        return name is "." or "127.0.0.1" or "::1"
            || name.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || name.Equals(machineName, StringComparison.OrdinalIgnoreCase)
            || name.StartsWith(machineName + ".", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Splitter en komma-, semikolon- eller linjeskilt liste af navne, fjerner tomme poster og dubletter.</summary>
    public static IReadOnlyList<string> ParseList(string? text)
        => string.IsNullOrWhiteSpace(text)
            ? []
            : text.Split([',', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

    /// <summary>
    /// Kontrollerer en liste af Windows-tjenestenavne: højst 100 i listen, hvert højst 256 tegn og uden <c>\</c>, <c>/</c>,
    /// anføringstegn og kontroltegn.
    /// </summary>
    public static string? ValidateServiceNames(IEnumerable<string> names)
    {
        ArgumentNullException.ThrowIfNull(names);
        var list = names.ToList();
        if (list.Count > 100)
            return "Højst 100 tjenester i en liste.";
        // Only the first invalid name is reported. An empty string cannot occur from ParseList,
        // but if one is passed in it fails the pattern because the pattern requires at least one
        // character.
        var bad = list.FirstOrDefault(n => n.Length > 256 || !ServiceNamePattern().IsMatch(n));
        return bad is null
            ? null
            : "\"" + bad + "\" er ikke et gyldigt tjenestenavn (brug tjenestens navn, fx MSSQLSERVER eller AOS60$01).";
    }

    // Et DNS-navn: en eller flere etiketter af bogstaver, tal og bindestreg, adskilt af punktum.
    [GeneratedRegex(@"^[A-Za-z0-9]([A-Za-z0-9\-]{0,62})(\.[A-Za-z0-9]([A-Za-z0-9\-]{0,62}))*\.?$")]
    private static partial Regex HostPattern();
    // Protokolpræfikset i en SQL Server-forbindelses Data Source, for named pipes med \\ foran værten.
    [GeneratedRegex(@"^(tcp|np|lpc|admin):(\\\\)?", RegexOptions.IgnoreCase)]
    private static partial Regex ProtocolPrefix();
    [GeneratedRegex(@"^[^\\/""\x00-\x1f]+$")]
    private static partial Regex ServiceNamePattern();
}
