/*
 * Runs the Windows server rules and the synthetic check rules through the scoped rule engine
 * against hand-built snapshots, checking findings, severities and outcomes. The Run helpers store
 * each snapshot in a CollectedData, evaluate the rules in a ServerRuleContext for one fixed server
 * with default settings, and return results keyed by rule id; the single-rule overload picks out
 * that rule's own result. The Performance helper builds fifteen one-minute samples that all carry
 * the same values, so each threshold is judged over a window in which every sample agrees.
 */
using OblaLin.Core.Collection;
using OblaLin.Core.Findings;
using OblaLin.Core.Servers;
using OblaLin.Core.SyntheticChecks;
using OblaLin.Rules.Engine;
using OblaLin.Rules.Servers;

namespace OblaLin.Tests.Rules;

public class ServerRuleTests
{
    private static readonly DateTimeOffset Now = new(2026, 3, 2, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The server watches services matching AOS60* and ignores those matching Legacy*; the service
    /// tests depend on both patterns.
    /// </summary>
    private static readonly ServerIdentity Server = new(1, "APP01", "app01.local", ServerRoles.Application)
    {
        WatchedServices = ["AOS60*"],
        IgnoredServices = ["Legacy*"]
    };

    /// <summary>A quarter of an hour of one-minute samples, as the agent keeps them.</summary>
    private static ServerPerformanceSnapshot Performance(
        double? cpu = 20, double? pages = 10, double? commit = 40, DateTimeOffset? boot = null) => new()
    {
        CapturedAt = Now,
        Os = new ServerOsInfo { TotalMemoryMb = 16384, LogicalProcessors = 4, LastBootUpTime = boot ?? Now.AddDays(-3) },
        Samples = [.. Enumerable.Range(0, 15).Select(i => new ServerPerformanceSample(Now.AddMinutes(-i), cpu, 8000, 16384, pages, commit))]
    };

    private static ServerServiceSnapshot Services(DateTimeOffset at, params ServerService[] services) =>
        new() { CapturedAt = at, Services = services };

    private static Dictionary<string, RuleResult> Run(IEnumerable<IScopedRule<ServerRuleContext>> rules, params object[] snapshots)
    {
        var data = new CollectedData();
        // The array is typed object, so each snapshot is set under its runtime type rather than a
        // compile-time one.
        foreach (var snapshot in snapshots)
            data.Set(snapshot.GetType(), snapshot);
        return ScopedRuleEngine.Evaluate(rules, new ServerRuleContext(Server, Now, data, new ServerRuleSettings()))
            .ToDictionary(r => r.RuleId);
    }

    /// <summary>
    /// Picks the one rule's result out of the dictionary by the rule's own Id.
    /// </summary>
    private static RuleResult Run(IScopedRule<ServerRuleContext> rule, params object[] snapshots) =>
        Run([rule], snapshots)[rule.Id];

    [Fact]
    public void Server_and_check_rules_run_through_the_scoped_engine()
    {
        // CPU is 95 in every sample, C: has 40 of 100 GB free, and the only service matches the
        // watched pattern and is running.
        var results = Run([.. WindowsServerRules.Create(), new ThrowingRule()],
            Performance(cpu: 95),
            new ServerDiskSnapshot { CapturedAt = Now, Disks = [new("C:", "System", "NTFS", 100, 40)] },
            Services(Now, new ServerService("AOS60$01", "Microsoft Dynamics AX Object Server", "Running", "Auto")));

        // Every rule in the set reports once, plus the throwing rule.
        Assert.Equal(WindowsServerRules.Create().Count + 1, results.Count);
        Assert.Equal(Severity.High, Assert.Single(results["SQLI-WIN-001"].Findings).Severity);
        Assert.Equal(RuleOutcome.Passed, results["SQLI-WIN-002"].Outcome);
        Assert.Equal(RuleOutcome.Passed, results["SQLI-WIN-005"].Outcome);
        // The watched AOS60$01 service is running, so the watched-service rule passes.
        Assert.Equal(RuleOutcome.Passed, results["SQLI-WIN-008"].Outcome);
        // Areas not collected (events, tasks, no forecast yet) are not measurable, not errors.
        Assert.Equal(RuleOutcome.NotMeasurable, results["SQLI-WIN-009"].Outcome);
        Assert.Equal(RuleOutcome.NotMeasurable, results["SQLI-WIN-012"].Outcome);
        Assert.Equal(RuleOutcome.NotMeasurable, results["SQLI-WIN-006"].Outcome);
        // The throwing rule becomes an Error result while the other rules still run, and it is the
        // only error.
        Assert.Equal(RuleOutcome.Error, results["TEST-THROW"].Outcome);
        Assert.Single(results.Values, r => r.Outcome == RuleOutcome.Error);

        // The check warns above 500 ms and is marked as HTTPS.
        var check = new SyntheticCheckIdentity(7, "Webshop", "Http", "https://shop.local") { WarnMilliseconds = 500, Https = true };
        // Newest first: two failures after a success that took 200 ms and whose certificate
        // expires in three days.
        List<SyntheticCheckResult> recent =
        [
            new() { At = Now, Success = false, Message = "HTTP 503" },
            new() { At = Now.AddMinutes(-5), Success = false, Message = "HTTP 503" },
            new() { At = Now.AddMinutes(-10), Success = true, DurationMs = 200, Message = "OK", CertificateExpiresAt = Now.AddDays(3) }
        ];
        var checks = ScopedRuleEngine.Evaluate(SyntheticCheckRules.Create(),
            new SyntheticCheckRuleContext(check, Now, recent, new SyntheticCheckRuleSettings())).ToDictionary(r => r.RuleId);
        // Two failures in a row give a Critical finding whose title counts them.
        var failing = Assert.Single(checks["SQLI-SYN-001"].Findings);
        Assert.Equal((Severity.Critical, "Webshop fejler (2 gange i træk)"), (failing.Severity, failing.Title));
        Assert.Equal(RuleOutcome.Passed, checks["SQLI-SYN-002"].Outcome);
        Assert.Equal(Severity.High, Assert.Single(checks["SQLI-SYN-003"].Findings).Severity);

        // The web's rule list names every server and check rule once.
        Assert.Equal(16, ServerRuleCatalog.All.Select(r => r.Id).Distinct().Count());
        // The catalog pairs each rule id with its display title.
        Assert.Contains(("SQLI-SYN-001", "Et syntetisk tjek fejler"), ServerRuleCatalog.All);
    }

    [Fact]
    public void Paging_and_commit_charge_are_judged_over_their_window()
    {
        // Paging of 1500 in every sample gives Medium, 500 passes, and samples with no paging
        // value at all are not measurable.
        Assert.Equal(Severity.Medium, Assert.Single(Run(new ServerPagingRule(), Performance(pages: 1500)).Findings).Severity);
        Assert.Equal(RuleOutcome.Passed, Run(new ServerPagingRule(), Performance(pages: 500)).Outcome);
        Assert.Equal(RuleOutcome.NotMeasurable, Run(new ServerPagingRule(), Performance(pages: null)).Outcome);

        // Commit defaults to 40 in the helper; 92 gives Medium, 99 gives High, 50 passes, and a
        // missing value is not measurable.
        Assert.Equal(Severity.Medium, Assert.Single(Run(new ServerCommitRule(), Performance(commit: 92)).Findings).Severity);
        Assert.Equal(Severity.High, Assert.Single(Run(new ServerCommitRule(), Performance(commit: 99)).Findings).Severity);
        Assert.Equal(RuleOutcome.Passed, Run(new ServerCommitRule(), Performance(commit: 50)).Outcome);
        Assert.Equal(RuleOutcome.NotMeasurable, Run(new ServerCommitRule(), Performance(commit: null)).Outcome);
    }

    [Fact]
    public void Disks_are_judged_on_free_space_and_on_their_forecast()
    {
        // C: has 8 of 100 GB free, D: 4 of 100, E: 200 of 500, and F: reports a size of zero.
        var free = Run(new DiskFreeSpaceRule(), new ServerDiskSnapshot
        {
            CapturedAt = Now,
            Disks = [new("C:", "", "NTFS", 100, 8), new("D:", "Data", "NTFS", 100, 4), new("E:", "", "NTFS", 500, 200), new("F:", "", "", 0, 0)]
        });
        // C: at 8 % free is Medium and D: at 4 % is High; E: at 40 % and the zero-sized F: give no
        // finding.
        Assert.Equal([("disk: C:", Severity.Medium), ("disk: D:", Severity.High)], free.Findings.Select(f => (f.Subject, f.Severity)));
        // A snapshot with no disks at all is not measurable rather than passed.
        Assert.Equal(RuleOutcome.NotMeasurable, Run(new DiskFreeSpaceRule(), new ServerDiskSnapshot { CapturedAt = Now }).Outcome);

        // Three days of hourly readings: losing 2 GB a day, 10 GB a day, and nothing.
        List<DiskHistoryPoint> History(double perDay) =>
            [.. Enumerable.Range(0, 73).Select(h => new DiskHistoryPoint(Now.AddHours(h - 72), 200, 60 - perDay * h / 24.0))];
        // History has 73 hourly points from 72 hours back to Now, with size 200 and free space 60
        // minus perDay times elapsed days: at 2 a day free falls from 60 to 54, at 10 from 60 to
        // 30, and at 0 it stays 60.
        var forecast = Run(new DiskForecastRule(), new ServerDiskSnapshot
        {
            CapturedAt = Now,
            Forecasts = [DiskForecaster.Forecast("C:", History(2), Now), DiskForecaster.Forecast("D:", History(10), Now), DiskForecaster.Forecast("E:", History(0), Now)]
        });
        // D: at 30 GB losing 10 a day runs out in about 3 days and is High, listed first; C: at 54
        // GB losing 2 a day lasts about 27 days and is Medium; E: loses nothing and gives no
        // finding.
        Assert.Equal([("forecast: D:", Severity.High), ("forecast: C:", Severity.Medium)], forecast.Findings.Select(f => (f.Subject, f.Severity)));

        // A drive with a few hours of history has no forecast yet.
        var young = Run(new DiskForecastRule(), new ServerDiskSnapshot
        {
            CapturedAt = Now,
            Forecasts = [DiskForecaster.Forecast("C:", History(2).TakeLast(3).ToList(), Now)]
        });
        // Three hourly points span only two hours, so no forecast is made and the rule has nothing
        // to judge.
        Assert.Equal(RuleOutcome.NotMeasurable, young.Outcome);
    }

    [Fact]
    public void Stopped_automatic_services_are_reported_once_and_not_while_the_server_starts()
    {
        ServerService[] services =
        [
            new("AOS60$01", "Microsoft Dynamics AX Object Server", "Stopped", "Auto", ExitCode: 1),
            new("Spooler", "Print Spooler", "Stopped", "Auto", ExitCode: 1066),
            new("sppsvc", "Software Protection", "Stopped", "Auto", ExitCode: 0),
            new("LegacyApp", "Legacy", "Stopped", "Auto"),
            new("Fax", "Fax", "Stopped", "Manual"),
            new("W32Time", "Windows Time", "Running", "Auto")
        ];
        var results = Run([new StoppedAutomaticServiceRule(), new WatchedServiceRule()], Performance(), Services(Now, services));
        // Only Spooler is reported: AOS60$01 is left to the watched-service rule, LegacyApp
        // matches the ignore pattern, Fax is manual, W32Time is running, and sppsvc, stopped with
        // exit code 0, is not counted.
        var stopped = Assert.Single(results["SQLI-WIN-007"].Findings);
        Assert.Equal("service: Spooler", stopped.Subject);
        // The explanation carries the service's exit code, 1066.
        Assert.Contains("1066", stopped.Explanation);
        // The watched service is the watched-service rule's, with its higher severity.
        Assert.Equal(Severity.High, Assert.Single(results["SQLI-WIN-008"].Findings).Severity);

        // Just started, or read before the restart: neither rule judges the services.
        foreach (var (boot, read) in new[] { (Now.AddMinutes(-5), Now), (Now.AddMinutes(-30), Now.AddMinutes(-40)) })
        {
            // First case: booted five minutes ago. Second: booted 30 minutes ago, but the services
            // were read 40 minutes ago, before that boot. Both make every result not measurable.
            var starting = Run([new StoppedAutomaticServiceRule(), new WatchedServiceRule()], Performance(boot: boot), Services(read, services));
            Assert.All(starting.Values, r => Assert.Equal(RuleOutcome.NotMeasurable, r.Outcome));
        }
    }

    /// <summary>
    /// Throws on every evaluation, so that the scoped engine's turning of an exception into an
    /// Error result can be checked.
    /// </summary>
    private sealed class ThrowingRule : ScopedRule<ServerRuleContext>
    {
        public override string Id => "TEST-THROW";
        public override string Title => "Kaster";
        public override RuleEvaluation Evaluate(ServerRuleContext context) => throw new InvalidOperationException("boom");
    }
}
