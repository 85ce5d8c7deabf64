using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;

namespace OblaLin.Web.Api;

/// <summary>
/// Whether evidence is included in API responses. When it is not, values that may be sensitive are replaced
/// by a placeholder.
/// </summary>
internal sealed partial class Sensitive(bool include)
{
    private readonly bool _include = include;

    public static Sensitive For(IOptions<WebOptions> options) => new(options.Value.ApiIncludesSensitiveEvidence);

    /// <summary>Wether the evidence is included at all.</summary>
    public bool Include => _include;

    /// <summary>A value that may hold definitions, configuration or credentials.</summary>
    public string? Value(string? value) => _include || value is null ? value : "[udeladt]";

    /// <summary>
    /// A value, with <paramref name="sensitive"/> saying whether this particular value is sensitive.
    /// </summary>
    public string? Value(string? value, bool sensitive) => sensitive ? Value(value) : value;

    /// <summary>
    /// A sentence that may name a login in quotes after <c>user</c>, <c>login</c> or <c>bruger</c>.
    /// </summary>
    public string? Text(string? value)
    {
        if (_include || value is null)
        {
            return value;
        }

        // Group 1 keeps the keyword and the whitespace, so "login 'sa'" becomes "login
        // '[udeladt]'".
        return LoginInText().Replace(value, match => match.Groups[1].Value + "'[udeladt]'");
    }

    /// <summary>
    /// Same for a server test's text: the agent's account in <c>agentens konto (…)</c> and the given account go too.
    /// </summary>
    public string? ServerText(string? value, string? account = null)
    {
        if (_include || value is null)
        {
            return value;
        }

        // Quoted logins are masked first, then the account inside "agentens konto (…)" is masked.
        var text = AccountInText().Replace(Text(value)!, "[udeladt]");
        // An account of two characters or fewer is not replaced, so very short names do not mask
        // unrelated parts of the text.
        return account is { Length: > 2 } ? text.Replace(account, "[udeladt]", StringComparison.OrdinalIgnoreCase) : text;
    }

    /// <summary>An HTTP check's address without its query string.</summary>
    public string? Url(Uri? url) =>
        url is null ? null
        : _include || !url.IsAbsoluteUri || url.Query.Length == 0 && url.Fragment.Length == 0 ? url.ToString()
        : url.GetLeftPart(UriPartial.Path) + (url.Query.Length > 0 ? "?[udeladt]" : string.Empty);

    /// <summary>
    /// What a check watches; an HTTP probe's address loses its query.
    /// </summary>
    public string Target(string kind, OblaLin.Core.SyntheticChecks.SyntheticCheckSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Only the "Http" kind loses its query; every other kind returns its target as the
        // settings give it.
        return kind == "Http" ? Url(settings.Url) ?? string.Empty : settings.Target(kind);
    }

    /// <summary>
    /// A connection test result: the account it ran as and whatever an error, hint, note or area detail mentions
    /// about it go, unless sensitive data is included.
    /// </summary>
    public OblaLin.Core.Servers.WindowsServerTestResult ServerTest(OblaLin.Core.Servers.WindowsServerTestResult test)
    {
        ArgumentNullException.ThrowIfNull(test);

        if (_include)
        {
            return test;
        }

        // The original account is kept before masking, because the texts below need the real value
        // to find and mask it.
        var account = test.Account;
        return test with
        {
            Account = Value(account),
            Error = ServerText(test.Error, account),
            Hint = ServerText(test.Hint, account),
            Notes = [.. test.Notes.Select(note => ServerText(note, account))],
            Areas = [.. test.Areas.Select(area => area with { Detail = ServerText(area.Detail, account) })],
        };
    }

    /// <summary>
    /// A check result without a failed check's message and without its sensitive details. A success stays
    /// readable, because that is what the check is for.
    /// </summary>
    public OblaLin.Core.SyntheticChecks.SyntheticCheckResult CheckResult(OblaLin.Core.SyntheticChecks.SyntheticCheckResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        if (_include)
        {
            return result;
        }

        return result with
        {
            Message = result.Success ? result.Message : "[udeladt]",
            Details = [.. result.Details.Select(d => d.Sensitive ? d with { Value = "[udeladt]" } : d)],
        };
    }

    [GeneratedRegex(@"(\b(?:user|login|bruger|login'et)\s+)'[^'\r\n]*'", RegexOptions.IgnoreCase)]
    private static partial Regex LoginInText();

    [GeneratedRegex(@"(?<=\bagentens konto \()[^)\r\n]+(?=\))", RegexOptions.IgnoreCase)]
    private static partial Regex AccountInText();
}
