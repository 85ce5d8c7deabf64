/*
 * Exercises CimWindowsServerSource against hosts described as JSON files in a temporary folder
 * named by the environment variable OBLALIN_CIM_HOSTS. The static constructor creates the folder
 * and writes one file per host before any test runs; each file lists, per CIM namespace, the class
 * rows a query returns, and may also limit the protocols or deny classes and namespaces. The tests
 * connect by host name, read the OS, performance, disks, services, events and tasks through the
 * session, and check protocol fallback, the protocol a source remembers between connections, and
 * how access failures are reported.
 */
using System.Text.Json;
using OblaLin.Core.Servers;
using OblaLin.Servers;

namespace OblaLin.Tests.Servers;

/// <summary>
/// The CIM source against hosts described for the CIM stand-in (a JSON file per host in the
/// folder OBLALIN_CIM_HOSTS names). The agent's server test points that variable elsewhere for a while,
/// so the two never run side by side.
/// </summary>
[Collection(nameof(Agent.AgentTests))]
public sealed class CimWindowsServerSourceTests
{
    /// <summary>
    /// Taken once, so the described times and the assertions that compare against them refer to the
    /// same instant.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;
    /// <summary>
    /// The folder name carries the process id, so separate test processes do not share host files.
    /// </summary>
    private static readonly string Hosts = Path.Combine(Path.GetTempPath(), "oblalin-cim-" + Environment.ProcessId);

    /// <summary>
    /// One OS row shared by every host; its caption ends in a space, which the session trims, and
    /// memory is in KB: 16777216 / 1024 = 16384 MB.
    /// </summary>
    private static readonly object Os = new
    {
        Caption = "Microsoft Windows Server 2022 Standard ",
        Version = "10.0.20348",
        BuildNumber = "20348",
        LastBootUpTime = CimQueries.Dmtf(Now.AddDays(-3)),
        TotalVisibleMemorySize = 16777216,
        CSName = "FIL01"
    };

    /// <summary>
    /// Runs before the class is first used, so the folder, the variable and every host file exist
    /// before any test connects.
    /// </summary>
    static CimWindowsServerSourceTests()
    {
        Directory.CreateDirectory(Hosts);
        Environment.SetEnvironmentVariable("OBLALIN_CIM_HOSTS", Hosts);
        // The full host: processor counters where _Total holds 900,000,000 idle against a
        // 1,000,000,000 timestamp, a fixed C: volume, a volume path with no drive letter, a CD
        // drive, two services, five events and two scheduled tasks.
        Describe("fil01", new
        {
            namespaces = new Dictionary<string, object>
            {
                ["root/cimv2"] = new
                {
                    Win32_OperatingSystem = new[] { Os },
                    Win32_ComputerSystem = new[] { new { NumberOfLogicalProcessors = 8 } },
                    Win32_PerfRawData_PerfOS_Processor = new[]
                    {
                        new { Name = "0", PercentProcessorTime = 1L, Timestamp_Sys100NS = 2L },
                        new { Name = "_Total", PercentProcessorTime = 900_000_000L, Timestamp_Sys100NS = 1_000_000_000L }
                    },
                    Win32_PerfRawData_PerfOS_Memory = new[]
                    {
                        new { AvailableMBytes = 4096, PagesPersec = 1234, CommittedBytes = 8589934592, CommitLimit = 17179869184, Timestamp_PerfTime = 5000, Frequency_PerfTime = 10_000_000 }
                    },
                    Win32_Volume = new[]
                    {
                        new { Name = @"C:\", Label = "System", FileSystem = "NTFS", Capacity = 536870912000, FreeSpace = 107374182400, DriveType = 3 },
                        new { Name = @"\\?\Volume{0b1c}\", Label = "Recovery", FileSystem = "NTFS", Capacity = 524288000L, FreeSpace = 104857600L, DriveType = 3 },
                        new { Name = @"E:\", Label = "DVD", FileSystem = "CDFS", Capacity = 0L, FreeSpace = 0L, DriveType = 5 }
                    },
                    Win32_Service = new[]
                    {
                        new { Name = "W32Time", DisplayName = "Windows Time", State = "Running", StartMode = "Auto", DelayedAutoStart = true, ExitCode = 0 },
                        new { Name = "AOS60$01", DisplayName = "Microsoft Dynamics AX Object Server", State = "Stopped", StartMode = "Auto", DelayedAutoStart = false, ExitCode = 1067 }
                    },
                    Win32_NTLogEvent = new[]
                    {
                        Event("System", 7031, 1, Now.AddHours(-1), 10),
                        Event("System", 7000, 1, Now.AddDays(-2), 9),
                        Event("System", 1014, 2, Now.AddMinutes(-5), 11),
                        Event("Application", 1000, 1, Now.AddHours(-2), 20),
                        Event("Application", 1026, 1, Now.AddMinutes(-30), 21)
                    }
                },
                ["root/Microsoft/Windows/TaskScheduler"] = new
                {
                    MSFT_ScheduledTask = new object[]
                    {
                        new
                        {
                            // State 3 is read back as Ready, together with last result 1 and two
                            // missed runs.
                            TaskName = "Eksport", TaskPath = @"\Firma\", State = 3, LastRunTime = CimQueries.Dmtf(Now.AddHours(-6)),
                            LastTaskResult = 1, NextRunTime = CimQueries.Dmtf(Now.AddHours(18)), NumberOfMissedRuns = 2
                        },
                        new { TaskName = "Ryd op", TaskPath = @"\", State = 1 }
                    }
                }
            }
        });
        // An older Windows with WinRM off: no Win32_Volume, no DelayedAutoStart column.
        Describe("old01", new
        {
            protocols = new[] { "DCOM" },
            namespaces = new Dictionary<string, object>
            {
                ["root/cimv2"] = new
                {
                    Win32_OperatingSystem = new[] { Os },
                    Win32_LogicalDisk = new[] { new { DeviceID = "C:", VolumeName = "System", FileSystem = "NTFS", Size = 107374182400, FreeSpace = 53687091200, DriveType = 3 } },
                    Win32_Service = new[] { new { Name = "W32Time", DisplayName = "Windows Time", State = "Running", StartMode = "Auto", ExitCode = 0 } }
                }
            }
        });
        // locked01 answers its OS class but denies the service class and the task scheduler
        // namespace, so connecting succeeds and only those reads fail.
        Describe("locked01", new
        {
            denied = new[] { "Win32_Service", "root/Microsoft/Windows/TaskScheduler" },
            namespaces = new Dictionary<string, object> { ["root/cimv2"] = new { Win32_OperatingSystem = new[] { Os } } }
        });
        // closed01 denies all of root/cimv2, so even connecting fails with access denied.
        Describe("closed01", new
        {
            denied = new[] { "root/cimv2" },
            namespaces = new Dictionary<string, object> { ["root/cimv2"] = new { Win32_OperatingSystem = new[] { Os } } }
        });
    }

    /// <summary>
    /// Builds one Win32_NTLogEvent row; in that class, event type 1 is an error and 2 a warning.
    /// </summary>
    private static object Event(string log, int code, int type, DateTimeOffset at, int record) => new
    {
        Logfile = log, SourceName = "Service Control Manager", EventCode = code, EventType = type,
        TimeGenerated = CimQueries.Dmtf(at), RecordNumber = record, Message = "Tjenesten stoppede uventet."
    };

    /// <summary>
    /// One JSON file per host, named after the host.
    /// </summary>
    private static void Describe(string host, object description) =>
        File.WriteAllText(Path.Combine(Hosts, host + ".json"), JsonSerializer.Serialize(description));

    /// <summary>
    /// A new source with default options on each call, so nothing is remembered between tests; the
    /// fallback test keeps one instance to see the remembered protocol.
    /// </summary>
    private static CimWindowsServerSource Source() => new(new ServerConnectionOptions());

    [Fact]
    public async Task Reads_a_described_host()
    {
        using IWindowsServerSession session = await Source().ConnectAsync("fil01", CancellationToken.None);
        // WS-Man works for fil01, so it is the protocol and there is no note.
        Assert.Equal(CimWindowsServerSource.WsMan, session.Protocol);
        Assert.Null(session.ProtocolNote);

        ServerOsInfo os = await session.GetOperatingSystemAsync(CancellationToken.None);
        // The caption comes back trimmed, memory converted from KB to MB, and the processor count
        // taken from Win32_ComputerSystem.
        Assert.Equal(("Microsoft Windows Server 2022 Standard", "FIL01", 16384d, 8), (os.Caption, os.ComputerName, os.TotalMemoryMb, os.LogicalProcessors));
        Assert.Equal(Now.AddDays(-3).ToUnixTimeSeconds(), os.LastBootUpTime?.ToUnixTimeSeconds());

        ServerPerformanceRaw raw = await session.GetPerformanceAsync(Now, CancellationToken.None);
        // The raw reading uses the _Total processor row, not row 0, and passes the counters
        // through unconverted; AvailableMBytes 4096 and CommitLimit in bytes come back as given.
        Assert.Equal((900_000_000UL, 1_000_000_000UL, 1234UL, 4096d, 17179869184d), (raw.ProcessorIdle100Ns, raw.ProcessorTimestamp100Ns, raw.Pages, raw.AvailableMb, raw.CommitLimit));

        // Fixed volumes with a drive letter or mount path only.
        ServerDisk disk = Assert.Single(await session.GetDisksAsync(CancellationToken.None));
        // Only C:\ is kept: the Recovery volume has no drive letter or mount path, and the CD
        // drive is DriveType 5, not fixed. 536870912000 / 1024³ = 500 GB size and 107374182400 /
        // 1024³ = 100 GB free.
        Assert.Equal((@"C:\", 500d, 100d), (disk.Volume, disk.SizeGb, disk.FreeGb));

        IReadOnlyList<ServerService> services = await session.GetServicesAsync(CancellationToken.None);
        // Services keep the order in which they were listed.
        Assert.Equal(["W32Time", "AOS60$01"], services.Select(s => s.Name));
        Assert.True(services[0].DelayedAutoStart);
        // The lookup ignores case: aos60$01 finds AOS60$01, stopped with exit code 1067.
        Assert.Equal(("Stopped", 1067), ((await session.GetServiceAsync("aos60$01", CancellationToken.None))!.State, services[1].ExitCode));
        // An unknown name, here one with a quote in it, returns null without throwing.
        Assert.Null(await session.GetServiceAsync("Findes'ikke", CancellationToken.None));

        // Errors after each log's start, the newest one per log; Application had more than that.
        ServerEventRead events = await session.GetEventsAsync(
            new Dictionary<string, DateTimeOffset> { ["System"] = Now.AddDays(-1), ["Application"] = Now.AddDays(-1) }, 1, CancellationToken.None);
        // With each start a day back, the two-day-old System 7000 is excluded and the type 2 event
        // 1014 is not an error; Application has two errors in range, but the limit of 1 keeps only
        // the newest, 1026 from 30 minutes ago.
        Assert.Equal([("System", 7031L), ("Application", 1026L)], events.Entries.Select(e => (e.Log, e.EventId)));
        // Application is listed as truncated because one of its errors was left out.
        Assert.Equal(["Application"], events.TruncatedLogs);
        Assert.True(events.Truncated);
        // The event-log service (RPC) exists only on Windows: the logs were read over CIM instead.
        Assert.Contains("over CIM", events.Note);

        // Run facts only for the watched task; the total counts every task.
        ServerTaskRead tasks = await session.GetTasksAsync(name => name.StartsWith(@"\Firma\", StringComparison.Ordinal), 10, TimeSpan.FromMinutes(1), CancellationToken.None);
        // Only Eksport, under \Firma\, passes the filter.
        ServerTask task = Assert.Single(tasks.Tasks);
        // The full name joins the path and the name, state 3 reads as Ready, and Total is 2
        // because it also counts Ryd op.
        Assert.Equal((@"\Firma\Eksport", "Ready", 1u, 2, 2), (task.FullName, task.State, task.LastTaskResult, task.MissedRuns, tasks.Total));
        Assert.Equal(Now.AddHours(-6).ToUnixTimeSeconds(), task.LastRunTime?.ToUnixTimeSeconds());
    }

    [Fact]
    public async Task Falls_back_on_an_older_host_with_WinRM_off()
    {
        // One source serves both connections, so what it learned on the first is there on the
        // second.
        CimWindowsServerSource source = Source();
        using (IWindowsServerSession session = await source.ConnectAsync("old01", CancellationToken.None))
        {
            // old01 allows only DCOM, so the session falls back, and its note names WS-Man and
            // ends with the fallback sentence.
            Assert.Equal(CimWindowsServerSource.Dcom, session.Protocol);
            Assert.Contains("WS-Man", session.ProtocolNote);
            Assert.EndsWith("Agenten bruger derfor DCOM.", session.ProtocolNote);
            // Without a DelayedAutoStart column, the flag reads false.
            Assert.False(Assert.Single(await session.GetServicesAsync(CancellationToken.None)).DelayedAutoStart);
            // Without Win32_Volume the disk comes from Win32_LogicalDisk: DeviceID C: is returned
            // as C:\, and VolumeName becomes the label.
            ServerDisk disk = Assert.Single(await session.GetDisksAsync(CancellationToken.None));
            Assert.Equal((@"C:\", "System"), (disk.Volume, disk.Label));
        }

        // The remembered protocol comes first next time, and keeps its explanation.
        using IWindowsServerSession again = await source.ConnectAsync("OLD01", CancellationToken.None);
        // Connecting as OLD01 in upper case still finds the remembered DCOM, so the remembered
        // protocol matches the host name regardless of case.
        Assert.Equal(CimWindowsServerSource.Dcom, again.Protocol);
        Assert.Contains("WS-Man", again.ProtocolNote);
    }

    [Fact]
    public async Task Fails_on_an_unknown_host_and_a_denied_area()
    {
        // ukendt01 has no file, so both protocols fail; the error is Unreachable, and its message
        // names both.
        ServerAccessException unknown = await Assert.ThrowsAsync<ServerAccessException>(() => Source().ConnectAsync("ukendt01", CancellationToken.None));
        Assert.Equal(ServerAccessProblem.Unreachable, unknown.Problem);
        Assert.Contains("WS-Man", unknown.Message);
        Assert.Contains("DCOM", unknown.Message);

        ServerAccessException closed = await Assert.ThrowsAsync<ServerAccessException>(() => Source().ConnectAsync("closed01", CancellationToken.None));
        // A denied namespace gives AccessDenied with code 0x80070005, the standard Windows
        // access-denied HRESULT.
        Assert.Equal((ServerAccessProblem.AccessDenied, 0x80070005u), (closed.Problem, closed.Code));

        using IWindowsServerSession session = await Source().ConnectAsync("locked01", CancellationToken.None);
        // locked01 connects because its OS class is allowed, but reading services is denied.
        ServerAccessException services = await Assert.ThrowsAsync<ServerAccessException>(() => session.GetServicesAsync(CancellationToken.None));
        Assert.Equal(ServerAccessProblem.AccessDenied, services.Problem);
        // The message names the agent's account for that host and the right the services area
        // needs.
        Assert.Contains(CimWindowsServerSource.AgentAccount("locked01"), services.Message);
        Assert.Contains(ServerArea.Right(ServerArea.Services), services.Message);
        // The denied task scheduler namespace fails in the same way.
        ServerAccessException tasks = await Assert.ThrowsAsync<ServerAccessException>(
            () => session.GetTasksAsync(_ => true, 10, TimeSpan.FromMinutes(1), CancellationToken.None));
        Assert.Equal(ServerAccessProblem.AccessDenied, tasks.Problem);
    }
}
