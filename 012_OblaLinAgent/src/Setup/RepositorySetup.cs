using Microsoft.Extensions.Configuration;
using Microsoft.Data.SqlClient;
using OblaLin.Repository;

namespace OblaLin.Agent.Setup;

/// <summary>
/// <c>OblaLin.Agent repository setup</c>: opretter repository-databasen, hvis den mangler, og opretter eller opgraderer dens skema
/// (<c>OblaLin:Repository:ConnectionString</c>) og returnerer.
/// </summary>
public static class RepositorySetup
{
    public static bool Handles(string[] args) => args is ["repository", ..];

    public static async Task<int> RunAsync(string[] args, TextWriter output)
    {
        ArgumentNullException.ThrowIfNull(output);
        if (args is not ["repository", "setup"])
        {
            await output.WriteLineAsync("Brug: OblaLin.Agent repository setup").ConfigureAwait(false);
            return 2;
        }

        var connectionString = CommandConfiguration.Load()[AgentOptions.SectionName + ":Repository:ConnectionString"];
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            await output.WriteLineAsync($"{AgentOptions.SectionName}:Repository:ConnectionString mangler. Angiv forbindelsen til repository-databasen (SQL Server 2016+, ikke en af de overvågede instanser).").ConfigureAwait(false);
            return 1;
        }

        try
        {
            if (await CreateDatabaseAsync(connectionString).ConfigureAwait(false) is { } created)
            {
                await output.WriteLineAsync($"Databasen {created} er oprettet.").ConfigureAwait(false);
            }

            var applied = await SchemaMigrator.MigrateAsync(connectionString).ConfigureAwait(false);
            await output.WriteLineAsync(applied == 0
                ? "Repository-databasen er allerede opdateret."
                : $"Repository-databasen er opdateret: {applied} script(s) anvendt.").ConfigureAwait(false);
            return 0;
        }
        catch (Exception ex) when (ex is SqlException or InvalidOperationException or ArgumentException)
        {
            await output.WriteLineAsync("Repository-databasen kunne ikke opdateres: " + ex.Message).ConfigureAwait(false);
            return 1;
        }
    }

    /// <summary>Creates the connection string's database from master when it does not exist; returns its name when it did not.</summary>
    private static async Task<string?> CreateDatabaseAsync(string connectionString)
    {
        var builder = new SqlConnectionStringBuilder(connectionString);
        var database = builder.InitialCatalog;
        if (string.IsNullOrEmpty(database))
        {
            return null;
        }

        builder.InitialCatalog = "master";
        await using var connection = new SqlConnection(builder.ConnectionString);
        await connection.OpenAsync().ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            IF DB_ID(@name) IS NULL
            BEGIN
                DECLARE @sql nvarchar(max) = N'CREATE DATABASE ' + QUOTENAME(@name);
                EXEC (@sql);
                SELECT 1;
            END
            ELSE
                SELECT 0;
            """;
        command.Parameters.AddWithValue("@name", database);
        return (int)(await command.ExecuteScalarAsync().ConfigureAwait(false))! == 1 ? database : null;
    }
}
