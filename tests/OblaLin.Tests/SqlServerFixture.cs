using Microsoft.Data.SqlClient;
using SqlServerStandIn;
using SqlServerStandIn.Tds;

namespace OblaLin.Tests;

/// <summary>
/// The SQL Server stand-in, started in-process on a free port for one test class, with a fresh
/// database of the class's own. Use it as a class fixture.
/// </summary>
public sealed class SqlServerFixture : IAsyncLifetime
{
    private const string Login = "oblalin";
    private const string Password = "Test-Password-1";
    private SqlServerHost? _host;

    /// <summary>A connection string to the class's database.</summary>
    public string ConnectionString { get; private set; } = string.Empty;

    public async Task InitializeAsync()
    {
        _host = new SqlServerHost(new SqlEngine(), 0, Login, Password);
        _host.Start();
        var database = "test_" + Guid.NewGuid().ToString("N");
        var server = new SqlConnectionStringBuilder
        {
            DataSource = $"127.0.0.1,{_host.Port}", UserID = Login, Password = Password, Encrypt = false, InitialCatalog = "master",
        };
        await using (var connection = new SqlConnection(server.ConnectionString))
        {
            await connection.OpenAsync();
            await using var create = new SqlCommand($"CREATE DATABASE [{database}];", connection);
            await create.ExecuteNonQueryAsync();
        }
        server.InitialCatalog = database;
        ConnectionString = server.ConnectionString;
    }

    public async Task DisposeAsync()
    {
        SqlConnection.ClearAllPools();
        if (_host is not null) await _host.DisposeAsync();
    }
}
