/*
 * Builds the wait-statistics rules, all of which read the interval delta between two wait-stats
 * snapshots through WaitProfile. WaitProfile throws DataUnavailableException when no delta exists,
 * groups waits by WaitCatalog category, and derives wait time, share of all waiting and the
 * average number of concurrent waiters. The worker-thread, WRITELOG and signal-wait checks have
 * their own logic. The other four reuse DominantWaitRule, whose arguments in Create are id,
 * category, minimum share, minimum average waiters, the waiter count that makes a finding
 * Critical, then title, text and reference. Thresholds are fixed per rule.
 */
using OblaLin.Core.Collection;
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Performance;

/// <summary>
/// Analyzes the dominant wait category of the interval. Waits say where tasks spend
/// their time; they never say that a query is slow by themselves.
/// </summary>
public static class WaitRules
{
    /// <summary>
    /// Shared reference for the buffer I/O and parallelism rules, which have no more specific page.
    /// </summary>
    private static readonly Reference WaitStatsDocs = Docs.Learn(
        "sys.dm_os_wait_stats",
        "relational-databases/system-dynamic-management-views/sys-dm-os-wait-stats-transact-sql");

    /// <summary>Instantiates all wait rules.</summary>
    public static IEnumerable<IRule> Create() =>
    [
        new ThreadPoolWaitRule(),
        new WriteLogLatencyRule(),
        new SignalWaitRule(),
        new DominantWaitRule("SQLI-WAIT-003", WaitCategory.Locks, 0.20, 0.5, 5, "Sessioner venter meget på låse",
            WaitKnowledge.Locks.Meaning, WaitKnowledge.Locks.Actions, Docs.Learn("Transaction locking guide", "relational-databases/sql-server-transaction-locking-and-row-versioning-guide")),
        new DominantWaitRule("SQLI-WAIT-004", WaitCategory.BufferIo, 0.30, 1, 8, "Forespørgsler venter meget på at læse data fra disk",
            WaitKnowledge.BufferIo.Meaning, WaitKnowledge.BufferIo.Actions, WaitStatsDocs),
        new DominantWaitRule("SQLI-WAIT-006", WaitCategory.Parallelism, 0.30, 2, 16, "Parallelle forespørgsler venter meget på hinanden",
            WaitKnowledge.Parallelism.Meaning, WaitKnowledge.Parallelism.Actions, WaitStatsDocs),
        new DominantWaitRule("SQLI-WAIT-007", WaitCategory.PageLatch, 0.20, 0.5, 4, "Contention på sider i hukommelsen (PAGELATCH)",
            WaitKnowledge.PageLatch.Meaning, WaitKnowledge.PageLatch.Actions, Docs.Learn("tempdb", "relational-databases/databases/tempdb-database")),
    ];
}

/// <summary>THREADPOOL_* — SQL Server is out of worker threads.</summary>
public sealed class ThreadPoolWaitRule : Rule
{
    public override string Id => "SQLI-WAIT-001";
    public override string Title => "SQL Server løber tør for worker threads";

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Throws DataUnavailableException when there is no delta yet; the rule is not passed.
        var profile = WaitProfile.From(context);
        // The threshold is the total milliseconds in the WorkerThreads category, whatever the
        // length of the interval. Any finding is always Critical.
        if (profile.WaitMs(WaitCategory.WorkerThreads) < 1_000)
        {
            return RuleEvaluation.Passed();
        }

        return RuleEvaluation.Found(CreateFinding(Severity.Critical,
            Title,
            "THREADPOOL-ventetider betyder, at nye opgaver ikke kunne få en worker thread. Imens hænger nye " +
            "forbindelser og forespørgsler, og serveren virker død udefra. Årsagen er næsten altid massiv " +
            "blocking (mange sessioner, der venter på den samme lås) eller mange samtidige parallelle forespørgsler.",
            "Find head blocker (se blocking-fund) og løs den. Brug Dedicated Admin Connection (ADMIN:), hvis " +
            "almindelige forbindelser hænger. Hæv ikke 'max worker threads' som løsning; det flytter kun problemet.",
            profile.Evidence(WaitCategory.WorkerThreads),
            references: [Docs.Learn("max worker threads", "database-engine/configure-windows/configure-the-max-worker-threads-server-configuration-option")]));
    }
}

/// <summary>WRITELOG — commits wait for the transaction log to be written.</summary>
public sealed class WriteLogLatencyRule : Rule
{
    public override string Id => "SQLI-WAIT-005";
    public override string Title => "Commits venter på langsom skrivning til transaktionsloggen";

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var profile = WaitProfile.From(context);
        // Only the first entry named WRITELOG is used.
        var writelog = profile.Delta.Waits.FirstOrDefault(w => w.WaitType == "WRITELOG");
        // Under 1,000 waits the average is not trusted, so the rule passes even if each wait was
        // slow.
        if (writelog is null || writelog.WaitingTasks < 1_000)
        {
            return RuleEvaluation.Passed();
        }

        // For example, 20,000 ms over 2,000 waits is 10 ms: Medium. 15 ms or more is Critical, and
        // under 5 ms passes.
        var averageMs = (double)writelog.WaitTimeMs / writelog.WaitingTasks;
        if (averageMs < 5)
        {
            return RuleEvaluation.Passed();
        }

        return RuleEvaluation.Found(CreateFinding(averageMs >= 15 ? Severity.Critical : Severity.Medium,
            Title + " (gns. " + Format.Number(averageMs, 1) + " ms)",
            "Hver commit venter, til loggen er skrevet til disk. Gennemsnitligt over 5 ms pr. WRITELOG-wait " +
            "gør alle skrivende transaktioner langsommere og begrænser, hvor mange commits serveren kan nå " +
            "pr. sekund.",
            "Tjek skrivelatens på logfilerne (se I/O-fund). Placér loggen på hurtig storage med lav latens, " +
            "adskilt fra datafiler. Undgå mange små transaktioner i løkker; saml dem i batches. Overvej " +
            "delayed durability kun, hvis datatab ved nedbrud er acceptabelt.",
            profile.Evidence(WaitCategory.TransactionLog),
            references: [Docs.Learn("Transaction log architecture", "relational-databases/sql-server-transaction-log-architecture-and-management-guide")]));
    }
}

/// <summary>Signal waits — tasks wait for a CPU.</summary>
public sealed class SignalWaitRule : Rule
{
    public override string Id => "SQLI-WAIT-002";
    public override string Title => "Tasks venter på CPU (høj signal wait)";

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var profile = WaitProfile.From(context);
        // With no wait time at all, share is 0 rather than a division by zero.
        var share = profile.Delta.TotalWaitTimeMs == 0
            ? 0
            : (double)profile.Delta.TotalSignalWaitTimeMs / profile.Delta.TotalWaitTimeMs;

        // Both a high signal share and real load are needed. For example, 600,000 ms of waiting
        // over 300 s averages 2 waiting tasks, so the load check is met; 180,000 ms of it as
        // signal wait gives a 0.30 share and Medium, and 0.40 or more gives Critical.
        if (share < 0.25 || profile.Delta.TotalWaitTimeMs / (profile.Seconds * 1000) < 1.0)
        {
            return RuleEvaluation.Passed();
        }

        return RuleEvaluation.Found(CreateFinding(share >= 0.40 ? Severity.Critical : Severity.Medium,
            Title + ": " + Format.Number(share * 100, 0) + " % af ventetiden",
            "Signal wait er tiden fra en task har fået sin ressource, til den får en CPU igen. Over ca. 25 % " +
            "betyder, at schedulers er overbelastede: der er mere arbejde end CPU.",
            "Find forespørgslerne med højest CPU-forbrug i Query Store eller sys.dm_exec_query_stats og " +
            "optimér dem (manglende indexes, implicitte konverteringer, skalare funktioner). Tjek MAXDOP og " +
            "cost threshold for parallelism. Mere CPU er først svaret, når forespørgslerne er effektive.",
            [new Evidence("Signal wait", Format.Number(share * 100, 0) + " %")],
            references: [Docs.Learn("sys.dm_os_wait_stats", "relational-databases/system-dynamic-management-views/sys-dm-os-wait-stats-transact-sql")]));
    }
}

/// <summary>Shared logic for "one wait category is dominant" rules.</summary>
internal sealed class WaitProfile
{
    private WaitProfile(WaitStatsDelta delta)
    {
        Delta = delta;
        // Clamped to at least one second, so a zero-length interval cannot divide by zero in the
        // per-second averages.
        Seconds = Math.Max(1, delta.Interval.TotalSeconds);
    }

    public WaitStatsDelta Delta { get; }
    public double Seconds { get; }

    /// <summary>
    /// A null Delta means only one snapshot exists, for example the first run or just after a
    /// restart, so the caller gets DataUnavailableException.
    /// </summary>
    public static WaitProfile From(RuleContext context) =>
        new(context.Data.Get<CumulativeSample<WaitStatsSnapshot, WaitStatsDelta>>().Delta
            ?? throw new DataUnavailableException("Ventetider kræver to målinger; første måling er taget (eller instansen er genstartet)."));

    /// <summary>
    /// Deferred query, so each call to WaitMs, Share or Evidence filters and categorizes the waits
    /// again.
    /// </summary>
    public IEnumerable<WaitStat> In(WaitCategory category) =>
        Delta.Waits.Where(w => WaitCatalog.Categorize(w.WaitType) == category);

    /// <summary>
    /// For example, 30,000 ms in a category over a 60-second interval gives AverageWaiters of
    /// 30,000 / 60,000 = 0.5.
    /// </summary>
    public long WaitMs(WaitCategory category) => In(category).Sum(w => w.WaitTimeMs);

    /// <summary>Average number of tasks waiting simultaneously on this category.</summary>
    public double AverageWaiters(WaitCategory category) => WaitMs(category) / (Seconds * 1000);

    /// <summary>Wait time in the category as a share of ALL wait time (0–1).</summary>
    public double Share(WaitCategory category) =>
        Delta.TotalWaitTimeMs == 0 ? 0 : (double)WaitMs(category) / Delta.TotalWaitTimeMs;

    /// <summary>
    /// Three summary rows, then at most five wait types of the category in the order they appear in
    /// the delta, not sorted by size. The per-wait average shows 0 when a type has no waiting
    /// tasks.
    /// </summary>
    public IEnumerable<Evidence> Evidence(WaitCategory category) =>
        new Evidence[]
        {
            new("Interval", $"{Format.Number(Seconds / 60, 0)} min ({Delta.From:HH:mm}–{Delta.To:HH:mm} UTC)"),
            new("Andel af alle ventetider", Format.Number(Share(category) * 100, 0) + " %"),
            new("Gns. ventende tasks", Format.Number(AverageWaiters(category), 2)),
        }.Concat(In(category).Take(5).Select(w => new Evidence(
            w.WaitType,
            Format.Number(w.WaitTimeMs) + " ms, "
            + Format.Number(w.WaitingTasks) + " waits, gns. "
            + Format.Number(w.WaitingTasks == 0 ? 0 : (double)w.WaitTimeMs / w.WaitingTasks, 1) + " ms"))
        );
}

/// <summary>
/// Generic check for whether an interval is dominated by one wait category. Thresholds are
/// on the category's share of all wait time and on the average number of concurrent waiters.
/// </summary>
public sealed class DominantWaitRule : Rule
{
    private readonly string id;
    private readonly WaitCategory category;
    /// <summary>
    /// A share of all wait time on a 0–1 scale, compared with Share.
    /// </summary>
    private readonly double minShare;
    /// <summary>
    /// Minimum average of concurrent waiters before anything is reported.
    /// </summary>
    private readonly double minAverageWaiters;
    /// <summary>
    /// An average at or above this makes the finding Critical instead of Medium.
    /// </summary>
    private readonly double highAverageWaiters;
    private readonly string title;
    private readonly string explanation;
    private readonly string recommendation;
    private readonly Reference reference;

    /// <summary>
    /// Stores the arguments as given; the thresholds are not checked for range or order.
    /// </summary>
    public DominantWaitRule(string id, WaitCategory category, double minShare, double minAverageWaiters,
        double highAverageWaiters, string title, string explanation, string recommendation, Reference reference)
    {
        this.id = id;
        this.category = category;
        this.minShare = minShare;
        this.minAverageWaiters = minAverageWaiters;
        this.highAverageWaiters = highAverageWaiters;
        this.title = title;
        this.explanation = explanation;
        this.recommendation = recommendation;
        this.reference = reference;
    }

    public override string Id => id;
    public override string Title => title;

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var profile = WaitProfile.From(context);

        var averageWaiters = profile.AverageWaiters(category);
        // Both the share and the waiter thresholds must be met. With the buffer I/O settings
        // (0.30, 1, 8), a share of 0.35 with 3 waiters is Medium and with 9 waiters is Critical,
        // while a share of 0.25 passes however many tasks wait.
        if (profile.Share(category) < minShare || averageWaiters < minAverageWaiters)
        {
            return RuleEvaluation.Passed();
        }

        return RuleEvaluation.Found(CreateFinding(averageWaiters >= highAverageWaiters ? Severity.Critical : Severity.Medium,
            title,
            explanation,
            recommendation,
            profile.Evidence(category),
            references: [reference]));
    }
}
