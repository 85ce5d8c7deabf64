/* OblaLin Pro: de læserettigheder, agentens login skal bruge, og intet andet.
   Kør som sysadmin på instansen. Scriptet kan køres igen uden skade.
   - VIEW SERVER STATE (fra SQL Server 2022: VIEW SERVER PERFORMANCE STATE og VIEW SERVER SECURITY STATE): DMV'er.
   - VIEW ANY DEFINITION: metadata (indexes, statistikker, filer); ingen adgang til data.
   - CONNECT ANY DATABASE (fra SQL Server 2014), ellers en bruger uden rettigheder i hver online brugerdatabase.
   - SELECT på backup-, restore- og jobhistorikken i msdb.
   - Valgfrit: ALTER TRACE (hvem ændrede rettigheder, fejltekster fra default trace). */
SET NOCOUNT ON;
DECLARE @LoginName sysname;
SET @LoginName = N'DOMÆNE\svc-oblalin$';   -- <== agentens login
DECLARE @GrantAlterTrace bit = 0;           -- 1 giver også den valgfri ALTER TRACE

IF SUSER_ID(@LoginName) IS NULL
BEGIN
    RAISERROR (N'Login %s findes ikke på instansen. Opret det først.', 16, 1, @LoginName);
    RETURN;
END;

DECLARE @Login nvarchar(300) = QUOTENAME(@LoginName);
DECLARE @Major int = CAST(PARSENAME(CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)), 4) AS int);
DECLARE @Sql nvarchar(max);

IF @Major >= 16
    SET @Sql = N'GRANT VIEW SERVER PERFORMANCE STATE TO ' + @Login + N'; GRANT VIEW SERVER SECURITY STATE TO ' + @Login + N';';
ELSE
    SET @Sql = N'GRANT VIEW SERVER STATE TO ' + @Login + N';';
SET @Sql += N' GRANT VIEW ANY DEFINITION TO ' + @Login + N';';
IF @Major >= 12
    SET @Sql += N' GRANT CONNECT ANY DATABASE TO ' + @Login + N';';
IF @GrantAlterTrace = 1
    SET @Sql += N' GRANT ALTER TRACE TO ' + @Login + N';';
EXEC (@Sql);

/* msdb: en bruger til login'et og SELECT på historiktabellerne. */
SET @Sql = N'IF NOT EXISTS (SELECT 1 FROM sys.database_principals WHERE sid = SUSER_SID(@LoginName))
    CREATE USER ' + @Login + N' FOR LOGIN ' + @Login + N';
DECLARE @User sysname = (SELECT name FROM sys.database_principals WHERE sid = SUSER_SID(@LoginName));
DECLARE @Grant nvarchar(max) = N'''';
SELECT @Grant += N''GRANT SELECT ON dbo.'' + t.name + N'' TO '' + QUOTENAME(@User) + N''; ''
FROM (VALUES (N''backupset''), (N''backupmediafamily''), (N''backupmediaset''), (N''restorehistory''), (N''suspect_pages''),
             (N''sysjobs''), (N''sysjobsteps''), (N''sysjobhistory''), (N''sysjobactivity''), (N''sysjobschedules''),
             (N''sysschedules''), (N''syscategories'')) AS t(name);
EXEC (@Grant);';
EXEC msdb.sys.sp_executesql @Sql, N'@LoginName sysname', @LoginName;

/* Før SQL Server 2014: en bruger uden rettigheder i hver online brugerdatabase. Kør igen, når der oprettes nye databaser. */
IF @Major < 12
BEGIN
    DECLARE @Database sysname;
    DECLARE databases CURSOR LOCAL FAST_FORWARD FOR
        SELECT name FROM sys.databases
        WHERE state = 0 AND database_id > 4 AND is_read_only = 0 AND source_database_id IS NULL;
    OPEN databases;
    FETCH NEXT FROM databases INTO @Database;
    WHILE @@FETCH_STATUS = 0
    BEGIN
        SET @Sql = N'USE ' + QUOTENAME(@Database) + N';
IF NOT EXISTS (SELECT 1 FROM sys.database_principals WHERE sid = SUSER_SID(@LoginName))
    CREATE USER ' + @Login + N' FOR LOGIN ' + @Login + N';';
        EXEC sys.sp_executesql @Sql, N'@LoginName sysname', @LoginName;
        FETCH NEXT FROM databases INTO @Database;
    END;
    CLOSE databases;
    DEALLOCATE databases;
END;
