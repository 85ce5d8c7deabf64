-- The repository's tables, as the code in this folder reads and writes them. Times are UTC.
-- SchemaMigrator creates the schema insight and insight.SchemaVersions before this runs.

-- Monitored SQL Server instances, one row per name the agent monitors.
CREATE TABLE insight.Instances (
    InstanceId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Name nvarchar(128) NOT NULL,
    ServerName nvarchar(128) NULL,
    ProductVersion nvarchar(32) NULL,
    ProductLevel nvarchar(128) NULL,
    ProductUpdateLevel nvarchar(128) NULL,
    Edition nvarchar(128) NULL,
    EngineEdition int NULL,
    ConnectionProvider nvarchar(64) NULL,
    UsedLegacyFallback bit NOT NULL DEFAULT 0,
    LastSeenAt datetime2(0) NULL,
    LastErrorAt datetime2(0) NULL,
    LastError nvarchar(max) NULL
);
CREATE UNIQUE INDEX UX_Instances_Name ON insight.Instances (Name);
GO

-- Instances to monitor, added in the web app or read from the agent's configuration file.
CREATE TABLE insight.ConfiguredInstances (
    ConfiguredInstanceId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Name nvarchar(128) NOT NULL,
    Server nvarchar(256) NOT NULL,
    Port int NULL,
    Authentication nvarchar(20) NOT NULL,
    UserName nvarchar(128) NULL,
    PasswordCipher varbinary(max) NULL,
    PasswordKeyId nvarchar(64) NULL,
    Encryption nvarchar(20) NOT NULL,
    TrustServerCertificate bit NOT NULL,
    Source nvarchar(20) NOT NULL,
    Paused bit NOT NULL,
    MonitorNewDatabases bit NOT NULL,
    CreatedAt datetime2(0) NOT NULL,
    CreatedBy nvarchar(256) NULL,
    UpdatedAt datetime2(0) NOT NULL,
    UpdatedBy nvarchar(256) NULL,
    RemovedAt datetime2(0) NULL,
    RemovedBy nvarchar(256) NULL,
    LastDiscoveryAt datetime2(0) NULL,
    LastDiscoveryError nvarchar(1000) NULL,
    CredentialError nvarchar(1000) NULL
);
-- A removed instance keeps its name; only the ones in use must differ.
CREATE UNIQUE INDEX UX_ConfiguredInstances_Name ON insight.ConfiguredInstances (Name) WHERE RemovedAt IS NULL;
GO

CREATE TABLE insight.ConfiguredDatabases (
    ConfiguredInstanceId int NOT NULL,
    DatabaseName nvarchar(128) NOT NULL,
    Monitored bit NOT NULL,
    SendDynamicsAxToHub bit NOT NULL DEFAULT 0,
    DatabaseId int NULL,
    State nvarchar(60) NULL,
    SizeMb bigint NULL,
    RecoveryModel nvarchar(60) NULL,
    CompatibilityLevel int NULL,
    IsReadOnly bit NOT NULL,
    IsSystem bit NOT NULL,
    IsSnapshot bit NOT NULL,
    HasAccess bit NOT NULL,
    IsDynamicsAx bit NOT NULL,
    DynamicsAxVersion nvarchar(64) NULL,
    FirstSeenAt datetime2(0) NOT NULL,
    LastSeenAt datetime2(0) NOT NULL,
    Gone bit NOT NULL DEFAULT 0,
    SelectionChangedAt datetime2(0) NULL,
    SelectionChangedBy nvarchar(256) NULL,
    PRIMARY KEY (ConfiguredInstanceId, DatabaseName)
);
GO

-- Requests from the web app to the agent.
CREATE TABLE insight.AgentRequests (
    RequestId bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Kind nvarchar(50) NOT NULL,
    ConfiguredInstanceId int NULL,
    TargetId int NULL,
    Parameters nvarchar(max) NULL,
    Status nvarchar(20) NOT NULL,
    RequestedBy nvarchar(256) NULL,
    RequestedAt datetime2(0) NOT NULL,
    StartedAt datetime2(0) NULL,
    CompletedAt datetime2(0) NULL,
    Result nvarchar(max) NULL,
    Error nvarchar(2000) NULL
);
GO

CREATE TABLE insight.AgentKeys (
    KeyId nvarchar(64) NOT NULL PRIMARY KEY,
    PublicKey varbinary(max) NOT NULL,
    MachineName nvarchar(256) NOT NULL,
    ServiceAccount nvarchar(256) NOT NULL,
    Domain nvarchar(256) NULL,
    CreatedAt datetime2(0) NOT NULL,
    LastSeenAt datetime2(0) NOT NULL
);
GO

-- The hub outbox, its status and its answer.
CREATE TABLE insight.OutboundSubmissions (
    OutboundId bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    SubmissionId uniqueidentifier NOT NULL,
    InstanceName nvarchar(128) NOT NULL,
    CreatedAt datetime2(0) NOT NULL,
    Payload nvarchar(max) NOT NULL,
    NextAttemptAt datetime2(0) NOT NULL,
    SentAt datetime2(0) NULL,
    GaveUpAt datetime2(0) NULL,
    Attempts int NOT NULL DEFAULT 0,
    LastError nvarchar(max) NULL
);
GO

CREATE TABLE insight.HubStatus (
    Id int NOT NULL PRIMARY KEY,
    Enabled bit NOT NULL,
    HubUrl nvarchar(400) NOT NULL,
    LicenseState nvarchar(50) NOT NULL,
    LicenseMessage nvarchar(1000) NOT NULL,
    Customer nvarchar(200) NULL,
    LicensePlan nvarchar(50) NULL,
    LicenseExpires datetime2(0) NULL,
    SendSensitive bit NOT NULL,
    LastSentAt datetime2(0) NULL,
    LastError nvarchar(max) NULL,
    LastErrorAt datetime2(0) NULL,
    UpdatedAt datetime2(0) NOT NULL
);
GO

CREATE TABLE insight.HubInsights (
    Id int NOT NULL PRIMARY KEY,
    FetchedAt datetime2(0) NOT NULL,
    Json nvarchar(max) NOT NULL
);
GO

-- Program and rule-pack updates, one row.
CREATE TABLE insight.UpdateStatus (
    Id int NOT NULL PRIMARY KEY,
    Feed nvarchar(400) NULL,
    Channel nvarchar(50) NOT NULL,
    Mode nvarchar(50) NOT NULL,
    RulePacks bit NOT NULL,
    InstalledVersion nvarchar(50) NOT NULL,
    RulePackVersion nvarchar(50) NOT NULL,
    RulePackSource nvarchar(400) NOT NULL,
    AvailableVersion nvarchar(50) NULL,
    AvailableSecurity bit NOT NULL,
    AvailableNotesUrl nvarchar(400) NULL,
    StagedVersion nvarchar(50) NULL,
    LastCheckAt datetime2(0) NULL,
    LastError nvarchar(max) NULL,
    LastResultOutcome nvarchar(50) NULL,
    LastResultMessage nvarchar(max) NULL,
    LastResultAt datetime2(0) NULL,
    UpdatedAt datetime2(0) NOT NULL,
    ManifestSerial bigint NULL
);
GO

-- Counters, waits and file I/O: raw samples and their hourly rollups.
CREATE TABLE insight.MetricSamples (
    InstanceId int NOT NULL,
    Metric nvarchar(64) NOT NULL,
    SampledAt datetime2(0) NOT NULL,
    Value float NOT NULL,
    PRIMARY KEY (InstanceId, Metric, SampledAt)
);
CREATE INDEX IX_MetricSamples_SampledAt ON insight.MetricSamples (SampledAt);
GO

CREATE TABLE insight.MetricHourly (
    InstanceId int NOT NULL,
    Metric nvarchar(64) NOT NULL,
    [Hour] datetime2(0) NOT NULL,
    AvgValue float NOT NULL,
    MaxValue float NOT NULL,
    Samples int NOT NULL,
    PRIMARY KEY (InstanceId, Metric, [Hour])
);
GO

CREATE TABLE insight.WaitSamples (
    InstanceId int NOT NULL,
    SampledAt datetime2(0) NOT NULL,
    WaitType nvarchar(60) NOT NULL,
    WaitingTasks bigint NOT NULL,
    WaitTimeMs bigint NOT NULL,
    SignalWaitTimeMs bigint NOT NULL,
    IntervalSeconds int NOT NULL,
    PRIMARY KEY (InstanceId, SampledAt, WaitType)
);
GO

CREATE TABLE insight.WaitHourly (
    InstanceId int NOT NULL,
    [Hour] datetime2(0) NOT NULL,
    WaitType nvarchar(60) NOT NULL,
    WaitingTasks bigint NOT NULL,
    WaitTimeMs bigint NOT NULL,
    SignalWaitTimeMs bigint NOT NULL,
    PRIMARY KEY (InstanceId, [Hour], WaitType)
);
GO

CREATE TABLE insight.FileIoSamples (
    InstanceId int NOT NULL,
    SampledAt datetime2(0) NOT NULL,
    DatabaseName nvarchar(128) NOT NULL,
    FileId int NOT NULL,
    FileType nvarchar(60) NOT NULL,
    Volume nvarchar(260) NULL,
    Reads bigint NOT NULL,
    Writes bigint NOT NULL,
    BytesRead bigint NOT NULL,
    BytesWritten bigint NOT NULL,
    ReadStallMs bigint NOT NULL,
    WriteStallMs bigint NOT NULL,
    IntervalSeconds int NULL,
    PRIMARY KEY (InstanceId, SampledAt, DatabaseName, FileId)
);
GO

CREATE TABLE insight.DiskHourly (
    InstanceId int NOT NULL,
    [Hour] datetime2(0) NOT NULL,
    Volume nvarchar(260) NOT NULL,
    Reads bigint NOT NULL,
    Writes bigint NOT NULL,
    BytesRead bigint NOT NULL,
    BytesWritten bigint NOT NULL,
    ReadStallMs bigint NOT NULL,
    WriteStallMs bigint NOT NULL,
    Seconds int NOT NULL,
    PRIMARY KEY (InstanceId, [Hour], Volume)
);
GO

-- Statements: per-sample deltas, their texts, and what was running while sessions waited.
CREATE TABLE insight.QueryStatSamples (
    InstanceId int NOT NULL,
    SampledAt datetime2(0) NOT NULL,
    IntervalSeconds int NOT NULL,
    QueryKey varchar(200) NOT NULL,
    Executions bigint NOT NULL,
    WorkerTimeUs bigint NOT NULL,
    ElapsedTimeUs bigint NOT NULL,
    LogicalReads bigint NOT NULL,
    PhysicalReads bigint NOT NULL,
    LogicalWrites bigint NOT NULL,
    PRIMARY KEY (InstanceId, SampledAt, QueryKey)
);
GO

CREATE TABLE insight.QueryTexts (
    InstanceId int NOT NULL,
    QueryKey varchar(200) NOT NULL,
    DatabaseName nvarchar(128) NULL,
    QueryText nvarchar(max) NULL,
    FirstSeenAt datetime2(0) NOT NULL,
    LastSeenAt datetime2(0) NOT NULL,
    PRIMARY KEY (InstanceId, QueryKey)
);
GO

CREATE TABLE insight.ActiveWaitSamples (
    InstanceId int NOT NULL,
    SampledAt datetime2(0) NOT NULL,
    WaitType nvarchar(60) NOT NULL,
    DatabaseName nvarchar(128) NULL,
    QueryKey varchar(200) NULL,
    Sessions int NOT NULL,
    WaitTimeMs bigint NOT NULL,
    MaxWaitTimeMs bigint NOT NULL,
    BlockedSessions int NOT NULL
);
CREATE INDEX IX_ActiveWaitSamples_WaitType ON insight.ActiveWaitSamples (InstanceId, WaitType, SampledAt);
GO

-- Activity: long transactions and operations, blocking and deadlocks.
CREATE TABLE insight.LongTransactions (
    InstanceId int NOT NULL,
    SessionId int NOT NULL,
    TransactionId bigint NOT NULL,
    BeganAt datetime2(0) NOT NULL,
    DatabaseName nvarchar(128) NULL,
    LoginName nvarchar(128) NULL,
    HostName nvarchar(128) NULL,
    ProgramName nvarchar(128) NULL,
    MaxLogBytes bigint NOT NULL,
    Statement nvarchar(1000) NULL,
    LastSeenAt datetime2(0) NOT NULL,
    PRIMARY KEY (InstanceId, BeganAt, SessionId, TransactionId)
);
GO

CREATE TABLE insight.LongOperations (
    InstanceId int NOT NULL,
    SessionId int NOT NULL,
    StartedAt datetime2(0) NOT NULL,
    Command nvarchar(32) NOT NULL,
    DatabaseName nvarchar(128) NULL,
    LoginName nvarchar(128) NULL,
    PercentComplete float NOT NULL,
    EstimatedEnd datetime2(0) NULL,
    LastSeenAt datetime2(0) NOT NULL,
    PRIMARY KEY (InstanceId, StartedAt, SessionId, Command)
);
GO

CREATE TABLE insight.BlockingEvents (
    InstanceId int NOT NULL,
    SampledAt datetime2(0) NOT NULL,
    HeadSessionId int NOT NULL,
    BlockedCount int NOT NULL,
    MaxWaitMs bigint NOT NULL,
    SessionsJson nvarchar(max) NOT NULL
);
CREATE INDEX IX_BlockingEvents_SampledAt ON insight.BlockingEvents (InstanceId, SampledAt);
GO

CREATE TABLE insight.Deadlocks (
    DeadlockId bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    InstanceId int NOT NULL,
    OccurredAt datetime2(3) NOT NULL,
    ProcessesJson nvarchar(max) NOT NULL,
    GraphXml nvarchar(max) NULL
);
CREATE INDEX IX_Deadlocks_OccurredAt ON insight.Deadlocks (InstanceId, OccurredAt);
GO

-- The latest snapshot of each collector per instance.
CREATE TABLE insight.Snapshots (
    InstanceId int NOT NULL,
    Kind nvarchar(64) NOT NULL,
    Json nvarchar(max) NOT NULL,
    PRIMARY KEY (InstanceId, Kind)
);
GO

-- Findings on instances and the last outcome of each rule.
CREATE TABLE insight.Findings (
    FindingId bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    InstanceId int NOT NULL,
    RuleId nvarchar(100) NOT NULL,
    Subject nvarchar(400) NOT NULL,
    Severity tinyint NOT NULL,
    Title nvarchar(400) NOT NULL,
    Explanation nvarchar(max) NOT NULL,
    Recommendation nvarchar(max) NOT NULL,
    EvidenceJson nvarchar(max) NOT NULL,
    ReferencesJson nvarchar(max) NOT NULL,
    FixScript nvarchar(max) NULL,
    FirstSeenAt datetime2(0) NOT NULL,
    LastSeenAt datetime2(0) NOT NULL,
    ResolvedAt datetime2(0) NULL
);
-- One active finding per instance, rule and subject; resolved ones stay as history.
CREATE UNIQUE INDEX UX_Findings_Active ON insight.Findings (InstanceId, RuleId, Subject) WHERE ResolvedAt IS NULL;
GO

CREATE TABLE insight.RuleStates (
    InstanceId int NOT NULL,
    RuleId nvarchar(100) NOT NULL,
    RuleTitle nvarchar(400) NOT NULL,
    Outcome tinyint NOT NULL,
    Reason nvarchar(max) NULL,
    EvaluatedAt datetime2(0) NOT NULL,
    PRIMARY KEY (InstanceId, RuleId)
);
GO

-- Changes to configuration and privileges, error-log events and index use.
CREATE TABLE insight.ConfigurationChanges (
    ChangeId bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    InstanceId int NOT NULL,
    DetectedAt datetime2(0) NOT NULL,
    Area nvarchar(64) NOT NULL,
    Name nvarchar(256) NOT NULL,
    OldValue nvarchar(max) NULL,
    NewValue nvarchar(max) NULL
);
GO

CREATE TABLE insight.PrivilegeChanges (
    ChangeId bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    InstanceId int NOT NULL,
    DetectedAt datetime2(0) NOT NULL,
    Kind nvarchar(20) NOT NULL,
    Privilege nvarchar(40) NOT NULL,
    Principal nvarchar(260) NOT NULL,
    PrincipalType nvarchar(40) NOT NULL,
    ViaGroup nvarchar(260) NULL,
    ChangedBy nvarchar(260) NULL,
    ChangedAt datetime2(0) NULL
);
GO

CREATE TABLE insight.ErrorLogEvents (
    EventId bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    InstanceId int NOT NULL,
    CollectedAt datetime2(0) NOT NULL,
    Category varchar(32) NOT NULL,
    Error int NULL,
    Severity int NULL,
    [Count] int NOT NULL,
    FirstAt datetime2(0) NOT NULL,
    LastAt datetime2(0) NOT NULL,
    Sample nvarchar(500) NULL,
    Source varchar(32) NOT NULL
);
CREATE INDEX IX_ErrorLogEvents_LastAt ON insight.ErrorLogEvents (InstanceId, LastAt);
GO

CREATE TABLE insight.IndexUsageDaily (
    InstanceId int NOT NULL,
    [Day] date NOT NULL,
    DatabaseName nvarchar(128) NOT NULL,
    SchemaName nvarchar(128) NOT NULL,
    TableName nvarchar(128) NOT NULL,
    IndexName nvarchar(128) NOT NULL,
    Reads bigint NOT NULL,
    Writes bigint NOT NULL
);
CREATE UNIQUE INDEX UX_IndexUsageDaily ON insight.IndexUsageDaily (InstanceId, [Day], DatabaseName, SchemaName, TableName, IndexName);
GO

-- Dynamics AX batch history and number-sequence / RecId values.
CREATE TABLE insight.AxBatchRuns (
    InstanceId int NOT NULL,
    DatabaseName nvarchar(128) NOT NULL,
    RunKey nvarchar(100) NOT NULL,
    JobKey nvarchar(200) NOT NULL,
    Caption nvarchar(200) NULL,
    Company nvarchar(10) NULL,
    StartedAt datetime2(0) NOT NULL,
    EndedAt datetime2(0) NOT NULL,
    Status tinyint NOT NULL,
    PRIMARY KEY (InstanceId, DatabaseName, RunKey)
);
GO

CREATE TABLE insight.AxSequenceSamples (
    InstanceId int NOT NULL,
    DatabaseName nvarchar(128) NOT NULL,
    Kind char(1) NOT NULL,
    SequenceKey nvarchar(100) NOT NULL,
    [Day] date NOT NULL,
    SampledAt datetime2(0) NOT NULL,
    Value bigint NOT NULL,
    PRIMARY KEY (InstanceId, DatabaseName, Kind, SequenceKey, [Day])
);
GO

-- Support cases sent to the hub.
CREATE TABLE insight.SupportCases (
    CaseId bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ClientRequestId uniqueidentifier NULL,
    Reference nvarchar(32) NULL,
    Title nvarchar(200) NULL,
    Description nvarchar(max) NULL,
    ContactName nvarchar(200) NULL,
    ContactEmail nvarchar(320) NULL,
    ContactPhone nvarchar(50) NULL,
    RequestedBy nvarchar(256) NULL,
    FindingId bigint NULL,
    InstanceName nvarchar(128) NULL,
    RuleId nvarchar(50) NULL,
    Subject nvarchar(400) NULL,
    Source nvarchar(50) NOT NULL,
    Status nvarchar(20) NOT NULL,
    NextAttemptAt datetime2(0) NULL,
    LastError nvarchar(1000) NULL,
    Attempts int NOT NULL DEFAULT 0,
    CreatedAt datetime2(0) NOT NULL,
    UpdatedAt datetime2(0) NOT NULL,
    SentAt datetime2(0) NULL,
    ClosedAt datetime2(0) NULL,
    ClosedBy nvarchar(256) NULL,
    CloseRequestedAt datetime2(0) NULL,
    CloseRequestedBy nvarchar(256) NULL,
    CloseComment nvarchar(1000) NULL,
    CloseNextAttemptAt datetime2(0) NULL,
    CloseAttempts int NOT NULL DEFAULT 0
);
-- The client's request id makes a repeated send the same case.
CREATE UNIQUE INDEX UX_SupportCases_ClientRequestId ON insight.SupportCases (ClientRequestId) WHERE ClientRequestId IS NOT NULL;
GO

-- Windows servers: the machines, their samples, events, snapshots, findings and rule states.
CREATE TABLE insight.WindowsServers (
    ServerId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Name nvarchar(128) NOT NULL,
    Host nvarchar(255) NOT NULL,
    Role nvarchar(50) NULL,
    Source nvarchar(20) NOT NULL,
    Paused bit NOT NULL DEFAULT 0,
    WatchedServices nvarchar(max) NULL,
    IgnoredServices nvarchar(max) NULL,
    CreatedAt datetime2(0) NOT NULL,
    CreatedBy nvarchar(256) NULL,
    UpdatedAt datetime2(0) NOT NULL,
    UpdatedBy nvarchar(256) NULL,
    RemovedAt datetime2(0) NULL,
    RemovedBy nvarchar(256) NULL,
    LastContactAt datetime2(0) NULL,
    LastErrorAt datetime2(0) NULL,
    LastError nvarchar(1000) NULL,
    Protocol nvarchar(20) NULL,
    OperatingSystem nvarchar(256) NULL,
    OsVersion nvarchar(64) NULL,
    LastBootUpTime datetime2(0) NULL,
    TotalMemoryMb float NULL,
    LogicalProcessors int NULL,
    AreasJson nvarchar(max) NULL
);
-- Removed servers keep host and name; only the ones in use must differ.
CREATE UNIQUE INDEX UX_WindowsServers_Host ON insight.WindowsServers (Host) WHERE RemovedAt IS NULL;
CREATE UNIQUE INDEX UX_WindowsServers_Name ON insight.WindowsServers (Name) WHERE RemovedAt IS NULL;
GO

CREATE TABLE insight.ServerPerformance (
    ServerId int NOT NULL,
    SampledAt datetime2(0) NOT NULL,
    CpuPercent real NULL,
    AvailableMb real NULL,
    AvailablePct real NULL,
    PagesPerSec real NULL,
    CommitPct real NULL,
    PRIMARY KEY (ServerId, SampledAt)
);
GO

CREATE TABLE insight.ServerDiskSamples (
    ServerId int NOT NULL,
    Volume nvarchar(260) NOT NULL,
    SampledAt datetime2(0) NOT NULL,
    SizeGb float NOT NULL,
    FreeGb float NOT NULL,
    PRIMARY KEY (ServerId, Volume, SampledAt)
);
GO

CREATE TABLE insight.ServerEvents (
    EventRowId bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ServerId int NOT NULL,
    CollectedAt datetime2(0) NOT NULL,
    LogName nvarchar(64) NOT NULL,
    Source nvarchar(256) NOT NULL,
    EventId bigint NOT NULL,
    [Level] tinyint NOT NULL,
    Category varchar(32) NOT NULL,
    [Count] int NOT NULL,
    FirstAt datetime2(0) NOT NULL,
    LastAt datetime2(0) NOT NULL,
    Sample nvarchar(500) NULL
);
CREATE INDEX IX_ServerEvents_LastAt ON insight.ServerEvents (ServerId, LastAt);
GO

CREATE TABLE insight.ServerSnapshots (
    ServerId int NOT NULL,
    Area nvarchar(32) NOT NULL,
    CapturedAt datetime2(0) NOT NULL,
    Json nvarchar(max) NOT NULL,
    PRIMARY KEY (ServerId, Area)
);
GO

-- Findings on Windows servers (Scope 'Server') and synthetic checks (Scope 'Check').
CREATE TABLE insight.ServerFindings (
    FindingId bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Scope nvarchar(20) NOT NULL,
    ScopeId int NOT NULL,
    RuleId nvarchar(100) NOT NULL,
    Subject nvarchar(400) NOT NULL,
    Severity tinyint NOT NULL,
    Title nvarchar(400) NOT NULL,
    Explanation nvarchar(max) NOT NULL,
    Recommendation nvarchar(max) NOT NULL,
    EvidenceJson nvarchar(max) NOT NULL,
    ReferencesJson nvarchar(max) NOT NULL,
    FirstSeenAt datetime2(0) NOT NULL,
    LastSeenAt datetime2(0) NOT NULL,
    ResolvedAt datetime2(0) NULL
);
CREATE UNIQUE INDEX UX_ServerFindings_Active ON insight.ServerFindings (Scope, ScopeId, RuleId, Subject) WHERE ResolvedAt IS NULL;
GO

CREATE TABLE insight.ServerRuleStates (
    Scope nvarchar(20) NOT NULL,
    ScopeId int NOT NULL,
    RuleId nvarchar(100) NOT NULL,
    RuleTitle nvarchar(400) NOT NULL,
    Outcome tinyint NOT NULL,
    Reason nvarchar(max) NULL,
    EvaluatedAt datetime2(0) NOT NULL,
    PRIMARY KEY (Scope, ScopeId, RuleId)
);
GO

-- Synthetic checks and their runs.
CREATE TABLE insight.SyntheticChecks (
    CheckId int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Name nvarchar(128) NOT NULL,
    Kind nvarchar(32) NOT NULL,
    ServerId int NULL,
    SettingsJson nvarchar(max) NOT NULL,
    SecretCipher varbinary(max) NULL,
    SecretKeyId nvarchar(64) NULL,
    IntervalSeconds int NOT NULL,
    TimeoutSeconds int NOT NULL,
    Paused bit NOT NULL,
    CreatedAt datetime2(0) NOT NULL,
    CreatedBy nvarchar(256) NULL,
    UpdatedAt datetime2(0) NOT NULL,
    UpdatedBy nvarchar(256) NULL,
    RemovedAt datetime2(0) NULL,
    RemovedBy nvarchar(256) NULL,
    SecretError nvarchar(1000) NULL,
    LastRunAt datetime2(0) NULL,
    LastSuccess bit NULL,
    LastDurationMs int NULL,
    LastMessage nvarchar(1000) NULL,
    ConsecutiveFailures int NOT NULL DEFAULT 0
);
CREATE UNIQUE INDEX UX_SyntheticChecks_Name ON insight.SyntheticChecks (Name) WHERE RemovedAt IS NULL;
GO

CREATE TABLE insight.SyntheticCheckResults (
    ResultId bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CheckId int NOT NULL,
    RunAt datetime2(0) NOT NULL,
    Success bit NOT NULL,
    DurationMs int NOT NULL,
    Message nvarchar(1000) NOT NULL,
    DetailsJson nvarchar(4000) NULL,
    CertificateExpiresAt datetime2(0) NULL,
    CertificateSubject nvarchar(400) NULL,
    ServiceState nvarchar(32) NULL,
    [Partial] bit NOT NULL
);
CREATE INDEX IX_SyntheticCheckResults_RunAt ON insight.SyntheticCheckResults (CheckId, RunAt);
GO
