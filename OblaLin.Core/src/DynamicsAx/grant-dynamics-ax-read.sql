/* OblaLin Pro: valgfri læseadgang til Dynamics AX' systemtabeller (batchjob, nummerserier og RecId).
   Kun SELECT på de tabeller, agenten læser, og som databasen har; ingen kundedata og ingen
   skriverettigheder. Kør som sysadmin eller db_owner. Scriptet kan køres igen uden skade. */
SET NOCOUNT ON;
DECLARE @DatabaseName sysname, @LoginName sysname;
SET @DatabaseName = N'AXDB';
SET @LoginName = N'DOMÆNE\svc-oblalin$';

DECLARE @Sql nvarchar(max) = N'USE ' + QUOTENAME(@DatabaseName) + N';
IF NOT EXISTS (SELECT 1 FROM sys.database_principals WHERE sid = SUSER_SID(@LoginName))
BEGIN
    DECLARE @Create nvarchar(max) = N''CREATE USER '' + QUOTENAME(@LoginName) + N'' FOR LOGIN '' + QUOTENAME(@LoginName) + N'';'';
    EXEC (@Create);
END;
DECLARE @User sysname = (SELECT name FROM sys.database_principals WHERE sid = SUSER_SID(@LoginName));
DECLARE @Grant nvarchar(max) = N'''';
SELECT @Grant += N''GRANT SELECT ON '' + QUOTENAME(SCHEMA_NAME(o.schema_id)) + N''.'' + QUOTENAME(o.name) + N'' TO '' + QUOTENAME(@User) + N''; ''
FROM sys.tables AS o
WHERE o.name IN (N''BATCH'', N''BATCHJOB'', N''BATCHJOBHISTORY'', N''NUMBERSEQUENCETABLE'', N''NUMBERSEQUENCEREFERENCE'',
                 N''NUMBERSEQUENCESCOPE'', N''SYSTEMSEQUENCES'', N''SQLDICTIONARY'', N''DATAAREA'');
EXEC (@Grant);';
EXEC sys.sp_executesql @Sql, N'@LoginName sysname', @LoginName;
