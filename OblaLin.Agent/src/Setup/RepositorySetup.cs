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

    /// <summary>Creates the connection string's database from master when it cannot be opened because it does not exist; returns its name then.</summary>
    private static async Task<string?> CreateDatabaseAsync(string connectionString)
    {
        var builder = new SqlConnectionStringBuilder(connectionString);
        try
        {
            await using var existing = new SqlConnection(connectionString);
            await existing.OpenAsync().ConfigureAwait(false);
            return null;
        }
        catch (SqlException ex) when (ex.Number == 4060 && builder.InitialCatalog.Length > 0)
        {
            // 4060: the database named in the connection string does not exist (or the login may not open it).
        }

        var database = builder.InitialCatalog;
        builder.InitialCatalog = "master";
        await using var connection = new SqlConnection(builder.ConnectionString);
        await connection.OpenAsync().ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // A name cannot be a parameter; it is quoted as an identifier.
        command.CommandText = "CREATE DATABASE [" + database.Replace("]", "]]", StringComparison.Ordinal) + "];";
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        // The pool remembers the failed open for a while; it would refuse the new database at once.
        SqlConnection.ClearAllPools();
        return database;
    }
}
