using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using OblaLin.Connectivity;
using OblaLin.Repository;
using System.Security.Cryptography;
using System.Text;

namespace OblaLin.Agent.Configuration;

using OblaLin.Core.Configuration;

/// <summary>
/// Resolves the effective monitored instances for each cycle by merging the
/// configuration file with insight.ConfiguredInstances.
/// </summary>
public sealed partial class InstanceConfigurationStore
{
    private readonly IOptions<AgentOptions> _options;
    private readonly InsightRepository _repository;
    private readonly AgentCredentialKey _key;
    private readonly ILogger<InstanceConfigurationStore> _logger;

    public InstanceConfigurationStore(IOptions<AgentOptions> options, InsightRepository repository, AgentCredentialKey key, ILogger<InstanceConfigurationStore> logger)
    {
        _options = options;
        _repository = repository;
        _key = key;
        _logger = logger;
    }

    /// <summary>
    /// Mirrors the configuration file into the repository before a collection
    /// cycle is fanned out. The file's settings travel with each row, so a
    /// fresh database and a repository that has lost its rows both end up
    /// with the same configuration the next cycle reads back.
    /// </summary>
    public Task SyncConfigFileAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        // Entries with a blank name or server are dropped, and for a name repeated in any letter
        // case only the first entry is kept, so each name reaches the repository at most once.
        List<ConfigFileInstance> instances = [.. _options.Value.Instances
            .Where(i => !string.IsNullOrWhiteSpace(i.Name) && !string.IsNullOrWhiteSpace(i.Server))
            .GroupBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .Select(i => new ConfigFileInstance(
                i.Name, i.Server, i.Authentication.ToString(), i.UserName,
                i.Encryption.ToString(), i.TrustServerCertificate))];

        return _repository.SyncConfigFileInstancesAsync(instances, now, cancellationToken);
    }

    /// <summary>
    /// The instances the agent is configured to monitor, resolved locally
    /// with no SQL round trip. Ids are 0 rather than stored ids; everything
    /// else is keyed by name.
    /// </summary>
    public IReadOnlyList<EffectiveInstance> FromConfigFileOnly() =>
        [.. _options.Value.Instances
            .Where(i => !string.IsNullOrWhiteSpace(i.Name) && !string.IsNullOrWhiteSpace(i.Server))
            .GroupBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .Select(i => new EffectiveInstance(
                0,
                i,
                FromConfigFile: true,
                Paused: false,
                DatabaseSelection.All,
                Fingerprint(i, cipher: null)))];

    /// <summary>
    /// Resolves every instance the agent should monitor this cycle. An instance
    /// whose stored password cannot be opened is not dropped and not connected
    /// to with a guessed password: it comes back with the reason in
    /// <see cref="EffectiveInstance.CredentialError"/>, so the cycle records an
    /// actionable error instead of silence and the user sees why the login is
    /// rejected rather than a bare SQL error 18456.
    /// </summary>
    public async Task<IReadOnlyList<EffectiveInstance>> LoadAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<ConfiguredInstanceRow> rows = await _repository.GetConfiguredInstancesAsync(cancellationToken).ConfigureAwait(false);

        IReadOnlyList<ConfiguredDatabaseRow> allChoices = await _repository.GetAllDatabaseChoicesAsync(cancellationToken).ConfigureAwait(false);
        ILookup<int, ConfiguredDatabaseRow> choices = allChoices.ToLookup(c => c.ConfiguredInstanceId);

        // Unlike the other two lookups this one does not skip blank names or servers; a stored row
        // matching a blank-server file entry still resolves through it.
        Dictionary<string, MonitoredInstance> fromFile = _options.Value.Instances
            .GroupBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        List<EffectiveInstance> result = new(rows.Count);
        foreach (ConfiguredInstanceRow row in rows)
        {
            // The selection is worked out before the file or stored branch, so paused state and
            // database choices come from the row even when the file owns the connection.
            DatabaseSelection selection = Selection(row, choices[row.ConfiguredInstanceId]);

            // A file row with no matching file entry is left out of the result; the row is not
            // deleted here.
            if (row.FromConfigFile)
            {
                // The file owns the connection; the row only carries state.
                if (fromFile.TryGetValue(row.Name, out MonitoredInstance? instance))
                {
                    result.Add(new EffectiveInstance(row.ConfiguredInstanceId, instance, true, row.Paused, selection, Fingerprint(instance, null)));
                }

                continue;
            }

            // A stored row whose name the configuration file also holds is
            // skipped: the file entry takes its place.
            if (fromFile.ContainsKey(row.Name))
            {
                continue;
            }

            (MonitoredInstance built, string? credentialError) = await ToInstanceAsync(row, cancellationToken).ConfigureAwait(false);
            result.Add(new EffectiveInstance(row.ConfiguredInstanceId, built, false, row.Paused, selection, Fingerprint(built, row.PasswordCipher), credentialError));
        }

        // An instance from the configuration file the repository has not
        // received yet is still monitored this cycle.
        foreach (EffectiveInstance fileInstance in FromConfigFileOnly().Where(f => !result.Any(r => r.FromConfigFile && string.Equals(r.Instance.Name, f.Instance.Name, StringComparison.OrdinalIgnoreCase))))
        {
            result.Add(fileInstance);
        }

        return result;
    }

    /// <summary>
    /// Resolves one instance by its stored id. The password is decrypted up
    /// front so a corrupt vault becomes a precise error here instead of an
    /// opaque one inside the collectors.
    /// </summary>
    public async Task<(ConfiguredInstanceRow Row, MonitoredInstance Instance)> GetAsync(int id, CancellationToken cancellationToken)
    {
        ConfiguredInstanceRow? row = await _repository.GetConfiguredInstanceAsync(id, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"Instans {id} findes ikke.");

        if (row.FromConfigFile)
        {
            // The first file entry with the name is used, matching the first-wins rule of the
            // other lookups, and no password is opened for a file instance.
            MonitoredInstance fileInstance = _options.Value.Instances.FirstOrDefault(i => string.Equals(i.Name, row.Name, StringComparison.OrdinalIgnoreCase))
                ?? throw new KeyNotFoundException($"{row.Name} står ikke længere i agentens konfigurationsfil.");

            return (row, fileInstance);
        }

        (MonitoredInstance instance, string? credentialError) = await ToInstanceAsync(row, cancellationToken).ConfigureAwait(false);
        // Unlike LoadAsync, a single-instance lookup refuses to return an instance whose password
        // cannot be opened.
        if (credentialError is not null)
        {
            throw new CredentialException(credentialError);
        }

        return (row, instance);
    }

    private async Task<(MonitoredInstance Instance, string? CredentialError)> ToInstanceAsync(ConfiguredInstanceRow row, CancellationToken cancellationToken)
    {
        MonitoredInstance instance = new()
        {
            Name = row.Name,
            Server = row.DataSource,
            Authentication = Enum.TryParse(row.Authentication, out AuthenticationMode mode) ? mode : AuthenticationMode.Windows,
            UserName = row.UserName,
            Encryption = Enum.TryParse(row.Encryption, out EncryptionMode encryption) ? encryption : EncryptionMode.Mandatory,
            TrustServerCertificate = row.TrustServerCertificate
        };

        // Only these two modes use a password; for any other mode the stored cipher is ignored and
        // any recorded credential error is left as it stands.
        if (instance.Authentication is not (AuthenticationMode.SqlLogin or AuthenticationMode.MicrosoftEntraPassword))
        {
            return (instance, null);
        }

        string? error = null;
        byte[]? cipher = row.PasswordCipher;
        // An empty cipher counts as no password, so Open is never called with zero bytes.
        if (cipher is null || cipher.Length == 0)
        {
            error = "Der er ikke angivet en adgangskode til SQL-login'et.";
        }
        else
        {
            try
            {
                // The data source and user name are passed with the cipher, so a password stored
                // for one login is opened only with that server and user. Only CredentialException
                // is caught; any other exception escapes the load.
                instance.Password = _key.Open(cipher, row.DataSource, row.UserName);
            }
            catch (CredentialException e)
            {
                error = e.Message;
                LogCredentialError(_logger, row.Name, e.Message);
            }
        }

        // Record the failure (or its clearance) on the row when it changed.
        if (!string.Equals(error, row.CredentialError, StringComparison.Ordinal))
        {
            await _repository.SetCredentialErrorAsync(row.ConfiguredInstanceId, error, cancellationToken).ConfigureAwait(false);
        }

        return (instance, error);
    }

    /// <summary>
    /// The rows restrict the instance - exactly those named are collected -
    /// rather than adapting to it. A database found later does not appear by
    /// itself; the user picks it, or turns on monitoring of new databases for
    /// the whole instance.
    /// </summary>
    private static DatabaseSelection Selection(ConfiguredInstanceRow row, IEnumerable<ConfiguredDatabaseRow> databases)
    {
        // Databases marked Gone take no part, so a database that reappears needs a new choice.
        List<ConfiguredDatabaseRow> live = [.. databases.Where(d => !d.Gone)];
        return new DatabaseSelection(
            row.MonitorNewDatabases,
            live.Where(d => d.Monitored).Select(d => d.DatabaseName),
            live.Where(d => !d.Monitored).Select(d => d.DatabaseName),
            live.Where(d => d.SendDynamicsAxToHub && d.IsDynamicsAx).Select(d => d.DatabaseName));
    }

    /// <summary>
    /// A stable fingerprint of everything that feeds the analyzer. Passwords
    /// are hashed rather than stored raw. When the vault cipher is absent, the
    /// decrypted password is the only remaining signal that something changed.
    /// </summary>
    private static string Fingerprint(MonitoredInstance instance, byte[]? cipher)
    {
        // The fields are joined with newlines in a fixed order, and changing the order or the
        // field set changes every fingerprint, which reads as a changed configuration.
        string joined = string.Join('\n',
            instance.Name,
            instance.Server,
            instance.Authentication,
            instance.UserName,
            instance.Provider,
            instance.Encryption,
            instance.TrustServerCertificate,
            instance.OdbcDriver,
            instance.TenantId,
            instance.Password is null ? string.Empty : "pw",
            cipher is null ? string.Empty : Convert.ToHexString(SHA256.HashData(cipher)),
            instance.Password is not null && cipher is null ? Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(instance.Password))) : string.Empty);

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(joined)));
    }

    /// <summary>The stored password could not be opened.</summary>
    /// <param name="logger">A logger instance.</param>
    /// <param name="instance">The instance name.</param>
    /// <param name="error">The error message.</param>
    [LoggerMessage(Level = LogLevel.Warning, Message = "{Instance}: the stored password cannot be used: {Error}")]
    private static partial void LogCredentialError(ILogger logger, string instance, string error);
}
