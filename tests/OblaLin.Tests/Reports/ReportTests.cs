/*
 * Checks the three report builders against data written through the repository's own save methods:
 * the monthly management mail, the privilege audit and the time-window analysis. Each test first
 * stores an instance and its collected snapshots or scan results, then loads the report model from
 * the repository and renders it. Rendered PDFs are turned back into plain text, so the assertions
 * can look for words that sit next to each other in a table row. The mail test also runs a local
 * SMTP server and reads the delivered message from disk, so it needs python3 with the aiosmtpd
 * package.
 */
using System.Diagnostics;
using MimeKit;
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Notifications;
using OblaLin.Reports;
using OblaLin.Repository;
using OblaLin.Rules.Engine;
using OblaLin.Tests.Notifications;
using OblaLin.Tests.Repository;
using UglyToad.PdfPig;

namespace OblaLin.Tests.Reports;

// The reports read what the agent's own repository writers stored in the SQL Server stand-in.
// The tests share the class's database, each with an instance of its own.
public sealed class ReportTests(SqlServerFixture server) : RepositoryTest(server)
{
    /// <summary>
    /// Migrates the database and registers the named instance with a fixed 16.0 build, Standard
    /// edition and CU15 level, which is what the PDF later prints as SQL Server 2022 RTM CU15.
    /// </summary>
    private async Task<(InsightRepository Repository, int InstanceId)> InstanceAsync(string name)
    {
        var repository = await MigratedAsync();
        var info = new InstanceInfo
        {
            ServerName = name, Version = SqlServerVersion.Parse("16.0.4135.4"), Edition = "Standard Edition (64-bit)",
            EngineEdition = EngineEdition.Standard, ProductLevel = "RTM", ProductUpdateLevel = "CU15",
        };
        // The upsert's result is the instance id that every SaveCollectedAsync and
        // ApplyInstanceScanAsync call in the tests keys on.
        return (repository, await repository.UpsertInstanceAsync(name, info, "SqlClient", false, Now));
    }

    // PdfPig reads the words back in reading order.
    private static string Text(byte[] pdf)
    {
        using var document = PdfDocument.Open(pdf);
        // Words on a page are joined with single spaces and pages with newlines, so a table row
        // reads as its cells in order, for example a rule title followed by the numbers in its
        // row.
        return string.Join("\n", document.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))));
    }

    [Fact]
    public async Task Monthly_report_mail_carries_the_management_report_of_the_stored_findings_and_changes()
    {
        var (repository, id) = await InstanceAsync("SQL01");
        // A configuration change two days back falls inside the 30-day window loaded below and
        // feeds the change list in the PDF.
        await repository.SaveCollectedAsync(id, "instance-config", new InstanceConfigurationSnapshot
        {
            CapturedAt = Now,
            Changes = [new ConfigurationChange("Serverindstilling", "max degree of parallelism", "0", "8", Now.AddDays(-2))],
        });
        // One critical backup finding and one passed rule; both the mail's bullet lines and the
        // PDF's rule table are built from this single scan.
        await repository.ApplyInstanceScanAsync(id,
        [
            new RuleResult
            {
                RuleId = "SQLI-DB-007", RuleTitle = "Fuld backup", Outcome = RuleOutcome.Findings,
                Findings = [new Finding
                {
                    RuleId = "SQLI-DB-007", Severity = Severity.Critical, Subject = "Salg", Title = "Databasen Salg har ingen fuld backup",
                    Explanation = "Der er ikke taget fuld backup af Salg de seneste 7 dage.", Recommendation = "Planlæg en fuld backup.",
                }],
            },
            new RuleResult { RuleId = "SQLI-VER-001", RuleTitle = "Supporteret version", Outcome = RuleOutcome.Passed },
        ], Now, CancellationToken.None);
        // The window is the last 30 days, shown in UTC; the customer name given here reappears in
        // the mail subject.
        var data = await ReportData.LoadAsync(repository, "Kunde A/S", Now.AddDays(-30), Now, TimeZoneInfo.Utc, TimeProvider.System, CancellationToken.None);

        // Starts aiosmtpd on a free loopback port; its Mailbox handler stores each received
        // message as a file under box/new in a fresh temp directory.
        var port = NotificationTests.FreePort();
        var mailDir = Directory.CreateTempSubdirectory("oblalin-smtp").FullName;
        using var smtp = Process.Start(new ProcessStartInfo("/usr/bin/python3")
        {
            ArgumentList = { "-m", "aiosmtpd", "-n", "-l", $"127.0.0.1:{port}", "-c", "aiosmtpd.handlers.Mailbox", Path.Combine(mailDir, "box") },
        })!;
        try
        {
            // Sending before the server listens would fail, so the test waits for the port to
            // accept connections first.
            await NotificationTests.WaitForPort(port);
            // Security None sends without TLS, matching the local server, which is started without
            // any TLS options.
            var email = new EmailOptions { Host = "127.0.0.1", Port = port, Security = "None", From = "oblalin@kunde.dk" };
            // Build composes the message from the report data and SendAsync delivers it; the
            // period label passed here shows up in the subject asserted below.
            await ReportMailer.SendAsync(email, ReportMailer.Build(email, ["direktion@kunde.dk"], data, "maj 2026"), CancellationToken.None);

            // Exactly one message file must have arrived; MimeKit loads it back into headers, text
            // body and attachments.
            var message = await MimeMessage.LoadAsync(Assert.Single(Directory.GetFiles(Path.Combine(mailDir, "box", "new"))));
            // X-RcptTo is added by the mailbox handler from the SMTP envelope, so this checks the
            // recipient the mail was actually sent to.
            Assert.Equal("direktion@kunde.dk", message.Headers["X-RcptTo"]);
            Assert.Equal("OblaLin: Driftsrapport for Kunde A/S, maj 2026", message.Subject);
            Assert.Contains("• Der er 1 kritisk fund, som bør håndteres straks", message.TextBody);
            Assert.Contains("• 1 instans har databaser uden en nylig fuld backup.", message.TextBody);
            var attachment = Assert.IsType<MimePart>(Assert.Single(message.Attachments));
            // The file name takes its year and month from the window's start, not from the period
            // label.
            Assert.Equal($"driftsrapport-{Now.AddDays(-30):yyyy-MM}.pdf", attachment.FileName);
            using var pdf = new MemoryStream();
            await attachment.Content.DecodeToAsync(pdf);
            var text = Text(pdf.ToArray());
            // The backup rule's title followed by the two numbers in its table row.
            Assert.Contains("Fuld backup 0 1", text);
            Assert.Contains("SQL01 SQL Server 2022 RTM CU15", text);
            Assert.Contains("Kritisk SQL01 Databasen Salg har ingen fuld backup", text);
            Assert.Contains("SQL01 Serverindstilling: max degree of 0 8", text);
        }
        finally
        {
            // The server is killed and awaited before its mail directory is deleted, so nothing
            // still writes there; this runs even when an assertion fails.
            smtp.Kill();
            smtp.WaitForExit();
            Directory.Delete(mailDir, true);
        }
    }

    [Fact]
    public async Task Privilege_audit_lists_the_stored_privileges_and_their_changes()
    {
        var (repository, id) = await InstanceAsync("SQL02");
        await repository.SaveCollectedAsync(id, "privileges", new PrivilegeSnapshot
        {
            CapturedAt = Now,
            Principals =
            [
                new PrivilegedPrincipal("KUNDE\\DBA-Gruppe", "Windows-gruppe", "sysadmin", false, [new GroupMember("KUNDE\\anna", "Anna Holm", true)]),
                new PrivilegedPrincipal("app_salg", "SQL-login", "sysadmin", false),
            ],
            SqlLogins = [new SqlLoginInfo("app_salg", false, false, false, false), new SqlLoginInfo("sa", true, true, true, true)],
            DefaultTraceEnabled = true,
            Changes = [new PrivilegeChange(Now.AddDays(-1), "Tilføjet", "sysadmin", "app_salg", "SQL-login", ChangedBy: "KUNDE\\bo")],
        });

        // The audit covers the last 90 days, so the change stored one day back is included.
        var audit = await PrivilegeAudit.LoadAsync(repository, await repository.GetInstanceAsync("SQL02"), Now.AddDays(-90), Now);
        var text = Text(audit.Render("Kunde A/S", TimeZoneInfo.Utc));

        // The group's member counts as a sysadmin of her own.
        Assert.Contains("Personer og konti med sysadmin: 2 (grænse 3).", text);
        // The group's row lists its member after the group's name and type.
        Assert.Contains("sysadmin KUNDE\\DBA-Gruppe Windows-gruppe KUNDE\\anna", text);
        // The change row shows the added login and the account that made the change in capitals.
        Assert.Contains("Tilføjet sysadmin APP_SALG KUNDE\\BO", text);
        Assert.Contains("sa-kontoen Deaktiveret", text);
        Assert.Contains("SQL-logins uden app_salg", text);
    }

    [Fact]
    public async Task Time_window_analysis_shows_the_stored_cpu_blocking_and_deadlocks()
    {
        var (repository, id) = await InstanceAsync("SQL03");
        var from = Now.AddHours(-1);
        // Six samples five minutes apart, from+5 to from+30, all inside the one-hour window, each
        // with 90 % SQL Server CPU; with these values the other-process share comes out at 5 %.
        await repository.SaveCollectedAsync(id, "cpu", new CpuUtilization
        {
            CapturedAt = Now,
            Samples = [.. Enumerable.Range(1, 6).Select(i => new CpuSample(from.AddMinutes(5 * i), 90, 5))],
        });
        // Session 61 blocks session 75 for 42,000 ms, captured 20 minutes in; the report row shows
        // head 61 with one blocked session and 42 s.
        await repository.SaveCollectedAsync(id, "blocking", new BlockingSnapshot
        {
            CapturedAt = from.AddMinutes(20),
            Sessions =
            [
                new SessionInfo { SessionId = 61, ProgramName = "Lagerstyring", LoginName = "KUNDE\\lager" },
                new SessionInfo { SessionId = 75, BlockingSessionId = 61, WaitTimeMs = 42_000, ProgramName = "Salg" },
            ],
        });
        // A deadlock 30 minutes in whose victim is session 88 from Fakturering; session 61, the
        // blocking head, also takes part.
        await repository.SaveCollectedAsync(id, "deadlocks", new DeadlockSnapshot
        {
            CapturedAt = Now,
            NewDeadlocks = [new DeadlockEvent
            {
                Time = from.AddMinutes(30), GraphXml = "<deadlock />",
                Processes = [new DeadlockProcess { Id = "p1", IsVictim = true, SessionId = 88, ClientApp = "Fakturering" }, new DeadlockProcess { Id = "p2", SessionId = 61 }],
            }],
        });

        var analysis = await TimeWindowAnalysis.LoadAsync(repository, (await repository.GetInstanceAsync("SQL03"))!, from, Now, Now);
        var text = Text(TimeWindowReport.Render(analysis, "Kunde A/S", TimeZoneInfo.Utc));

        Assert.Contains("Analyse af SQL03", text);
        Assert.Contains("SQL Server CPU 90 % 90 %", text);
        Assert.Contains("CPU brugt af andre processer 5 % 5 %", text);
        // At this steady load the report is expected to carry a reaction line for SQL Server CPU.
        Assert.Contains("Reagér SQL Server CPU:", text);
        Assert.Contains("session 61 Lagerstyring KUNDE\\lager 1 42 s", text);
        Assert.Contains("session 88 Fakturering", text);
    }

    [Fact]
    public async Task Time_window_analysis_sorted_by_cpu_lists_the_statement_with_most_cpu_first()
    {
        var (repository, id) = await InstanceAsync("SQL04");
        // Each statement runs 10 times with the same reads, so only worker time and elapsed time
        // differ between the two.
        QueryStatDelta Query(string key, long workerUs, long elapsedUs) => new()
        {
            Key = key, DatabaseName = "Salg", Text = $"SELECT {key}", Executions = 10, WorkerTimeUs = workerUs, ElapsedTimeUs = elapsedUs,
            LogicalReads = 100, PhysicalReads = 0, LogicalWrites = 0,
        };
        // The cumulative sample pairs a raw snapshot with empty queries and a 5-minute delta; the
        // statements listed come from the delta.
        await repository.SaveCollectedAsync(id, "query-stats", new CumulativeSample<QueryStatsSnapshot, QueryStatsDelta>(
            new QueryStatsSnapshot { CapturedAt = Now, ServerTime = Now.UtcDateTime, SqlServerStartTime = Now.UtcDateTime.AddDays(-1), Queries = [] },
            new QueryStatsDelta { From = Now.AddMinutes(-5), To = Now, Queries = [Query("venter", 1_000, 90_000), Query("regner", 50_000, 60_000)] }));

        var instance = (await repository.GetInstanceAsync("SQL04"))!;
        var byCpu = await TimeWindowAnalysis.LoadAsync(repository, instance, Now.AddHours(-1), Now, Now, order: AnalysisOrder.Parse("cpu"));
        var byDuration = await TimeWindowAnalysis.LoadAsync(repository, instance, Now.AddHours(-1), Now, Now, order: AnalysisOrder.Parse("varighed"));

        // By CPU, regner's 50,000 µs of worker time beats venter's 1,000 µs; by duration, venter's
        // 90,000 µs elapsed beats regner's 60,000 µs, so the two orders are reversed.
        Assert.Equal(["regner", "venter"], byCpu.TopQueries.Select(q => q.QueryKey));
        Assert.Equal(["venter", "regner"], byDuration.TopQueries.Select(q => q.QueryKey));
    }
}
