/*
 * Builds the WQL query strings, CIM namespace paths and an event-log XPath filter used to read
 * system inventory, performance counters, volumes, services, scheduled tasks and error events. The
 * parameterised builders insert caller-supplied log or service names through Wql, so quotes and
 * backslashes cannot end the literal early. Timestamps go through Dmtf for WQL or an ISO-style UTC
 * format for XPath.
 */
using System;
using System.Globalization;

namespace OblaLin.Servers
{
    public static class CimQueries
    {
        public const string CimV2 = @"root\cimv2";
        public const string TaskSchedulerNamespace = @"root\Microsoft\Windows\TaskScheduler";
        public const string OperatingSystemQuery = "SELECT Caption, Version, BuildNumber, LastBootUpTime, TotalVisibleMemorySize, CSName FROM Win32_OperatingSystem";
        public const string ComputerSystemQuery = "SELECT NumberOfLogicalProcessors FROM Win32_ComputerSystem";
        /// <summary>
        /// The raw performance class returns cumulative counter values with their timestamp, not a
        /// ready-made percentage.
        /// </summary>
        public const string ProcessorQuery = "SELECT PercentProcessorTime, Timestamp_Sys100NS FROM Win32_PerfRawData_PerfOS_Processor WHERE Name = '_Total'";
        public const string MemoryQuery = "SELECT AvailableMBytes, PagesPersec, CommittedBytes, CommitLimit, Timestamp_PerfTime, Frequency_PerfTime FROM Win32_PerfRawData_PerfOS_Memory";
        /// <summary>
        /// DriveType 3 limits results to local fixed disks.
        /// </summary>
        public const string VolumeQuery = "SELECT Name, Label, FileSystem, Capacity, FreeSpace FROM Win32_Volume WHERE DriveType = 3";
        public const string LogicalDiskQuery = "SELECT DeviceID, VolumeName, FileSystem, Size, FreeSpace FROM Win32_LogicalDisk WHERE DriveType = 3";
        public const string ServiceQuery = "SELECT Name, DisplayName, State, StartMode, DelayedAutoStart, ExitCode FROM Win32_Service";
        /// <summary>
        /// Same columns as ServiceQuery, minus DelayedAutoStart.
        /// </summary>
        public const string ServiceQueryWithoutDelayed = "SELECT Name, DisplayName, State, StartMode, ExitCode FROM Win32_Service";
        public const string TaskQuery = "SELECT TaskName, TaskPath, State FROM MSFT_ScheduledTask";
        /// <summary>
        /// Level 1 and 2 are Critical and Error; the cutoff is converted to UTC with millisecond
        /// precision and a literal Z, so the offset of the input does not matter.
        /// </summary>
        public static string EventXPath(DateTimeOffset since) => $"*[System[(Level=1 or Level=2) and TimeCreated[@SystemTime>'{since.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture)}']]]";
        /// <summary>
        /// EventType 1 selects error entries.
        /// </summary>
        public static string EventQuery(string log, DateTimeOffset since) =>
            $"SELECT Logfile, SourceName, EventCode, EventType, TimeGenerated, RecordNumber, Message FROM Win32_NTLogEvent WHERE Logfile = '{Wql(log)}' AND EventType = 1 AND TimeGenerated > '{Dmtf(since)}'";
        public static string SingleServiceQuery(string name) => "SELECT Name, DisplayName, State, StartMode, ExitCode FROM Win32_Service WHERE Name = '" + Wql(name) + "'";
        /// <summary>
        /// Backslashes are doubled before quotes are escaped; the reverse order would double the
        /// backslash added for each quote, e.g. O'B\x becomes O\'B\\x only in this order. A null
        /// value throws ArgumentNullException.
        /// </summary>
        public static string Wql(string value)
        {
            ArgumentNullException.ThrowIfNull(value);
            return value.Replace(@"\", @"\\", StringComparison.Ordinal).Replace("'", @"\'", StringComparison.Ordinal);
        }
        /// <summary>
        /// The value is shifted to UTC first, so the fixed +000 minute offset in the DMTF suffix is
        /// correct for any input offset.
        /// </summary>
        public static string Dmtf(DateTimeOffset value) => value.UtcDateTime.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + "+000";
    }
}
