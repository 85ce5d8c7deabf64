using Microsoft.Extensions.Configuration;
using OblaLin.Repository;

namespace OblaLin.Agent.Setup;

/// <summary>
/// <c>OblaLin.Agent repository setup</c>: opretter eller opgraderer skemaet i repository-databasen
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
            var applied = await SchemaMigrator.MigrateAsync(connectionString).ConfigureAwait(false);
            await output.WriteLineAsync(applied == 0
                ? "Repository-databasen er allerede opdateret."
                : $"Repository-databasen er opdateret: {applied} script(s) anvendt.").ConfigureAwait(false);
            return 0;
        }
        catch (Exception ex) when (ex is Microsoft.Data.SqlClient.SqlException or InvalidOperationException)
        {
            await output.WriteLineAsync("Repository-databasen kunne ikke opdateres: " + ex.Message).ConfigureAwait(false);
            return 1;
        }
    }
}
