using System.Security.Claims;
using Microsoft.Data.SqlClient;
using OblaLin.Core.Configuration;
using OblaLin.Repository;

namespace OblaLin.Web;

/// <summary>
/// What the instance setup form sends and the list shows.
/// </summary>
/// <param name="Password">
/// The password as typed. It is sealed with the agent's current key before it is stored.
/// </param>
public sealed record InstanceInput(
    string Name,
    string Server,
    int? Port,
    string Authentication,
    string? UserName,
    string? Password,
    string Encryption,
    bool TrustServerCertificate,
    bool MonitorNewDatabases);

/// <summary>What changing the setup is allowed to do, and how a request for it is measured.</summary>
public static class InstanceSetup
{
    /// <summary>
    /// A pending request with no answer for this long suggests the agent is not running
    /// (or is an older agent).
    /// </summary>
    public static readonly TimeSpan AgentSilence = TimeSpan.FromMinutes(2);

    /// <summary>
    /// This is shown to callers that MayChange refuses.
    /// </summary>
    public const string NotAdminText =
        "Kun administratorer kan ændre, hvilke servere og databaser der overvåges "
        + "(OblaLin:Web:AdminGroups, eller den lokale gruppe Administratorer på webserveren, "
        + "når den er tom). Bed en administrator om at tilføje jeres gruppe.";

    /// <summary>No envelope can be sealed until the agent has reported its key, so the form says that instead.</summary>
    public const string NoAgentKeyText =
        "Agenten har ikke meldt sig endnu, så adgangskoden kan ikke krypteres til den. "
        + "Start tjenesten OblaLin Agent (version 1.3 eller nyere), og prøv igen om lidt.";

    /// <summary>
    /// Whether the signed-in caller may add, change or remove configured servers.
    ///
    /// A caller with an API token decides from the token's own scopes; without authentication
    /// anyone may; otherwise the membership list, and when that is empty, the machine's local
    /// Administrators group.
    /// </summary>
    public static bool MayChange(ClaimsPrincipal user, WebOptions options)
    {
        ArgumentNullException.ThrowIfNull(user);
        ArgumentNullException.ThrowIfNull(options);

        // An API token decides alone, even when authentication is off. A token without the
        // config:write scope is refused, whatever groups its holder is in.
        if (user.HasClaim(c => c.Type == "oblalin:api-token"))
        {
            return user.HasClaim("oblalin:scope", "config:write");
        }

        if (string.Equals(options.Authentication, WebAuthenticationMode.None, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        IReadOnlyList<string> adminGroups = options.AdminGroupNames;
        // When AdminGroups has entries, they replace the local Administrators fallback entirely.
        // S-1-5-32-544 is the well-known SID of BUILTIN\Administrators, and it is only honoured
        // for an authenticated identity.
        return adminGroups.Count > 0
            ? adminGroups.Any(user.IsInRole)
            : user.Identity?.IsAuthenticated == true
              && user.HasClaim(ClaimTypes.GroupSid, "S-1-5-32-544");
    }

    /// <summary>The policy, spelled out next to the action it protects.</summary>
    public static string WhoMayChangeText(WebOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        IReadOnlyList<string> adminGroups = options.AdminGroupNames;
        return adminGroups.Count > 0
            ? $"Opsætningen kan ændres af medlemmer af {string.Join(", ", adminGroups)} "
              + "(OblaLin:Web:AdminGroups)."
            : "OblaLin:Web:AdminGroups er tom, så opsætningen kan ændres af den lokale gruppe "
              + "Administratorer på webserveren (BUILTIN\\Administrators). Sæt en Windows-gruppe i AdminGroups "
              + "i OblaLin Webs appsettings.json (eller ADMIN_GROUPS i installeren) for at give andre adgang.";
    }

    /// <summary>
    /// Adds a server, and asks the agent to test the connection and to fetch its databases.
    /// </summary>
    public static async Task<Outcome> AddAsync(
        InsightRepository repository, InstanceInput input, string by, CancellationToken cancellationToken)
    {
        // A null input.Authentication or input.Encryption is filled with Windows and Mandatory
        // below, before validation.
        ArgumentNullException.ThrowIfNull(repository);
        ArgumentNullException.ThrowIfNull(input);

        input = input with
        {
            // Windows authentication and mandatory encryption, unless the form said otherwise.
            Authentication = input.Authentication ?? AgentConnectionStrings.Windows,
            Encryption = input.Encryption ?? AgentConnectionStrings.Mandatory,
        };

        // With no name given, the trimmed server is used as the name. That name is then validated
        // like a typed one, so a blank server fails there or in Validate.
        string name = string.IsNullOrWhiteSpace(input.Name) ? input.Server?.Trim() : input.Name.Trim();
        string? invalid = Validate(input) ?? ServerAddress.ValidateName(name);
        if (invalid is not null)
        {
            return new Outcome(Error: invalid);
        }

        string dataSource = ServerAddress.DataSource(input.Server, input.Port);

        // The password is sealed with the agent's current key before it is stored.
        byte[]? encryptedPassword = null;
        string? keyId = null;
        // Only SQL logins store a password. With Windows authentication, the key id and the
        // envelope both stay null.
        if (input.Authentication == AgentConnectionStrings.SqlLogin)
        {
            if (string.IsNullOrEmpty(input.Password))
            {
                return new Outcome(Error: "Angiv adgangskoden til SQL-login'et.");
            }

            AgentKeyRow? agent = await repository.GetCurrentAgentKeyAsync(cancellationToken).ConfigureAwait(false);
            if (agent is null)
            {
                return new Outcome(Error: NoAgentKeyText);
            }

            encryptedPassword = CredentialEnvelope.Seal(
                input.Password, agent.KeyId, agent.PublicKey, CredentialEnvelope.Context(dataSource, input.UserName!));
            keyId = agent.KeyId;
        }

        int id;
        try
        {
            // FromConfigFile is false, so UpdateAsync will accept changes to this server later.
            id = await repository.AddConfiguredInstanceAsync(
                    new NewConfiguredInstance(
                        name, input.Server!.Trim(), input.Port,
                        input.Authentication, input.Authentication == AgentConnectionStrings.SqlLogin ? input.UserName!.Trim() : null,
                        encryptedPassword, keyId, input.Encryption, input.TrustServerCertificate, input.MonitorNewDatabases,
                        Paused: false),
                    by, DateTimeOffset.UtcNow, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (SqlException exception) when (exception.Number is 2601 or 2627)
        {
            return new Outcome(Error: $"Navnet {name} bruges allerede af en anden instans. Vælg et andet navn.");
        }

        // Only the connection test's id is returned, so the page waits on the test. Database
        // discovery is queued after it and is not tracked by the outcome.
        long testRequest = await repository.AddAgentRequestAsync(
                AgentRequestKind.ConnectionTest, id, parameters: null, by, DateTimeOffset.UtcNow, cancellationToken)
            .ConfigureAwait(false);

        // This one fetches the databases.
        await repository.AddAgentRequestAsync(
                AgentRequestKind.DatabaseDiscovery, id, parameters: null, by, DateTimeOffset.UtcNow, cancellationToken)
            .ConfigureAwait(false);

        return new Outcome(Id: id, RequestId: testRequest);
    }

    /// <summary>Changes how OblaLin reaches a server, then tests the result.</summary>
    public static async Task<Outcome> UpdateAsync(
        InsightRepository repository, int id, InstanceInput input, string by, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(repository);
        ArgumentNullException.ThrowIfNull(input);

        // A server that does not exist gives NotFound without an id.
        ConfiguredInstanceRow? row = await repository.GetConfiguredInstanceAsync(id, cancellationToken).ConfigureAwait(false);
        if (row is null)
        {
            return new Outcome(NotFound: true);
        }

        if (row.FromConfigFile)
        {
            // Servers from the agent's configuration file are changed there.
            return new Outcome(id, Error:
                "Instansen kommer fra agentens konfigurationsfil. Forbindelsen ændres dér.");
        }

        // Missing values fall back to what is stored, not to the defaults AddAsync uses.
        input = input with
        {
            Authentication = input.Authentication ?? row.Authentication,
            Encryption = input.Encryption ?? row.Encryption,
        };

        if (Validate(input) is { } invalid)
        {
            return new Outcome(id, Error: invalid);
        }

        string dataSource = ServerAddress.DataSource(input.Server, input.Port);
        string? userName = input.Authentication == AgentConnectionStrings.SqlLogin ? input.UserName!.Trim() : null;
        byte[]? encryptedPassword = null;
        string? keyId = null;
        if (input.Authentication == AgentConnectionStrings.SqlLogin)
        {
            // An empty box keeps the stored password, unless server, port or login changed.
            bool reachChanged = !string.Equals(dataSource, row.DataSource, StringComparison.OrdinalIgnoreCase)
                                || !string.Equals(userName, row.UserName, StringComparison.OrdinalIgnoreCase);
            // An empty box is also refused when nothing is stored yet, for example when switching
            // from Windows to SQL login.
            if (string.IsNullOrEmpty(input.Password) && (reachChanged || !row.HasPassword))
            {
                return new Outcome(id,
                    Error: "Indtast adgangskoden igen: den følger ikke med, når server, port eller login ændres.");
            }

            // A typed password is always sealed again with the agent's current key, even when
            // nothing else changed.
            if (!string.IsNullOrEmpty(input.Password))
            {
                AgentKeyRow? agent = await repository.GetCurrentAgentKeyAsync(cancellationToken).ConfigureAwait(false);
                if (agent is null)
                {
                    return new Outcome(id, Error: NoAgentKeyText);
                }

                encryptedPassword = CredentialEnvelope.Seal(
                    input.Password, agent.KeyId, agent.PublicKey, CredentialEnvelope.Context(dataSource, userName!));
                keyId = agent.KeyId;
            }
        }

        ConfigurationChangeOutcome outcome = await repository.UpdateConfiguredInstanceAsync(id,
                new ConfiguredInstanceChange(
                    input.Server!.Trim(), input.Port, input.Authentication,
                    userName, encryptedPassword, keyId, ClearPassword: input.Authentication != AgentConnectionStrings.SqlLogin,
                    input.Encryption, input.TrustServerCertificate),
                by, DateTimeOffset.UtcNow, cancellationToken)
            .ConfigureAwait(false);

        // Any result other than Changed is reported as an error. NotFound is set only when the
        // repository said the row was gone.
        if (outcome != ConfigurationChangeOutcome.Changed)
        {
            return new Outcome(id, Error: "Instansen kunne ikke ændres.",
                NotFound: outcome == ConfigurationChangeOutcome.NotFound);
        }

        long testRequest = await repository.AddAgentRequestAsync(
                AgentRequestKind.ConnectionTest, id, parameters: null, by, DateTimeOffset.UtcNow, cancellationToken)
            .ConfigureAwait(false);
        return new Outcome(id, RequestId: testRequest);
    }

    /// <summary>Asks the agent to test or fetch; reports NotFound when the server is not configured.</summary>
    public static async Task<Outcome> RequestAsync(
        InsightRepository repository, int id, string kind, string by, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(repository);

        // Any kind string is queued. Only the server's existence is checked here.
        if (await repository.GetConfiguredInstanceAsync(id, cancellationToken).ConfigureAwait(false) is null)
        {
            return new Outcome(NotFound: true);
        }

        long requestId = await repository.AddAgentRequestAsync(
                kind, id, parameters: null, by, DateTimeOffset.UtcNow, cancellationToken)
            .ConfigureAwait(false);
        return new Outcome(id, RequestId: requestId);
    }

    /// <summary>Asks the agent for the instances on a host; the answer comes back once it has run.</summary>
    public static async Task<Outcome> FindInstancesAsync(
        InsightRepository repository, string? host, string by, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(repository);

        host = string.IsNullOrWhiteSpace(host) ? null : host.Trim();
        // A backslash means an instance name was included, and only a host is accepted. A blank
        // host becomes null and is still queued.
        if (host is not null && (host.Contains('\\', StringComparison.Ordinal)
                                 || ServerAddress.Validate(host, null) is not null))
        {
            return new Outcome(Error: "Angiv et computernavn uden instans, fx sql01 eller sql01.firma.local.");
        }

        long requestId = await repository.AddAgentRequestAsync(
                AgentRequestKind.InstanceDiscovery, configuredInstanceId: null,
                AgentRequestJson.Serialize(new InstanceDiscoveryParameters(host)),
                by, DateTimeOffset.UtcNow, cancellationToken)
            .ConfigureAwait(false);
        return new Outcome(RequestId: requestId);
    }

    /// <summary>Saves what was ticked, and leaves monitoring alone unless the form asked.</summary>
    public static async Task<(IReadOnlyList<string> Unknown, bool Found)> ChooseDatabasesAsync(
        InsightRepository repository, int id, IReadOnlyCollection<DatabaseChoice> choices,
        bool? monitorNew, string by, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(repository);

        if (await repository.GetConfiguredInstanceAsync(id, cancellationToken).ConfigureAwait(false) is null)
        {
            // An unknown id gives Found false and an empty list. No choices are saved.
            return ([], false);
        }

        IReadOnlyList<string> unknown = await repository.SetDatabaseChoicesAsync(
                id, choices, by, DateTimeOffset.UtcNow, cancellationToken)
            .ConfigureAwait(false);

        // A null monitorNew leaves the stored setting for new databases untouched.
        if (monitorNew is { } auto)
        {
            await repository.SetMonitorNewDatabasesAsync(id, auto, by, DateTimeOffset.UtcNow, cancellationToken)
                .ConfigureAwait(false);
        }

        return (unknown, Found: true);
    }

    /// <summary>
    /// The login a grant is for, the script that grants it, and a note on where the login came from.
    ///
    /// The last connection test names the login the agent arrived as; failing that, a Windows
    /// server's login is computed from the agent's service account, and a SQL login is the
    /// configured one.
    /// </summary>
    public static async Task<(string? Login, string? Script, string? Note)> GrantScriptAsync(
        InsightRepository repository, ConfiguredInstanceRow row, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(repository);
        ArgumentNullException.ThrowIfNull(row);

        // A missing request or result leaves arrived null, and the fallbacks below take over.
        string? arrived = AgentRequestJson.Deserialize<ConnectionTestResult>(
                (await repository.GetLatestAgentRequestAsync(
                        row.ConfiguredInstanceId, AgentRequestKind.ConnectionTest, cancellationToken)
                    .ConfigureAwait(false))?.Result)?.Login;

        bool windows = row.Authentication == AgentConnectionStrings.Windows;

        // The login from the last connection test always wins over a computed or configured one.
        string? login = arrived;
        string? note = null;
        if (login is null && windows)
        {
            // The agent's own account, as it last reported it.
            AgentKeyRow? agent = await repository.GetCurrentAgentKeyAsync(cancellationToken).ConfigureAwait(false);
            if (agent is null)
            {
                return (null, null, "Agenten har ikke meldt sig endnu, så dens login kendes ikke. "
                                    + "Start OblaLin Agent, eller brug db/permissions/grant-least-privilege.sql "
                                    + "og ret login'et.");
            }

            login = ServiceAccounts.LoginFor(
                agent.ServiceAccount, row.DataSource, agent.MachineName, agent.Domain ?? agent.MachineName);
            note = $"Beregnet ud fra agentens konto ({agent.ServiceAccount} på {agent.MachineName}). "
                   + "Forbindelsestesten viser det login, agenten faktisk ankommer som.";
        }

        // For SQL logins this is the configured login. It is also the fallback when nothing else
        // produced one.
        login ??= row.UserName;
        if (login is null)
        {
            return (null, null, "Angiv et login.");
        }

        // A Windows login is DOMAIN\name; a name with @ is not.
        bool windowsLogin = windows
                            && !login.Contains('@', StringComparison.Ordinal)
                            && login.Contains('\\', StringComparison.Ordinal);
        return (login, GrantScript.For(login, windowsLogin), note);
    }

    /// <summary>How far an agent request has come, in the page's words.</summary>
    public static string StatusText(AgentRequestRow request, DateTime utcNow)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The comparison is strict, so at exactly AgentSilence the request still shows as plainly
        // pending. Any status not listed, including an unknown one, shows as failed.
        return request.Status switch
        {
            "Pending" when utcNow - request.RequestedAt > AgentSilence =>
                "Venter stadig på agenten. Kører tjenesten OblaLin Agent (version 1.3 eller nyere)?",
            "Pending" => "Venter på agenten …",
            "Running" => "Agenten arbejder …",
            "Done" => "Færdig",
            _ => "Fejlede",
        };
    }

    /// <summary>How the server is reached, in the list's words.</summary>
    public static string AuthenticationText(ConfiguredInstanceRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        return row.Authentication switch
        {
            AgentConnectionStrings.Windows => "Windows (agentens tjenestekonto)",
            AgentConnectionStrings.SqlLogin => "SQL-login " + row.UserName,
            _ => row.Authentication,
        };
    }

    /// <summary>The server part of the form, shared by creating and changing.</summary>
    private static string? Validate(InstanceInput input)
    {
        if (ServerAddress.Validate(input.Server, input.Port) is { } invalid)
        {
            return invalid;
        }

        if (input.Authentication is not (AgentConnectionStrings.Windows or AgentConnectionStrings.SqlLogin))
        {
            return $"Godkendelse skal være Windows (agentens tjenestekonto) eller {AgentConnectionStrings.SqlLogin}.";
        }

        // Null passes here. AddAsync and UpdateAsync fill in Encryption before calling.
        if (input.Encryption is not (null or AgentConnectionStrings.Mandatory or AgentConnectionStrings.Optional))
        {
            return $"Kryptering skal være {AgentConnectionStrings.Mandatory} eller {AgentConnectionStrings.Optional}.";
        }

        if (input.Authentication == AgentConnectionStrings.SqlLogin)
        {
            // The length limit of 128 applies to the trimmed login.
            if (string.IsNullOrWhiteSpace(input.UserName) || input.UserName!.Trim().Length > 128)
            {
                return "Angiv SQL-login'et (højst 128 tegn).";
            }
        }

        // The limit of 256 counts UTF-16 characters. It is checked for every authentication type.
        if (input.Password?.Length > 256)
        {
            return "Adgangskoden er for lang.";
        }

        return null;
    }

    /// <summary>What the form's submission resulted in.</summary>
    /// <param name="RequestId">What the page waits on, when there is something to wait for.</param>
    public sealed record Outcome(
        int? Id = null,
        long? RequestId = null,
        string? Error = null,
        bool NotFound = false);
}
