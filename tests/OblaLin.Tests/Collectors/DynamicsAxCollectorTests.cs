/*
 * Seeds a monitored instance with one of two AX table layouts and runs the dynamics-ax,
 * dynamics-ax-batch and dynamics-ax-sequences collectors. The tests then check the snapshots these
 * return: which database and version are detected, batch job status and run history, number
 * sequence usage, company, cleanup and format capacity, and how far RECID sequences have climbed.
 * Expected numbers are derived from the seed rows. The seed times are relative to the server
 * clock, so time assertions allow a margin or rebuild the expected value from the test's own
 * clock.
 */
using OblaLin.Core.DynamicsAx;

namespace OblaLin.Tests.Collectors;

/// <summary>
/// A Dynamics AX 2012 R3 database (PARTITION columns, NUMBERSEQUENCESCOPE and a model database
/// beside it), and an Axapta 3.0 one (32-bit RECIDs, the BATCH table, local dates and times).
/// </summary>
public sealed class DynamicsAxCollectorTests
{
    /// <summary>
    /// The newer layout: bigint RECIDs and PARTITION columns, number sequences tied to a company
    /// through NUMBERSEQUENCESCOPE, and AXDB_model beside AXDB. GO splits the script so the USE
    /// runs after the databases exist. Times are set relative to GETUTCDATE, and '1900-01-01' marks
    /// a time that was never set.
    /// </summary>
    private const string Seed = """
        CREATE DATABASE AXDB;
        CREATE DATABASE AXDB_model;
        GO
        USE AXDB;
        CREATE TABLE dbo.SQLDICTIONARY (TABLEID int NOT NULL, FIELDID int NOT NULL, NAME nvarchar(40) NOT NULL, PARTITION bigint NOT NULL, RECID bigint NOT NULL PRIMARY KEY);
        CREATE TABLE dbo.DATAAREA (ID nvarchar(4) NOT NULL, NAME nvarchar(60) NOT NULL, ISVIRTUAL int NOT NULL, PARTITION bigint NOT NULL, RECID bigint NOT NULL PRIMARY KEY);
        CREATE TABLE dbo.BATCHJOB (CAPTION nvarchar(100) NOT NULL, STATUS int NOT NULL, ORIGSTARTDATETIME datetime NOT NULL, STARTDATETIME datetime NOT NULL,
            ENDDATETIME datetime NOT NULL, COMPANY nvarchar(4) NOT NULL, PARTITION bigint NOT NULL, RECID bigint NOT NULL PRIMARY KEY);
        CREATE TABLE dbo.BATCHJOBHISTORY (BATCHJOBID bigint NOT NULL, CAPTION nvarchar(100) NOT NULL, STATUS int NOT NULL, STARTDATETIME datetime NOT NULL,
            ENDDATETIME datetime NOT NULL, COMPANY nvarchar(4) NOT NULL, PARTITION bigint NOT NULL, RECID bigint NOT NULL PRIMARY KEY);
        CREATE TABLE dbo.NUMBERSEQUENCESCOPE (DATAAREA nvarchar(4) NOT NULL, PARTITION bigint NOT NULL, RECID bigint NOT NULL PRIMARY KEY);
        CREATE TABLE dbo.NUMBERSEQUENCETABLE (NUMBERSEQUENCE nvarchar(20) NOT NULL, TXT nvarchar(60) NOT NULL, LOWEST bigint NOT NULL, HIGHEST bigint NOT NULL,
            NEXTREC bigint NOT NULL, FORMAT nvarchar(40) NOT NULL, BLOCKED int NOT NULL, CONTINUOUS int NOT NULL, CYCLIC int NOT NULL, MANUAL int NOT NULL,
            LATESTCLEANDATETIME datetime NOT NULL, CLEANINTERVAL numeric(32, 16) NOT NULL, NUMBERSEQUENCESCOPE bigint NOT NULL, PARTITION bigint NOT NULL,
            RECID bigint NOT NULL PRIMARY KEY);
        CREATE TABLE dbo.NUMBERSEQUENCEREFERENCE (NUMBERSEQUENCEID bigint NOT NULL, PARTITION bigint NOT NULL, RECID bigint NOT NULL PRIMARY KEY);
        CREATE TABLE dbo.SYSTEMSEQUENCES (NEXTVAL bigint NOT NULL, MAXVAL bigint NOT NULL, NAME nvarchar(40) NOT NULL, TABID int NOT NULL,
            DATAAREAID nvarchar(4) NOT NULL, PARTITION bigint NOT NULL, RECID bigint NOT NULL PRIMARY KEY);
        INSERT INTO dbo.SQLDICTIONARY VALUES (1, 0, N'CustTable', 1, 5637144576), (1, 1, N'AccountNum', 1, 5637144577);
        INSERT INTO dbo.DATAAREA VALUES (N'DAT', N'Standard', 0, 1, 5637144576), (N'USMF', N'Contoso USA', 0, 1, 5637144577);
        INSERT INTO dbo.BATCHJOB VALUES
            (N'Posting of sales invoices', 4, DATEADD(hour, -3, GETUTCDATE()), DATEADD(hour, -3, GETUTCDATE()), DATEADD(minute, -170, GETUTCDATE()), N'USMF', 1, 5637150001),
            (N'Master planning', 3, DATEADD(hour, -6, GETUTCDATE()), DATEADD(hour, -6, GETUTCDATE()), DATEADD(minute, -330, GETUTCDATE()), N'USMF', 1, 5637150002),
            (N'Inventory recalculation', 2, DATEADD(hour, -26, GETUTCDATE()), DATEADD(hour, -26, GETUTCDATE()), '1900-01-01', N'USMF', 1, 5637150003);
        INSERT INTO dbo.BATCHJOBHISTORY VALUES
            (5637150001, N'Posting of sales invoices', 4, DATEADD(hour, -27, GETUTCDATE()), DATEADD(minute, -1610, GETUTCDATE()), N'USMF', 1, 5637160001),
            (5637150001, N'Posting of sales invoices', 4, DATEADD(hour, -3, GETUTCDATE()), DATEADD(minute, -170, GETUTCDATE()), N'USMF', 1, 5637160002);
        INSERT INTO dbo.NUMBERSEQUENCESCOPE VALUES (N'USMF', 1, 5637145002);
        INSERT INTO dbo.NUMBERSEQUENCETABLE VALUES
            (N'Cust_1', N'Customer account', 1, 99999, 97500, N'C#####', 0, 0, 0, 0, '1900-01-01', 24, 5637145002, 1, 5637146001),
            (N'Inv_1', N'Invoice', 1, 9999999, 120000, N'INV-######', 1, 1, 0, 0, DATEADD(day, -2, GETUTCDATE()), 24, 5637145002, 1, 5637146002);
        INSERT INTO dbo.NUMBERSEQUENCEREFERENCE VALUES (5637146001, 1, 5637147001);
        INSERT INTO dbo.SYSTEMSEQUENCES VALUES (5637150004, 9223372036854775807, N'SEQNO', 1, N'', 1, 5637148001);
        """;

    [Fact]
    public async Task Dynamics_ax_collectors_read_the_ax_tables()
    {
        var now = DateTimeOffset.UtcNow;
        await using var instance = new MonitoredInstance("13.0.5026.0", Seed);
        // CollectAsync runs the named collectors and returns their snapshots keyed by collector
        // name.
        var data = await instance.CollectAsync(now, "dynamics-ax", "dynamics-ax-batch", "dynamics-ax-sequences");

        // Only AXDB is reported, so the model database beside it is not counted; the layout is
        // detected as Ax2012R2.
        var database = Assert.Single(Assert.IsType<AxDatabaseSnapshot>(data["dynamics-ax"]).Databases);
        Assert.Equal(("AXDB", AxVersion.Ax2012R2), (database.Database, database.Version));

        var jobs = Assert.Single(Assert.IsType<AxBatchSnapshot>(data["dynamics-ax-batch"]).Databases).Jobs;
        // The seeded STATUS values 4, 3 and 2 come back as Finished, Error and Executing.
        Assert.Equal([(5637150001L, AxBatchStatus.Finished), (5637150002L, AxBatchStatus.Error), (5637150003L, AxBatchStatus.Executing)],
            jobs.OrderBy(j => j.RecId).Select(j => (j.RecId, j.Status)));
        var posting = jobs.Single(j => j.RecId == 5637150001);
        // Two history rows point at the posting job. The latest started 180 minutes ago and ended
        // 170 minutes ago, so the last run took 600 seconds.
        Assert.Equal((2, 600), (posting.HistoryRuns, posting.LastRunSeconds));

        var sequences = Assert.Single(Assert.IsType<AxSequenceSnapshot>(data["dynamics-ax-sequences"]).Databases);
        var customer = sequences.NumberSequences.Single(s => s.Code == "Cust_1");
        // With LOWEST 1, HIGHEST 99999 and NEXTREC 97500, about 97.5 % is used, and 99999 − 97500
        // leaves 2499. The five # of C##### give five digits, room for 99999. USMF is reached
        // through the sequence's scope row, and the reference row makes the sequence Referenced.
        Assert.Equal(("USMF", 97.5, 2499L, 5, 99999L, true), (customer.Company, Math.Round(customer.UsedPercent, 1), customer.Remaining,
            customer.FormatDigits, customer.FormatCapacity, customer.Referenced));
        // A clean time of '1900-01-01' reads as never cleaned.
        Assert.Null(customer.LastCleanUtc);
        var invoice = sequences.NumberSequences.Single(s => s.Code == "Inv_1");
        // INV-###### allows six digits, up to 999999, which is below HIGHEST 9999999, so the
        // format is too short. No reference row points at this sequence.
        Assert.True(invoice is { Blocked: true, Continuous: true, CleanupKnown: true, Referenced: false, FormatTooShort: true });
        // The clean time was written two days before the server's now; the one-minute margin
        // covers the gap to the test's now.
        Assert.InRange(invoice.LastCleanUtc!.Value, now.UtcDateTime.AddDays(-2).AddMinutes(-1), now.UtcDateTime.AddDays(-2).AddMinutes(1));
        var recId = Assert.Single(sequences.RecIds);
        // SYSTEMSEQUENCES TABID 1 matches the CustTable row of SQLDICTIONARY (FIELDID 0). The
        // bigint column gives 64 bits, and NEXTVAL is reported as the next RECID.
        Assert.Equal(("CustTable", 64, 5637150004L), (recId.TableName, recId.Bits, recId.Next));
    }

    /// <summary>
    /// The older layout: int RECIDs, no PARTITION, company ids in DATAAREAID columns and a single
    /// BATCH table. Dates are stored as local midnight, with a separate time column in seconds.
    /// DATEADD(day, DATEDIFF(day, 0, GETDATE()) - 1, 0) gives yesterday's local midnight.
    /// </summary>
    private const string Axapta30Seed = """
        CREATE DATABASE AX30;
        GO
        USE AX30;
        CREATE TABLE dbo.SQLDICTIONARY (TABLEID int NOT NULL, FIELDID int NOT NULL, NAME nvarchar(40) NOT NULL, RECID int NOT NULL PRIMARY KEY);
        CREATE TABLE dbo.DATAAREA (ID nvarchar(3) NOT NULL, NAME nvarchar(40) NOT NULL, ISVIRTUAL int NOT NULL, RECID int NOT NULL PRIMARY KEY);
        CREATE TABLE dbo.BATCH (CLASSNUM int NOT NULL, COMPANY nvarchar(3) NOT NULL, GROUPID nvarchar(10) NOT NULL, STATUS int NOT NULL, STARTDATE datetime NOT NULL,
            STARTTIME int NOT NULL, ENDDATE datetime NOT NULL, ENDTIME int NOT NULL, RECID int NOT NULL PRIMARY KEY);
        CREATE TABLE dbo.NUMBERSEQUENCETABLE (NUMBERSEQUENCE nvarchar(20) NOT NULL, DATAAREAID nvarchar(3) NOT NULL, TXT nvarchar(60) NOT NULL, LOWEST int NOT NULL,
            HIGHEST int NOT NULL, NEXTREC int NOT NULL, FORMAT nvarchar(40) NOT NULL, BLOCKED int NOT NULL, CONTINUOUS int NOT NULL, CYCLIC int NOT NULL,
            MANUAL int NOT NULL, LATESTCLEANDATE datetime NOT NULL, LATESTCLEANTIME int NOT NULL, CLEANINTERVAL int NOT NULL, RECID int NOT NULL PRIMARY KEY);
        CREATE TABLE dbo.NUMBERSEQUENCEREFERENCE (NUMBERSEQUENCE nvarchar(20) NOT NULL, DATAAREAID nvarchar(3) NOT NULL, RECID int NOT NULL PRIMARY KEY);
        CREATE TABLE dbo.SYSTEMSEQUENCES (TABID int NOT NULL, DATAAREAID nvarchar(3) NOT NULL, NEXTVAL int NOT NULL, MAXVAL int NOT NULL, NAME nvarchar(40) NOT NULL,
            RECID int NOT NULL PRIMARY KEY);
        INSERT INTO dbo.SQLDICTIONARY VALUES (77, 0, N'CustTable', 1);
        INSERT INTO dbo.DATAAREA VALUES (N'dmo', N'Demo', 0, 1);
        INSERT INTO dbo.BATCH VALUES (123, N'dmo', N'NIGHT', 4, DATEADD(day, DATEDIFF(day, 0, GETDATE()) - 1, 0), 7200,
            DATEADD(day, DATEDIFF(day, 0, GETDATE()) - 1, 0), 7500, 1);
        INSERT INTO dbo.NUMBERSEQUENCETABLE VALUES (N'Cust', N'dmo', N'Customer', 0, 1000, 250, N'####', 0, 1, 0, 0,
            DATEADD(day, DATEDIFF(day, 0, GETDATE()) - 1, 0), 3600, 24, 1);
        INSERT INTO dbo.NUMBERSEQUENCEREFERENCE VALUES (N'Cust', N'dmo', 1);
        INSERT INTO dbo.SYSTEMSEQUENCES VALUES (77, N'dmo', 1073741824, 0, N'SEQNO', 1);
        """;

    [Fact]
    public async Task Axapta_30_tables_are_read_with_their_local_times_and_32_bit_recids()
    {
        await using var instance = new MonitoredInstance("9.0.5000.0", Axapta30Seed);
        var data = await instance.CollectAsync(DateTimeOffset.UtcNow, "dynamics-ax", "dynamics-ax-batch", "dynamics-ax-sequences");

        // The int layout without PARTITION is detected as Axapta30.
        Assert.Equal(AxVersion.Axapta30, Assert.Single(Assert.IsType<AxDatabaseSnapshot>(data["dynamics-ax"]).Databases).Version);
        // The expected times add seconds to the test machine's local yesterday and convert to UTC;
        // the collector is expected to treat local date plus seconds the same way.
        var yesterday = DateTime.Today.AddDays(-1);
        var job = Assert.Single(Assert.Single(Assert.IsType<AxBatchSnapshot>(data["dynamics-ax-batch"]).Databases).Jobs);
        // With no caption column, the job is named from CLASSNUM and GROUPID. STATUS 4 is Finished
        // and there is no planned start. STARTTIME 7200 and ENDTIME 7500 put the run at 02:00 and
        // 02:05 local time yesterday.
        Assert.Equal(("Klasse 123 (gruppe NIGHT)", AxBatchStatus.Finished, null, yesterday.AddHours(2).ToUniversalTime(), yesterday.AddSeconds(7500).ToUniversalTime()),
            (job.Caption, job.Status, job.PlannedStartUtc, job.StartedUtc, job.EndedUtc));

        var sequences = Assert.Single(Assert.IsType<AxSequenceSnapshot>(data["dynamics-ax-sequences"]).Databases);
        var sequence = Assert.Single(sequences.NumberSequences);
        // NEXTREC 250 within 0 to 1000 is 25 % used, and '####' allows 9999. The reference row
        // carries the same code and company. The clean time is yesterday plus 3600 seconds, 01:00
        // local.
        Assert.Equal(("dmo", 25.0, 9999L, true, yesterday.AddHours(1).ToUniversalTime()),
            (sequence.Company, sequence.UsedPercent, sequence.FormatCapacity, sequence.Referenced, sequence.LastCleanUtc));
        var recId = Assert.Single(sequences.RecIds);
        // With 32-bit RECIDs, NEXTVAL 1073741824 is 2^30, half of the 2^31 positive range, so 50 %
        // is used.
        Assert.Equal(("CustTable", 32, 50.0), (recId.TableName, recId.Bits, Math.Round(recId.UsedPercent, 1)));
    }
}
