using System.Text.RegularExpressions;

namespace OblaLin.Core.Servers;

/// <summary>
/// Det script kunden kører som administrator på serveren, så agentens konto får de
/// rettigheder, den skal bruge.
/// </summary>
public static partial class ServerGrantScript
{
    /// <summary>
    /// Scriptet med agentens konto udfyldt som <c>-Account</c>. Kan kontoen ikke sættes
    /// sikkert ind, returneres scriptet uændret.
    /// </summary>
    public static string For(string account)
    {
        // The account is always required, even though an account that fails IsSafeAccount only
        // gives the template back unchanged.
        ArgumentException.ThrowIfNullOrWhiteSpace(account);

        var template = Template();
        if (!IsSafeAccount(account))
        {
            return template;
        }

        // Turns the account into a single-quoted literal with each ' doubled. For example, O'Neil
        // becomes 'O''Neil'.
        var literal = "'" + account.Trim().Replace("'", "''", StringComparison.Ordinal) + "'";
        // Throws rather than returning the template silently unfilled when the account line is
        // missing.
        if (!AccountPlaceholder().IsMatch(template))
        {
            throw new InvalidOperationException(
                "grant-windows-server.ps1 har ikke linjen med -Account, der skal udfyldes.");
        }

        // Only the first match is replaced, and the rest of that line is overwritten.
        return AccountPlaceholder().Replace(template, _ => "[string] $Account = " + literal + ",   # <== agentens konto", 1);
    }

    /// <summary>
    /// Om kontoen kan sættes ind i scriptet: ikke tom, højst 256 tegn og uden kontroltegn
    /// eller typografiske enkelte anførselstegn.
    /// </summary>
    public static bool IsSafeAccount(string account)
    {
        if (string.IsNullOrWhiteSpace(account) || account.Length > 256)
        {
            return false;
        }

        // Curly single quotes are rejected along with control characters.
        return !account.Any(c => char.IsControl(c) || c is '‘' or '’' or '‚' or '‛');
    }

    private const string ResourceName = "OblaLin.Core.grant-windows-server.ps1";

    /// <summary>Scriptet, som det ligger indlejret i programmet.</summary>
    public static string Template()
    {
        using var stream = typeof(ServerGrantScript).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("grant-windows-server.ps1 mangler i programmet.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Matches the whole -Account line up to the end of the line, including any trailing comment.
    /// </summary>
    [GeneratedRegex(@"\[string\] \$Account = '[^']*',[^\r\n]*")]
    private static partial Regex AccountPlaceholder();

    /// <summary>
    /// Den konto, der skal stå i scriptet. En virtuel eller indbygget konto (<c>NT SERVICE\…</c>,
    /// <c>NT AUTHORITY\…</c>) findes kun på maskinen selv, så er serveren ikke den lokale,
    /// bruges maskinkontoen <c>DOMÆNE\MASKINE$</c> i stedet.
    /// </summary>
    public static string AccountFor(string serviceAccount, string host, string machineName, string domain)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceAccount);
        ArgumentNullException.ThrowIfNull(host);
        ArgumentException.ThrowIfNullOrWhiteSpace(machineName);

        var account = serviceAccount.Trim();
        // LocalSystem is renamed so that it falls under the NT AUTHORITY check below.
        if (account.Equals("LocalSystem", StringComparison.OrdinalIgnoreCase))
        {
            account = @"NT AUTHORITY\SYSTEM";
        }

        var virtualOrBuiltin = account.StartsWith(@"NT SERVICE\", StringComparison.OrdinalIgnoreCase)
            || account.StartsWith(@"NT AUTHORITY\", StringComparison.OrdinalIgnoreCase);

        // With no domain, the machine name stands in as the domain, for example SRV01\SRV01$.
        return virtualOrBuiltin && !ServerHost.IsLocal(host, machineName)
            ? (string.IsNullOrWhiteSpace(domain) ? machineName : domain) + "\\" + machineName + "$"
            : account;
    }
}
