/*
 * Builds the list of every built-in instance rule, grouped in the source by area. Each call to
 * Create makes new rule objects. The rule knowledge, which falls back to the embedded pack when
 * none is given, is handed only to the two lifecycle rules. The configuration, database and wait
 * groups also spread in the rules made by their own Create helpers.
 */
using OblaLin.Rules.Availability;
using OblaLin.Rules.Concurrency;
using OblaLin.Rules.Configuration;
using OblaLin.Rules.Databases;
using OblaLin.Rules.DynamicsAx;
using OblaLin.Rules.Engine;
using OblaLin.Rules.Indexes;
using OblaLin.Rules.Instance;
using OblaLin.Rules.Lifecycle;
using OblaLin.Rules.Operations;
using OblaLin.Rules.Performance;
using OblaLin.Rules.Security;

namespace OblaLin.Rules;

/// <summary>Every built-in instance rule, as <see cref="RuleEngine"/> runs them.</summary>
public static class BuiltInRules
{
    /// <summary>
    /// The version rules read the given knowledge on every evaluation; without it they use the
    /// rule pack that ships with the program.
    /// </summary>
    public static IReadOnlyList<IRule> Create(RuleKnowledge? knowledge)
    {
        // The same knowledge object is passed to both SupportLifecycleRule and PatchLevelRule, so
        // both judge against one pack.
        knowledge ??= RuleKnowledge.Embedded();
        // The collection expression keeps the order written here, with each spread inserting its
        // helper's rules at that point. Adding a rule means constructing it in its area's block.
        return
        [
            // Availability
            new AvailabilityGroupHealthRule(),
            new AvailabilityGroupLagRule(),
            new ClusterMemberDownRule(),
            new FailedJobRule(),
            new AgentStoppedRule(),
            new ReplicationAgentFailedRule(),
            new ReplicationLatencyRule(),
            // Concurrency
            new BlockingRule(),
            new DeadlockRule(),
            new LargeTransactionRule(),
            new LongRunningStatementRule(),
            new LongTransactionRule(),
            // Configuration
            new ConfigurationChangedRule(),
            new CostThresholdRule(),
            new DeadlockTraceFlagRule(),
            new MaxDopRule(),
            new MaxServerMemoryDefaultRule(),
            new MaxServerMemoryTooHighRule(),
            new OptimizeForAdHocRule(),
            new PendingConfigurationRule(),
            .. SimpleConfigurationRules.Create(),
            // Databases
            new DatabaseStateRule(),
            new CompatibilityLevelRule(),
            new FullBackupRule(),
            new LogBackupRule(),
            new CheckDbRule(),
            new SuspectPagesRule(),
            new VirtualLogFileRule(),
            new FileGrowthRule(),
            new FileMaxSizeRule(),
            new QueryStoreStateRule(),
            new TempdbFilesRule(),
            .. SimpleDatabaseRules.Create(),
            // Dynamics AX
            new AxBatchFailedRule(),
            new AxBatchLateRule(),
            new AxBatchStuckRule(),
            new AxBatchLongRunningRule(),
            new AxBlockingUserRule(),
            new AxNumberSequenceExhaustionRule(),
            new AxNumberSequenceFormatRule(),
            new AxNumberSequenceBlockedRule(),
            new AxNumberSequenceContinuousRule(),
            new AxRecIdExhaustionRule(),
            // Indexes and statistics
            new AutoStatisticsRule(),
            new DuplicateIndexRule(),
            new ForwardedRecordsRule(),
            new MissingIndexRule(),
            new StaleStatisticsRule(),
            new UnusedIndexRule(),
            // Instance
            new CorruptionErrorRule(),
            new SlowIoErrorRule(),
            new SevereErrorRule(),
            new LoginFailureBurstRule(),
            new StackDumpRule(),
            new AvailabilityGroupErrorRule(),
            new StoppedServiceRule(),
            new TempdbFullRule(),
            new TempdbSessionRule(),
            new VersionStoreRule(),
            // Lifecycle
            new SupportLifecycleRule(knowledge),
            new PatchLevelRule(knowledge),
            // Operations
            new SlowBackupRule(),
            // Performance
            new AnomalyRule(),
            new ConstantActivityRule(),
            new CpuRule(),
            new FailedForcedPlanRule(),
            new DataFileReadLatencyRule(),
            new LogFileWriteLatencyRule(),
            new MemoryGrantsPendingRule(),
            new ParameterSensitivityRule(),
            new PlanRegressionRule(),
            new ImplicitConversionRule(),
            new NoJoinPredicateRule(),
            new ScalarUdfRule(),
            new SpillRule(),
            new ExcessiveGrantRule(),
            .. WaitRules.Create(),
            // Security
            new NewPrivilegeRule(),
            new TooManySysadminsRule()
        ];
    }
}
