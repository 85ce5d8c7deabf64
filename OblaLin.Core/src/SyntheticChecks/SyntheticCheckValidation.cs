/*
 * Checks a synthetic check's name, kind, timing and kind-specific settings before it is stored.
 * Validate runs the shared checks in a fixed order and returns the first problem as a Danish
 * message, or null when everything passes. The kind switch then hands off to per-kind helpers
 * chained with ??, so the first non-null error wins and later checks are skipped. Host, data
 * source and query rules come from ServerHost, ServerAddress and CustomRuleDefinition.
 */
using OblaLin.Core.Configuration;
using OblaLin.Core.CustomRules;
using OblaLin.Core.Servers;
using System.Net;

namespace OblaLin.Core.SyntheticChecks;

public static class SyntheticCheckValidation
{
    public const string RedactedValue = "[udeladt]";
    public const int MaxUrlLength = 2000;

    /// <summary>
    /// A null result means valid. Any string is the single message to show, because each step
    /// returns as soon as it finds a problem.
    /// </summary>
    public static string? Validate(string name, string kind, SyntheticCheckSettings settings,
        int intervalSeconds, int timeoutSeconds, bool hasServer)
    {
        ArgumentNullException.ThrowIfNull(settings);

        if (ServerAddress.ValidateName(name) is { } nameError)
            return nameError;
        if (!SyntheticCheckKind.IsKnown(kind))
            return "Typen skal være " + string.Join(", ", SyntheticCheckKind.All) + ".";
        if (intervalSeconds is < SyntheticCheckLimits.MinIntervalSeconds or > SyntheticCheckLimits.MaxIntervalSeconds)
            return "Intervallet skal være mellem 1 minut og 24 timer.";
        if (timeoutSeconds is < 1 or > SyntheticCheckLimits.MaxTimeoutSeconds)
            return "Timeout skal være mellem 1 og 120 sekunder.";
        // Timeout must be strictly shorter than the interval. An interval of 60 s with a timeout
        // of 60 s is rejected.
        if (timeoutSeconds >= intervalSeconds)
            return "Timeout skal være kortere end intervallet.";
        // Null means no slow threshold and passes. Otherwise the value must be 1 to 600000, so 0
        // or -5 is rejected.
        if (settings.WarnMilliseconds is not null and not (> 0 and <= 600_000))
            return "Grænsen for langsomt svar skal være mellem 1 og 600.000 ms.";
        // An empty service name counts as none. A non-empty one needs a chosen server before its
        // name is checked.
        if (settings.ServiceName is { Length: > 0 } service)
        {
            if (!hasServer)
                return "Vælg den Windows-server, tjenesten kører på.";
            if (ServerHost.ValidateServiceNames([service]) is { } serviceError)
                return serviceError;
        }

        return kind switch
        {
            "Tcp" => ServerHost.Validate(settings.Host) ?? ValidatePort(settings.Port, required: true),
            "AxLogon" => ServerHost.Validate(settings.Host) ?? ValidatePort(settings.Port, required: false)
                                          ?? ValidateAx(settings),
            "Http" => ValidateHttp(settings),
            "Sql" => ValidateSql(settings),
            "Dns" => ServerHost.Validate(settings.Host) ?? ValidateAddresses(settings.ExpectedAddresses),
            _ => null,
        };
    }

    /// <summary>
    /// A missing port is an error only when required. For AxLogon it may be left out, because
    /// Target then falls back to DefaultAosPort.
    /// </summary>
    private static string? ValidatePort(int? port, bool required) =>
        port is null
            ? required ? "Angiv porten." : null
            : port is < 1 or > 65535 ? "Porten skal være mellem 1 og 65535." : null;

    /// <summary>
    /// A null Company, ObjectServer or Configuration passes. "DAT" and "US_01" are accepted, while
    /// "DAT-1" fails on the hyphen.
    /// </summary>
    private static string? ValidateAx(SyntheticCheckSettings settings)
    {
        // DataAreaId is at most ten letters, digits or underscores.
        if (settings.Company is { } company
            && (company.Length > 10 || company.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '_')))
            return "Firmaet skal være AX' firma-id (DataAreaId), fx DAT.";
        if (settings.ObjectServer is { Length: > 256 } || settings.ObjectServer?.Any(char.IsControl) == true)
            return "Object server er ugyldig (fx 01@aos01:2712).";
        return settings.Configuration is { Length: > 128 } || settings.Configuration?.Any(char.IsControl) == true
            ? "Konfigurationens navn er ugyldigt."
            : null;
    }

    private static string? ValidateHttp(SyntheticCheckSettings settings)
    {
        if (settings.Url is not { IsAbsoluteUri: true } url
            || !(url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps))
            return "Angiv en adresse, der starter med http:// eller https://.";
        // Both the escaped AbsoluteUri and the text as typed are measured. Escaping can make one
        // longer than the other.
        if (MaxUrlLength < url.AbsoluteUri.Length
            || MaxUrlLength < url.OriginalString.Length)
            return $"Adressen må højst være {MaxUrlLength} tegn.";

        // A URL copied from the API can carry the "[udeladt]" placeholder where
        // a credential was; saved as-is, the check would probe the literal string.
        if (Uri.UnescapeDataString(url.Query).Contains(RedactedValue, StringComparison.Ordinal))
            return $"Adressen indeholder {RedactedValue} fra API'et. Angiv hele adressen igen.";
        if (string.IsNullOrEmpty(url.UserInfo) is false)
            return "Adressen må ikke indeholde brugernavn eller adgangskode.";
        // Every code must be 100 to 599, with at most 20 entries. An empty list passes.
        return settings.ExpectedStatus.Any(s => s is < 100 or > 599) || 20 < settings.ExpectedStatus.Count
            ? "Forventede statuskoder skal være mellem 100 og 599."
            : settings.ExpectedText is { Length: > 500 }
            ? "Den forventede tekst må højst være 500 tegn."
            : null;
    }

    private static string? ValidateSql(SyntheticCheckSettings settings)
    {
        if (ServerAddress.Validate(settings.Server, settings.Port) is { } addressError)
            return addressError;
        if (settings.Authentication is not ("Windows" or "SqlLogin"))
            return "Godkendelse skal være Windows (agentens tjenestekonto) eller SqlLogin.";
        // The login is required and length-checked only for SqlLogin. Under Windows
        // authentication, UserName is not checked here.
        if (settings.Authentication is "SqlLogin"
            && (string.IsNullOrWhiteSpace(settings.UserName) || settings.UserName?.Length is > 128))
            return "Angiv SQL-login'et (højst 128 tegn).";
        // This comparison runs under either authentication mode.
        if (settings.UserName == RedactedValue)
            // Same trap ValidateHttp guards against: saved, it would probe
            // the server as a login named "[udeladt]".
            return $"Login'et er {RedactedValue} fra API'et. Angiv det rigtige login igen.";
        // The comparison is exact, so "mandatory" in lower case is rejected.
        if (settings.Encryption is not ("Mandatory" or "Optional"))
            return "Kryptering skal være Mandatory eller Optional.";
        if (settings.Database is { } database && (database.Length > ServerAddress.MaxNameLength || database.Any(char.IsControl)))
            return "Databasenavnet er ugyldigt.";
        // A null or empty query skips these checks. A longer query fails on length before
        // QueryProblems runs; otherwise its first reported problem is returned.
        if (settings.Query is { Length: > 0 } query)
        {
            if (4000 < query.Length)
                return "Forespørgslen må højst være 4000 tegn.";
            return CustomRuleDefinition.QueryProblems(query).FirstOrDefault();
        }

        return null;
    }

    private static string? ValidateAddresses(IReadOnlyList<string> addresses)
    {
        // An empty list passes. Each entry must parse as an IP address, and the first one that
        // does not is quoted in the message.
        if (20 < addresses.Count)
            return "Højst 20 forventede adresser.";
        return addresses.FirstOrDefault(a => !IPAddress.TryParse(a, out _)) is { } bad
            ? $"\"{bad}\" er ikke en IP-adresse."
            : null;
    }
}
