/*
 * Runs the agent end to end, and also its monthly report service directly. The first test seeds a
 * migrated repository with a Windows server whose CIM data comes from a JSON file, a TCP check, a
 * paused instance whose password was sealed for another key, and four queued requests. It then
 * starts the built OblaLin.Agent.dll under dotnet, configured only through environment variables,
 * and polls the repository and the HTTP receiver until the agent has answered, notified and stored
 * findings. The second test drives MonthlyReportService with a hand-moved clock against a local
 * aiosmtpd server that stores mail as files. Each test owns a temporary directory and a child
 * process, and removes both in its finally block.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using OblaLin.Core.Configuration;
using OblaLin.Core.SyntheticChecks;
using OblaLin.Licensing;
using OblaLin.Repository;
using OblaLin.Tests.Notifications;

namespace OblaLin.Tests.Agent;

/// <summary>
/// The agent as its Program starts it: OblaLin.Agent.dll in a process of its own, configured through the
/// environment, against the SQL Server stand-in (repository), the CIM stand-in and an HTTP receiver.
/// </summary>
public sealed class AgentHostTests(SqlServerFixture server) : IClassFixture<SqlServerFixture>
{
    [Fact]
    public async Task The_started_agent_answers_the_webs_requests_watches_servers_reports_an_unreachable_instance_and_sends_nothing_to_the_hub()
    {
        // The CIM host files, the agent's working directory and its data directory all live here,
        // so the finally block removes everything the agent wrote.
        var root = Directory.CreateTempSubdirectory("oblalin-agent").FullName;
        // One receiver serves as the webhook endpoint, the hub URL and the target of the TCP
        // check; Received reads what it has recorded.
        using var receiver = new NotificationTests.Receiver();
        var repository = new InsightRepository(server.ConnectionString);
        await repository.MigrateAsync();
        var now = DateTimeOffset.UtcNow;

        // What the web stores and queues.
        Directory.CreateDirectory(Path.Combine(root, "cim"));
        // The file is named after the host app01 that the server is added with below; the
        // SQLI-WIN-007 finding asserted later has to come from this data.
        await File.WriteAllTextAsync(Path.Combine(root, "cim", "app01.json"), """
            { "namespaces": { "root/cimv2": {
                "Win32_OperatingSystem": [ { "Caption": "Microsoft Windows Server 2022 Standard", "Version": "10.0.20348", "BuildNumber": "20348",
                    "LastBootUpTime": "20260501000000.000000+000", "TotalVisibleMemorySize": 8388608, "CSName": "APP01" } ],
                "Win32_ComputerSystem": [ { "NumberOfLogicalProcessors": 4 } ],
                "Win32_Service": [ { "Name": "AOS60$01", "DisplayName": "Microsoft Dynamics AX Object Server", "State": "Stopped", "StartMode": "Auto", "DelayedAutoStart": false, "ExitCode": 1067 } ] } } }
            """);
        var serverId = await repository.AddWindowsServerAsync(new NewWindowsServer("APP01", "app01", "Application", [], []), "web", now);
        // The check points at the receiver's own port, so there is a listener and the requested
        // run must report success.
        var checkId = await repository.AddSyntheticCheckAsync(new SyntheticCheckInput("Modtageren", SyntheticCheckKind.Tcp, null,
            new SyntheticCheckSettings { Host = "127.0.0.1", Port = receiver.Url.Port }, null, null, 3600, 5), "web", now);
        // A password sealed by another installation's key (here one made for the test).
        using var otherKey = RSA.Create(2048);
        var sealedElsewhere = CredentialEnvelope.Seal("hemmelig", "ANDEN", otherKey.ExportSubjectPublicKeyInfo(), CredentialEnvelope.Context("127.0.0.1,1", "oblalin"));
        // The instance is paused and its password was sealed for the key named ANDEN, so the
        // ConnectionTest request against it must finish as Done yet report no connection.
        var instanceId = await repository.AddConfiguredInstanceAsync(new NewConfiguredInstance("WEB01", "127.0.0.1", 1, AgentConnectionStrings.SqlLogin, "oblalin",
            sealedElsewhere, "ANDEN", AgentConnectionStrings.Optional, false, true, Paused: true), "web", now);
        // The ids keep this order, and answered below follows it: server test, check run, instance
        // discovery, connection test.
        long[] requests =
        [
            await repository.AddServerRequestAsync("ServerTest", serverId, "web", now),
            await repository.AddServerRequestAsync("SyntheticCheckRun", checkId, "web", now),
            await repository.AddAgentRequestAsync(AgentRequestKind.InstanceDiscovery, null, AgentRequestJson.Serialize(new InstanceDiscoveryParameters("127.0.0.1")), "web", now),
            await repository.AddAgentRequestAsync(AgentRequestKind.ConnectionTest, instanceId, null, "web", now),
        ];

        // A licence of the right shape, signed by a key the build does not trust.
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The licence is well formed but signed with a freshly made P-256 key, so its signature
        // cannot verify; the hub assertions at the end depend on that.
        var licence = SignedDocument.Sign(new License
        {
            LicenseId = "L-1", Customer = "Kunde A/S", Plan = LicensePlan.Enterprise, IssuedAt = now.AddDays(-1), ExpiresAt = now.AddYears(1), KeyId = "alvodex-2026",
        }, stranger);

        // The agent's own output: beside the tests the web's shared framework stands in for its packages.
        var output = new DirectoryInfo(AppContext.BaseDirectory);
        var solution = output;
        // Walks up from the test output folder to the first folder that holds an OblaLin.Agent
        // directory, which serves as the solution root.
        while (!Directory.Exists(Path.Combine(solution.FullName, "OblaLin.Agent")))
        {
            solution = solution.Parent!;
        }

        // The test output's configuration and framework folder names are reused, so a test built
        // in bin/Debug/<framework> runs the agent from OblaLin.Agent/bin/Debug/<framework>. The
        // agent therefore has to be built with the same configuration. Tick is one second so that
        // the agent acts quickly, and NEDE points at a free port where nothing listens, which is
        // what makes it unreachable.
        var agent = new ProcessStartInfo("dotnet", [Path.Combine(solution.FullName, "OblaLin.Agent", "bin", output.Parent!.Name, output.Name, "OblaLin.Agent.dll")])
        {
            WorkingDirectory = root, RedirectStandardOutput = true, RedirectStandardError = true,
            Environment =
            {
                ["DOTNET_ENVIRONMENT"] = "Production",
                ["OBLALIN_CIM_HOSTS"] = Path.Combine(root, "cim"),
                ["OblaLin__Repository__ConnectionString"] = server.ConnectionString,
                ["OblaLin__Tick"] = "00:00:01",
                ["OblaLin__Instances__0__Name"] = "NEDE",
                ["OblaLin__Instances__0__Server"] = "127.0.0.1," + NotificationTests.FreePort(),
                ["OblaLin__Updates__DataDirectory"] = Path.Combine(root, "data"),
                ["OblaLin__Notifications__EventLog__Enabled"] = "false",
                ["OblaLin__Notifications__Webhook__Enabled"] = "true",
                ["OblaLin__Notifications__Webhook__Url"] = new Uri(receiver.Url, "webhook").ToString(),
                ["OblaLin__Notifications__Webhook__MinSeverity"] = "Info",
                ["OblaLin__Hub__Enabled"] = "true",
                ["OblaLin__Hub__Url"] = new Uri(receiver.Url, "hub/").ToString(),
                ["OblaLin__Hub__License"] = licence,
            },
        };
        // The output and error handlers run on other threads, so both append under a lock on the
        // builder that failure messages read.
        var log = new System.Text.StringBuilder();
        using var process = new Process { StartInfo = agent };
        process.OutputDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            // Polls every 500 ms for up to 90 seconds. The loop ends early only when all four
            // requests are finished, an InstanceUnreachable notification has arrived and the
            // server has at least one finding.
            var deadline = DateTime.UtcNow.AddSeconds(90);
            AgentRequestRow?[] answered = [];
            while (DateTime.UtcNow < deadline)
            {
                answered = await Task.WhenAll(requests.Select(id => repository.GetAgentRequestAsync(id)));
                if (answered.All(r => r!.IsFinished) && Received(receiver).Any(r => r.Body.Contains("InstanceUnreachable", StringComparison.Ordinal))
                    && (await repository.GetServerFindingsAsync("Server", serverId)).Count > 0)
                {
                    break;
                }

                // If the agent process died, the test fails at once with its captured output
                // instead of waiting out the deadline.
                Assert.False(process.HasExited, log.ToString());
                await Task.Delay(500);
            }

            // If the deadline passed first, these assertions report which request is still
            // unfinished.
            Assert.All(answered, r => Assert.Equal("Done", r!.Status));
            var test = AgentRequestJson.Deserialize<OblaLin.Core.Servers.WindowsServerTestResult>(answered[0]!.Result!)!;
            Assert.Equal((true, "APP01"), (test.Reachable, test.ComputerName));
            Assert.True(AgentRequestJson.Deserialize<SyntheticCheckResult>(answered[1]!.Result!)!.Success);
            Assert.Equal("127.0.0.1", AgentRequestJson.Deserialize<InstanceDiscoveryResult>(answered[2]!.Result!)!.Host);
            var connection = AgentRequestJson.Deserialize<ConnectionTestResult>(answered[3]!.Result!)!;
            Assert.False(connection.Connected);
            // The error has to name the other agent key under which the password was sealed.
            Assert.Contains("anden agent-nøgle", connection.Error);

            Assert.Contains(await repository.GetServerFindingsAsync("Server", serverId), f => f.RuleId == "SQLI-WIN-007");
            Assert.Contains(Received(receiver), r => r.Body.Contains("\"kind\":\"InstanceUnreachable\"", StringComparison.Ordinal) && r.Body.Contains("NEDE", StringComparison.Ordinal));
            // By now the agent must have stored its own public key in the repository.
            Assert.NotNull((await repository.GetCurrentAgentKeyAsync())?.PublicKey);

            // The licence the web shows is the agent's verdict, and it lets nothing reach the hub.
            var hub = (await repository.GetHubStatusAsync())!;
            // The hub status must hold the agent's own verdict on the licence: Invalid, with no
            // support cases allowed.
            Assert.Equal(("Invalid", false), (hub.LicenseState, hub.AllowsSupportCases));
            Assert.DoesNotContain(Received(receiver), r => r.Path.StartsWith("/hub", StringComparison.Ordinal));
        }
        finally
        {
            // Kills the dotnet host and everything it started before its working directory is
            // deleted.
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync();
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public async Task The_monthly_report_is_mailed_as_a_pdf_once_when_its_day_and_hour_have_come()
    {
        var repository = new InsightRepository(server.ConnectionString);
        await repository.MigrateAsync();
        var root = Directory.CreateTempSubdirectory("oblalin-month").FullName;
        var port = NotificationTests.FreePort();
        // aiosmtpd's Mailbox handler stores each message as a file under root/box, which is read
        // back below.
        using var smtp = Process.Start(new ProcessStartInfo("/usr/bin/python3")
        {
            ArgumentList = { "-m", "aiosmtpd", "-n", "-l", $"127.0.0.1:{port}", "-c", "aiosmtpd.handlers.Mailbox", Path.Combine(root, "box") },
        })!;
        try
        {
            await NotificationTests.WaitForPort(port);
            var reports = new OblaLin.Agent.Reports.ReportOptions { Organization = "Kunde A/S", TimeZone = "UTC", Monthly = { Enabled = true, Day = 2, Hour = 7 } };
            reports.Monthly.To.Add("dba@kunde.dk");
            // The clock starts one minute before the configured hour on the configured day, so the
            // first run must send nothing.
            var clock = new NotificationTests.Clock(new DateTimeOffset(2026, 5, 2, 6, 59, 0, TimeSpan.Zero));
            var service = new OblaLin.Agent.Reports.MonthlyReportService(
                Microsoft.Extensions.Options.Options.Create(reports),
                Microsoft.Extensions.Options.Options.Create(new OblaLin.Notifications.NotificationOptions
                {
                    Email = { Host = "127.0.0.1", Port = port, Security = "None", From = "oblalin@kunde.dk" },
                }),
                Microsoft.Extensions.Options.Options.Create(new OblaLin.Agent.Updates.UpdateOptions { DataDirectory = root }),
                repository, clock, Microsoft.Extensions.Logging.Abstractions.NullLogger<OblaLin.Agent.Reports.MonthlyReportService>.Instance);

            Assert.False(await service.RunOnceAsync(CancellationToken.None));
            clock.Now = clock.Now.AddMinutes(1);
            // At the configured hour exactly, the run sends the report.
            Assert.True(await service.RunOnceAsync(CancellationToken.None));
            // The month's marker keeps a restart from sending it again.
            Assert.False(await service.RunOnceAsync(CancellationToken.None));
            // The marker file holds the year and month of the report that was sent.
            Assert.Equal("2026-05", (await File.ReadAllTextAsync(Path.Combine(root, "reports", "monthly-last.txt"))).Trim());

            var message = await MimeKit.MimeMessage.LoadAsync(Assert.Single(Directory.GetFiles(Path.Combine(root, "box", "new"))));
            // X-RcptTo is added by the SMTP server when it stores the message, and names the
            // envelope recipient.
            Assert.Equal("dba@kunde.dk", message.Headers["X-RcptTo"]);
            var attachment = Assert.IsType<MimeKit.MimePart>(Assert.Single(message.Attachments));
            Assert.Equal("application/pdf", attachment.ContentType.MimeType);
        }
        finally
        {
            smtp.Kill();
            smtp.WaitForExit();
            Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// The receiver appends from its own threads, so the list is copied under the same lock before
    /// callers search it.
    /// </summary>
    private static List<(string Path, string? Signature, string Body)> Received(NotificationTests.Receiver receiver)
    {
        lock (receiver.Received)
        {
            return [.. receiver.Received];
        }
    }
}
