using OblaLin.Core.Collection;
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules;
using OblaLin.Rules.Engine;
using OblaLin.Rules.Lifecycle;

namespace OblaLin.Tests.Rules;

public class InstanceRuleTests
{
    private static readonly DateTimeOffset Now = new(2026, 3, 2, 12, 0, 0, TimeSpan.Zero);

    private static InstanceInfo Instance(string version, EngineEdition edition = EngineEdition.Enterprise) => new()
    {
        ServerName = "SQL01",
        Version = SqlServerVersion.Parse(version),
        Edition = "Enterprise Edition",
        EngineEdition = edition,
    };

    private static IReadOnlyDictionary<string, RuleResult> Run(RuleEngine engine, InstanceInfo info, CollectedData? data = null) =>
        engine.Evaluate(new RuleContext(info, InstanceCapabilities.From(info), Now, data ?? new CollectedData()))
            .ToDictionary(r => r.RuleId);

    [Fact]
    public void Built_in_rules_turn_a_collected_snapshot_into_findings()
    {
        var engine = new RuleEngine(BuiltInRules.Create(null));
        var data = new CollectedData();
        data.Set(new ConfigurationSnapshot { CapturedAt = Now, Options = [new("xp_cmdshell", 1, 1), new("priority boost", 0, 0)] });
        data.Set(new TempdbSnapshot { CapturedAt = Now, SizeMegabytes = 1000, FreeMegabytes = 20, CanGrow = false });
        IndexInfo Index(int id, string name, bool unique, string key) =>
            new() { Schema = "dbo", Table = "Orders", IndexId = id, Name = name, Type = "NONCLUSTERED", IsUnique = unique, KeyColumns = [key] };
        data.Set(new IndexSnapshot
        {
            CapturedAt = Now,
            SqlServerStartTime = Now.UtcDateTime.AddDays(-30),
            Databases = [new IndexDatabase
            {
                Name = "Sales",
                Indexes = [Index(2, "UX_Orders_Number", true, "Number"), Index(3, "IX_Orders_Number", false, "Number"), Index(4, "IX_Orders_Customer", false, "CustomerId")],
                MissingIndexes = [new MissingIndex { Table = "[Sales].[dbo].[Orders]", EqualityColumns = "[CustomerId]", InequalityColumns = "[OrderDate]", Seeks = 1000, AverageTotalUserCost = 100, AverageUserImpact = 90 }],
            }],
        });

        var info = Instance("15.0.4430.1");
        var results = Run(engine, info, data);

        // Every rule reports, each once; rules without data say so rather than fail.
        Assert.Equal(engine.Rules.Count, results.Count);
        Assert.DoesNotContain(results.Values, r => r.Outcome == RuleOutcome.Error);
        Assert.Equal(RuleOutcome.NotMeasurable, results["SQLI-DB-001"].Outcome);

        var cmdshell = Assert.Single(results["SQLI-CFG-008"].Findings);
        Assert.Equal(Severity.Medium, cmdshell.Severity);
        Assert.Contains("N'xp_cmdshell', 0;", cmdshell.FixScript);
        Assert.Equal(RuleOutcome.Passed, results["SQLI-CFG-006"].Outcome);
        Assert.Equal("tempdb: full", Assert.Single(results["SQLI-TEMP-002"].Findings).Subject);
        // Of a unique and a plain index on one key the plain one is the duplicate, so uniqueness is kept;
        // a suggestion with an inequality column is not folded into an index that has only its equality column.
        Assert.Equal("index: Sales.dbo.Orders.IX_Orders_Number", Assert.Single(results["SQLI-IDX-003"].Findings).Subject);
        Assert.Contains("([CustomerId], [OrderDate])", Assert.Single(results["SQLI-IDX-001"].Findings).FixScript);

        // 2019 at its last CU: patched, but past mainstream support.
        Assert.Equal(RuleOutcome.Passed, results["SQLI-VER-002"].Outcome);
        Assert.Equal(Severity.Info, Assert.Single(results["SQLI-VER-001"].Findings).Severity);
    }

    [Fact]
    public void The_embedded_rule_pack_covers_every_release_from_2008_to_2025()
    {
        var pack = RulePack.Embedded();
        SqlServerRelease[] releases =
        [
            SqlServerRelease.SqlServer2008, SqlServerRelease.SqlServer2008R2, SqlServerRelease.SqlServer2012,
            SqlServerRelease.SqlServer2014, SqlServerRelease.SqlServer2016, SqlServerRelease.SqlServer2017,
            SqlServerRelease.SqlServer2019, SqlServerRelease.SqlServer2022, SqlServerRelease.SqlServer2025
        ];
        foreach (var release in releases)
        {
            // The build number must itself belong to the release it is listed under.
            Assert.Equal(release, pack.Builds.Latest(release)!.Build.Release);
            var lifecycle = pack.Lifecycle.Find(release)!;
            Assert.True(lifecycle.MainstreamEnd < lifecycle.ExtendedEnd);
        }

        // An old 2014 build: out of support altogether, and behind its last update.
        var results = Run(new RuleEngine(BuiltInRules.Create(new RuleKnowledge(pack))), Instance("12.0.2000.8"));
        Assert.Equal(Severity.Critical, Assert.Single(results["SQLI-VER-001"].Findings).Severity);
        Assert.Contains("12.0.6329.1", Assert.Single(results["SQLI-VER-002"].Findings).Title);
    }

    [Fact]
    public void Missing_capabilities_and_failing_rules_give_reasoned_outcomes_not_findings()
    {
        var engine = new RuleEngine([.. BuiltInRules.Create(null), new ThrowingRule()]);

        var old = Run(engine, Instance("12.0.2000.8"));
        // Measured automatically only from 2016 SP2, with a manual way before that.
        Assert.Equal(RuleOutcome.ManualCheck, old["SQLI-DB-009"].Outcome);
        Assert.Contains("DBCC DBINFO", old["SQLI-DB-009"].Reason);
        // Query Store does not exist before 2016.
        Assert.Equal(RuleOutcome.NotApplicable, old["SQLI-QS-001"].Outcome);
        // HADR is a setting of the instance, not of the release.
        Assert.Equal(RuleOutcome.NotMeasurable, old["SQLI-AG-001"].Outcome);
        Assert.Equal([Capability.HadrEnabled], old["SQLI-AG-001"].MissingCapabilities);

        // A throwing rule is an Error result; the rules around it still run.
        Assert.Equal(RuleOutcome.Error, old["TEST-THROW"].Outcome);
        Assert.Equal("InvalidOperationException: boom", old["TEST-THROW"].Reason);
        Assert.Equal(RuleOutcome.Findings, old["SQLI-VER-001"].Outcome);

        var managed = Run(engine, Instance("16.0.4205.1", EngineEdition.AzureSqlManagedInstance));
        Assert.Equal(RuleOutcome.NotApplicable, managed["SQLI-DB-007"].Outcome);
        Assert.StartsWith("Håndteres af Azure", managed["SQLI-DB-007"].Reason);
        Assert.Equal(RuleOutcome.NotApplicable, managed["SQLI-AX-001"].Outcome);
    }

    private sealed class ThrowingRule : Rule
    {
        public override string Id => "TEST-THROW";
        public override string Title => "Kaster";
        public override RuleEvaluation Evaluate(RuleContext context) => throw new InvalidOperationException("boom");
    }
}
