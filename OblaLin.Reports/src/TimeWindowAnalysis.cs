/*
 * Gathers, for one monitored instance and a chosen time window, the metrics, waits, disk activity,
 * file latency and event lists a report needs, and pairs each metric, wait and disk series with a
 * baseline built from the same window shifted back by whole weeks. LoadAsync picks raw or hourly
 * data from the window start, now and rawDays, awaits each repository call in turn, and builds the
 * record in one initializer. ActivityPercent and Assess read the stored window span and Context
 * afterwards, and HasData tells whether any of the loaded lists holds anything.
 */
using OblaLin.Core.Data;
using OblaLin.Repository;

namespace OblaLin.Reports;
/// <summary>Data for a user-selected analysis window.</summary>
public sealed record TimeWindowAnalysis
{
    /// <summary>
    /// Each tuple is fetched under its Name in LoadAsync, and this order becomes the order of
    /// Metrics; Inverse is set only for page life expectancy, and Max only for the two CPU series.
    /// LoadAsync looks up the batch request and both CPU names for Context, so those three names
    /// must stay in step with it.
    /// </summary>
    public static readonly IReadOnlyList<(string Name,string Title,string Unit,int Decimals,bool Inverse,double? Max)> MetricDefinitions=[("cpu.sqlserver","SQL Server CPU"," %",0,false,100d),("cpu.other","CPU brugt af andre processer"," %",0,false,100d),
        ("workload.batch_requests","Batch requests pr. sekund","",1,false,null),("workload.compilations","SQL compilations pr. sekund","",1,false,null),("memory.ple","Page life expectancy (s)","",0,true,null),
        ("connections.user","Brugerforbindelser","",0,false,null),("memory.grants_pending","Memory grants pending","",0,false,null),("blocking.processes","Blokerede processer","",0,false,null),
        ("tempdb.used_mb","tempdb i brug (MB)","",0,false,null),("tempdb.version_store_mb","Version store (MB)","",0,false,null)];
    public required InstanceOverview Instance{get;init;}
    public required DateTimeOffset From{get;init;}
    public required DateTimeOffset To{get;init;}
    public required WindowResolution Resolution{get;init;}
    public required int RawDays{get;init;}
    public required IReadOnlyList<MetricComparison> Metrics{get;init;}
    public required IReadOnlyList<WaitComparison> Waits{get;init;}
    public required IReadOnlyList<FileLatency> Files{get;init;}
    public IReadOnlyList<DiskComparison> Disks{get;init;}=Array.Empty<DiskComparison>();
    public required IReadOnlyList<StoredBlocking> Blocking{get;init;}
    public required IReadOnlyList<StoredDeadlock> Deadlocks{get;init;}
    public IReadOnlyList<StoredLongOperation> LongOperations{get;init;}=Array.Empty<StoredLongOperation>();
    public IReadOnlyList<StoredTransaction> LongTransactions{get;init;}=Array.Empty<StoredTransaction>();
    /// <summary>Fraction of the window this query held a worker thread.</summary>
    public double ActivityPercent(TopQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);
        double seconds=(To-From).TotalSeconds;
        // The worker time is in microseconds, hence the factor of a million; a one-hour window
        // (3600 s) with 900,000,000 µs gives 100*9e8/3.6e9 = 25. Nothing caps the result at 100,
        // and an empty or reversed window returns 0 instead of dividing by zero.
        return seconds>0?100d*query.WorkerTimeUs/(seconds*1_000_000):0;
    }
    public required IReadOnlyList<StoredFinding> Findings{get;init;}
    public required TopQueryOrder QueryOrder{get;init;}
    public required IReadOnlyList<TopQuery> TopQueries{get;init;}
    /// <summary>
    /// All five values default to null, so a record built without LoadAsync still has a Context for
    /// Assess.
    /// </summary>
    public MetricContext Context{get;init;}=new(null,null,null,null,null);
    /// <summary>Assessment of a metric point, with hardware context applied.</summary>
    public Assessment Assess(MetricComparison metric)
    {
        ArgumentNullException.ThrowIfNull(metric);
        return MetricAssessment.Assess(metric.Metric,metric.Points,Context);
    }
    private static IReadOnlyList<MetricPoint> Points(List<MetricComparison> metrics,string metric)
        => metrics.FirstOrDefault(m=>m.Metric==metric)?.Points??Array.Empty<MetricPoint>();
    public static async Task<TimeWindowAnalysis> LoadAsync(
        InsightRepository repository,
        InstanceOverview instance,
        DateTimeOffset from,
        DateTimeOffset to,
        DateTimeOffset now,
        int rawDays=14,
        TopQueryOrder order=TopQueryOrder.Cpu,
        CancellationToken cancellationToken=default)
    {
        ArgumentNullException.ThrowIfNull(repository);
        ArgumentNullException.ThrowIfNull(instance);
        int id=instance.InstanceId;
        // Chosen once and applied to the current window's metrics, waits and disks; the weekly
        // baselines are always read hourly whatever it returns.
        var resolution=TimeWindow.ChooseResolution(from,now,rawDays);
        // Lags of 7, 14, … days, one per baseline week; each metric, wait and disk query is
        // repeated for every lag.
        var lags=Enumerable.Range(1,WindowBaseline.Weeks).Select(w=>TimeSpan.FromDays(7*w)).ToList();
        var metrics=new List<MetricComparison>();
        foreach(var (name,title,unit,decimals,inverse,max) in MetricDefinitions)
        {
            var points=resolution==WindowResolution.Raw
                ?await repository.GetMetricSamplesAsync(id,name,from,to,cancellationToken).ConfigureAwait(false)
                :await repository.GetMetricHourlyAsync(id,name,from,to,cancellationToken).ConfigureAwait(false);
            var lagPoints=new List<IReadOnlyList<MetricPoint>>();
            // Lag windows keep the current window's length, so each baseline covers the same span
            // of time-of-day and weekday.
            foreach(var lag in lags)lagPoints.Add(await repository.GetMetricHourlyAsync(id,name,from-lag,to-lag,cancellationToken).ConfigureAwait(false));
            metrics.Add(new MetricComparison(name,title,unit,decimals,inverse,max,points,WindowBaseline.NormalAverage(lagPoints)));
        }
        IReadOnlyList<WaitTotal> waits;double waitMinutes;
        if(resolution==WindowResolution.Raw)
        {
            waits=await repository.GetWaitsAsync(id,from,to,cancellationToken).ConfigureAwait(false);
            waitMinutes=(to-from).TotalMinutes;
        }
        else
        {
            var hourly=await repository.GetWaitsHourlyAsync(id,from,to,cancellationToken).ConfigureAwait(false);
            // Hourly rows carry no fourth value, so it is filled with 0 to fit WaitTotal.
            waits=hourly.Select(h=>new WaitTotal(h.WaitType,h.WaitingTasks,h.WaitTimeMs,0)).ToList();
            // The minutes come from the first row's hour count, e.g. 3 hours gives 180; with no
            // rows the window length is used instead.
            waitMinutes=hourly.Count==0?(to-from).TotalMinutes:hourly[0].Hours*60d;
        }
        var lagWaits=new List<IReadOnlyList<HourlyWaitTotal>>();
        var lagDisks=new List<IReadOnlyList<DiskActivity>>();
        foreach(var lag in lags)
        {
            lagWaits.Add(await repository.GetWaitsHourlyAsync(id,from-lag,to-lag,cancellationToken).ConfigureAwait(false));
            lagDisks.Add(await repository.GetDiskActivityHourlyAsync(id,from-lag,to-lag,cancellationToken).ConfigureAwait(false));
        }
        var disks=resolution==WindowResolution.Raw
            ?await repository.GetDiskActivityAsync(id,from,to,cancellationToken).ConfigureAwait(false)
            :await repository.GetDiskActivityHourlyAsync(id,from,to,cancellationToken).ConfigureAwait(false);
        // Both snapshots are read by name alone, without the window bounds, and feed only Context.
        var configuration=await repository.GetSnapshotAsync<ConfigurationSnapshot>(id,"configuration",cancellationToken).ConfigureAwait(false);
        var server=await repository.GetSnapshotAsync<ServerSnapshot>(id,"server",cancellationToken).ConfigureAwait(false);
        return new TimeWindowAnalysis{Instance=instance,From=from,To=to,Resolution=resolution,RawDays=rawDays,Metrics=metrics,
            Context=MetricContext.From(configuration,server,Points(metrics,"workload.batch_requests"),Points(metrics,"cpu.sqlserver"),
                Points(metrics,"cpu.other")),
            Waits=WindowBaseline.CompareWaits(waits,waitMinutes,lagWaits),
            Files=await repository.GetFileLatencyAsync(id,from,to,cancellationToken).ConfigureAwait(false),
            Disks=WindowBaseline.CompareDisks(disks,lagDisks),
            Blocking=await repository.GetBlockingAsync(id,from,to,cancellationToken).ConfigureAwait(false),
            Deadlocks=await repository.GetDeadlocksAsync(id,from,to,cancellationToken).ConfigureAwait(false),
            LongOperations=await repository.GetLongOperationsAsync(id,from,to,cancellationToken:cancellationToken).ConfigureAwait(false),
            LongTransactions=await repository.GetLongTransactionsAsync(id,from,to,cancellationToken:cancellationToken).ConfigureAwait(false),
            Findings=await repository.GetFindingsActiveDuringAsync(id,from,to,cancellationToken).ConfigureAwait(false),
            QueryOrder=order,
            TopQueries=await repository.GetTopQueriesAsync(id,from,to,order,cancellationToken:cancellationToken)
                .ConfigureAwait(false)};
    }
    /// <summary>
    /// Findings are left out, so a window with only active findings still counts as having no data.
    /// </summary>
    public bool HasData=>Metrics.Any(m=>m.Points.Count>0)||Waits.Count>0||Files.Count>0||Disks.Count>0||
        Blocking.Count>0||Deadlocks.Count>0||TopQueries.Count>0||LongOperations.Count>0||LongTransactions.Count>0;
}
