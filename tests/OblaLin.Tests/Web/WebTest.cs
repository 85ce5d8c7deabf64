using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using OblaLin.Core.DynamicsAx;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Repository;
using OblaLin.Rules.Engine;

namespace OblaLin.Tests.Web;

/// <summary>The web as Program.cs joins it, in Development, over a migrated repository of the class's own on the stand-in.</summary>
public abstract partial class WebTest(SqlServerFixture server) : IClassFixture<SqlServerFixture>
{
    protected static readonly DateTimeOffset Now = new(DateTimeOffset.UtcNow.Ticks - DateTimeOffset.UtcNow.Ticks % TimeSpan.TicksPerSecond, TimeSpan.Zero);

    protected InsightRepository Repository { get; } = new(server.ConnectionString);

    /// <summary>The web with the given settings on top of the repository's connection string.</summary>
    protected async Task<WebApplicationFactory<Program>> WebAsync(params (string Key, string Value)[] settings)
    {
        await Repository.MigrateAsync();
        return new WebApplicationFactory<Program>().WithWebHostBuilder(web =>
        {
            web.UseEnvironment("Development");
            web.UseSetting("OblaLin:Repository:ConnectionString", server.ConnectionString);
            foreach (var (key, value) in settings)
            {
                web.UseSetting(key, value);
            }
        });
    }

    /// <summary>A client that keeps cookies and does not follow redirects.</summary>
    protected static HttpClient Client(WebApplicationFactory<Program> web)
        => web.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    /// <summary>Posts a form as the page holding it does: with the antiforgery field that page rendered.</summary>
    protected static async Task<HttpResponseMessage> PostFormAsync(HttpClient client, string page, string action, params (string Name, string Value)[] fields)
    {
        var html = await client.GetStringAsync(page);
        var token = AntiforgeryField().Match(html).Groups[1].Value;
        return await client.PostAsync(action, new FormUrlEncodedContent(
            fields.Select(f => KeyValuePair.Create(f.Name, f.Value)).Append(KeyValuePair.Create("__RequestVerificationToken", token))));
    }

    /// <summary>
    /// An instance SQL01 with one high finding, as a scan leaves it, and a Dynamics AX database AXPROD
    /// (again the same when called twice).
    /// </summary>
    protected async Task<(int InstanceId, long FindingId)> InstanceWithFindingAsync()
    {
        var id = await Repository.UpsertInstanceAsync("SQL01", new InstanceInfo
        {
            ServerName = "SQL01", Version = SqlServerVersion.Parse("15.0.2000.5"), Edition = "Standard Edition", EngineEdition = EngineEdition.Standard,
        }, "SqlClient", false, Now);
        await Repository.ApplyInstanceScanAsync(id,
        [
            new RuleResult
            {
                RuleId = "db-backup-001", RuleTitle = "Backup", Outcome = RuleOutcome.Findings,
                Findings =
                [
                    new Finding
                    {
                        RuleId = "db-backup-001", Severity = Severity.High, Title = "Ingen fuld backup af Sales", Subject = "database: Sales",
                        Explanation = "Databasen Sales har ingen fuld backup.", Recommendation = "Tag en fuld backup.",
                        Evidence = [new Evidence("Seneste backup", "aldrig")], FixScript = "BACKUP DATABASE [Sales] TO DISK = N'x';",
                    },
                ],
            },
        ], Now, default);
        await Repository.SaveCollectedAsync(id, "dynamics-ax", new AxDatabaseSnapshot
        {
            CapturedAt = Now, Databases = [new AxDatabase { Database = "AXPROD", Schema = "dbo", Version = AxVersion.Ax2012R2 }], AgentLogin = @"CORP\svc-oblalin",
        });
        return (id, (await Repository.GetActiveFindingsAsync(id)).Single().FindingId);
    }

    [GeneratedRegex("name=\"__RequestVerificationToken\" value=\"([^\"]+)\"")]
    private static partial Regex AntiforgeryField();
}
