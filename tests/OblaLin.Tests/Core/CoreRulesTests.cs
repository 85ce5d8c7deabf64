/*
 * Unit tests of core rules with no instance behind them. They cover version parsing and the
 * capabilities derived from it, wait classification and lookup, wait-stat deltas that are valid
 * only within one server start, index usage totals carried across restarts, and the grant scripts
 * filled in with a login name.
 */
using OblaLin.Core.Configuration;
using OblaLin.Core.Data;
using OblaLin.Core.DynamicsAx;
using OblaLin.Core.Instances;
using OblaLin.Core.Servers;

namespace OblaLin.Tests.Core;

public class CoreRulesTests
{
    /// <summary>
    /// Only version, engine edition and HADR flag vary, since these are the inputs the capability
    /// tests change.
    /// </summary>
    private static InstanceInfo Instance(string version, EngineEdition edition = EngineEdition.Enterprise, bool? hadr = null) => new()
    {
        ServerName = "SQL01",
        Version = SqlServerVersion.Parse(version),
        Edition = "Enterprise Edition",
        EngineEdition = edition,
        IsHadrEnabled = hadr,
    };

    [Fact]
    public void Versions_parse_into_releases_and_decide_the_capabilities_collectors_need()
    {
        // Parsing rejects a single part, a negative part and five parts.
        Assert.False(SqlServerVersion.TryParse("16", out _));
        Assert.False(SqlServerVersion.TryParse("16.0.-1.0", out _));
        Assert.False(SqlServerVersion.TryParse("1.2.3.4.5", out _));
        // Major version 10 is split into releases by the minor number: 50 is 2008 R2 and 0 is
        // 2008.
        Assert.Equal(SqlServerRelease.SqlServer2008R2, SqlServerVersion.Parse("10.50.1600.1").Release);
        Assert.Equal(SqlServerRelease.SqlServer2008, SqlServerVersion.Parse("10.0.6000.29").Release);

        var r2Sp1 = InstanceCapabilities.From(Instance("10.50.2500.0"));
        Assert.True(r2Sp1.Has(Capability.ServerServices));
        Assert.True(r2Sp1.Has(Capability.VolumeStats));
        // The same release gains ServerServices between build 1600 and build 2500, so the gate
        // depends on the build number and not only on the release.
        Assert.False(InstanceCapabilities.From(Instance("10.50.1600.1")).Has(Capability.ServerServices));

        Assert.True(InstanceCapabilities.From(Instance("13.0.5026.0")).Has(Capability.QueryStatsMemoryColumns));
        // A later major version at an early build lacks the memory columns. The check is therefore
        // not a plain "major version at least" threshold.
        Assert.False(InstanceCapabilities.From(Instance("14.0.3014.0")).Has(Capability.QueryStatsMemoryColumns));

        Assert.False(InstanceCapabilities.From(Instance("16.0.4135.4", hadr: false)).Has(Capability.HadrEnabled));
        Assert.True(InstanceCapabilities.From(Instance("16.0.4135.4", hadr: true)).Has(Capability.HadrEnabled));

        // The engine edition overrides what the 12.0 version string alone would give.
        var managed = InstanceCapabilities.From(Instance("12.0.2000.8", EngineEdition.AzureSqlManagedInstance));
        Assert.True(managed.Has(Capability.GranularServerPermissions));
        Assert.False(managed.Has(Capability.SelfManagedInfrastructure));
    }

    [Fact]
    public void Waits_are_classified_and_documented()
    {
        Assert.Equal(WaitCategory.Locks, WaitCatalog.Categorize("LCK_M_X"));
        Assert.Equal(WaitCategory.BufferIo, WaitCatalog.Categorize("PAGEIOLATCH_SH"));
        // Categorization ignores case, as the lower-case wait name shows.
        Assert.Equal(WaitCategory.PageLatch, WaitCatalog.Categorize("pagelatch_ex"));
        Assert.True(WaitCatalog.IsBenign("SLEEP_TASK"));
        Assert.False(WaitCatalog.IsBenign("WRITELOG"));

        Assert.True(WaitKnowledge.Lookup("LCK_M_U").Known);
        // An unknown wait yields a result with Known false instead of failing.
        Assert.False(WaitKnowledge.Lookup("SOME_NEW_WAIT").Known);
    }

    [Fact]
    public void Cumulative_wait_counters_give_a_delta_only_within_one_server_start()
    {
        var start = new DateTime(2026, 12, 1, 6, 0, 0);
        var t0 = new DateTimeOffset(2026, 12, 13, 10, 0, 0, TimeSpan.Zero);
        WaitStatsSnapshot At(DateTimeOffset at, DateTime started, params WaitStat[] waits) =>
            new() { CapturedAt = at, SqlServerStartTime = started, Waits = waits };

        // Worked example: LCK_M_X grows from (10, 1000, 100) to (12, 4000, 150), giving (2, 3000,
        // 50). WRITELOG is unchanged and drops out. SLEEP_TASK is benign and drops out. CXPACKET
        // has no earlier row, so its full counters count as growth. The order follows the later
        // snapshot.
        var before = At(t0, start, new WaitStat("LCK_M_X", 10, 1_000, 100), new WaitStat("WRITELOG", 5, 500, 0));
        var delta = WaitStatsDelta.Compute(before,
            At(t0.AddMinutes(5), start, new WaitStat("LCK_M_X", 12, 4_000, 150), new WaitStat("WRITELOG", 5, 500, 0),
                new WaitStat("SLEEP_TASK", 9, 9_000, 0), new WaitStat("CXPACKET", 2, 200, 20)));

        Assert.NotNull(delta);
        Assert.Equal(["LCK_M_X", "CXPACKET"], delta.Waits.Select(w => w.WaitType));
        Assert.Equal(new WaitStat("LCK_M_X", 2, 3_000, 50), delta.Waits[0]);

        // A different SQL Server start time means the counters were reset, so no delta is given.
        Assert.Null(WaitStatsDelta.Compute(before, At(t0.AddMinutes(5), start.AddDays(1), new WaitStat("LCK_M_X", 1, 10, 0))));
        // A counter that went down (9 after 10) is also read as a reset and gives no delta.
        Assert.Null(WaitStatsDelta.Compute(before, At(t0.AddMinutes(5), start, new WaitStat("LCK_M_X", 9, 900, 0))));
    }

    [Fact]
    public void Index_usage_accumulates_across_captures_and_restarts()
    {
        var start = new DateTime(2026, 12, 1, 6, 0, 0);
        IndexSnapshot Capture(DateTime started, long seeks, long updates) => new()
        {
            CapturedAt = new DateTimeOffset(2026, 12, 13, 10, 0, 0, TimeSpan.Zero),
            SqlServerStartTime = started,
            Databases = [new IndexDatabase { Name = "Sales", Indexes = [new IndexInfo { Schema = "dbo", Table = "Orders", IndexId = 2, Name = "IX_Orders", Type = "NONCLUSTERED", UserSeeks = seeks, UserUpdates = updates }] }],
        };

        // The first Advance has no previous state, so it starts the totals from the captured
        // counters.
        var first = IndexUsageTracking.Advance(null, Capture(start, 100, 10));
        var second = IndexUsageTracking.Advance(first, Capture(start, 150, 10));
        var afterRestart = IndexUsageTracking.Advance(second, Capture(start.AddDays(2), 20, 5));

        Assert.Equal(150, second.Databases[0].Indexes[0].TrackedReads);
        Assert.Equal([new IndexUsageDelta("Sales", "dbo", "Orders", "IX_Orders", 50, 0)], second.UsageDeltas);
        // After the restart the counters begin again, so they are added to the totals instead of
        // subtracted: 150 + 20 = 170 reads and 10 + 5 = 15 writes.
        Assert.Equal(170, afterRestart.Databases[0].Indexes[0].TrackedReads);
        Assert.Equal(15, afterRestart.Databases[0].Indexes[0].TrackedWrites);
    }

    [Fact]
    public void Grant_scripts_are_embedded_and_filled_in()
    {
        var sql = GrantScript.For("CONTOSO\\svc-o'brien$", windowsLogin: true);
        // Inside the N'' literal the apostrophe is doubled, but inside the bracketed login name it
        // is left as it is.
        Assert.Contains("SET @LoginName = N'CONTOSO\\svc-o''brien$';", sql);
        Assert.Contains("CREATE LOGIN [CONTOSO\\svc-o'brien$] FROM WINDOWS;", sql);
        Assert.Contains("GRANT VIEW ANY DEFINITION", sql);

        var ax = AxReadAccess.Script("AX2012_PROD", "CONTOSO\\svc-oblalin$");
        Assert.Contains("SET @DatabaseName = N'AX2012_PROD';", ax);
        Assert.Contains("SET @LoginName = N'CONTOSO\\svc-oblalin$';", ax);

        Assert.Contains("[string] $Account = 'CONTOSO\\svc-oblalin$',", ServerGrantScript.For("CONTOSO\\svc-oblalin$"));
    }
}
