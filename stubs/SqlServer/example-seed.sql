-- Stand-in for SQL Server: an example seed for the README's walk-through. A monitored instance with a few user databases,
-- wait stats, a blocked session, error log lines, backup history, an agent job and a Dynamics AX 2012 R3 database.
-- Start: SqlServerStandIn --password <pw> --version 13.0.5026.0 --seed example-seed.sql (batches are split on GO lines).
-- Times are relative to the start, so what the collectors read is always recent.

-- User databases, their settings and files.
CREATE DATABASE Sales;
CREATE DATABASE Stock;
CREATE DATABASE AXDB;
CREATE DATABASE AXDB_model;
ALTER DATABASE Stock SET RECOVERY SIMPLE, AUTO_SHRINK ON;
ALTER DATABASE Sales SET QUERY_STORE = ON;
ALTER DATABASE AXDB SET READ_COMMITTED_SNAPSHOT ON;
ALTER DATABASE Sales MODIFY FILE (NAME = Sales, SIZE = 2048MB, FILEGROWTH = 256MB);
ALTER DATABASE Sales MODIFY FILE (NAME = Sales_log, SIZE = 512MB, FILEGROWTH = 10%);
ALTER DATABASE tempdb MODIFY FILE (NAME = tempdev, SIZE = 1024MB);
DBCC CHECKDB (N'Sales') WITH NO_INFOMSGS;
DBCC TRACEON (1222, -1);
GO

USE Sales;
CREATE TABLE dbo.Orders (OrderId int IDENTITY PRIMARY KEY, CustomerId int NOT NULL, OrderDate datetime NOT NULL, Amount decimal(18, 2));
CREATE INDEX IX_Orders_Customer ON dbo.Orders (CustomerId) INCLUDE (OrderDate);
CREATE INDEX IX_Orders_Customer_Date ON dbo.Orders (CustomerId, OrderDate DESC);
INSERT INTO dbo.Orders (CustomerId, OrderDate, Amount) VALUES (1, GETDATE(), 100), (2, GETDATE(), 250.50), (1, DATEADD(day, -1, GETDATE()), 75);
GO

-- Backup history since the databases were made: Sales has a full and a log backup, AXDB only a full one, Stock none.
INSERT INTO msdb.dbo.backupset (database_name, type, backup_start_date, backup_finish_date) VALUES
    (N'Sales', 'D', GETDATE(), GETDATE()), (N'Sales', 'L', GETDATE(), GETDATE()), (N'AXDB', 'D', GETDATE(), GETDATE());
-- The virtual log files of Sales' log.
INSERT INTO sys.dm_db_log_info (database_id, file_id, vlf_size_mb) VALUES
    (DB_ID(N'Sales'), 2, 127.9), (DB_ID(N'Sales'), 2, 128), (DB_ID(N'Sales'), 2, 128), (DB_ID(N'Sales'), 2, 128.1);

-- An agent job that failed last night, and the agent's own session.
INSERT INTO msdb.dbo.sysjobs (job_id, name, enabled) VALUES ('5E1C0F0A-8F6B-4C55-9E2D-1A6A3B1F0001', N'Nightly ETL', 1);
INSERT INTO msdb.dbo.sysjobhistory (job_id, step_id, step_name, message, run_status, run_date, run_time) VALUES
    ('5E1C0F0A-8F6B-4C55-9E2D-1A6A3B1F0001', 1, N'Load orders', N'Executed as user: CONTOSO\sqlagent. Cannot insert duplicate key row in object ''dbo.Orders''. [SQLSTATE 23000] (Error 2601). The step failed.',
     0, CONVERT(int, CONVERT(char(8), DATEADD(day, -1, GETDATE()), 112)), 230000),
    ('5E1C0F0A-8F6B-4C55-9E2D-1A6A3B1F0001', 0, N'(Job outcome)', N'The job failed. The last step to run was step 1 (Load orders).',
     0, CONVERT(int, CONVERT(char(8), DATEADD(day, -1, GETDATE()), 112)), 230000);
INSERT INTO sys.dm_exec_sessions (session_id, login_time, host_name, program_name, login_name, status, is_user_process, database_id, open_transaction_count)
VALUES (55, DATEADD(day, -3, GETDATE()), N'SQL01', N'SQLAgent - Generic Refresher', N'CONTOSO\sqlagent', N'sleeping', 0, 4, 0);

-- The services beside the engine.
INSERT INTO sys.dm_server_services (servicename, startup_type_desc, status_desc, service_account, instant_file_initialization_enabled) VALUES
    (N'SQL Server (MSSQLSERVER)', N'Automatic', N'Running', N'NT Service\MSSQLSERVER', N'N'),
    (N'SQL Server Agent (MSSQLSERVER)', N'Automatic', N'Running', N'NT Service\SQLSERVERAGENT', N'N');

-- Wait statistics and performance counters since the start.
INSERT INTO sys.dm_os_wait_stats (wait_type, waiting_tasks_count, wait_time_ms, signal_wait_time_ms) VALUES
    (N'PAGEIOLATCH_SH', 120000, 9800000, 15000), (N'LCK_M_U', 340, 2400000, 900), (N'CXPACKET', 80000, 3100000, 400000),
    (N'WRITELOG', 60000, 700000, 21000), (N'SOS_SCHEDULER_YIELD', 500000, 450000, 449000);
INSERT INTO sys.dm_os_performance_counters (object_name, counter_name, cntr_value) VALUES
    (N'SQLServer:Memory Manager', N'Memory Grants Pending', 0), (N'SQLServer:Memory Manager', N'Memory Grants Outstanding', 2),
    (N'SQLServer:Buffer Manager', N'Page life expectancy', 1800), (N'SQLServer:General Statistics', N'User Connections', 42),
    (N'SQLServer:General Statistics', N'Processes blocked', 1), (N'SQLServer:SQL Statistics', N'Batch Requests/sec', 1250000),
    (N'SQLServer:SQL Statistics', N'SQL Compilations/sec', 90000), (N'SQLServer:SQL Statistics', N'SQL Re-Compilations/sec', 1200),
    (N'SQLServer:Transactions', N'Version Store Size (KB)', 20480);
INSERT INTO sys.dm_os_ring_buffers (ring_buffer_type, timestamp, record)
SELECT N'RING_BUFFER_SCHEDULER_MONITOR', ms_ticks - 60000,
       N'<Record id="1" type="RING_BUFFER_SCHEDULER_MONITOR"><SchedulerMonitorEvent><SystemHealth><ProcessUtilization>35</ProcessUtilization><SystemIdle>55</SystemIdle></SystemHealth></SchedulerMonitorEvent></Record>'
FROM sys.dm_os_sys_info;
INSERT INTO sys.dm_io_virtual_file_stats (database_id, file_id, num_of_reads, num_of_bytes_read, io_stall_read_ms, num_of_writes, num_of_bytes_written, io_stall_write_ms)
VALUES (DB_ID(N'Sales'), 1, 200000, 1638400000, 5200000, 40000, 327680000, 90000), (DB_ID(N'Sales'), 2, 100, 819200, 300, 90000, 368640000, 450000);

-- The error log: a read failure ten minutes ago (xp_readerrorlog, for a member of securityadmin), and a failed login in the
-- default trace (read by a login that is not).
INSERT INTO sys.xp_readerrorlog (LogDate, ProcessInfo, Text) VALUES
    (DATEADD(minute, -10, GETDATE()), N'spid61', N'Error: 823, Severity: 24, State: 2.'),
    (DATEADD(minute, -10, GETDATE()), N'spid61', N'The operating system returned error 21(The device is not ready.) to SQL Server during a read at offset 0x0000000001c000 in file ''/var/opt/mssql/data/Stock.mdf''.');
INSERT INTO sys.traces (id, path, is_default) VALUES (1, N'/var/opt/mssql/log/log_12.trc', 1);
INSERT INTO sys.fn_trace_gettable (StartTime, EventClass, Error, Severity, TextData) VALUES
    (DATEADD(minute, -5, GETDATE()), 20, 18456, 14, N'Login failed for user ''sa''. Reason: Password did not match that for the login provided. [CLIENT: 10.0.0.15]');

-- A blocked session: 62 (a web application) waits for 61 (the Dynamics AX service), which holds a transaction open.
INSERT INTO sys.dm_exec_sessions (session_id, login_time, host_name, program_name, login_name, status, context_info, last_request_end_time, is_user_process, database_id, open_transaction_count)
VALUES (61, DATEADD(hour, -2, GETDATE()), N'AOS01', N'Microsoft Dynamics AX', N'CONTOSO\axservice', N'sleeping', CAST('jdoe 4711' AS varbinary(128)),
        DATEADD(minute, -14, GETDATE()), 1, DB_ID(N'AXDB'), 1),
       (62, DATEADD(hour, -1, GETDATE()), N'WEB01', N'.Net SqlClient Data Provider', N'CONTOSO\webshop', N'running', NULL,
        DATEADD(minute, -9, GETDATE()), 1, DB_ID(N'AXDB'), 1);
INSERT INTO sys.dm_exec_connections (session_id, most_recent_sql_handle) VALUES (61, 0x0200000001), (62, 0x0200000002);
INSERT INTO sys.dm_exec_requests (session_id, request_id, start_time, status, command, sql_handle, statement_start_offset, statement_end_offset, database_id,
    blocking_session_id, wait_type, wait_time, wait_resource, percent_complete, estimated_completion_time, total_elapsed_time, query_hash)
VALUES (62, 0, DATEADD(minute, -9, GETDATE()), N'suspended', N'UPDATE', 0x0200000002, 0, -1, DB_ID(N'AXDB'), 61, N'LCK_M_U', 540000,
        N'KEY: 7:72057594045661184 (8194443284a0)', 0, 0, 540000, 0x1A2B3C4D5E6F7081);
INSERT INTO sys.dm_exec_sql_text (sql_handle, dbid, text) VALUES
    (0x0200000001, DB_ID(N'AXDB'), N'UPDATE INVENTSUM SET RESERVPHYSICAL = RESERVPHYSICAL + 1 WHERE ITEMID = N''A-100'''),
    (0x0200000002, DB_ID(N'AXDB'), N'UPDATE INVENTSUM SET AVAILPHYSICAL = AVAILPHYSICAL - 1 WHERE ITEMID = N''A-100''');
INSERT INTO sys.dm_tran_session_transactions (session_id, transaction_id) VALUES (61, 1001), (62, 1002);
INSERT INTO sys.dm_tran_active_transactions (transaction_id, name, transaction_begin_time) VALUES
    (1001, N'user_transaction', DATEADD(minute, -15, GETDATE())), (1002, N'UPDATE', DATEADD(minute, -9, GETDATE()));
INSERT INTO sys.dm_tran_database_transactions (transaction_id, database_id, database_transaction_log_bytes_used, database_transaction_log_bytes_reserved)
VALUES (1001, DB_ID(N'AXDB'), 1048576, 2097152), (1002, DB_ID(N'AXDB'), 0, 0);

-- One query in the plan cache, with its text, database and plan (the plan has an implicit conversion).
INSERT INTO sys.dm_exec_query_stats (sql_handle, statement_start_offset, statement_end_offset, plan_handle, creation_time, last_execution_time, execution_count,
    total_worker_time, total_physical_reads, total_logical_writes, total_logical_reads, total_elapsed_time, query_hash, total_grant_kb, total_used_grant_kb, total_spills)
VALUES (0x0200000003, 0, -1, 0x0600000003, DATEADD(hour, -5, GETDATE()), DATEADD(minute, -2, GETDATE()), 5000, 90000000, 1200, 300, 4500000, 120000000,
        0x00AABBCCDDEEFF01, 51200, 1024, 0);
INSERT INTO sys.dm_exec_sql_text (sql_handle, dbid, text) VALUES (0x0200000003, DB_ID(N'Sales'), N'SELECT OrderId, Amount FROM dbo.Orders WHERE CustomerId = @p0');
INSERT INTO sys.dm_exec_plan_attributes (plan_handle, attribute, value, is_cache_key) VALUES (0x0600000003, N'dbid', DB_ID(N'Sales'), 1);
INSERT INTO sys.dm_exec_text_query_plan (plan_handle, statement_start_offset, statement_end_offset, dbid, query_plan) VALUES (0x0600000003, 0, -1, DB_ID(N'Sales'),
    N'<ShowPlanXML xmlns="http://schemas.microsoft.com/sqlserver/2004/07/showplan" Version="1.5"><BatchSequence><Batch><Statements><StmtSimple><QueryPlan><Warnings><PlanAffectingConvert ConvertIssue="Seek Plan" Expression="CONVERT_IMPLICIT(nvarchar(10),[Sales].[dbo].[Orders].[CustomerId],0)=[@p0]" /></Warnings></QueryPlan></StmtSimple></Statements></Batch></BatchSequence></ShowPlanXML>');
INSERT INTO sys.dm_exec_cached_plans (plan_handle, usecounts, size_in_bytes, objtype) VALUES (0x0600000003, 5000, 65536, N'Prepared'), (0x0600000004, 1, 24576, N'Adhoc');

-- tempdb's space.
INSERT INTO tempdb.sys.dm_db_file_space_usage (file_id, unallocated_extent_page_count, version_store_reserved_page_count, user_object_reserved_page_count,
    internal_object_reserved_page_count) VALUES (1, 110000, 2560, 12800, 2048);
INSERT INTO sys.dm_db_session_space_usage (session_id, user_objects_alloc_page_count, user_objects_dealloc_page_count, internal_objects_alloc_page_count,
    internal_objects_dealloc_page_count) VALUES (62, 12800, 0, 2560, 512);
GO

-- Query Store of Sales: the query's plan changed today and runs ten times slower.
USE Sales;
INSERT INTO sys.query_store_query_text (query_text_id, query_sql_text) VALUES (1, N'SELECT OrderId, Amount FROM dbo.Orders WHERE CustomerId = @p0');
INSERT INTO sys.query_store_query (query_id, query_text_id, object_id) VALUES (1, 1, NULL);
INSERT INTO sys.query_store_plan (plan_id, query_id, is_forced_plan, force_failure_count, last_force_failure_reason_desc) VALUES
    (1, 1, 0, 0, NULL), (2, 1, 0, 0, NULL);
INSERT INTO sys.query_store_runtime_stats_interval (runtime_stats_interval_id, start_time, end_time) VALUES
    (1, DATEADD(day, -3, SYSDATETIMEOFFSET()), DATEADD(hour, -71, SYSDATETIMEOFFSET())),
    (2, DATEADD(hour, -2, SYSDATETIMEOFFSET()), DATEADD(hour, -1, SYSDATETIMEOFFSET()));
INSERT INTO sys.query_store_runtime_stats (runtime_stats_id, plan_id, runtime_stats_interval_id, count_executions, last_execution_time, avg_duration,
    min_duration, max_duration, stdev_duration, avg_cpu_time, avg_logical_io_reads) VALUES
    (1, 1, 1, 4000, DATEADD(hour, -71, SYSDATETIMEOFFSET()), 2000, 1500, 4000, 300, 1800, 120),
    (2, 2, 2, 900, DATEADD(hour, -1, SYSDATETIMEOFFSET()), 21000, 15000, 60000, 5000, 19000, 5200);
GO

-- Dynamics AX 2012 R3: PARTITION columns, NUMBERSEQUENCESCOPE and a model database beside it.
USE AXDB;
CREATE TABLE dbo.SQLDICTIONARY (TABLEID int NOT NULL, FIELDID int NOT NULL, ARRAY int NOT NULL, NAME nvarchar(40) NOT NULL, SQLNAME nvarchar(40) NOT NULL,
    FIELDTYPE int NOT NULL, RECVERSION int NOT NULL, RECID bigint NOT NULL PRIMARY KEY);
CREATE TABLE dbo.DATAAREA (ID nvarchar(4) NOT NULL, NAME nvarchar(60) NOT NULL, ISVIRTUAL int NOT NULL, PARTITION bigint NOT NULL, RECID bigint NOT NULL PRIMARY KEY);
CREATE TABLE dbo.SYSCONFIG (CONFIGTYPE int NOT NULL, ID int NOT NULL, VALUE int NOT NULL, PARTITION bigint NOT NULL, RECID bigint NOT NULL PRIMARY KEY);
CREATE TABLE dbo.BATCHGROUP (GROUPID nvarchar(10) NOT NULL, DESCRIPTION nvarchar(60) NOT NULL, PARTITION bigint NOT NULL, RECID bigint NOT NULL PRIMARY KEY);
CREATE TABLE dbo.BATCHJOB (CAPTION nvarchar(100) NOT NULL, STATUS int NOT NULL, ORIGSTARTDATETIME datetime NOT NULL, STARTDATETIME datetime NOT NULL,
    ENDDATETIME datetime NOT NULL, COMPANY nvarchar(4) NOT NULL, PARTITION bigint NOT NULL, RECID bigint NOT NULL PRIMARY KEY);
CREATE TABLE dbo.BATCHJOBHISTORY (BATCHJOBID bigint NOT NULL, CAPTION nvarchar(100) NOT NULL, STATUS int NOT NULL, STARTDATETIME datetime NOT NULL,
    ENDDATETIME datetime NOT NULL, COMPANY nvarchar(4) NOT NULL, PARTITION bigint NOT NULL, RECID bigint NOT NULL PRIMARY KEY);
CREATE TABLE dbo.NUMBERSEQUENCESCOPE (DATAAREA nvarchar(4) NOT NULL, PARTITION bigint NOT NULL, RECID bigint NOT NULL PRIMARY KEY);
CREATE TABLE dbo.NUMBERSEQUENCETABLE (NUMBERSEQUENCE nvarchar(20) NOT NULL, TXT nvarchar(60) NOT NULL, LOWEST bigint NOT NULL, HIGHEST bigint NOT NULL,
    NEXTREC bigint NOT NULL, FORMAT nvarchar(40) NOT NULL, BLOCKED int NOT NULL, CONTINUOUS int NOT NULL, CYCLIC int NOT NULL, MANUAL int NOT NULL,
    LATESTCLEANDATETIME datetime NOT NULL, CLEANINTERVAL numeric(32, 16) NOT NULL, NUMBERSEQUENCESCOPE bigint NOT NULL, PARTITION bigint NOT NULL,
    RECID bigint NOT NULL PRIMARY KEY);
CREATE TABLE dbo.NUMBERSEQUENCEREFERENCE (NUMBERSEQUENCEID bigint NOT NULL, DATATYPEID int NOT NULL, PARTITION bigint NOT NULL, RECID bigint NOT NULL PRIMARY KEY);
CREATE TABLE dbo.SYSTEMSEQUENCES (ID int NOT NULL, NEXTVAL bigint NOT NULL, MINVAL bigint NOT NULL, MAXVAL bigint NOT NULL, CYCLE int NOT NULL,
    NAME nvarchar(40) NOT NULL, TABID int NOT NULL, DATAAREAID nvarchar(4) NOT NULL, PARTITION bigint NOT NULL, RECID bigint NOT NULL PRIMARY KEY);

INSERT INTO dbo.SQLDICTIONARY VALUES (1, 0, 0, N'CustTable', N'CUSTTABLE', 0, 1, 5637144576), (2, 0, 0, N'SalesTable', N'SALESTABLE', 0, 1, 5637144577);
INSERT INTO dbo.DATAAREA VALUES (N'DAT', N'Standard', 0, 5637144576, 5637144576), (N'USMF', N'Contoso USA', 0, 5637144576, 5637144577);
INSERT INTO dbo.SYSCONFIG VALUES (0, 1, 1, 5637144576, 5637144576);
INSERT INTO dbo.BATCHGROUP VALUES (N'', N'Empty batch group', 5637144576, 5637144576);
-- Batch jobs: one finished, one failed this morning, one stuck executing for a day.
INSERT INTO dbo.BATCHJOB VALUES
    (N'Posting of sales invoices', 4, DATEADD(hour, -3, GETUTCDATE()), DATEADD(hour, -3, GETUTCDATE()), DATEADD(minute, -170, GETUTCDATE()), N'USMF', 5637144576, 5637150001),
    (N'Master planning', 3, DATEADD(hour, -6, GETUTCDATE()), DATEADD(hour, -6, GETUTCDATE()), DATEADD(minute, -330, GETUTCDATE()), N'USMF', 5637144576, 5637150002),
    (N'Inventory recalculation', 2, DATEADD(hour, -26, GETUTCDATE()), DATEADD(hour, -26, GETUTCDATE()), '1900-01-01', N'USMF', 5637144576, 5637150003);
INSERT INTO dbo.BATCHJOBHISTORY VALUES
    (5637150001, N'Posting of sales invoices', 4, DATEADD(hour, -27, GETUTCDATE()), DATEADD(minute, -1610, GETUTCDATE()), N'USMF', 5637144576, 5637160001),
    (5637150001, N'Posting of sales invoices', 4, DATEADD(hour, -3, GETUTCDATE()), DATEADD(minute, -170, GETUTCDATE()), N'USMF', 5637144576, 5637160002),
    (5637150002, N'Master planning', 3, DATEADD(hour, -6, GETUTCDATE()), DATEADD(minute, -330, GETUTCDATE()), N'USMF', 5637144576, 5637160003);
-- Number sequences: one nearly used up, one blocked; RecId allocation of two tables.
INSERT INTO dbo.NUMBERSEQUENCESCOPE VALUES (N'', 5637144576, 5637145001), (N'USMF', 5637144576, 5637145002);
INSERT INTO dbo.NUMBERSEQUENCETABLE VALUES
    (N'Cust_1', N'Customer account', 1, 99999, 97500, N'C#####', 0, 0, 0, 0, '1900-01-01', 24, 5637145002, 5637144576, 5637146001),
    (N'Inv_1', N'Invoice', 1, 999999, 120000, N'INV-######', 1, 1, 0, 0, DATEADD(day, -2, GETUTCDATE()), 24, 5637145002, 5637144576, 5637146002);
INSERT INTO dbo.NUMBERSEQUENCEREFERENCE VALUES (5637146001, 10, 5637144576, 5637147001);
INSERT INTO dbo.SYSTEMSEQUENCES VALUES
    (-1, 5637150004, 1, 9223372036854775807, 0, N'SEQNO', 1, N'', 5637144576, 5637148001),
    (-1, 5637160004, 1, 9223372036854775807, 0, N'SEQNO', 2, N'', 5637144576, 5637148002);
GO
