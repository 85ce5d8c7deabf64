/*
 * Seeds two databases with different recovery settings, backup history, virtual log file rows, an
 * indexed table with usage stats and a missing-index suggestion. It then runs the databases and
 * indexes collectors on two versions and checks the snapshots. Whether the last good CHECKDB and
 * the VLF count are filled depends only on the version passed in.
 */
using OblaLin.Core.Data;

namespace OblaLin.Tests.Collectors;

/// <summary>The databases and their indexes; the last good CHECKDB and the virtual log files are read from 2016 SP2 on.</summary>
public sealed class DatabaseCollectorTests
{
    private const string Seed = """
        CREATE DATABASE Sales;
        CREATE DATABASE Stock;
        ALTER DATABASE Stock SET RECOVERY SIMPLE, AUTO_SHRINK ON;
        ALTER DATABASE Sales MODIFY FILE (NAME = Sales, SIZE = 2048MB, FILEGROWTH = 256MB);
        DBCC CHECKDB (N'Sales') WITH NO_INFOMSGS;
        GO
        INSERT INTO msdb.dbo.backupset (database_name, type, backup_start_date, backup_finish_date) VALUES
            (N'Sales', 'D', GETDATE(), GETDATE()), (N'Sales', 'L', GETDATE(), GETDATE());
        INSERT INTO sys.dm_db_log_info (database_id, file_id, vlf_size_mb) VALUES (DB_ID(N'Sales'), 2, 128), (DB_ID(N'Sales'), 2, 128);
        GO
        USE Sales;
        CREATE TABLE dbo.Orders (OrderId int IDENTITY PRIMARY KEY, CustomerId int NOT NULL, OrderDate datetime NOT NULL);
        CREATE INDEX IX_Orders_Customer ON dbo.Orders (CustomerId) INCLUDE (OrderDate);
        CREATE INDEX IX_Orders_Customer_Date ON dbo.Orders (CustomerId, OrderDate DESC);
        INSERT INTO dbo.Orders (CustomerId, OrderDate) VALUES (1, GETDATE()), (2, GETDATE()), (1, GETDATE());
        INSERT INTO sys.dm_db_index_usage_stats (database_id, object_id, index_id, user_seeks, user_scans, user_lookups, user_updates)
        VALUES (DB_ID(), OBJECT_ID(N'dbo.Orders'), 1, 500, 3, 0, 40);
        INSERT INTO sys.dm_db_missing_index_details (index_handle, database_id, object_id, equality_columns, inequality_columns, included_columns, statement)
        VALUES (1, DB_ID(), OBJECT_ID(N'dbo.Orders'), N'[OrderDate]', NULL, N'[CustomerId]', N'[Sales].[dbo].[Orders]');
        INSERT INTO sys.dm_db_missing_index_groups (index_group_handle, index_handle) VALUES (1, 1);
        INSERT INTO sys.dm_db_missing_index_group_stats (group_handle, user_seeks, user_scans, last_user_seek, avg_total_user_cost, avg_user_impact)
        VALUES (1, 1200, 0, GETDATE(), 12.5, 90);
        """;

    /// <summary>
    /// The 13.0 build must yield a CHECKDB date and VLF count. The 12.0 build must leave both
    /// empty, even though the seed runs CHECKDB and inserts log info rows in both cases.
    /// </summary>
    [Theory]
    [InlineData("13.0.5026.0", true)]
    [InlineData("12.0.6024.0", false)]
    public async Task Database_collectors_compute_their_snapshots_from_the_catalog(string version, bool checkDbAndLogInfo)
    {
        await using var instance = new MonitoredInstance(version, Seed);
        var data = await instance.CollectAsync(DateTimeOffset.UtcNow, "databases", "indexes");

        var databases = Assert.IsType<DatabaseSnapshot>(data["databases"]).Databases;
        var sales = databases.Single(d => d.Name == "Sales");
        var stock = databases.Single(d => d.Name == "Stock");
        // Sales keeps the default FULL recovery; Stock was switched to SIMPLE with AUTO_SHRINK on.
        Assert.Equal(("FULL", "SIMPLE", true), (sales.RecoveryModel, stock.RecoveryModel, stock.IsAutoShrink));
        Assert.NotNull(sales.LastFullBackup);
        Assert.NotNull(sales.LastLogBackup);
        // Only Sales has backupset rows ('D' full, 'L' log), so Stock has no full backup.
        Assert.Null(stock.LastFullBackup);
        Assert.Equal(checkDbAndLogInfo, sales.LastGoodCheckDb is not null);
        // Two rows in sys.dm_db_log_info for Sales give a count of 2.
        Assert.Equal(checkDbAndLogInfo ? 2 : null, sales.VirtualLogFileCount);
        // 2048 is the size set by MODIFY FILE on the Sales data file.
        Assert.Equal(2048, sales.Files.Single(f => f.Type == "ROWS").SizeMb);

        var indexes = Assert.Single(Assert.IsType<IndexSnapshot>(data["indexes"]).Databases, d => d.Name == "Sales");
        var clustered = indexes.Indexes.Single(i => i.IsPrimaryKey);
        // The clustered primary key holds the three inserted orders. The 500 seeks and 40 updates
        // come from the usage row for index_id 1.
        Assert.Equal((3L, 500L, 40L), (clustered.Rows, clustered.UserSeeks, clustered.UserUpdates));
        // Key columns keep their declared order and carry DESC when descending. Included columns
        // are listed apart from the keys.
        Assert.Equal(["CustomerId", "OrderDate DESC"], indexes.Indexes.Single(i => i.Name == "IX_Orders_Customer_Date").KeyColumns);
        Assert.Equal(["OrderDate"], indexes.Indexes.Single(i => i.Name == "IX_Orders_Customer").IncludedColumns);
        var missing = Assert.Single(indexes.MissingIndexes);
        // The suggestion joins details, groups and group stats through handle 1, giving its
        // equality column and 1200 seeks.
        Assert.Equal(("[OrderDate]", 1200L), (missing.EqualityColumns, missing.Seeks));
    }
}
