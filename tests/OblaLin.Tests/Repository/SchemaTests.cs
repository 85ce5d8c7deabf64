/*
 * Checks that migration applies every embedded script to the database, including the first one
 * named Initial, then applies none on a second call, and that the tables it made can be read while
 * still empty.
 */
using OblaLin.Repository;

namespace OblaLin.Tests.Repository;

public sealed class SchemaTests(SqlServerFixture server) : IClassFixture<SqlServerFixture>
{
    [Fact]
    public async Task Migrate_applies_the_embedded_scripts_once()
    {
        Assert.Contains(SchemaMigrator.Scripts(), s => s is { Version: 1, Name: "Initial" });
        var repository = new InsightRepository(server.ConnectionString);

        Assert.Equal(SchemaMigrator.Scripts().Count, await repository.MigrateAsync());
        Assert.Equal(0, await repository.MigrateAsync());
        // Every table the script made is there to read.
        Assert.Empty(await repository.GetInstancesAsync());
        Assert.Null(await repository.GetUpdateStatusAsync());
    }
}
