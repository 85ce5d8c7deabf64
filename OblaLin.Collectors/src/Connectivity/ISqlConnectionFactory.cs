using System.Data.Common;

namespace OblaLin.Connectivity;

/// <summary>Opens a connection to a SQL Server instance for the collectors and the synthetic SQL check.</summary>
public interface ISqlConnectionFactory
{
    Task<OpenedConnection> OpenAsync(ConnectionTarget target, CancellationToken cancellationToken);
}

/// <summary>
/// An open connection and the provider that made it. UsedLegacyFallback is true when only the
/// legacy ODBC provider could connect.
/// </summary>
public sealed class OpenedConnection(DbConnection connection, string provider, bool usedLegacyFallback) : IAsyncDisposable
{
    public DbConnection Connection { get; } = connection;

    public string Provider { get; } = provider;

    public bool UsedLegacyFallback { get; } = usedLegacyFallback;

    public ValueTask DisposeAsync() => Connection.DisposeAsync();
}
