/*
 * Fills the repository the way collection and scans would, then requests every page and checks
 * that each answers 200 and contains a text drawn from that data. The second test downloads three
 * PDF reports and a stored deadlock graph, reads the health and OpenAPI documents, and checks that
 * unknown instances and unknown deadlock ids answer 404. Both tests rely on
 * InstanceWithFindingAsync for SQL01, its backup finding and the AXPROD database, and the test
 * data is stamped with the same second-rounded Now.
 */
using System.Net;
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.SyntheticChecks;
using OblaLin.Repository;
using OblaLin.Rules.Engine;

namespace OblaLin.Tests.Web;

/// <summary>Every page, download and the health and OpenAPI documents, over what the agent's writers store.</summary>
public sealed class PageTests(SqlServerFixture server) : WebTest(server)
{
    [Fact]
    public async Task Pages_show_what_the_repository_holds()
    {
        await using var web = await WebAsync();
        // The returned ids feed the finding routes below.
        var (instanceId, findingId) = await InstanceWithFindingAsync();
        // This snapshot is what the configuration page lists.
        await Repository.SaveCollectedAsync(instanceId, "configuration", new ConfigurationSnapshot
        {
            CapturedAt = Now, Options = [new ConfigurationOption("max degree of parallelism", 4, 4)],
        });
        // One error log group whose message text the error log page must show.
        await Repository.SaveCollectedAsync(instanceId, "error-log", new ErrorLogSnapshot
        {
            CapturedAt = Now, Source = ErrorLogSource.ErrorLog, ReadUntil = Now,
            Groups = [new ErrorLogGroup(ErrorLogCategory.Corruption, 823, 24, 3, Now.AddHours(-1), Now, "I/O error 823 on Sales.mdf")],
        });
        // The server's watched service, Spooler, must appear on its detail page.
        var serverId = await Repository.AddWindowsServerAsync(new NewWindowsServer("App01", "app01.corp", "Application", ["Spooler"], []), "anna", Now);
        // A server-scoped scan with one finding opens exactly one finding, and its id is taken for
        // the server finding route.
        var serverFinding = (await Repository.ApplyScopedScanAsync(FindingScope.Server, serverId,
        [
            new RuleResult
            {
                RuleId = "srv-disk-001", RuleTitle = "Diskplads", Outcome = RuleOutcome.Findings,
                Findings = [new Finding { RuleId = "srv-disk-001", Severity = Severity.High, Title = "C: er næsten fuld", Subject = "C:", Explanation = "Kun 2 % fri.", Recommendation = "Ryd op." }],
            },
        ], Now, default)).Opened.Single().FindingId;
        // An HTTP check whose URL must appear on its detail page.
        var checkId = await Repository.AddSyntheticCheckAsync(new SyntheticCheckInput("Intranet", SyntheticCheckKind.Http, null,
            new SyntheticCheckSettings { Url = new Uri("https://intranet.corp/") }, null, null, 300, 15), "anna", Now);
        // A configured instance whose name and host appear on the setup pages.
        var configuredId = await Repository.AddConfiguredInstanceAsync(new NewConfiguredInstance("SQL02", "sql02.corp", null,
            "Windows", null, null, null, "Mandatory", false, true, Paused: false), "anna", Now);

        // The default client follows redirects, so each route is judged on the page that finally
        // comes back.
        var client = web.CreateClient();
        // Each pair is a route and a text its page must contain. The not-found route is expected
        // to answer 200 with its message.
        foreach (var (path, text) in new[]
        {
            ("/", "SQL01"),
            ("/instanser/SQL01", "Ingen fuld backup af Sales"),
            ("/instanser/SQL01/konfiguration", "max degree of parallelism"),
            ("/instanser/SQL01/fejllog", "I/O error 823 on Sales.mdf"),
            ("/instanser/SQL01/rettigheder", "SQL01"),
            ("/instanser/SQL01/ventetyper/CXPACKET", "CXPACKET"),
            ("/instanser/SQL01/sql?noegle=0x01", "SQL01"),
            ("/instanser/SQL01/analyse", "Tungeste forespørgsler"),
            ("/fund", "Ingen fuld backup af Sales"),
            ($"/fund/{findingId}", "BACKUP DATABASE [Sales]"),
            ("/rettigheder", "Rettigheder"),
            ("/rapporter", "/rapporter/driftsrapport.pdf?dage=30"),
            ("/dynamics-ax/databaser", "AXPROD"),
            ("/dynamics-ax/batch", "Batch"),
            ("/dynamics-ax/nummerserier", "Nummerserier"),
            ("/dynamics-ax/recid", "RecId"),
            ("/dynamics-ax/blokering", "blokering"),
            ("/servere", "App01"),
            ($"/servere/{serverId}", "Spooler"),
            ($"/servere/fund/{serverFinding}", "C: er næsten fuld"),
            ("/syntetiske-tjek", "Intranet"),
            ($"/syntetiske-tjek/{checkId}", "https://intranet.corp/"),
            ("/opsaetning/instanser", "SQL02"),
            ($"/opsaetning/instanser/{configuredId}", "sql02.corp"),
            ("/support", "Supportsager kræver et abonnement"),
            ("/system", "System"),
            ("/ikke-fundet", "Siden findes ikke"),
            ("/vaelg/fejllog", "/instanser/SQL01/fejllog"),
            ("/vaelg/analyse", "/instanser/SQL01/analyse"),
            ("/vaelg/topsql", "/instanser/SQL01/analyse#topsql"),
            ("/vaelg/ventetyper", "/instanser/SQL01#ventetider"),
            ("/vaelg/disk", "/instanser/SQL01#disk"),
            ("/vaelg/konfiguration", "/instanser/SQL01/konfiguration"),
        })
        {
            var response = await client.GetAsync(path);
            var html = await response.Content.ReadAsStringAsync();
            // The failure message holds the status and at most the first 2000 characters of the
            // body.
            Assert.True(response.StatusCode == HttpStatusCode.OK, $"{path}: {(int)response.StatusCode} {html[..Math.Min(2000, html.Length)]}");
            // The comparison is ordinal, so case and accents must match exactly.
            Assert.True(html.Contains(text, StringComparison.Ordinal), $"{path} lacks {text}");
        }
    }

    [Fact]
    public async Task Reports_deadlock_graph_health_and_openapi_download()
    {
        await using var web = await WebAsync();
        var (instanceId, _) = await InstanceWithFindingAsync();
        // A deadlock with a small graph XML, later downloaded as .xdl.
        await Repository.SaveCollectedAsync(instanceId, "deadlocks", new DeadlockSnapshot
        {
            CapturedAt = Now, NewDeadlocks = [new DeadlockEvent { Time = Now, Processes = [], GraphXml = "<deadlock><victim-list/></deadlock>" }],
        });
        // It is read back within an hour either side of Now to get its id.
        var deadlock = (await Repository.GetDeadlocksAsync(instanceId, Now.AddHours(-1), Now.AddHours(1))).Single();

        var client = web.CreateClient();
        // The time window is formatted in the local time zone with the reports' own formatter and
        // escaped for the query string.
        var from = Uri.EscapeDataString(OblaLin.Reports.TimeWindow.ToInput(Now.AddHours(-1), TimeZoneInfo.Local));
        var to = Uri.EscapeDataString(OblaLin.Reports.TimeWindow.ToInput(Now, TimeZoneInfo.Local));
        foreach (var path in new[] { "/rapporter/driftsrapport.pdf?dage=30", "/rapporter/rettigheder.pdf?instans=SQL01", $"/analyse.pdf?instans=SQL01&fra={from}&til={to}" })
        {
            var response = await client.GetAsync(path);
            Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
            Assert.Equal("application/pdf", response.Content.Headers.ContentType?.MediaType);
            // PdfPig opens the bytes, and the text of all pages joined together must mention
            // SQL01.
            using var pdf = UglyToad.PdfPig.PdfDocument.Open(await response.Content.ReadAsByteArrayAsync());
            Assert.Contains("SQL01", string.Concat(pdf.GetPages().Select(p => p.Text)));
        }
        // An unknown instance name gives 404 rather than an empty report.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/rapporter/rettigheder.pdf?instans=UKENDT")).StatusCode);

        // The download returns the stored XML unchanged.
        Assert.Equal("<deadlock><victim-list/></deadlock>", await client.GetStringAsync($"/deadlocks/{deadlock.DeadlockId}.xdl"));
        // Adding 1000 to the only stored id gives an id with no row, which answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/deadlocks/{deadlock.DeadlockId + 1000}.xdl")).StatusCode);
        Assert.Contains("\"ok\"", await client.GetStringAsync("/health"));
        // The OpenAPI document lists the support-case route.
        Assert.Contains("/api/v1/support-cases", await client.GetStringAsync("/api/v1/openapi.json"));
    }
}
