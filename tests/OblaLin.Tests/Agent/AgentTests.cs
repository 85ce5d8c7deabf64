using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Time.Testing;
using OblaLin.Agent;
using OblaLin.Agent.Configuration;
using OblaLin.Agent.CustomRules;
using OblaLin.Agent.Servers;
using OblaLin.Agent.Setup;
using OblaLin.Agent.Updates;
using OblaLin.Connectivity;
using OblaLin.Core.Configuration;
using OblaLin.Core.CustomRules;
using OblaLin.Licensing;
using OblaLin.Rules.Lifecycle;
using OblaLin.Updates;

namespace OblaLin.Tests.Agent;

/// <summary>
/// The agent's own classes as Program.cs joins them. Manifests here are signed with throwaway keys; the build
/// trusts none, and where a branch needs a trusted one the test adds it with <see cref="TrustedKeys.With"/>.
/// The commands read the configuration from the environment, so these tests run one after another.
/// </summary>
[Collection(nameof(AgentTests))]
public sealed class AgentTests
{
    /// <summary>
    /// One local rule in the shape the rule files hold it: a JSON array with a single Server-scoped
    /// query, whose name column fills the {name} placeholders in subject and finding title. The
    /// command test writes it to the rules directory and derives a broken copy from it by swapping
    /// the id and appending a DELETE statement.
    /// </summary>
    private const string LocalRule = """
        [{ "id": "LOCAL-DB-001", "title": "Databaser i SIMPLE recovery", "severity": "Low", "scope": "Server",
           "query": "SELECT name FROM sys.databases WHERE recovery_model_desc = 'SIMPLE'", "subject": "{name}",
           "findingTitle": "{name} bruger SIMPLE", "explanation": "x", "recommendation": "y" }]
        """;

    [Fact]
    public void Passwords_the_web_seals_open_only_with_this_agents_key_for_their_login()
    {
        // Each key lives in a directory of its own under this temp root, so two subdirectories
        // stand for two installations.
        var root = Directory.CreateTempSubdirectory("oblalin-key").FullName;
        try
        {
            // LoadOrCreate creates the key file on the first call for a directory and reads it
            // back on later calls, which the restart check further down relies on.
            var key = AgentCredentialKey.LoadOrCreate(Path.Combine(root, "keys"), NullLogger.Instance);
            // As InstanceSetup does with the published row.
            var cipher = CredentialEnvelope.Seal("hemmelig", key.KeyId, key.PublicKey, CredentialEnvelope.Context("sql01,1433", "oblalin"));
            // The context is matched loosely on case and surrounding spaces: sealed for
            // 'sql01,1433' and 'oblalin', it still opens with 'SQL01,1433 ' and 'OBLALIN'.
            Assert.Equal("hemmelig", key.Open(cipher, "SQL01,1433 ", "OBLALIN"));
            // A different login in the context makes opening fail, so a cipher sealed for one
            // login cannot be opened for another on the same server.
            Assert.Throws<CredentialException>(() => key.Open(cipher, "sql01,1433", "sa"));

            // The same key after a restart; another installation's key is told apart.
            var again = AgentCredentialKey.LoadOrCreate(Path.Combine(root, "keys"), NullLogger.Instance);
            Assert.Equal(key.KeyId, again.KeyId);
            Assert.Equal("hemmelig", again.Open(cipher, "sql01,1433", "oblalin"));
            // A fresh directory yields a new key, and opening with it fails with a message saying
            // the cipher belongs to another agent key rather than a bare decryption error.
            var other = AgentCredentialKey.LoadOrCreate(Path.Combine(root, "other"), NullLogger.Instance);
            Assert.Contains("anden agent-nøgle", Assert.Throws<CredentialException>(() => other.Open(cipher, "sql01,1433", "oblalin")).Message);
            // On Unix the key file is readable and writable by its owner only; the mode check is
            // skipped on Windows, which has no such mode bits.
            if (!OperatingSystem.IsWindows())
            {
                Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(Path.Combine(root, "keys", AgentCredentialKey.FileName)));
            }
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public async Task Console_commands_list_and_validate_rules_and_refuse_updates_no_key_verifies()
    {
        // Everything the commands touch sits under one temp root that the finally block deletes:
        // the rules directory, the data directory and a file-based update feed.
        var root = Directory.CreateTempSubdirectory("oblalin-commands").FullName;
        var rules = Path.Combine(root, "rules");
        Directory.CreateDirectory(rules);
        await File.WriteAllTextAsync(Path.Combine(rules, "local.json"), LocalRule);
        using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Directory.CreateDirectory(Path.Combine(root, "feed", "stable"));
        // The feed's stable channel holds a manifest for 9.0.0, signed with a throwaway key that
        // the build does not trust.
        await File.WriteAllTextAsync(Path.Combine(root, "feed", "stable", UpdateFeed.ManifestFile), SignedDocument.Sign(Manifest("9.0.0"), signer));
        // The commands build their configuration from the environment. A double underscore stands
        // for the section separator, so these keys bind as OblaLin:CustomRules:Directory and so
        // on. The connection string is a single space, so repository setup treats it as missing.
        var environment = new Dictionary<string, string?>
        {
            ["OblaLin__CustomRules__Directory"] = rules,
            ["OblaLin__Updates__DataDirectory"] = Path.Combine(root, "data"),
            ["OblaLin__Updates__Sources__0__Uri"] = Path.Combine(root, "feed"),
            // A key in the configuration is never used.
            ["OblaLin__Updates__Keys__alvodex"] = Convert.ToBase64String(signer.ExportSubjectPublicKeyInfo()),
            ["OblaLin__Repository__ConnectionString"] = " ",
        };
        foreach (var (name, value) in environment)
        {
            Environment.SetEnvironmentVariable(name, value);
        }

        var console = Console.Out;
        try
        {
            var output = new StringWriter();
            Assert.True(RuleCommands.Handles(["rules", "list"]));
            // The list prints embedded rules such as SQLI-SYN-001 next to local ones. Each line
            // holds id, title and origin separated by tabs, and local rules are marked (lokal).
            Assert.Equal(0, await RuleCommands.RunAsync(["rules", "list"], output));
            Assert.Contains("SQLI-SYN-001", output.ToString());
            Assert.Contains("LOCAL-DB-001\tDatabaser i SIMPLE recovery\t(lokal)", output.ToString());

            // Without a path, validate checks the configured rules directory and returns 0 when
            // its rules pass.
            Assert.Equal(0, await RuleCommands.RunAsync(["rules", "validate"], output = new StringWriter()));
            Assert.Contains("OK\tLOCAL-DB-001", output.ToString());
            // The broken copy gets id MY-1 and a second statement after the query. The asserted
            // error line names the file, the rule id and a complaint about the id.
            await File.WriteAllTextAsync(Path.Combine(root, "bad.json"), LocalRule.Replace("LOCAL-DB-001", "MY-1").Replace("sys.databases", "sys.databases; DELETE FROM t"));
            // Given an explicit file, validate checks that file and returns 1 when it fails.
            Assert.Equal(1, await RuleCommands.RunAsync(["rules", "validate", Path.Combine(root, "bad.json")], output = new StringWriter()));
            Assert.Contains("FEJL\tbad.json (MY-1): Id 'MY-1'", output.ToString());
            // An unknown rules subcommand returns 2, kept apart from the 1 of a failed validation.
            Assert.Equal(2, await RuleCommands.RunAsync(["rules", "delete"], new StringWriter()));

            // Repository setup returns 1 and reports the missing connection string when it is
            // blank.
            Assert.Equal(1, await RepositorySetup.RunAsync(["repository", "setup"], output = new StringWriter()));
            Assert.Contains("ConnectionString mangler", output.ToString());

            // UpdateCommands writes to Console.Out instead of taking a writer, so the console is
            // redirected here and put back in finally.
            Console.SetOut(output = new StringWriter());
            // Apply fails with 1 because no trusted key verifies the manifest. The key set in the
            // environment does not count, since trusted keys never come from configuration.
            Assert.Equal(1, await UpdateCommands.RunAsync(["update", "apply"]));
            Assert.Contains("error: Der er ingen betroede nøgler", output.ToString());
            // No cache directory appears under the data directory, which shows the refusal comes
            // before anything is stored.
            Assert.False(Directory.Exists(Path.Combine(root, "data", "cache")));
        }
        finally
        {
            Console.SetOut(console);
            // Clearing every variable set above keeps the next test in the collection from seeing
            // this test's configuration.
            foreach (var name in environment.Keys)
            {
                Environment.SetEnvironmentVariable(name, null);
            }

            Directory.Delete(root, true);
        }
    }

    [Fact]
    public async Task The_update_check_offers_a_release_only_from_a_verified_manifest_and_queues_it_within_its_major_version()
    {
        var root = Directory.CreateTempSubdirectory("oblalin-feed").FullName;
        try
        {
            using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            Directory.CreateDirectory(Path.Combine(root, "stable"));
            // A 1.6.0 release signed with a fresh key. The manifest's KeyId is 'test', which only
            // matters once a key of that name is trusted below.
            await File.WriteAllTextAsync(Path.Combine(root, "stable", UpdateFeed.ManifestFile), SignedDocument.Sign(Manifest("1.6.0"), signer));
            UpdateSource[] sources = [new() { Uri = new Uri(root) }];
            var installed = AppVersion.Parse("1.5.0");

            // With only the embedded keys the signature cannot be verified, so the check reports
            // status 'error' with outcome Failed and no current manifest instead of offering the
            // release.
            var refused = await new UpdateChecker(new HttpClient(), sources, TrustedKeys.Embedded()).CheckAsync(installed, CancellationToken.None);
            Assert.Equal(("error", UpdateOutcome.Failed), (refused.Status, refused.Outcome));
            Assert.Null(refused.Current);
            // No sources at all turn the check off rather than failing it.
            Assert.Equal("off", (await new UpdateChecker(new HttpClient(), [], TrustedKeys.Embedded()).CheckAsync(installed, CancellationToken.None)).Status);

            // With adds the throwaway public key under the KeyId the manifest names, so
            // verification now succeeds.
            var trusted = TrustedKeys.Embedded().With([KeyValuePair.Create("test", Convert.ToBase64String(signer.ExportSubjectPublicKeyInfo()))]);
            var offered = await new UpdateChecker(new HttpClient(), sources, trusted).CheckAsync(installed, CancellationToken.None);
            // Installed 1.5.0 against manifest 1.6.0 offers the update and exposes the manifest's
            // serial, 42.
            Assert.Equal(("update", "1.6.0", 42L), (offered.Status, offered.Available!.Release!.Version, offered.Current!.Serial));
            // Once the installed version equals the release, the status is 'current'.
            Assert.Equal("current", (await new UpdateChecker(new HttpClient(), sources, trusted).CheckAsync(AppVersion.Parse("1.6.0"), CancellationToken.None)).Status);

            var now = new DateTime(2026, 5, 2, 0, 0, 0, DateTimeKind.Utc);
            // NotBefore counts the window from the release's Released day, not from now. Released
            // one day before now, plus seven days, gives six days after now.
            Assert.True(SilentUpdateWindow.TryQueueWithinWindow(offered.Available.Release, installed, now, TimeSpan.FromDays(7), out var job, out _));
            Assert.Equal(new DateTime(2026, 5, 8, 0, 0, 0, DateTimeKind.Utc), job.NotBefore);
            // Installed 0.9.0 has a different major version, so queueing is refused with a reason
            // that mentions the major version, even with a zero window.
            Assert.False(SilentUpdateWindow.TryQueueWithinWindow(offered.Available.Release, AppVersion.Parse("0.9.0"), now, TimeSpan.Zero, out _, out var major));
            Assert.Contains("hovedversion", major);
            // An installed version equal to the release is not queued either.
            Assert.False(SilentUpdateWindow.TryQueueWithinWindow(offered.Available.Release, AppVersion.Parse("1.6.0"), now, TimeSpan.Zero, out _, out _));
            // The queue names the job file after the release version and returns that name.
            Assert.Equal("update-1.6.0.json", new UpdateJobQueue(Path.Combine(root, "queue")).Write(job));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public async Task The_update_service_checks_again_after_a_feed_request_times_out()
    {
        // Port 0 lets the OS pick a free loopback port. The listener accepts connections but never
        // writes a response, so each feed request runs into the client's 200 ms timeout.
        using var feed = new TcpListener(IPAddress.Loopback, 0);
        feed.Start();
        var options = new UpdateOptions { CheckInterval = TimeSpan.FromHours(1) };
        options.Sources.Add(new UpdateSource { Uri = new Uri($"http://127.0.0.1:{((IPEndPoint)feed.LocalEndpoint).Port}/") });
        // The short timeout is registered under UpdateChecker.UpdateHttpClientName, the name under
        // which the service asks the factory for its client.
        using var services = new ServiceCollection()
            .AddHttpClient(UpdateChecker.UpdateHttpClientName, static c => c.Timeout = TimeSpan.FromMilliseconds(200)).Services
            .BuildServiceProvider();
        // FakeTimeProvider drives the service's startup delay and check interval; no timed step
        // fires until the test advances it.
        var time = new FakeTimeProvider();
        using var service = new UpdateService(Options.Create(options), RuleKnowledge.Embedded(), null!,
            services.GetRequiredService<IHttpClientFactory>(), time, NullLogger<UpdateService>.Instance);
        await service.StartAsync(CancellationToken.None);

        // ExecuteAsync starts on its own thread, so the start-up pause is passed until the first request comes.
        var first = feed.AcceptTcpClientAsync();
        // The service may only start waiting after an advance has already passed. The loop
        // therefore keeps advancing by StartupDelay and polls every 100 ms until the first
        // connection arrives.
        while (!first.IsCompleted)
        {
            time.Advance(UpdateService.StartupDelay);
            await Task.WhenAny(first, Task.Delay(100));
        }
        // The accepted connection stays open and unanswered, so the first request can only end by
        // the client timeout.
        using var unanswered = await first;
        // One check interval later another request must come, even though the first ended in a
        // timeout.
        time.Advance(options.CheckInterval);
        // The first request times out; the next tick still checks the feed.
        using var next = await feed.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
        await service.StopAsync(CancellationToken.None);
    }

    [Fact]
    public void Settings_bind_as_Program_binds_them_and_keys_never_come_from_them()
    {
        // Settings come from the agent project's development file, with in-memory overrides
        // layered on top, read through the same sections Program binds.
        var configuration = new ConfigurationBuilder()
            .AddJsonFile(AgentFile("appsettings.Development.json"))
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["OblaLin:DynamicsAx:BatchLateMinutes"] = "45",
                ["OblaLin:DynamicsAx:LocalTimeZone"] = "Europe/Copenhagen",
                ["OblaLin:Updates:Keys:alvodex"] = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE",
                ["OblaLin:Servers:Disks:ForecastHistoryDays"] = "21",
                ["OblaLin:SyntheticChecks:FailuresBeforeFinding"] = "3",
            })
            .Build();

        var agent = configuration.GetSection(AgentOptions.SectionName).Get<AgentOptions>()!;
        // The development file defines exactly one instance; ToTarget turns it into the connection
        // target with SQL login and optional encryption.
        var target = Assert.Single(agent.Instances).ToTarget();
        Assert.Equal(("127.0.0.1,14331", AuthenticationMode.SqlLogin, "oblalin", EncryptionMode.Optional), (target.Server, target.Authentication, target.UserName, target.Encryption));
        var ax = agent.DynamicsAx.ToThresholds();
        // BatchLateMinutes and LocalTimeZone come from the overrides, while BatchAbandonedDays is
        // 7 without any override.
        Assert.Equal((45, "Europe/Copenhagen", 7), (ax.BatchLateMinutes, ax.LocalTimeZone, ax.BatchAbandonedDays));
        Assert.False(agent.Privileges.ExpandWindowsGroups);

        var updates = configuration.GetSection("OblaLin:Updates").Get<UpdateOptions>()!;
        // Keys stays empty even though the overrides set OblaLin:Updates:Keys:alvodex, so no
        // trusted key comes in through settings.
        Assert.Equal(0, updates.Keys.Count);
        // Combining with 'keys' on both sides compares paths with the platform's separator,
        // showing that DataDirectory is the relative path dev/data.
        Assert.Equal(Path.Combine("dev", "data", "keys"), Path.Combine(updates.DataDirectory!, "keys"));
        Assert.Equal(21, configuration.GetSection("OblaLin:Servers").Get<ServerOptions>()!.Disks.ForecastHistoryDays);
        // SyntheticCheckOptions converts to the rule-side SyntheticCheckRuleSettings, and the
        // override of 3 carries across.
        Assert.Equal(3, ((OblaLin.Rules.Servers.SyntheticCheckRuleSettings)configuration.GetSection("OblaLin:SyntheticChecks").Get<SyntheticCheckOptions>()!).FailuresBeforeFinding);
        // IntervalOf gives five minutes when no value is set and one minute for 5.
        Assert.Equal(TimeSpan.FromMinutes(5), SyntheticCheckOptions.IntervalOf(null));
        Assert.Equal(TimeSpan.FromMinutes(1), SyntheticCheckOptions.IntervalOf(5));
    }

    [Fact]
    public async Task Custom_rules_join_the_shared_catalog_with_the_community_rules_and_a_bad_file_keeps_the_good_ones()
    {
        var root = Directory.CreateTempSubdirectory("oblalin-rules").FullName;
        try
        {
            // One valid rule file and one that is not JSON, so a single load meets both outcomes.
            await File.WriteAllTextAsync(Path.Combine(root, "a.json"), LocalRule);
            await File.WriteAllTextAsync(Path.Combine(root, "b.json"), "{ not json");
            var catalog = new CustomRuleCatalog();
            var knowledge = RuleKnowledge.Embedded();
            var service = new CustomRuleService(Options.Create(new CustomRuleOptions { Directory = root }), Options.Create(new UpdateOptions()),
                catalog, knowledge, TimeProvider.System, NullLogger<CustomRuleService>.Instance);

            // Reload fills the shared catalog and returns a result whose Errors name the bad file,
            // while the good file's rule still loads.
            var loaded = service.Reload();
            Assert.Contains(catalog.Rules, r => r.Id == "LOCAL-DB-001" && r.Origin == "lokal");
            // The catalog holds the community rules of the embedded knowledge plus the single
            // local rule.
            Assert.Equal(knowledge.Current.CommunityRules.Count + 1, catalog.Rules.Count);
            Assert.Contains(loaded.Errors, e => e.StartsWith("b.json: ugyldig JSON", StringComparison.Ordinal));

            // Once the file is gone, a second Reload drops its rule, so reloading replaces the
            // local rules rather than adding to them.
            File.Delete(Path.Combine(root, "a.json"));
            service.Reload();
            Assert.DoesNotContain(catalog.Rules, r => r.Id == "LOCAL-DB-001");
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public async Task The_server_test_names_each_area_the_agent_may_not_read_and_server_findings_link_to_their_page()
    {
        // CimWindowsServerSource is pointed at this directory through OBLALIN_CIM_HOSTS, with one
        // JSON file per host name. The earlier value of the variable is kept and put back in
        // finally.
        var hosts = Directory.CreateTempSubdirectory("oblalin-cim").FullName;
        var previous = Environment.GetEnvironmentVariable("OBLALIN_CIM_HOSTS");
        try
        {
            Environment.SetEnvironmentVariable("OBLALIN_CIM_HOSTS", hosts);
            // app01 answers computer system and operating system queries but lists Win32_Service
            // as denied.
            await File.WriteAllTextAsync(Path.Combine(hosts, "app01.json"), """
                { "denied": ["Win32_Service"],
                  "namespaces": { "root/cimv2": { "Win32_ComputerSystem": [ { "NumberOfLogicalProcessors": 4 } ],
                  "Win32_OperatingSystem": [ { "Caption": "Microsoft Windows Server 2022 Standard", "Version": "10.0.20348", "BuildNumber": "20348",
                    "LastBootUpTime": "20260501000000.000000+000", "TotalVisibleMemorySize": 8388608, "CSName": "APP01" } ] } } }
                """);
            var source = new OblaLin.Servers.CimWindowsServerSource(new OblaLin.Servers.ServerConnectionOptions());

            // The test reports the host reachable, with name and OS taken from
            // Win32_OperatingSystem, and names the Services area as one the agent may not read.
            var test = await ServerMonitor.TestAsync(source, "app01", CancellationToken.None);
            Assert.True(test.Reachable, test.Error);
            Assert.Equal(("APP01", "Microsoft Windows Server 2022 Standard"), (test.ComputerName, test.OperatingSystem));
            Assert.Contains(test.Missing, a => a.Area == OblaLin.Core.Servers.ServerArea.Services);
            // A host with no file counts as unreachable and carries an error message.
            var missing = await ServerMonitor.TestAsync(source, "nowhere01", CancellationToken.None);
            Assert.False(missing.Reachable);
            Assert.NotNull(missing.Error);

            var finding = new OblaLin.Core.Findings.Finding { RuleId = "SQLI-WIN-007", Severity = OblaLin.Core.Findings.Severity.High, Title = "t", Explanation = "e.", Recommendation = "r" };
            // One new finding with id 7 and one resolved finding with id 8. Each notification
            // links to the base URI joined with servere/fund and the finding id, new findings
            // before resolved ones.
            var sent = ServerNotifications.For("app01", new OblaLin.Repository.FindingChanges([(7L, finding)], [new OblaLin.Repository.ResolvedFinding { FindingId = 8, RuleId = "SQLI-WIN-001", Title = "u", Severity = 2 }]),
                new Uri("https://oblalin.example/"), DateTimeOffset.UtcNow).ToList();
            Assert.Equal(["https://oblalin.example/servere/fund/7", "https://oblalin.example/servere/fund/8"], sent.Select(n => n.Url!.ToString()));
        }
        finally
        {
            Environment.SetEnvironmentVariable("OBLALIN_CIM_HOSTS", previous);
            Directory.Delete(hosts, true);
        }
    }

    /// <summary>A file of the agent's project (the web's settings files share the test output's names).</summary>
    private static string AgentFile(string name)
    {
        // Walks up parent by parent from the test output directory until an ancestor contains the
        // OblaLin.Agent folder holding the named file.
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "OblaLin.Agent", name)))
        {
            directory = directory.Parent!;
        }

        return Path.Combine(directory.FullName, "OblaLin.Agent", name);
    }

    /// <summary>
    /// The manifest the update tests sign. Its KeyId 'test' matches the key that With trusts. It
    /// was published a day ago and stays valid for 30 more days, so it is in force at check time.
    /// Serial 42 is asserted in the checker test. The release day is one day before the window
    /// test's fixed now.
    /// </summary>
    private static UpdateManifest Manifest(string version) => new()
    {
        KeyId = "test",
        Channel = UpdateManifest.StableChannel,
        PublishedAt = DateTimeOffset.UtcNow.AddDays(-1),
        ExpiresAt = DateTimeOffset.UtcNow.AddDays(30),
        Serial = 42,
        Release = new AppRelease { Version = version, Released = new DateOnly(2026, 5, 1), Delivery = ReleaseDelivery.UpdateBundle },
    };
}
