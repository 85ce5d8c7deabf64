/*
 * Tests how MetricAssessment rates metric series and disk activity, how MetricContext derives
 * buffer pool size from configuration and server snapshots, how a compliance control combines rule
 * outcomes per instance, and when window comparisons count as unusual. Series builds points five
 * minutes apart from a fixed UTC start, so the value order is the time order.
 */
using OblaLin.Core.Data;
using OblaLin.Reports;
using OblaLin.Repository;
using OblaLin.Rules.Engine;

namespace OblaLin.Tests.Reports;

public class AssessmentTests
{
    private static readonly DateTime Start = new(2026, 5, 4, 8, 0, 0, DateTimeKind.Utc);

    // Five-minute points in time order.
    private static List<MetricPoint> Series(params double[] values) =>
        values.Select((v, i) => new MetricPoint(Start.AddMinutes(5 * i), v)).ToList();

    private static AssessmentLevel Level(string metric, List<MetricPoint> points, MetricContext? context = null) =>
        MetricAssessment.Assess(metric, points, context).Level;

    [Fact]
    public void Metric_levels_follow_sustained_runs_ratios_and_the_buffer_pool()
    {
        // An empty series gives Unknown and not Ok.
        Assert.Equal(AssessmentLevel.Unknown, Level("cpu.sqlserver", Series()));

        // Three points in a row over 80 % are sustained; three separate spikes are not.
        var sql = MetricAssessment.Assess("cpu.sqlserver", Series(90, 90, 90));
        Assert.Equal((AssessmentLevel.Act, "analyse?sortering=cpu"), (sql.Level, sql.Link));
        // Three 90 % points with dips in between are not a sustained run, so the result is Ok.
        Assert.Equal(AssessmentLevel.Ok, Level("cpu.sqlserver", Series(90, 10, 90, 10, 90)));
        // 50 % SQL plus 40 % other processes is 90 % in total, and the other processes get the blame.
        var other = MetricAssessment.Assess("cpu.sqlserver", Series(50, 50, 50), new MetricContext(CpuOther: Series(40, 40, 40)));
        Assert.Equal(AssessmentLevel.Act, other.Level);
        Assert.Contains("andre processer", other.Summary);
        // No link is given, since the load is outside SQL Server.
        Assert.Null(other.Link);

        // Page life expectancy: 300 s per 4 GB, so 1000 s is too low for a 16 GB buffer pool.
        Assert.Equal(AssessmentLevel.Act, Level("memory.ple", Series(1000, 1000, 1000), new MetricContext(BufferPoolGb: 16)));
        Assert.Equal(AssessmentLevel.Ok, Level("memory.ple", Series(1000, 1000, 1000)));
        // A single low last point gives Note rather than Act.
        Assert.Equal(AssessmentLevel.Note, Level("memory.ple", Series(1000, 1000, 400)));
        Assert.Equal(AssessmentLevel.Note, Level("memory.ple", Series(1000, 1000, 1000), new MetricContext(MaxServerMemorySet: false)));

        // Compilations are judged against batch requests: 30 % is Act, unless the server is nearly idle.
        Assert.Equal(AssessmentLevel.Act, Level("workload.compilations", Series(3, 3), new MetricContext(BatchRequests: Series(10, 10))));
        Assert.Equal(AssessmentLevel.Ok, Level("workload.compilations", Series(1, 1), new MetricContext(BatchRequests: Series(2, 2))));
        Assert.Equal(AssessmentLevel.Unknown, Level("workload.compilations", Series(3, 3)));

        Assert.Equal(AssessmentLevel.Ok, Level("blocking.processes", Series(0, 0, 0)));
        // Blocking broken up by zero points gives Note. Blocking on every point gives Act.
        Assert.Equal(AssessmentLevel.Note, Level("blocking.processes", Series(0, 2, 0, 1)));
        Assert.Equal(AssessmentLevel.Act, Level("blocking.processes", Series(1, 2, 1)));
        // The version store grows steadily from 100 to 400 MB, which gives Act.
        Assert.Equal(AssessmentLevel.Act, Level("tempdb.version_store_mb", Series(100, 150, 200, 250, 300, 400)));
    }

    [Fact]
    public void Disk_assessment_holds_log_drives_to_stricter_limits_and_skips_little_io()
    {
        // 1000 writes at 8 ms: fine for data files, high for a drive holding only logs.
        DiskActivity Disk(int dataFiles, long reads, long readStallMs) =>
            new("D:\\", dataFiles, 1, reads, 1000, 0, 0, readStallMs, 8000, 300);

        Assert.Equal(AssessmentLevel.Ok, MetricAssessment.AssessDisk(Disk(2, 0, 0)).Level);
        Assert.Equal(AssessmentLevel.Note, MetricAssessment.AssessDisk(Disk(0, 0, 0)).Level);
        // The read latency is 12500 / 500 = 25.0 ms and the write latency is 8000 / 1000 = 8.0 ms.
        // The summary uses a comma as the decimal separator.
        var slow = MetricAssessment.AssessDisk(Disk(2, 500, 12500));
        Assert.Equal(AssessmentLevel.Act, slow.Level);
        Assert.StartsWith("D:\\: læsning 25,0 ms, skrivning 8,0 ms.", slow.Summary);
        // Only 50 reads and 20 writes are too little IO to judge, so the result is Unknown.
        Assert.Equal(AssessmentLevel.Unknown, MetricAssessment.AssessDisk(new("E:\\", 1, 0, 50, 20, 0, 0, 5000, 5000, 300)).Level);
    }

    [Fact]
    public void Memory_context_caps_a_configured_limit_at_physical_memory()
    {
        static MetricContext Context(long? maxServerMemoryMb, long physicalMb) => MetricContext.From(
            new ConfigurationSnapshot
            {
                CapturedAt = Start,
                Options = maxServerMemoryMb is { } mb ? [new ConfigurationOption("max server memory (MB)", mb, mb)] : [],
            },
            new ServerSnapshot { CapturedAt = Start, SqlServerStartTime = Start, LogicalCpuCount = 4, PhysicalMemoryMb = physicalMb });

        // A 16384 MB limit on 8192 MB of physical memory is capped at 8 GB, yet it still counts as
        // set.
        Assert.Equal((8d, true), (Context(16384, 8192).BufferPoolGb, Context(16384, 8192).MaxServerMemorySet));
        Assert.Equal(4d, Context(4096, 8192).BufferPoolGb);
        // The default limit (int.MaxValue) counts as not set, and the physical memory is used.
        Assert.Equal((32d, false), (Context(int.MaxValue, 32768).BufferPoolGb, Context(int.MaxValue, 32768).MaxServerMemorySet));
        // With no option at all, whether a limit is set is unknown (null) and not false.
        Assert.Equal((32d, (bool?)null), (Context(null, 32768).BufferPoolGb, Context(null, 32768).MaxServerMemorySet));
    }

    [Fact]
    public void Compliance_control_fails_on_any_rule_and_otherwise_follows_its_first_rule()
    {
        var control = ComplianceControl.All.Single(c => c.Name == "Integritetstjek");
        ControlStatus On(params (string Instance, string Rule, RuleOutcome Outcome)[] states) =>
            control.StatusOn("SQL01", states.Select(s => new InstanceRuleState(s.Instance, s.Rule, s.Outcome, "")));

        // No states, or states for another instance only, give NotMeasured.
        Assert.Equal(ControlStatus.NotMeasured, On());
        Assert.Equal(ControlStatus.NotMeasured, On(("SQL02", "SQLI-DB-009", RuleOutcome.Findings)));
        // Any rule with findings gives NotMet, even when the first rule passed.
        Assert.Equal(ControlStatus.NotMet, On(("SQL01", "SQLI-DB-009", RuleOutcome.Passed), ("SQL01", "SQLI-DB-010", RuleOutcome.Findings)));
        // Without findings, the first rule's outcome decides, so ManualCheck and NotApplicable
        // pass through. A NotMeasurable second rule does not stop Met.
        Assert.Equal(ControlStatus.ManualCheck, On(("SQL01", "SQLI-DB-009", RuleOutcome.ManualCheck), ("SQL01", "SQLI-DB-010", RuleOutcome.Passed)));
        Assert.Equal(ControlStatus.NotApplicable, On(("SQL01", "SQLI-DB-009", RuleOutcome.NotApplicable)));
        Assert.Equal(ControlStatus.Met, On(("SQL01", "SQLI-DB-009", RuleOutcome.Passed), ("SQL01", "SQLI-DB-010", RuleOutcome.NotMeasurable)));
        // If the first rule has no state, the result is NotMeasured even though the second rule
        // passed.
        Assert.Equal(ControlStatus.NotMeasured, On(("SQL01", "SQLI-DB-010", RuleOutcome.Passed)));
    }

    [Fact]
    public void Window_comparisons_flag_what_departs_from_the_weeks_before()
    {
        MetricComparison Metric(bool lowerIsWorse, double normal, params double[] values) =>
            new("m", "M", "", 0, lowerIsWorse, null, Series(values), normal);

        // A rise from 10 to 15 is unusual, but the same 50 % rise from 1 to 1.5 is not. The
        // direction flag makes a fall from 10 to 5 unusual. A normal of 0, or no values, never
        // counts as unusual.
        Assert.True(Metric(false, 10, 15).IsUnusual);
        Assert.False(Metric(false, 1, 1.5).IsUnusual);
        Assert.True(Metric(true, 10, 5).IsUnusual);
        Assert.False(Metric(false, 0, 50).IsUnusual);
        Assert.False(Metric(false, 10).IsUnusual);

        // A wait needs at least 5 % of the window and twice its normal rate, or no earlier waits at all.
        Assert.True(new WaitComparison("LCK_M_X", default, 600, 1, 0, 20, 10, 0.5).IsUnusual);
        // A normal rate of 0 counts as no earlier waits and is unusual. A null normal is not.
        Assert.True(new WaitComparison("LCK_M_X", default, 600, 1, 0, 20, 0, 0.5).IsUnusual);
        Assert.False(new WaitComparison("LCK_M_X", default, 600, 1, 0, 20, null, 0.5).IsUnusual);
        // A share of 0.01 is below the 5 % floor, so this wait is not unusual despite its doubled
        // rate.
        Assert.False(new WaitComparison("LCK_M_X", default, 600, 1, 0, 20, 10, 0.01).IsUnusual);
    }
}
