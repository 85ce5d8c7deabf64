/*
 * Checks that what the agent saves per instance through SaveCollectedAsync reads back through the
 * queries the pages and reports use. Depending on the collector name, data comes back as metric
 * samples, as delta rows stamped with the delta's end, as events or as the latest snapshot, and a
 * repeated save must not double it. The tests cover instance registration and errors, CPU,
 * counters, tempdb, waits, file I/O, blocking, deadlocks, open transactions, configuration
 * changes, and Dynamics AX batch runs and sequences, plus the maintenance run that rolls samples
 * up into hours.
 */
using OblaLin.Core.Data;
using OblaLin.Core.DynamicsAx;
using OblaLin.Core.Instances;
using OblaLin.Repository;

namespace OblaLin.Tests.Repository;

/// <summary>The agent's writes for an instance, read back the way the pages and reports read them.</summary>
public sealed class InstanceDataTests(SqlServerFixture server) : RepositoryTest(server)
{
    /// <summary>
    /// The Enterprise engine edition reads back as the number 3 in the instance list.
    /// </summary>
    private static readonly InstanceInfo Info = new()
    {
        ServerName = "SQL01", Version = SqlServerVersion.Parse("16.0.4150.1"), Edition = "Developer Edition",
        EngineEdition = EngineEdition.Enterprise, ProductLevel = "RTM", ProductUpdateLevel = "CU12",
    };

    [Fact]
    public async Task Instance_contacts_samples_and_rollups_read_back()
    {
        var repository = await MigratedAsync();

        // An instance that failed before it was ever reached, then answers.
        await repository.RecordInstanceErrorAsync("SQL01", "Login failed", Now.AddMinutes(-10));
        // An error for a name never upserted still creates an instance row, flagged as failing.
        Assert.True((await repository.GetInstanceAsync("SQL01"))!.IsFailing);
        var id = await repository.UpsertInstanceAsync("SQL01", Info, "SqlClient", false, Now);
        // A second upsert returns the same id, clears the failing flag and stores the new
        // legacy-fallback value, true.
        Assert.Equal(id, await repository.UpsertInstanceAsync("SQL01", Info, "SqlClient", true, Now));
        var instance = (await repository.GetInstancesAsync()).Single(i => i.Name == "SQL01");
        Assert.Equal((id, "16.0.4150.1", 3, "CU12", true, false), (instance.InstanceId, instance.ProductVersion, instance.EngineEdition,
            instance.ProductUpdateLevel, instance.UsedLegacyFallback, instance.IsFailing));

        // Metrics from three collectors; a second save of the same CPU minutes adds nothing.
        CpuUtilization cpu = new() { CapturedAt = Now, HostPlatform = "Windows", Samples = [new(Now.AddMinutes(-2), 30, 50), new(Now.AddMinutes(-1), 40, 40)] };
        // Saving the same CPU minutes twice must not store a second copy of them.
        await repository.SaveCollectedAsync(id, "cpu", cpu);
        await repository.SaveCollectedAsync(id, "cpu", cpu);
        PerformanceCounterSnapshot counters = new() { CapturedAt = Now, SqlServerStartTime = Now.UtcDateTime.AddDays(-1), PageLifeExpectancySeconds = 900 };
        await repository.SaveCollectedAsync(id, "performance-counters", new CumulativeSample<PerformanceCounterSnapshot, PerformanceCounterRates>(
            counters, new PerformanceCounterRates { From = Now.AddMinutes(-5), To = Now, BatchRequestsPerSecond = 12.5 }));
        await repository.SaveCollectedAsync(id, "tempdb", new TempdbSnapshot { CapturedAt = Now, SizeMegabytes = 1000, FreeMegabytes = 600, VersionStoreMegabytes = 50 });

        // The SQL Server values come back as 30 and 40; the other-process values are 20 for both,
        // which matches 100 minus the two given percentages (100−30−50 and 100−40−40).
        Assert.Equal([30d, 40d], (await repository.GetMetricSamplesAsync(id, Metrics.CpuSqlServer, Now.AddHours(-1), Now)).Select(p => p.Value));
        Assert.Equal([20d, 20d], (await repository.GetMetricAsync(id, Metrics.CpuOther, Now.AddHours(-1))).Select(p => p.Value));
        // Only metrics with a value in the last 15 minutes come back; tempdb used is size minus
        // free, 1000−600 = 400, and memory grants pending, never set in the counter snapshot, is
        // absent.
        var latest = (await repository.GetLatestMetricsAsync(TimeSpan.FromMinutes(15))).ToDictionary(m => m.Metric, m => m.Value);
        Assert.Equal(900, latest[Metrics.PageLifeExpectancy]);
        Assert.Equal(12.5, latest[Metrics.BatchRequestsPerSecond]);
        Assert.Equal(400, latest[Metrics.TempdbUsedMegabytes]);
        Assert.False(latest.ContainsKey(Metrics.MemoryGrantsPending));
        // The tempdb snapshot itself is kept as well and read back by its collector name.
        Assert.Equal(1000, (await repository.GetSnapshotAsync<TempdbSnapshot>(id, "tempdb"))!.SizeMegabytes);

        // Wait and file deltas, stamped with the delta's end.
        await repository.SaveCollectedAsync(id, "wait-stats", new CumulativeSample<WaitStatsSnapshot, WaitStatsDelta>(
            new WaitStatsSnapshot { CapturedAt = Now, SqlServerStartTime = Now.UtcDateTime.AddDays(-1), Waits = [] },
            new WaitStatsDelta { From = Now.AddMinutes(-5), To = Now, Waits = [new WaitStat("LCK_M_X", 3, 9000, 100), new WaitStat("CXPACKET", 10, 500, 50)] }));
        var waits = await repository.GetWaitsAsync(id, Now.AddHours(-1), Now);
        // LCK_M_X, with the larger wait time, comes first and is classed as a lock wait.
        Assert.Equal(("LCK_M_X", 3L, 9000L, WaitCategory.Locks), (waits[0].WaitType, waits[0].WaitingTasks, waits[0].WaitTimeMs, waits[0].Category));
        // The value 1800 matches 9000 ms of waiting spread over the 5-minute delta.
        Assert.Equal([1800d], (await repository.GetWaitTypeSeriesAsync(id, "LCK_M_X", Now.AddHours(-1), Now, hourly: false)).Select(p => p.Value));

        FileIoStat File(int fileId, string type, long reads, long stall) => new()
        {
            DatabaseName = "Sales", FileId = fileId, FileType = type, PhysicalName = $@"D:\Data\Sales{fileId}", Volume = @"D:\",
            Reads = reads, BytesRead = reads * 8192, ReadStallMs = stall, Writes = 10, BytesWritten = 81920, WriteStallMs = 20,
        };
        FileIoSnapshot files = new() { CapturedAt = Now, SqlServerStartTime = Now.UtcDateTime.AddDays(-1), Files = [] };
        await repository.SaveCollectedAsync(id, "file-io", new CumulativeSample<FileIoSnapshot, FileIoDelta>(
            files, new FileIoDelta { From = Now.AddMinutes(-5), To = Now, Files = [File(1, "ROWS", 400, 2000), File(2, "LOG", 0, 0)] }));
        var latency = await repository.GetFileLatencyAsync(id, Now.AddHours(-1), Now);
        // Average read latency is stall over reads: 2000 ms / 400 reads = 5.0 ms.
        Assert.Equal(5.0, latency.Single(f => f.FileId == 1).AverageReadMs);
        var disk = (await repository.GetDiskActivityAsync(id, Now.AddHours(-1), Now)).Single();
        // Both files sit on D:\, one ROWS and one LOG; reads add up to 400 + 0 and the delta spans
        // 300 seconds.
        Assert.Equal((@"D:\", 1, 1, 400L, 300), (disk.Volume, disk.DataFiles, disk.LogFiles, disk.Reads, disk.Seconds));

        // The rollup turns the samples into hours.
        await repository.RunMaintenanceAsync(new RetentionOptions(), Now);
        // The start of Now's hour, used as the lower edge of the hourly queries.
        var hour = new DateTimeOffset(Now.Year, Now.Month, Now.Day, Now.Hour, 0, 0, TimeSpan.Zero);
        var cpuHours = await repository.GetMetricHourlyAsync(id, Metrics.CpuSqlServer, hour.AddHours(-1), Now.AddHours(1));
        // The expected values group the samples by clock hour, so the check still holds when the
        // two sample minutes fall on either side of an hour boundary; the query starts an hour
        // earlier to cover that case.
        Assert.Equal(cpu.Samples.GroupBy(s => s.Time.Hour).Select(g => g.Average(s => (double)s.SqlServerPercent)), cpuHours.Select(p => p.Value));
        Assert.Equal(9000, (await repository.GetWaitsHourlyAsync(id, hour, Now.AddHours(1))).Single(w => w.WaitType == "LCK_M_X").WaitTimeMs);
        Assert.Equal(400, (await repository.GetDiskActivityHourlyAsync(id, hour, Now.AddHours(1))).Single().Reads);
    }

    [Fact]
    public async Task Activity_blocking_deadlocks_and_changes_read_back()
    {
        var repository = await MigratedAsync();
        var id = await repository.UpsertInstanceAsync("SQL02", Info, "SqlClient", false, Now);

        // Session 51 blocks 52, which blocks 53: one event for the head with the whole chain.
        SessionInfo Session(int sessionId, int? blocker, long? waitMs, string database) =>
            new() { SessionId = sessionId, BlockingSessionId = blocker, WaitTimeMs = waitMs, DatabaseName = database };
        await repository.SaveCollectedAsync(id, "blocking", new BlockingSnapshot
        {
            CapturedAt = Now,
            Sessions = [Session(51, null, null, "Sales"), Session(52, 51, 7000, "Sales"), Session(53, 52, 2000, "Stock"), Session(61, null, null, "Hr"), Session(62, 61, 100, "Hr")],
        });
        // Only one event comes back: the 61→62 chain, waiting 100 ms, yields none.
        var blocking = (await repository.GetBlockingAsync(id, Now.AddHours(-1), Now)).Single();
        // The blocked count of 2 is sessions 52 and 53, and the longest wait is 52's 7000 ms.
        Assert.Equal((51, 2, 7000L), (blocking.HeadSessionId, blocking.BlockedCount, blocking.MaxWaitMs));
        Assert.Equal([51, 52, 53], blocking.Sessions.Select(s => s.SessionId));
        // The database filter matches without regard to case on any session in the chain, here
        // 53's Stock.
        Assert.Single(await repository.GetBlockingInDatabasesAsync(id, ["stock"], Now.AddHours(-1), 10));
        // Hr finds nothing because no event was stored for the 61 chain.
        Assert.Empty(await repository.GetBlockingInDatabasesAsync(id, ["Hr"], Now.AddHours(-1), 10));

        // The 250 ms offset checks that the latest deadlock time keeps millisecond precision.
        var occurred = Now.AddMinutes(-3).AddMilliseconds(250);
        await repository.SaveCollectedAsync(id, "deadlocks", new DeadlockSnapshot
        {
            CapturedAt = Now, LastEventTime = occurred,
            NewDeadlocks = [new DeadlockEvent { Time = occurred, GraphXml = "<deadlock/>", Processes = [new DeadlockProcess { Id = "p1", IsVictim = true, SessionId = 52 }] }],
        });
        var deadlock = (await repository.GetDeadlocksAsync(id, Now.AddHours(-1))).Single();
        Assert.Equal(("<deadlock/>", 52), (deadlock.GraphXml, deadlock.Processes.Single().SessionId));
        Assert.Equal(occurred, await repository.GetLatestDeadlockTimeAsync(id));

        await repository.SaveCollectedAsync(id, "activity", new ActivitySnapshot
        {
            CapturedAt = Now,
            Transactions = [new OpenTransaction(55, 9001, null, Now.AddMinutes(-20), 2048, 0, "Sales", 1, "app", "WEB01", "Shop", "sleeping", null, "UPDATE Orders")],
        });
        var transaction = (await repository.GetLongTransactionsAsync(id, Now.AddHours(-1), Now)).Single();
        // The duration is the 20 minutes since the transaction began.
        Assert.Equal((55, 2048L, TimeSpan.FromMinutes(20)), (transaction.SessionId, transaction.MaxLogBytes, transaction.Duration));

        await repository.SaveCollectedAsync(id, "instance-config", new InstanceConfigurationSnapshot
        {
            CapturedAt = Now, Changes = [new ConfigurationChange("sp_configure", "max degree of parallelism", "0", "4", Now)],
        });
        // A null instance reads changes for all instances, and each row carries its instance name.
        var change = (await repository.GetConfigurationChangesAsync(null, Now.AddHours(-1), Now)).Single();
        Assert.Equal(("SQL02", "max degree of parallelism", "0", "4"), (change.InstanceName, change.Name, change.OldValue, change.NewValue));
        Assert.Equal("4", (await repository.GetSnapshotAsync<InstanceConfigurationSnapshot>(id, "instance-config"))!.Changes.Single().NewValue);
    }

    [Fact]
    public async Task Dynamics_ax_batch_runs_and_sequences_read_back()
    {
        var repository = await MigratedAsync();
        var id = await repository.UpsertInstanceAsync("AX01", Info, "SqlClient", false, Now);
        var ended = Now.UtcDateTime.AddMinutes(-10);
        // Each run lasts five minutes and ended ten minutes before Now.
        AxBatchRun Run(string runKey, string caption) => new("job-1", runKey, caption, "dat", ended.AddMinutes(-5), ended, AxBatchStatus.Finished);
        AxBatchSnapshot batch = new()
        {
            CapturedAt = Now, Thresholds = new AxThresholds(),
            Databases = [new AxBatchDatabase { Database = "AX2012", NewRuns = [Run("r1", new string('c', 250)), Run("r1", "again"), Run(new string('k', 101), "too long a key")] }],
        };
        // A run already stored is not stored again.
        await repository.SaveCollectedAsync(id, "dynamics-ax-batch", batch);
        await repository.SaveCollectedAsync(id, "dynamics-ax-batch", batch);
        var run = (await repository.GetAxBatchRunsAsync(id, "AX2012", null, Now.AddHours(-1), Now)).Single();
        // Of the three runs only the first is stored: the second repeats key r1 and the third has
        // a 101-character key; its 250-character caption reads back with 200 characters.
        Assert.Equal(("AX01", "r1", 200, AxBatchStatus.Finished, TimeSpan.FromMinutes(5)), (run.InstanceName, run.RunKey, run.Caption.Length, run.Status, run.Duration));
        // The batch history is grouped by database and job, so job-1's runs in AX2012 are looked
        // up directly.
        Assert.Equal("r1", (await repository.AxBatchHistoryAsync(id, Now.AddDays(-1), default)).Runs("AX2012", "job-1").Single().RunKey);

        AxSequenceSnapshot Sequences(long next) => new()
        {
            CapturedAt = Now, Thresholds = new AxThresholds(),
            Databases = [new AxSequenceDatabase { Database = "AX2012", NumberSequences = [new AxNumberSequence { Key = "dat/SO", Code = "SO", Next = next }], RecIds = [new AxRecIdSequence { Key = "dat/100", Next = 5000 }] }],
        };
        await repository.SaveCollectedAsync(id, "dynamics-ax-sequences", Sequences(41));
        // Two saves with the same capture time leave one history point, holding the later value
        // 42.
        await repository.SaveCollectedAsync(id, "dynamics-ax-sequences", Sequences(42));
        var history = await repository.GetAxSequenceHistoryAsync(id, Now.AddDays(-1));
        // History keys combine the database, the sequence kind and the sequence's own key.
        Assert.Equal(42, history[AxSequenceSnapshot.HistoryKey("AX2012", AxSequenceSnapshot.NumberSequenceKind, "dat/SO")].Single().Value);
        Assert.Equal(5000, history[AxSequenceSnapshot.HistoryKey("AX2012", AxSequenceSnapshot.RecIdKind, "dat/100")].Single().Value);
    }
}
