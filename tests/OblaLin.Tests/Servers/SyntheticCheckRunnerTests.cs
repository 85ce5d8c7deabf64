using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.SqlClient;
using OblaLin.Connectivity;
using OblaLin.Core.SyntheticChecks;
using OblaLin.Servers.Synthetic;

namespace OblaLin.Tests.Servers;

/// <summary>
/// The synthetic checks against listeners on 127.0.0.1, the SQL Server stand-in, and the AX logon
/// through the Business Connector stand-in (built beside the tests).
/// </summary>
public sealed class SyntheticCheckRunnerTests(SqlServerFixture server) : IClassFixture<SqlServerFixture>
{
    /// <summary>
    /// A single runner with the system clock serves every test; what differs between cases is only
    /// the SyntheticCheckRun passed to RunAsync.
    /// </summary>
    private static readonly SyntheticCheckRunner Runner = new(new SqlConnectionFactory(), new BusinessConnectorLocator(), new ProcessRunner(), TimeProvider.System);

    /// <summary>
    /// The password travels beside the settings, not inside them; leaving it null is how the SQL
    /// test checks the case where no password is stored.
    /// </summary>
    private static Task<SyntheticCheckResult> Run(string kind, SyntheticCheckSettings settings, string? password = null) =>
        Runner.RunAsync(new SyntheticCheckRun(kind, settings, TimeSpan.FromSeconds(20), password), CancellationToken.None);

    private static TcpListener Listen()
    {
        // Port 0 makes the operating system choose a free port, which Port reads back once Start
        // has bound the socket.
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        return listener;
    }

    private static int Port(TcpListener listener) => ((IPEndPoint)listener.LocalEndpoint).Port;

    /// <summary>A port nothing listens on.</summary>
    private static int ClosedPort()
    {
        // Binding and then stopping yields a port that was free a moment ago and now has no
        // listener, so a connection to it is refused.
        TcpListener listener = Listen();
        int port = Port(listener);
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task Tcp_check_connects_or_says_why_not()
    {
        using TcpListener listener = Listen();
        SyntheticCheckResult open = await Run(SyntheticCheckKind.Tcp, new() { Host = "127.0.0.1", Port = Port(listener) });
        Assert.True(open.Success, open.Message);

        SyntheticCheckResult refused = await Run(SyntheticCheckKind.Tcp, new() { Host = "127.0.0.1", Port = ClosedPort() });
        Assert.False(refused.Success);
        Assert.Contains("blev afvist", refused.Message);
    }

    [Fact]
    public async Task Http_check_judges_status_and_text()
    {
        // HttpListener prefixes need an explicit port, so a free one is taken from ClosedPort and
        // then bound here.
        int port = ClosedPort();
        using HttpListener server = new();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                HttpListenerContext context = await server.GetContextAsync();
                // Only /ax answers 200 and every other path answers 503, while the body is the
                // same for both, so the root request below fails on status alone.
                context.Response.StatusCode = context.Request.Url!.AbsolutePath == "/ax" ? 200 : 503;
                byte[] body = Encoding.UTF8.GetBytes("<h1>Velkommen til Enterprise Portal</h1>");
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });

        // The expected text is lower case while the page says "Enterprise Portal", so this passes
        // only if the match ignores case.
        SyntheticCheckResult found = await Run(SyntheticCheckKind.Http, new() { Url = new($"http://127.0.0.1:{port}/ax"), ExpectedText = "enterprise portal" });
        Assert.True(found.Success, found.Message);
        Assert.Contains(found.Details, d => d.Name == "HTTP-status" && d.Value == "200 OK");

        SyntheticCheckResult missing = await Run(SyntheticCheckKind.Http, new() { Url = new($"http://127.0.0.1:{port}/ax"), ExpectedText = "Logon" });
        Assert.False(missing.Success);
        Assert.Contains("indeholdt ikke \"Logon\"", missing.Message);

        SyntheticCheckResult down = await Run(SyntheticCheckKind.Http, new() { Url = new($"http://127.0.0.1:{port}/") });
        Assert.False(down.Success);
        Assert.StartsWith("Svarede 503", down.Message);
    }

    [Fact]
    public async Task Dns_check_resolves_and_compares_addresses()
    {
        SyntheticCheckResult resolved = await Run(SyntheticCheckKind.Dns, new() { Host = "localhost", ExpectedAddresses = ["127.0.0.1"] });
        Assert.True(resolved.Success, resolved.Message);

        SyntheticCheckResult elsewhere = await Run(SyntheticCheckKind.Dns, new() { Host = "localhost", ExpectedAddresses = ["10.20.30.40"] });
        Assert.False(elsewhere.Success);
        Assert.Contains("forventede 10.20.30.40", elsewhere.Message);
    }

    [Fact]
    public async Task Ax_logon_check_tests_the_port_then_logs_on_through_the_business_connector()
    {
        using TcpListener aos = Listen();
        // The JSON file maps "host:port" of the listener to the companies DAT and USMF. The two
        // environment variables point the AX logon at this file and at the AxBusinessConnector
        // folder in the test output. They are set for the whole process and are not reset
        // afterwards.
        string systems = Path.Combine(Path.GetTempPath(), $"oblalin-ax-{Environment.ProcessId}.json");
        File.WriteAllText(systems, $$"""{ "127.0.0.1:{{Port(aos)}}": ["DAT", "USMF"] }""");
        Environment.SetEnvironmentVariable("OBLALIN_AX_SERVERS", systems);
        Environment.SetEnvironmentVariable(BusinessConnectorLocator.Variable, Path.Combine(AppContext.BaseDirectory, "AxBusinessConnector"));

        // Company "dat" is written in lower case but must match "DAT" in the file.
        SyntheticCheckResult logon = await Run(SyntheticCheckKind.AxLogon, new() { Host = "127.0.0.1", Port = Port(aos), Company = "dat" });
        Assert.True(logon.Success, logon.Message);
        Assert.False(logon.Partial);
        Assert.Contains(logon.Details, d => d.Name == "Logon tog");

        SyntheticCheckResult company = await Run(SyntheticCheckKind.AxLogon, new() { Host = "127.0.0.1", Port = Port(aos), Company = "XYZ" });
        Assert.False(company.Success);
        Assert.StartsWith("Logon i AX fejlede: ", company.Message);
        Assert.Contains("XYZ", company.Message);

        // With BusinessConnectorLogon off, only the port is tested, and a reachable port gives a
        // partial success.
        SyntheticCheckResult portOnly = await Run(SyntheticCheckKind.AxLogon, new() { Host = "127.0.0.1", Port = Port(aos), BusinessConnectorLogon = false });
        Assert.True(portOnly.Success && portOnly.Partial);

        // A closed port stops the check at its first step, so no Business Connector detail is
        // produced.
        SyntheticCheckResult down = await Run(SyntheticCheckKind.AxLogon, new() { Host = "127.0.0.1", Port = ClosedPort(), Company = "DAT" });
        Assert.False(down.Success);
        Assert.StartsWith("AOS-porten svarer ikke.", down.Message);
        Assert.DoesNotContain(down.Details, d => d.Name == "Business Connector");
    }

    [Fact]
    public async Task Sql_check_logs_in_and_counts_the_rows_of_its_query()
    {
        SqlConnectionStringBuilder target = new(server.ConnectionString);
        await using (SqlConnection connection = new(server.ConnectionString))
        {
            await connection.OpenAsync();
            // Three rows, so the row count that the check reports must be "3".
            await using SqlCommand setup = new("CREATE TABLE dbo.Ordre (Id int NOT NULL); INSERT INTO dbo.Ordre (Id) VALUES (1), (2), (3);", connection);
            await setup.ExecuteNonQueryAsync();
        }

        string[] address = target.DataSource.Split(',');
        SyntheticCheckSettings settings = new()
        {
            Server = address[0], Port = int.Parse(address[1]), Database = target.InitialCatalog, Authentication = "SqlLogin",
            UserName = target.UserID, Encryption = "Optional", Query = "SELECT Id FROM dbo.Ordre"
        };

        SyntheticCheckResult counted = await Run(SyntheticCheckKind.Sql, settings, target.Password);
        Assert.True(counted.Success, counted.Message);
        Assert.Contains(counted.Details, d => d.Name == "Rækker" && d.Value == "3");

        SyntheticCheckResult login = await Run(SyntheticCheckKind.Sql, settings, "forkert");
        Assert.StartsWith("Login på SQL Server fejlede: ", login.Message);

        // The with expression copies the settings and changes only Query, so the login still
        // succeeds and the failure comes from the missing table.
        SyntheticCheckResult query = await Run(SyntheticCheckKind.Sql, settings with { Query = "SELECT Id FROM dbo.Findes_ikke" }, target.Password);
        Assert.StartsWith("Forespørgslen fejlede: ", query.Message);

        // Neither a missing password nor a query that writes reaches the server.
        Assert.StartsWith("Der er ikke gemt en adgangskode", (await Run(SyntheticCheckKind.Sql, settings)).Message);
        Assert.StartsWith("Forespørgslen køres ikke: ", (await Run(SyntheticCheckKind.Sql, settings with { Query = "DELETE FROM dbo.Ordre" }, target.Password)).Message);
        // Success is checked last for the two failing runs; earlier lines check only that their
        // messages start with the right step.
        Assert.False(login.Success || query.Success);
    }
}
