/*
 * Tests the HTTP API end to end. The first test creates real tokens by running the built web
 * program's new-api-token command in a child process, then puts the printed hashes and scopes into
 * configuration and checks that a missing or unknown token gets 401, a token without the scope
 * gets 403, and one with the scope gets through. The second test stores data through both the API
 * and the repository, then checks that each listed GET route answers 200 with a known piece of
 * text. Token and Hash take their values out of the command's printed output with generated
 * regular expressions.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using OblaLin.Core.Servers;
using OblaLin.Core.SyntheticChecks;
using OblaLin.Repository;

namespace OblaLin.Tests.Web;

/// <summary>The HTTP API under /api/v1: tokens from the program's own command, scopes, and every route over stored data.</summary>
public sealed partial class ApiTests(SqlServerFixture server) : WebTest(server)
{
    /// <summary>Runs <c>OblaLin.Web new-api-token</c> as a user would; returns what it prints.</summary>
    private static async Task<(string Out, string Error)> NewApiTokenAsync(params string[] arguments)
    {
        // The executable of the current process runs OblaLin.Web.dll from the test output folder,
        // so the command is the same one a user would run.
        var start = new ProcessStartInfo(Environment.ProcessPath!) { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "OblaLin.Web.dll"));
        start.ArgumentList.Add("new-api-token");
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        // Standard output is read to its end first, then standard error, and only after that does
        // the test wait for the process to exit.
        var output = await process.StandardOutput.ReadToEndAsync();
        var error = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (output, error);
    }

    [Fact]
    public async Task New_api_token_opens_the_api_and_scopes_decide_what_it_may_do()
    {
        // Given only a name, the token is used below as a read token. The other two get explicit
        // comma-separated scopes.
        var (read, _) = await NewApiTokenAsync("grafana");
        var (admin, _) = await NewApiTokenAsync("automation", "--scope", "read,config:write");
        var (support, _) = await NewApiTokenAsync("helpdesk", "--scope", "support:write");
        // An unknown scope prints nothing on standard output and lists the allowed scopes on
        // standard error.
        var (none, unknown) = await NewApiTokenAsync("x", "--scope", "read,delete");
        Assert.Equal(("", "Ukendt scope: delete. Mulige: read, support:write, config:write."), (none, unknown.Trim()));

        // The grafana token is configured in the short form, as a bare hash string. The other two
        // use a hash plus an indexed scopes list. Windows authentication stays on for the site, so
        // bearer tokens must work beside it.
        await using var web = await WebAsync(
            ("OblaLin:Web:Authentication", "Windows"),
            ("OblaLin:Web:ApiTokens:grafana", Hash(read)),
            ("OblaLin:Web:ApiTokens:automation:hash", Hash(admin)),
            ("OblaLin:Web:ApiTokens:automation:scopes:0", "read"),
            ("OblaLin:Web:ApiTokens:automation:scopes:1", "config:write"),
            ("OblaLin:Web:ApiTokens:helpdesk:hash", Hash(support)),
            ("OblaLin:Web:ApiTokens:helpdesk:scopes:0", "support:write"));
        // Stores the SQL01 instance with a finding, so the instance list has something to contain.
        await InstanceWithFindingAsync();
        // Negotiate needs a real server (Kestrel) for its connection state.
        web.UseKestrel(0);
        web.StartServer();
        var client = web.CreateClient();
        // Local helper: a JSON body is sent only when one is given, and the Bearer header is set
        // only when a token is given.
        HttpRequestMessage Request(HttpMethod method, string path, string? token, object? body = null)
        {
            var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
            if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return request;
        }

        // A read token reaches the instance list, the metrics text (names starting "oblalin_") and
        // the OpenAPI document.
        var instances = await client.SendAsync(Request(HttpMethod.Get, "/api/v1/instances", Token(read)));
        Assert.Equal(HttpStatusCode.OK, instances.StatusCode);
        Assert.Contains("SQL01", await instances.Content.ReadAsStringAsync());
        Assert.Contains("oblalin_", await (await client.SendAsync(Request(HttpMethod.Get, "/metrics", Token(read)))).Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(Request(HttpMethod.Get, "/api/v1/openapi.json", Token(read)))).StatusCode);

        // No token, an unknown one, and a token without the read scope.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(Request(HttpMethod.Get, "/api/v1/instances", null))).StatusCode);
        // The token has the right prefix but matches no configured hash, so the result is 401. The
        // support token is known but lacks read, so the result is 403.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(Request(HttpMethod.Get, "/api/v1/instances", "sqli_wrong"))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.SendAsync(Request(HttpMethod.Get, "/api/v1/instances", Token(support)))).StatusCode);

        // Changes need config:write; filing a support case needs support:write.
        var server = new { name = "App02", host = "app02.corp", role = "Application", watchedServices = Array.Empty<string>(), ignoredServices = Array.Empty<string>() };
        // Creating a server needs config:write: the read token is refused, and the automation
        // token creates it.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.SendAsync(Request(HttpMethod.Post, "/api/v1/windows-servers", Token(read), server))).StatusCode);
        Assert.Equal(HttpStatusCode.Created, (await client.SendAsync(Request(HttpMethod.Post, "/api/v1/windows-servers", Token(admin), server))).StatusCode);
        var supportCase = new { clientRequestId = Guid.NewGuid(), title = "Hjælp", contactName = "Anna", contactEmail = "anna@corp.example" };
        // The automation token has config:write but not support:write. The support token passes
        // the scope check, and the request is then refused by the licence edition text.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.SendAsync(Request(HttpMethod.Post, "/api/v1/support-cases", Token(admin), supportCase))).StatusCode);
        var refused = await client.SendAsync(Request(HttpMethod.Post, "/api/v1/support-cases", Token(support), supportCase));
        Assert.Contains("Supportsager kræver Professional eller Enterprise", await refused.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Every_route_answers_with_stored_data()
    {
        // With this setting on, the finding detail below is expected to contain the BACKUP
        // DATABASE text.
        await using var web = await WebAsync(("OblaLin:Web:ApiIncludesSensitiveEvidence", "true"));
        var (_, findingId) = await InstanceWithFindingAsync();
        // Publishing an agent key with service account CORP\svc-oblalin is what the grant-script
        // routes are expected to show.
        using var agentKey = System.Security.Cryptography.RSA.Create(2048);
        await Repository.PublishAgentKeyAsync(new AgentKeyRow
        {
            KeyId = "k1", PublicKey = agentKey.ExportSubjectPublicKeyInfo(), MachineName = "AGENT01", ServiceAccount = @"CORP\svc-oblalin",
            Domain = "CORP", CreatedAt = Now.UtcDateTime, LastSeenAt = Now.UtcDateTime,
        });
        var client = Client(web);

        // Configuration through the API as an automation would make it.
        var added = await client.PostAsJsonAsync("/api/v1/monitored-instances", new { name = "SQL02", server = "sql02.corp" });
        Assert.Equal(HttpStatusCode.Created, added.StatusCode);
        // The create response nests the new id under "instance.instanceId".
        var instanceId = (await added.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("instance").GetProperty("instanceId").GetInt32();
        var serverResponse = await client.PostAsJsonAsync("/api/v1/windows-servers",
            new { name = "App01", host = "app01.corp", role = "Application", watchedServices = new[] { "Spooler" }, ignoredServices = Array.Empty<string>() });
        Assert.Equal(HttpStatusCode.Created, serverResponse.StatusCode);
        // Single is valid because App01 is the only server stored in this test's database.
        var serverId = (await Repository.GetWindowsServersAsync()).Single().ServerId;
        // A disk snapshot, so the server's disks route has NTFS to return.
        await Repository.SaveServerSnapshotAsync(serverId, "disks", new ServerDiskSnapshot { CapturedAt = Now, Disks = [new ServerDisk("C:", "System", "NTFS", 100, 2)] }, Now);
        var checkResponse = await client.PostAsJsonAsync("/api/v1/synthetic-checks", new
        {
            name = "Intranet", kind = SyntheticCheckKind.Tcp, settings = new { host = "intranet.corp", port = 443 }, intervalSeconds = 300, timeoutSeconds = 10,
        });
        Assert.Equal(HttpStatusCode.Created, checkResponse.StatusCode);
        var checkId = (await Repository.GetSyntheticChecksAsync()).Single().CheckId;
        // Adding the instance through the API is expected to queue a ConnectionTest agent request,
        // whose id the agent-requests route needs.
        var requestId = (await Repository.GetLatestAgentRequestAsync(instanceId, "ConnectionTest"))!.RequestId;
        // The support request is linked to the finding and to SQL01, and Single below relies on it
        // being the only case.
        await Repository.AddSupportRequestAsync(new NewSupportRequest(Guid.NewGuid(), "Langsom backup", null, "Anna", "anna@corp.example", null, "anna",
            findingId, "SQL01", "db-backup-001", "database: Sales"), Now);
        var caseId = (await Repository.GetSupportCasesAsync()).Single().CaseId;

        // Each pair is a route and text its body must contain. "[" only proves that a JSON array
        // came back.
        foreach (var (path, text) in new[]
        {
            ("/api/v1/instances", "SQL01"),
            ("/api/v1/findings", "Ingen fuld backup af Sales"),
            ($"/api/v1/findings/{findingId}", "BACKUP DATABASE [Sales]"),
            ("/api/v1/rules", "db-backup-001"),
            ("/api/v1/instances/SQL01/rule-states", "db-backup-001"),
            ("/api/v1/reports", "driftsrapport"),
            ("/api/v1/reports/driftsrapport", "SQL01"),
            ("/api/v1/reports/analyse?instance=SQL01", "SQL01"),
            ("/api/v1/reports/rettigheder", "SQL01"),
            ("/api/v1/instances/SQL01/analysis", "Ingen fuld backup af Sales"),
            ("/api/v1/instances/SQL01/top-sql", "["),
            ("/api/v1/instances/SQL01/disks", "SQL01"),
            ("/api/v1/instances/SQL01/configuration", "SQL01"),
            ("/api/v1/instances/SQL01/privileges", "SQL01"),
            ("/api/v1/privileges", "SQL01"),
            ("/api/v1/instances/SQL01/activity", "SQL01"),
            ("/api/v1/instances/SQL01/tempdb", "SQL01"),
            ("/api/v1/instances/SQL01/replication", "SQL01"),
            ("/api/v1/instances/SQL01/index-usage", "SQL01"),
            ("/api/v1/instances/SQL01/error-log", "SQL01"),
            ("/api/v1/instances/SQL01/wait-types/CXPACKET", "CXPACKET"),
            ("/api/v1/monitored-instances", "SQL02"),
            ($"/api/v1/monitored-instances/{instanceId}", "sql02.corp"),
            ($"/api/v1/monitored-instances/{instanceId}/connection-test", "ConnectionTest"),
            ($"/api/v1/monitored-instances/{instanceId}/databases", "["),
            ($"/api/v1/monitored-instances/{instanceId}/grant-script", "svc-oblalin"),
            ($"/api/v1/agent-requests/{requestId}", "ConnectionTest"),
            ("/api/v1/dynamics-ax/databases", "AXPROD"),
            ("/api/v1/dynamics-ax/detection-problems", "["),
            ("/api/v1/dynamics-ax/grant-script?instance=SQL01&database=AXPROD", "svc-oblalin"),
            ("/api/v1/dynamics-ax/batch-jobs", "["),
            ("/api/v1/dynamics-ax/batch-runs", "["),
            ("/api/v1/dynamics-ax/number-sequences", "["),
            ("/api/v1/dynamics-ax/recids", "["),
            ("/api/v1/dynamics-ax/sequence-samples?instance=SQL01", "["),
            ("/api/v1/dynamics-ax/blocking", "["),
            ("/api/v1/windows-servers", "App01"),
            ($"/api/v1/windows-servers/{serverId}", "Spooler"),
            ($"/api/v1/windows-servers/{serverId}/test", "ServerTest"),
            ($"/api/v1/windows-servers/{serverId}/grant-script", "svc-oblalin"),
            ($"/api/v1/windows-servers/{serverId}/performance", "["),
            ($"/api/v1/windows-servers/{serverId}/disks", "NTFS"),
            ($"/api/v1/windows-servers/{serverId}/services", "capturedAt"),
            ($"/api/v1/windows-servers/{serverId}/events", "capturedAt"),
            ($"/api/v1/windows-servers/{serverId}/tasks", "capturedAt"),
            ($"/api/v1/windows-servers/{serverId}/rule-states", "["),
            ("/api/v1/server-findings", "["),
            ("/api/v1/synthetic-checks", "Intranet"),
            ($"/api/v1/synthetic-checks/{checkId}", "intranet.corp"),
            ($"/api/v1/synthetic-checks/{checkId}/results", "["),
            ($"/api/v1/synthetic-checks/{checkId}/rule-states", "["),
            ("/api/v1/support-cases", "Langsom backup"),
            ($"/api/v1/support-cases/{caseId}", "anna@corp.example"),
        })
        {
            var response = await client.GetAsync(path);
            var body = await response.Content.ReadAsStringAsync();
            // Math.Min keeps the slice within bounds when the body is shorter than the 2000
            // characters shown on failure.
            Assert.True(response.StatusCode == HttpStatusCode.OK, $"{path}: {(int)response.StatusCode} {body[..Math.Min(2000, body.Length)]}");
            Assert.True(body.Contains(text, StringComparison.Ordinal), $"{path} lacks {text}: {body[..Math.Min(500, body.Length)]}");
        }

        // The support case closes through the API: accepted for the agent to send, 404 for an unknown case.
        var close = await client.PostAsJsonAsync($"/api/v1/support-cases/{caseId}/close", new { comment = "Løst" });
        // Closing answers 202 Accepted, yet the comment is already stored in the repository when
        // the response arrives.
        Assert.Equal(HttpStatusCode.Accepted, close.StatusCode);
        Assert.Equal("Løst", (await Repository.GetSupportCaseAsync(caseId))!.CloseComment);
        // caseId + 1 is unknown because only one case exists.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsJsonAsync($"/api/v1/support-cases/{caseId + 1}/close", new { })).StatusCode);
    }

    /// <summary>
    /// Takes the first "sqli_" run from the printed text; if there is none, the result is an empty
    /// string.
    /// </summary>
    private static string Token(string printed) => TokenLine().Match(printed).Groups[1].Value;

    /// <summary>
    /// Matches "sha256:" followed by exactly 64 upper-case hex digits, the form the configuration
    /// entries above take.
    /// </summary>
    private static string Hash(string printed) => HashPart().Match(printed).Groups[1].Value;

    /// <summary>
    /// The regular expressions are generated at build time into the partial methods declared below.
    /// </summary>
    [GeneratedRegex(@"(sqli_[A-Za-z0-9_-]+)")]
    private static partial Regex TokenLine();

    [GeneratedRegex(@"(sha256:[0-9A-F]{64})")]
    private static partial Regex HashPart();
}
