using OblaLin.Repository;

namespace OblaLin.Tests.Repository;

/// <summary>A test class of its own database on the stand-in, with the schema migrated.</summary>
public abstract class RepositoryTest(SqlServerFixture server) : IClassFixture<SqlServerFixture>
{
    /// <summary>Now, to the whole second as the repository stores times.</summary>
    protected static readonly DateTimeOffset Now = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());

    protected async Task<InsightRepository> MigratedAsync()
    {
        var repository = new InsightRepository(server.ConnectionString);
        await repository.MigrateAsync();
        return repository;
    }
}
