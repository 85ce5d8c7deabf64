/*
 * Exercises how scan results turn into stored findings and rule states, for SQL Server instances
 * and for scoped targets such as Windows servers. Across scans a finding is matched by its
 * subject: a repeated subject keeps its id and takes the newest severity, a missing one is
 * resolved, and a returning one opens a new row. The tests call ApplyInstanceScanAsync and
 * ApplyScopedScanAsync in time order and check the Opened and Resolved lists they return against
 * the read methods the pages use.
 */
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Repository;
using OblaLin.Rules.Engine;

namespace OblaLin.Tests.Repository;

/// <summary>Rule results saved by scans and the findings and rule states the pages read back.</summary>
public sealed class FindingsTests(SqlServerFixture server) : RepositoryTest(server)
{
    /// <summary>
    /// Every finding belongs to db-backup-001 with one evidence item and one reference; only
    /// subjects ending in Sales get a FixScript, which GetFindingAsync is later checked for.
    /// </summary>
    private static Finding Found(string subject, Severity severity) => new()
    {
        RuleId = "db-backup-001", Severity = severity, Title = "Ingen fuld backup", Subject = subject,
        Explanation = "Databasen har ingen backup.", Recommendation = "Tag en backup.",
        Evidence = [new Evidence("Seneste backup", "aldrig")], References = [new Reference("Backup", new Uri("https://learn.microsoft.com/sql"))],
        FixScript = subject.EndsWith("Sales", StringComparison.Ordinal) ? "BACKUP DATABASE [Sales] TO DISK = N'x';" : null,
    };

    private static RuleResult Result(RuleOutcome outcome, params Finding[] findings) => new()
    {
        RuleId = "db-backup-001", RuleTitle = "Backup", Outcome = outcome, Findings = findings,
    };

    [Fact]
    public async Task Instance_scans_open_keep_and_resolve_findings()
    {
        var repository = await MigratedAsync();
        var id = await repository.UpsertInstanceAsync("SQL01", new InstanceInfo
        {
            ServerName = "SQL01", Version = SqlServerVersion.Parse("15.0.2000.5"), Edition = "Standard Edition", EngineEdition = EngineEdition.Standard,
        }, "SqlClient", false, Now);
        // A rule that could not be measured is stored as a rule state with its reason but opens no
        // finding, which is why the first scan opens only two.
        RuleResult notMeasurable = new() { RuleId = "cfg-maxdop", RuleTitle = "MAXDOP", Outcome = RuleOutcome.NotMeasurable, Reason = "Mangler VIEW SERVER STATE" };

        var first = await repository.ApplyInstanceScanAsync(id,
            [Result(RuleOutcome.Findings, Found("database: Sales", Severity.High), Found("database: Stock", Severity.Medium)), notMeasurable], Now.AddHours(-2), default);
        Assert.Equal(2, first.Opened.Count);
        // The second scan, an hour later, reports only Sales, now Critical: Sales stays open under
        // its first id and Stock is resolved.
        var second = await repository.ApplyInstanceScanAsync(id, [Result(RuleOutcome.Findings, Found("database: Sales", Severity.Critical))], Now.AddHours(-1), default);
        Assert.Empty(second.Opened);
        Assert.Equal("database: Stock", second.Resolved.Single().Subject);

        var active = (await repository.GetActiveFindingsAsync(id)).Single();
        Assert.Equal((first.Opened[0].FindingId, "SQL01", Severity.Critical, "aldrig", "Backup"),
            (active.FindingId, active.InstanceName, active.Severity, active.Evidence.Single().Value, active.References.Single().Title));
        // First-seen stays at the first scan and last-seen moves to the second, both as UTC times.
        Assert.Equal((Now.AddHours(-2).UtcDateTime, Now.AddHours(-1).UtcDateTime), (active.FirstSeenAt, active.LastSeenAt));
        Assert.StartsWith("BACKUP", (await repository.GetFindingAsync(active.FindingId))!.FixScript);
        // The lowercase name still finds SQL01; the counts show one critical, no medium because
        // Stock is resolved, and the maxdop rule as not measurable even though the second scan did
        // not report it.
        var overview = (await repository.GetInstanceAsync("sql01"))!;
        Assert.Equal((1, 0, 1, Severity.Critical), (overview.Critical, overview.Medium, overview.NotMeasurable, overview.WorstSeverity));
        var state = (await repository.GetRuleStatesAsync(id)).Single(s => s.RuleId == "cfg-maxdop");
        Assert.Equal((RuleOutcome.NotMeasurable, "Mangler VIEW SERVER STATE"), (state.Outcome, state.Reason));

        // A resolved subject can open again as a new finding; a passed rule resolves what is left.
        var reopened = await repository.ApplyInstanceScanAsync(id,
            [Result(RuleOutcome.Findings, Found("database: Sales", Severity.Critical), Found("database: Stock", Severity.Medium))], Now, default);
        Assert.NotEqual(first.Opened[1].FindingId, reopened.Opened.Single().FindingId);
        // The database filter matches the subject "database: Stock", which now has a resolved row
        // and a new open one, so a limit of one leaves more set.
        var (history, more) = await repository.GetFindingsFilteredAsync(new FindingQuery { Status = FindingStatus.All, Database = "Stock", Limit = 1 }, default);
        Assert.True(more);
        Assert.Equal("database: Stock", history.Single().Subject);
        // The passed rule resolves Sales and the new Stock; the recently resolved list then holds
        // those two plus the Stock resolved by the second scan.
        Assert.Equal(2, (await repository.ApplyInstanceScanAsync(id, [Result(RuleOutcome.Passed)], Now, default)).Resolved.Count);
        Assert.Empty(await repository.GetActiveFindingsAsync(id));
        Assert.Equal(3, (await repository.GetRecentlyResolvedAsync(id, 7)).Count);
    }

    [Fact]
    public async Task Scoped_scans_store_server_findings_and_rule_states()
    {
        var repository = await MigratedAsync();
        var serverId = await repository.AddWindowsServerAsync(new NewWindowsServer("App01", "app01.corp", "Application", [], []), "anna", Now);

        var opened = await repository.ApplyScopedScanAsync(FindingScope.Server, serverId, [Result(RuleOutcome.Findings, Found("C:", Severity.High))], Now.AddMinutes(-5), default);
        // Reporting the same subject a second time opens nothing.
        Assert.Empty((await repository.ApplyScopedScanAsync(FindingScope.Server, serverId, [Result(RuleOutcome.Findings, Found("C:", Severity.High))], Now, default)).Opened);

        var finding = (await repository.GetServerFindingsAsync(FindingScope.Server, serverId)).Single();
        Assert.Equal((opened.Opened.Single().FindingId, "App01", "C:", Severity.High, true), (finding.FindingId, finding.ScopeName, finding.Subject, finding.Severity, finding.ScopeMonitored));
        // Counts are keyed by scope and id, then by severity.
        Assert.Equal(1, (await repository.GetServerFindingCountsAsync())[(FindingScope.Server, serverId)][Severity.High]);
        Assert.Equal(RuleOutcome.Findings, (await repository.GetServerRuleStatesAsync(FindingScope.Server, serverId)).Single().Outcome);

        // A paused server's findings leave the counts and are resolved by the maintenance.
        await repository.SetWindowsServerPausedAsync(serverId, true, "anna", Now);
        // A paused server drops out of the counts entirely rather than showing zero.
        Assert.Empty(await repository.GetServerFindingCountsAsync());
        // Maintenance with default server retention then resolves the paused server's open
        // finding.
        await repository.RunServerMaintenanceAsync(new ServerRetention(), Now);
        Assert.NotNull((await repository.GetServerFindingAsync(finding.FindingId))!.ResolvedAt);
    }
}
