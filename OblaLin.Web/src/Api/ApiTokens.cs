using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace OblaLin.Web.Api;

/// <summary>Et navngivent API-nøgletoken med sin scope-afmærkning. Den sidste
/// oplysning afgør hvilke skriveendepunkter tokenet nu udgør en handlingskanal
/// for (REST-API som fælles automationsflade).</summary>
public sealed record ApiToken(string Name, string Hash, IReadOnlyList<string> Scopes)
{
    /// <summary>Tokener der før scopes fik lov til at bruge API'et som der
    /// stod — kun til læsning. Et skrivescope står aldrig på
    /// bare sin hash, kun bag et token med scopes.</summary>
    public const string Read = "read";
    public const string SupportWrite = "support:write";
    public const string ConfigWrite = "config:write";
    public static readonly IReadOnlyList<string> KnownScopes = new[] { Read, SupportWrite, ConfigWrite };

    /// <summary>Læser begge former: en post med kun en hashværdi giver "read";
    /// en post med hash og scopes får sine scopes, og uden scopes kun "read".</summary>
    public static IReadOnlyList<ApiToken> From(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var tokens = new List<ApiToken>();
        foreach (var entry in configuration.GetSection("OblaLin:Web:ApiTokens").GetChildren())
        {
            var value = entry.Value;
            if (!string.IsNullOrEmpty(value))
            {
                // A plain string value is the hash alone, and it only ever grants read.
                tokens.Add(new ApiToken(entry.Key, Normalize(value), [Read]));
                continue;
            }
            var hash = entry["hash"];
            if (!string.IsNullOrEmpty(hash))
            {
                // Null scope values are dropped. An entry whose scopes list is empty or missing
                // falls back to read, so it never gets zero scopes.
                var scopes = entry.GetSection("scopes").GetChildren()
                    .Select(s => s.Value).OfType<string>().ToList();
                tokens.Add(new ApiToken(entry.Key, Normalize(hash), scopes.Count > 0 ? scopes : [Read]));
            }
        }
        // Entries with neither a value nor a hash are skipped silently.
        return tokens;
    }

    /// <summary>
    /// The prefix is optional and case-insensitive. Uppercasing matches the output of Hash, so
    /// "sha256:ab12" becomes "AB12".
    /// </summary>
    private static string Normalize(string hash) =>
        (hash.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase)
            ? hash["sha256:".Length..]
            : hash).ToUpperInvariant();
}

/// <summary>Token-autentifikation for REST-API'et: Authorization: Bearer
/// &lt;token&gt; mod OblaLin:Web:ApiTokens.</summary>
public sealed class ApiTokenHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    public const string SchemeName = "ApiToken";
    public const string ClaimType = "oblalin:api-token";
    /// <summary>En scope per claim: værdien for claimtypen er et og kun et
    /// scope, fuld string-lighed, ingen prefixtolkning og ingen wildcard.</summary>
    public const string ScopeClaimType = "oblalin:scope";

    public ApiTokenHandler(
        IOptionsMonitor<AuthenticationSchemeOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder,
        IConfiguration configuration)
        : base(options, logger, encoder)
    {
        _configuration = configuration;
    }

    private readonly IConfiguration _configuration;

    /// <summary>API og Prometheus-eksport er maskinendepunkter med deres egen
    /// tokenmodel; alt andet på webstedet er interaktivt.</summary>
    public static bool AppliesTo(PathString path) =>
        path.StartsWithSegments("/api", StringComparison.OrdinalIgnoreCase) ||
        path.StartsWithSegments("/metrics", StringComparison.OrdinalIgnoreCase);

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // Other paths get no result, so interactive authentication stays in charge there.
        if (!AppliesTo(Request.Path))
            return Task.FromResult(AuthenticateResult.NoResult());
        var header = Request.Headers.Authorization.ToString();
        const string Bearer = "Bearer ";
        // A missing header or a non-Bearer header yields NoResult rather than Fail, so other
        // schemes can still run.
        if (!header.StartsWith(Bearer, StringComparison.OrdinalIgnoreCase))
            return Task.FromResult(AuthenticateResult.NoResult());

        // Only the hash is compared, so raw tokens never need to be kept.
        var hash = Hash(header[Bearer.Length..].Trim());
        // The token list is rebuilt from configuration on every request.
        foreach (var known in ApiToken.From(_configuration))
        {
            // FixedTimeEquals keeps the comparison time independent of where the bytes differ. The
            // length check covers values that were not 64 hex characters.
            if (known.Hash.Length == hash.Length &&
                CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.ASCII.GetBytes(known.Hash),
                    System.Text.Encoding.ASCII.GetBytes(hash)))
            {
                var claims = new List<Claim>
                {
                    new(ClaimsIdentity.DefaultNameClaimType, "token:" + known.Name),
                    new(ClaimType, known.Name),
                };
                // Each scope gets its own claim, which HasScope tests by exact equality.
                claims.AddRange(known.Scopes.Select(s => new Claim(ScopeClaimType, s)));
                var identity = new ClaimsIdentity(claims, SchemeName);
                var ticket = new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName);
                return Task.FromResult(AuthenticateResult.Success(ticket));
            }
        }
        // A Bearer header with an unknown token fails outright instead of falling through.
        return Task.FromResult(AuthenticateResult.Fail("Ukendt API-token."));
    }

    /// <summary>Tjekker et scope. En bruger uden API-token er aldrig
    /// afgrænset: scopes gælder kun tokens.</summary>
    public static bool HasScope(ClaimsPrincipal user, string scope)
    {
        ArgumentNullException.ThrowIfNull(user);
        // Principals without the token claim, such as interactive users, pass every scope check.
        return !user.HasClaim(c => c.Type == ClaimType) || user.HasClaim(ScopeClaimType, scope);
    }

    public static string Hash(string token) =>
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(token)));

    /// <summary>Ny token: raw til brugeren, sha256:-hashen til konfigurationen.
    /// Den rå værdi gemmes aldrig.</summary>
    public static (string Raw, string Entry) Create()
    {
        // 32 random bytes give 43 base64url characters once the single "=" is trimmed. With the
        // prefix, the token is 48 characters and safe in URLs and headers.
        var raw = "sqli_" + Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // The entry carries the "sha256:" prefix, which Normalize strips again on read.
        return (raw, "sha256:" + Hash(raw));
    }
}
