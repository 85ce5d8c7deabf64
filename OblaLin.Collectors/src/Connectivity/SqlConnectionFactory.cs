using Microsoft.Data.SqlClient;
using OblaLin.Core.Data;
using OblaLin.Core.Instances;

namespace OblaLin.Connectivity;

/// <summary>
/// Opens connections with Microsoft.Data.SqlClient and applies the agent's session settings, so
/// the monitoring waits briefly on locks and gives way in deadlocks.
/// </summary>
public sealed class SqlConnectionFactory : ISqlConnectionFactory
{
    public const string Provider = "SqlClient";

    public async Task<OpenedConnection> OpenAsync(ConnectionTarget target, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(target);

        SqlConnection connection = new(ConnectionString(target));
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using SqlCommand command = connection.CreateCommand();
            command.CommandText = AgentSession.Settings;
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        return new OpenedConnection(connection, Provider, usedLegacyFallback: false);
    }

    /// <summary>
    /// The application name is the prefix the collectors leave out as the agent's own sessions
    /// (program_name NOT LIKE N'OblaLin Pro%').
    /// </summary>
    internal static string ConnectionString(ConnectionTarget target)
    {
        SqlConnectionStringBuilder builder = new()
        {
            DataSource = target.Server,
            ApplicationName = DeadlockEvent.OwnApplicationName,
            Encrypt = target.Encryption == EncryptionMode.Optional ? SqlConnectionEncryptOption.Optional : SqlConnectionEncryptOption.Mandatory,
            TrustServerCertificate = target.TrustServerCertificate,
        };

        // Whole seconds, rounded up and at least 1, since 0 would mean no limit.
        if (target.ConnectTimeout is { } timeout)
        {
            builder.ConnectTimeout = Math.Max(1, (int)Math.Ceiling(timeout.TotalSeconds));
        }

        switch (target.Authentication)
        {
            case AuthenticationMode.SqlLogin:
                builder.UserID = target.UserName;
                builder.Password = target.Password;
                break;
            case AuthenticationMode.MicrosoftEntraPassword:
                builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryPassword;
                builder.UserID = target.UserName;
                builder.Password = target.Password;
                break;
            default:
                builder.IntegratedSecurity = true;
                break;
        }

        return builder.ConnectionString;
    }
}
