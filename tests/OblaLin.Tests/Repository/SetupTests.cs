/*
 * Exercises the repository's setup writes on a migrated database: configured instances and their
 * databases, agent requests and keys, Windows servers with their samples and disks, and synthetic
 * checks with their results. Each test writes rows through one method and reads them back through
 * others. The assertions pin down how values are changed on the way in, such as trimmed or
 * lower-cased hosts and shortened messages, and which outcome each change or removal reports. Name
 * collisions are expected to surface as SQL duplicate-key errors, not as a repository outcome.
 */
using Microsoft.Data.SqlClient;
using OblaLin.Core.Configuration;
using OblaLin.Core.Servers;
using OblaLin.Core.SyntheticChecks;
using OblaLin.Repository;

namespace OblaLin.Tests.Repository;

/// <summary>What the web app sets up and the agent answers: instances, requests, servers and checks.</summary>
public sealed class SetupTests(SqlServerFixture server) : RepositoryTest(server)
{
    /// <summary>
    /// Passes only when the call throws a SqlException whose number is one of SQL Server's two
    /// duplicate-key errors (unique index or unique constraint), so either kind of uniqueness rule
    /// on the name satisfies it.
    /// </summary>
    private static async Task AssertNameInUseAsync(Func<Task> add) =>
        Assert.True((await Assert.ThrowsAsync<SqlException>(add)).Number is 2601 or 2627);

    [Fact]
    public async Task Configured_instances_databases_requests_and_the_agent_key()
    {
        var repository = await MigratedAsync();
        // The host has spaces around it, the password is three bytes and the port is 1433; the
        // read-back shows the host trimmed and a data source built as host, comma, port.
        NewConfiguredInstance web = new("SQL01", " sql01.corp ", 1433, "SqlLogin", "monitor", [1, 2, 3], "key-1", "Mandatory", false, true);
        var id = await repository.AddConfiguredInstanceAsync(web, "anna", Now);
        // Adding the very same instance a second time collides on its name.
        await AssertNameInUseAsync(() => repository.AddConfiguredInstanceAsync(web, "anna", Now));
        var row = (await repository.GetConfiguredInstanceAsync(id))!;
        // Expected: host sql01.corp without spaces, a stored password, data source
        // sql01.corp,1433, and a row not owned by the configuration file.
        Assert.Equal(("sql01.corp", true, "sql01.corp,1433", false), (row.Server, row.HasPassword, row.DataSource, row.FromConfigFile));
        // ClearPassword drops the stored password even though no new one is passed, which the next
        // read confirms.
        Assert.Equal(ConfigurationChangeOutcome.Changed, await repository.UpdateConfiguredInstanceAsync(id,
            new ConfiguredInstanceChange("sql01.corp", null, "Windows", null!, null, null, ClearPassword: true, "Optional", true), "anna", Now));
        Assert.False((await repository.GetConfiguredInstanceAsync(id))!.HasPassword);

        // The configuration file takes the name over; its instance cannot be removed from the web.
        var fromFile = (await repository.SyncConfigFileInstancesAsync([new ConfigFileInstance("sql01", "sql01.corp", "Windows", null!, "Mandatory", false)], Now))["SQL01"];
        // The file lists sql01 in lower case, yet the result is keyed SQL01, and afterwards only
        // the file's instance exists; the web-added row with that name is gone, as its NotFound
        // removal below shows.
        Assert.Equal([fromFile], (await repository.GetConfiguredInstancesAsync()).Select(i => i.ConfiguredInstanceId));
        // An instance owned by the configuration file cannot be removed from the web, so removal
        // reports FromConfigFile instead of Changed.
        Assert.Equal(ConfigurationChangeOutcome.FromConfigFile, await repository.RemoveConfiguredInstanceAsync(fromFile, "anna", Now));
        Assert.Equal(ConfigurationChangeOutcome.NotFound, await repository.RemoveConfiguredInstanceAsync(id, "anna", Now));

        // On first discovery both databases count as new, reported in the order given: master,
        // then Sales.
        var discovered = await repository.SaveDiscoveredDatabasesAsync(fromFile,
            [new DiscoveredDatabase { Name = "master", IsSystem = true }, new DiscoveredDatabase { Name = "Sales", DatabaseId = 5, SizeMb = 200 }], Now);
        Assert.Equal(["master", "Sales"], discovered.New);
        // A choice for a database that was never discovered is not stored, and its name is
        // returned so the caller can report it.
        Assert.Equal(["Nope"], await repository.SetDatabaseChoicesAsync(fromFile,
            [new DatabaseChoice("master", false, false), new DatabaseChoice("Sales", false, true), new DatabaseChoice("Nope", true, false)], "anna", Now));
        var databases = await repository.GetConfiguredDatabasesAsync(fromFile);
        Assert.Equal([("master", true), ("Sales", false)], databases.Select(d => (d.DatabaseName, d.Monitored)));
        Assert.False(databases[1].SendDynamicsAxToHub);

        // A repeated request while one is waiting is the same request.
        var request = await repository.AddAgentRequestAsync("ConnectionTest", fromFile, null, "anna", Now);
        Assert.Equal(request, await repository.AddAgentRequestAsync("ConnectionTest", fromFile, null, "anna", Now));
        // Claiming takes the waiting request and marks it Running and unfinished; with nothing
        // else waiting, the next claim returns null.
        var claimed = (await repository.ClaimAgentRequestAsync(Now))!;
        Assert.Equal((request, "Running", false), (claimed.RequestId, claimed.Status, claimed.IsFinished));
        Assert.Null(await repository.ClaimAgentRequestAsync(Now));
        // The error text is 3000 characters; it is stored cut to 2000, and the false success flag
        // yields status Failed and a finished request.
        await repository.CompleteAgentRequestAsync(request, false, null, new string('x', 3000), Now);
        var done = (await repository.GetLatestAgentRequestAsync(fromFile, "ConnectionTest"))!;
        Assert.Equal(("Failed", true, 2000), (done.Status, done.IsFinished, done.Error!.Length));

        // Both publishes use key id key-1: the second replaces the machine name, but the read-back
        // keeps the first CreatedAt (Now, not Now plus a day), so republishing a key keeps its
        // original creation time.
        await repository.PublishAgentKeyAsync(new AgentKeyRow { KeyId = "key-1", PublicKey = [9], MachineName = "AGENT01", ServiceAccount = "svc", CreatedAt = Now.UtcDateTime, LastSeenAt = Now.UtcDateTime });
        await repository.PublishAgentKeyAsync(new AgentKeyRow { KeyId = "key-1", PublicKey = [9], MachineName = "AGENT02", ServiceAccount = "svc", CreatedAt = Now.UtcDateTime.AddDays(1), LastSeenAt = Now.UtcDateTime });
        var key = (await repository.GetCurrentAgentKeyAsync())!;
        Assert.Equal(("AGENT02", Now.UtcDateTime), (key.MachineName, key.CreatedAt));
    }

    [Fact]
    public async Task Windows_servers_and_synthetic_checks()
    {
        var repository = await MigratedAsync();
        // The host is given in mixed case and read back as app01.corp, so the duplicate below,
        // whose name and role differ but whose host differs only in case, collides on the host.
        var id = await repository.AddWindowsServerAsync(new NewWindowsServer("App01", "APP01.corp", "Application", ["W3SVC"], []), "anna", Now);
        await AssertNameInUseAsync(() => repository.AddWindowsServerAsync(new NewWindowsServer("App02", "app01.corp", "Web", [], []), "anna", Now));
        // Syncing SQL hosts adds a server flagged as a SQL host for sql01.corp; the web may not
        // remove such a server, so removal reports NotAllowed.
        await repository.SyncSqlHostServersAsync([("sql01.corp", "SQL01")], Now);
        var sqlHost = (await repository.GetWindowsServersAsync()).Single(s => s.IsSqlHost);
        Assert.Equal(ConfigurationChangeOutcome.NotAllowed, await repository.RemoveWindowsServerAsync(sqlHost.ServerId, "anna", Now));

        // The contact stores the protocol, which the read-back below shows as WinRM with the
        // server reachable.
        await repository.RecordServerContactAsync(id, new ServerOsInfo { Caption = "Windows Server 2022", LogicalProcessors = 8 }, "WinRM", null, Now);
        // 2048 MB available of 8192 gives the overview's AvailablePct of 25 (2048 / 8192 = 0.25),
        // alongside CPU 35.
        await repository.SaveServerPerformanceAsync(id, new ServerPerformanceSample(Now, 35, 2048, 8192, 10, 60));
        // C: has 10 GB free of 100 (10 %) and D: 300 of 500 (60 %), so C: is the worst disk in the
        // overview.
        ServerDiskSnapshot disks = new() { CapturedAt = Now, Disks = [new ServerDisk("C:", "System", "NTFS", 100, 10), new ServerDisk("D:", "Data", "NTFS", 500, 300)] };
        // Disks are written twice: as rows for the history and as a whole snapshot under the key
        // disks, which the typed snapshot read returns below.
        await repository.SaveServerDisksAsync(id, Now, disks.Disks);
        await repository.SaveServerSnapshotAsync(id, "disks", disks, Now);
        // The overview covers data since an hour before Now and is keyed by server id.
        var overview = (await repository.GetWindowsServerOverviewsAsync(Now.AddHours(-1)))[id];
        Assert.Equal((35d, 25d, "C:"), (overview.Latest!.CpuPercent, overview.Latest.AvailablePct, overview.WorstDisk!.Volume));
        Assert.Equal(2, (await repository.ServerSnapshotAsync<ServerDiskSnapshot>(id, "disks", default))!.Disks.Count);
        // Looking up the history with c: finds the volume written as C:, holding its single
        // reading of 10 GB free.
        Assert.Equal(10, (await repository.GetServerDiskHistoryAsync(id, Now.AddDays(-1)))["c:"].Single().FreeGb);
        var row = (await repository.GetWindowsServerAsync(id))!;
        Assert.Equal(("app01.corp", "WinRM", true), (row.Host, row.Protocol, row.Reachable));
        Assert.Equal(["W3SVC"], row.Watched);

        // The check is tied to the new server's id, so its read-back carries the server name
        // App01.
        SyntheticCheckInput check = new("Shop", SyntheticCheckKind.Http, id, new SyntheticCheckSettings { Url = new Uri("https://shop.corp/") }, null, null, 300, 15);
        var checkId = await repository.AddSyntheticCheckAsync(check, "anna", Now);
        // The same check added a second time collides on its name.
        await AssertNameInUseAsync(() => repository.AddSyntheticCheckAsync(check, "anna", Now));
        // Two failures in a row, the newer one with a 1200-character message.
        await repository.RecordSyntheticCheckResultAsync(checkId, new SyntheticCheckResult { At = Now.AddMinutes(-2), Success = false, Message = "Timeout" });
        await repository.RecordSyntheticCheckResultAsync(checkId, new SyntheticCheckResult { At = Now.AddMinutes(-1), Success = false, Message = new string('e', 1200) });
        // Both failures count as consecutive, the last result is not a success, and the server's
        // name is joined in.
        var failing = (await repository.GetSyntheticCheckAsync(checkId))!;
        Assert.Equal((2, false, "App01", "https://shop.corp/"), (failing.ConsecutiveFailures, failing.LastSuccess, failing.ServerName, failing.Settings.Url!.ToString()));
        // Results come newest first: the 1200-character message is cut to 1000, while the older
        // Timeout keeps its 7 characters.
        Assert.Equal([1000, 7], (await repository.GetSyntheticCheckResultsAsync(checkId)).Select(r => r.Message.Length));

        // Removing the server detaches the check, which keeps its results.
        Assert.Equal(ConfigurationChangeOutcome.Changed, await repository.RemoveWindowsServerAsync(id, "anna", Now));
        Assert.Null((await repository.GetSyntheticChecksAsync()).Single().ServerId);
        Assert.True(await repository.RemoveSyntheticCheckAsync(checkId, "anna", Now));
        // A new server with the removed one's name and host is accepted and gets a different id,
        // so removal frees both for reuse.
        Assert.NotEqual(id, await repository.AddWindowsServerAsync(new NewWindowsServer("App01", "app01.corp", "Application", [], []), "anna", Now));
    }
}
