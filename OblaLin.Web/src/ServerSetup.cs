/*
 * Creates and edits monitored Windows servers and synthetic checks through InsightRepository, and
 * queues "ServerTest" or "SyntheticCheckRun" agent requests so a page can follow the agent's
 * answer. Every public operation returns an Outcome: NotFound when the row is missing, Error with
 * a Danish message for invalid input or a duplicate key, Conflict for a paused check, and Id plus
 * RequestId on success. Server input goes through Clean and then Validate before any write. Check
 * input goes through PrepareAsync, which calls Normalize, fills in defaults, validates, and seals
 * a SQL login password with the current agent key. Updates load the stored row first and keep its
 * values for any field left null.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;
using OblaLin.Core.Configuration;
using OblaLin.Core.Servers;
using OblaLin.Core.SyntheticChecks;
using OblaLin.Repository;

namespace OblaLin.Web;

/// <summary>
/// Oprettelse og ændring af moniterede servere og kørsel af syntetiske tjek.
///
/// Modulet kender ikke Blazor eller HTTP. Sider og endpoints henter brugeren og sender den ind,
/// så begge giver præcis samme svar.
///
/// Ændring sender IKKE besked til agenten. Oprettelse og anmodninger om test eller kørsel
/// returnerer identifikatoren på agentens anmodning, så siden kan følge svaret.
/// </summary>
public static partial class ServerSetup
{
    public const string ServersPage = "/servere";
    public const string ChecksPage = "/syntetiske-tjek";
    public const string NotAdminText =
        "Kun administratorer kan ændre servere og syntetiske tjek (OblaLin:Web:AdminGroups, "
        + "eller den lokale gruppe Administratorer på webserveren, når den er tom). Bed en administrator om at tilføje jeres gruppe.";
    public const string PausedCheckText = "Tjekket er sat på pause og køres ikke. Genoptag det først.";

    /// <summary>
    /// Invariant culture keeps the path independent of the current culture, so ServerPage(7) gives
    /// /servere/7.
    /// </summary>
    public static string ServerPage(int id) => $"/servere/{id.ToString(CultureInfo.InvariantCulture)}";
    public static string CheckPage(int id) => $"/syntetiske-tjek/{id.ToString(CultureInfo.InvariantCulture)}";
    public static string FindingPage(long id) => $"/servere/fund/{id.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>Trimmer, fjerner tomme og dubletter, bevarer udseendet.</summary>
    public static IReadOnlyList<string>? CleanList(IReadOnlyList<string>? names)
    {
        // Null stays null, and callers read it as "not given". In UpdateServerAsync a null list
        // keeps the stored list, while an empty list replaces it with nothing.
        if (names == null)
        {
            return null;
        }

        // Example: [" SQL ", "sql", "", null, "IIS"] becomes ["SQL", "IIS"]. Null and blank
        // entries drop out, and only the first spelling of a case-insensitive duplicate survives.
        return names.Select(n => n?.Trim() ?? string.Empty)
            .Where(n => n.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The record copy replaces only the two service lists; every other field is carried over
    /// unchanged.
    /// </summary>
    private static ServerInput Clean(ServerInput input)
        => input with { WatchedServices = CleanList(input.WatchedServices), IgnoredServices = CleanList(input.IgnoredServices) };

    // Host kontrolleres kun ved oprettelse; rolle og tjenestenavne altid.
    private static string? Validate(ServerInput input, bool creating)
    {
        // The host is checked only on creation because UpdateServerAsync never passes a host to
        // the repository.
        if (creating)
        {
            string? hostError = ServerHost.Validate(input.Host);
            if (hostError != null)
            {
                return hostError;
            }
        }

        // A null role is allowed. On creation it becomes "Other", and on update the stored role is
        // kept.
        if (input.Role != null && !ServerRoles.IsKnown(input.Role))
        {
            return "Rollen skal være " + string.Join(", ", ServerRoles.All) + ".";
        }

        // Null lists are checked as empty. The watched list is checked first, and only the first
        // error found is returned.
        return ServerHost.ValidateServiceNames(input.WatchedServices ?? Array.Empty<string>())
            ?? ServerHost.ValidateServiceNames(input.IgnoredServices ?? Array.Empty<string>());
    }

    /// <summary>Opretter en server og beder agenten teste den med det samme.</summary>
    public static async Task<Outcome> AddServerAsync(InsightRepository repository, ServerInput input, string by, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(repository);
        ArgumentNullException.ThrowIfNull(input);

        input = Clean(input);
        // A blank name falls back to the short form of the host. If the host is also null, the
        // name passed on to validation is null.
        string? name = string.IsNullOrWhiteSpace(input.Name) ? (input.Host == null ? null : ServerHost.ShortName(input.Host)) : input.Name.Trim();

        // Because of the ?? chain, host, role and service-name errors are reported before a name
        // error, and only one error is returned.
        string? error = Validate(input, creating: true) ?? ServerAddress.ValidateName(name);
        if (error != null)
        {
            return new Outcome(Error: error);
        }

        int id;
        try
        {
            // The role defaults to "Other", null lists are stored as empty, and a new server
            // always starts unpaused.
            id = await repository.AddWindowsServerAsync(
                new NewWindowsServer(name!, input.Host!, input.Role ?? "Other", input.WatchedServices ?? Array.Empty<string>(),
                    input.IgnoredServices ?? Array.Empty<string>(), Paused: false),
                by, DateTimeOffset.UtcNow, cancellationToken).ConfigureAwait(false);
        }
        catch (SqlException exception) when (exception.Number is 2601 or 2627)
        {
            // SQL Server errors 2601 and 2627 are unique-index and unique-constraint violations,
            // so a duplicate host or name becomes an error Outcome. Any other SqlException
            // propagates.
            return new Outcome(Error: $"Serveren {input.Host!.Trim()} eller navnet {name} er allerede tilføjet.");
        }

        // The test request is queued only after the insert has succeeded. Its id is returned as
        // RequestId so the page can follow the result.
        long requestId = await repository.AddServerRequestAsync("ServerTest", id, by, DateTimeOffset.UtcNow, cancellationToken).ConfigureAwait(false);
        return new Outcome(Id: id, RequestId: requestId);
    }

    /// <summary>Skifter rolle og hvilke tjenester der overvåges. Servernavn og host er nøgle og låst.</summary>
    public static async Task<Outcome> UpdateServerAsync(InsightRepository repository, int id, ServerInput input, string by, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(repository);
        ArgumentNullException.ThrowIfNull(input);

        input = Clean(input);

        // The row is loaded before validation, so an unknown id gives NotFound even when the input
        // is also invalid.
        WindowsServerRow? server = await repository.GetWindowsServerAsync(id, cancellationToken).ConfigureAwait(false);
        if (server == null)
        {
            return new Outcome(NotFound: true);
        }

        string? error = Validate(input, creating: false);
        if (error != null)
        {
            return new Outcome(Id: id, Error: error);
        }

        // Name and host are not passed, so they never change. No agent request is queued on
        // update.
        await repository.UpdateWindowsServerAsync(
            id,
            input.Role ?? server.Role,
            input.WatchedServices ?? server.Watched,
            input.IgnoredServices ?? server.Ignored,
            by, DateTimeOffset.UtcNow, cancellationToken).ConfigureAwait(false);

        return new Outcome(Id: id);
    }

    /// <summary>Beder agenten teste serveren igen. Returnerer kvitteringen.</summary>
    public static async Task<Outcome> RequestServerTestAsync(InsightRepository repository, int id, string by, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(repository);

        // This is only an existence check; the row itself is not used.
        if (await repository.GetWindowsServerAsync(id, cancellationToken).ConfigureAwait(false) == null)
        {
            return new Outcome(NotFound: true);
        }

        long requestId = await repository.AddServerRequestAsync("ServerTest", id, by, DateTimeOffset.UtcNow, cancellationToken).ConfigureAwait(false);
        return new Outcome(Id: id, RequestId: requestId);
    }

    /// <summary>
    /// Kontoen der skal gives lov til at læse serveren, og det færdige T-SQL script.
    ///
    /// Den konto, den seneste test rapporterede, foretrækkes; ellers beregnes den ud fra agentens konto.
    /// </summary>
    public static async Task<(string? Account, string? Script, string? Note)> GrantScriptAsync(InsightRepository repository, WindowsServerRow row, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(repository);
        ArgumentNullException.ThrowIfNull(row);

        // The most recent "ServerTest" request for this server is used. Its stored JSON result may
        // carry the account the agent actually connected as.
        AgentRequestRow? test = await repository.GetLatestServerRequestAsync("ServerTest", row.ServerId, cancellationToken).ConfigureAwait(false);

        WindowsServerTestResult? result = AgentRequestJson.Deserialize<WindowsServerTestResult>(test?.Result);
        // The pattern requires a non-null account with at least one character, so an empty account
        // counts as not reported and falls through to the computed one.
        if (result?.Account is { Length: > 0 } reported)
        {
            return (reported, ServerGrantScript.For(reported), null);
        }
        // Without a reported account, the account is derived from the agent key's service account.
        // With no agent key, a Note explaining why is returned instead of a script.
        AgentKeyRow? agent = await repository.GetCurrentAgentKeyAsync(cancellationToken).ConfigureAwait(false);
        if (agent == null)
        {
            return (null, null, "Agenten har ikke meldt sig endnu, så dens konto kendes ikke. Start OblaLin Agent, eller brug db/permissions/grant-windows-server.ps1 med -Account.");
        }

        // When the agent reports no domain, its machine name is used as the domain.
        string account = ServerGrantScript.AccountFor(agent.ServiceAccount, row.Host, agent.MachineName, agent.Domain ?? agent.MachineName);
        return (account, ServerGrantScript.For(account),
            $"Beregnet ud fra agentens konto ({agent.ServiceAccount} på {agent.MachineName}). Testen viser den konto, agenten faktisk ankommer som.");
    }

    /// <summary>Opretter et tjek og beder agenten køre det med det samme.</summary>
    public static async Task<Outcome> AddCheckAsync(InsightRepository repository, CheckInput input, string by, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(repository);
        ArgumentNullException.ThrowIfNull(input);

        // Passing null as the existing row means a SQL login check must come with a password. Any
        // preparation error returns before anything is written.
        var (check, error) = await PrepareAsync(repository, input, null, cancellationToken).ConfigureAwait(false);
        if (error != null)
        {
            return new Outcome(Error: error);
        }

        int id;
        try
        {
            id = await repository.AddSyntheticCheckAsync(check!, by, DateTimeOffset.UtcNow, cancellationToken).ConfigureAwait(false);
        }
        catch (SqlException exception) when (exception.Number is 2601 or 2627)
        {
            return new Outcome(Error: "Navnet " + check!.Name + " bruges allerede af et andet tjek.");
        }

        // The run request is queued right after creation, and its id is returned for the page to
        // follow.
        long requestId = await repository.AddServerRequestAsync("SyntheticCheckRun", id, by, DateTimeOffset.UtcNow, cancellationToken).ConfigureAwait(false);
        return new Outcome(Id: id, RequestId: requestId);
    }

    /// <summary>Ændrer et tjek. Typen kan ikke ændres.</summary>
    public static async Task<Outcome> UpdateCheckAsync(InsightRepository repository, int id, CheckInput input, string by, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(repository);
        ArgumentNullException.ThrowIfNull(input);

        SyntheticCheckRow? existing = await repository.GetSyntheticCheckAsync(id, cancellationToken).ConfigureAwait(false);
        if (existing == null)
        {
            return new Outcome(NotFound: true);
        }

        // A null Kind means "keep the stored one", and any different kind is rejected.
        if (input.Kind != null && input.Kind != existing.Kind)
        {
            return new Outcome(Id: id, Error: "Typen kan ikke ændres. Opret et nyt tjek.");
        }

        // The stored kind is forced into the input, so normalization and validation use it even
        // when Kind was null. Passing the existing row lets a blank password keep the stored
        // secret.
        var (check, error) = await PrepareAsync(repository, input with { Kind = existing.Kind }, existing, cancellationToken).ConfigureAwait(false);
        if (error != null)
        {
            return new Outcome(Id: id, Error: error);
        }

        try
        {
            await repository.UpdateSyntheticCheckAsync(id, check!, by, DateTimeOffset.UtcNow, cancellationToken).ConfigureAwait(false);
        }
        catch (SqlException exception) when (exception.Number is 2601 or 2627)
        {
            // A rename that collides with another check's unique name is turned into an error
            // instead of an exception.
            return new Outcome(Id: id, Error: "Navnet " + check!.Name + " bruges allerede af et andet tjek.");
        }

        return new Outcome(Id: id);
    }

    /// <summary>Beder agenten køre tjekket igen. Et pauset tjek køres ikke.</summary>
    public static async Task<Outcome> RequestCheckRunAsync(InsightRepository repository, int id, string by, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(repository);

        SyntheticCheckRow? check = await repository.GetSyntheticCheckAsync(id, cancellationToken).ConfigureAwait(false);
        if (check == null)
        {
            return new Outcome(NotFound: true);
        }

        // A paused check is marked Conflict rather than a plain validation error, and no run
        // request is queued for it.
        if (check.Paused)
        {
            return new Outcome(Id: id, Error: PausedCheckText, Conflict: true);
        }

        long requestId = await repository.AddServerRequestAsync("SyntheticCheckRun", id, by, DateTimeOffset.UtcNow, cancellationToken).ConfigureAwait(false);
        return new Outcome(Id: id, RequestId: requestId);
    }

    /// <summary>
    /// Gør et tjek klar til at gemme: indstillingerne tilpasses typen, tomme felter får standarden,
    /// og adgangskoden til et SQL-login forsegles med agentens nøgle.
    /// </summary>
    private static async Task<(SyntheticCheckInput? Check, string? Error)> PrepareAsync(
        InsightRepository repository, CheckInput input, SyntheticCheckRow? existing, CancellationToken cancellationToken)
    {
        // Normalize drops settings that do not belong to the kind before anything is validated or
        // stored.
        SyntheticCheckSettings settings = Normalize(input.Kind, input.Settings);
        // A null interval or timeout gets the default. An AxLogon check gets its own default
        // timeout.
        int interval = input.IntervalSeconds ?? SyntheticCheckLimits.DefaultIntervalSeconds;
        // An empty timeout means the standard one, which is longer for an AX logon.
        int timeout = input.TimeoutSeconds ?? (input.Kind == SyntheticCheckKind.AxLogon
            ? SyntheticCheckLimits.DefaultAxTimeoutSeconds : SyntheticCheckLimits.DefaultTimeoutSeconds);
        // Validation is told only whether a server is linked, not which one. Any non-null message
        // stops preparation.
        if (SyntheticCheckValidation.Validate(input.Name, input.Kind, settings, interval, timeout, input.ServerId != null) is { } invalid)
        {
            return (null, invalid);
        }

        // Only a SQL check with a SQL login keeps a password; any other check has its stored one cleared.
        bool sqlLogin = input.Kind == SyntheticCheckKind.Sql && settings.Authentication == AgentConnectionStrings.SqlLogin;
        // Cipher and key id stay null for every check that is not a SQL login, and for a SQL login
        // whose blank password keeps the stored one.
        byte[]? cipher = null;
        string? keyId = null;
        if (sqlLogin)
        {
            // The password is sealed to server, port and login, so an empty box keeps the stored one only while
            // those stay the same.
            if (string.IsNullOrEmpty(input.Password))
            {
                // A blank password is accepted only when the stored check already holds a secret.
                if (existing is null || !existing.HasSecret)
                {
                    return (null, "Angiv adgangskoden til SQL-login'et.");
                }
                // If server, port or login differ from the stored settings, their secret contexts
                // differ, and a blank password is refused.
                if (existing.Settings.SecretContext() != settings.SecretContext())
                {
                    return (null, "Indtast adgangskoden igen: den følger ikke med, når server, port eller login ændres.");
                }
            }
            else
            {
                // A new password needs the current agent key. Without one, nothing is sealed and
                // the instance-setup message is returned.
                AgentKeyRow? agent = await repository.GetCurrentAgentKeyAsync(cancellationToken).ConfigureAwait(false);
                if (agent is null)
                {
                    return (null, InstanceSetup.NoAgentKeyText);
                }
                // The password is sealed with the agent's public key and bound to the settings'
                // secret context. The key id is stored alongside it.
                cipher = CredentialEnvelope.Seal(input.Password, agent.KeyId, agent.PublicKey, settings.SecretContext());
                keyId = agent.KeyId;
            }
        }

        // The name is trimmed. ClearSecret is true for every check that is not a SQL login, and
        // false for a SQL login even when cipher is null because the stored password is being
        // kept.
        return (new SyntheticCheckInput(input.Name.Trim(), input.Kind, input.ServerId, settings, cipher, keyId,
            interval, timeout, ClearSecret: !sqlLogin), null);
    }

    /// <summary>
    /// Tilpasser indstillingerne til typen. Felter der ikke svarer til typen bevares ikke.
    /// Tomme tekster gemmes som ikke angivet, så feltet bruger standarden i stedet for ingenting.
    /// </summary>
    public static SyntheticCheckSettings Normalize(string kind, SyntheticCheckSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // The new settings start with only the two fields shared by all kinds. Each case then
        // copies that kind's own fields, with blank text turned into null by DemandedValue.
        SyntheticCheckSettings cleaned = new SyntheticCheckSettings
        {
            ServiceName = DemandedValue(settings.ServiceName),
            WarnMilliseconds = settings.WarnMilliseconds,
        };

        // Example: a "Tcp" check that also carries a Url keeps only Host and Port, so Url is
        // dropped. An unrecognized kind returns the incoming settings unchanged.
        return kind switch
        {
            "Tcp" => cleaned with { Host = DemandedValue(settings.Host), Port = settings.Port },

            "Http" => cleaned with
            {
                Url = settings.Url,
                ExpectedStatus = settings.ExpectedStatus,
                ExpectedText = DemandedValue(settings.ExpectedText),
                UseWindowsAuthentication = settings.UseWindowsAuthentication,
                AllowInvalidCertificate = settings.AllowInvalidCertificate,
            },

            "Sql" => cleaned with
            {
                Server = DemandedValue(settings.Server),
                Port = settings.Port,
                Database = DemandedValue(settings.Database),
                Authentication = settings.Authentication,
                // Brugernavnet følger metoden: kun med SQL-login gemmes en bruger.
                UserName = settings.Authentication == "SqlLogin"
                    ? DemandedValue(settings.UserName) : null,
                Encryption = settings.Encryption,
                TrustServerCertificate = settings.TrustServerCertificate,
                Query = DemandedValue(settings.Query),
            },

            "Dns" => cleaned with { Host = DemandedValue(settings.Host), ExpectedAddresses = settings.ExpectedAddresses },

            "AxLogon" => cleaned with
            {
                Host = DemandedValue(settings.Host),
                Port = settings.Port,
                Company = DemandedValue(settings.Company),
                ObjectServer = DemandedValue(settings.ObjectServer),
                Configuration = DemandedValue(settings.Configuration),
                BusinessConnectorLogon = settings.BusinessConnectorLogon,
            },

            _ => settings,
        };
    }

    /// <summary>Hvad en tjenestes tilstand betyder; ukendt tekst rapporteres som den er.</summary>
    public static string StateText(string? state) => state switch
    {
        "Running" => "kører",
        "Stopped" => "stoppet",
        "Start Pending" => "starter",
        "Stop Pending" => "stopper",
        "Paused" => "på pause",
        "NotFound" => "findes ikke",
        null => "–",
        _ => state,
    };

    /// <summary>
    /// Null shows as a dash, and unknown modes are shown as they are.
    /// </summary>
    public static string StartModeText(string? mode) => mode switch
    {
        "Auto" => "Automatisk",
        "Manual" => "Manuel",
        "Disabled" => "Deaktiveret",
        _ => mode ?? "–",
    };

    /// <summary>
    /// Example: 60 gives "hvert minut", 300 gives "hvert 5. minut", and 90 is not a whole number of
    /// minutes, so it gives "hvert 90. sekund".
    /// </summary>
    public static string IntervalText(int seconds) => seconds == 60 ? "hvert minut" : (seconds % 60 == 0 ? string.Create(CultureInfo.InvariantCulture, $"hvert {seconds / 60}. minut") : string.Create(CultureInfo.InvariantCulture, $"hvert {seconds}. sekund"));

    /// <summary>
    /// Values of 1024 GB or more are divided by 1024 and shown in TB with one decimal. Below that,
    /// values under 10 GB get one decimal and larger ones none.
    /// </summary>
    public static string Size(double gigabytes) => gigabytes >= 1024 ? Display.Number(gigabytes / 1024, 1) + " TB" : Display.Number(gigabytes, gigabytes < 10 ? 1 : 0) + " GB";

    /// <summary>
    /// NumberStyles.None rejects signs, spaces and separators. A failing entry becomes -1, so it
    /// still appears in the list instead of silently vanishing.
    /// </summary>
    public static IReadOnlyList<int> ParseStatusCodes(string? text)
        => ServerHost.ParseList(text).Select(s => int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out int code) ? code : -1).ToList();

    /// <summary>
    /// The text is trimmed first. Only absolute URIs are accepted, and null, relative or malformed
    /// text gives null.
    /// </summary>
    public static Uri? ParseUrl(string? text) => Uri.TryCreate(text?.Trim(), UriKind.Absolute, out Uri? url) ? url : null;

    /// <summary>Tom streng og udefineret mærkes ens for en angivet værdi.</summary>
    internal static string? DemandedValue(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Success carries Id and, when an agent request was queued, RequestId. NotFound, Error and
    /// Conflict describe the failures.
    /// </summary>
    public sealed record Outcome(int? Id = null, long? RequestId = null, string? Error = null, bool NotFound = false, bool Conflict = false);
}
