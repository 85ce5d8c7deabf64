/*
 * Flags running backup or restore operations that have taken far longer than earlier runs on the
 * same instance. Evaluate reads the long-operation snapshot and keeps only running commands that
 * LongOperationHistory classifies as backup or restore. For each one it compares the time elapsed
 * at the snapshot's capture time with the median of earlier runs. It emits one Medium finding per
 * operation that clears both thresholds, and yields nothing for an operation without a median.
 */
using System.Globalization;
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Operations;

/// <summary>
/// Backup/restore der kører markant længere end de seneste kørsler på samme instans
/// (>2x medianen). Uden en median fra tidligere kørsler vurderes intet.
/// </summary>
public sealed class SlowBackupRule : Rule
{
    /// <summary>
    /// 2 x medianen.
    /// </summary>
    public const double Factor = 2.0;

    public override string Id => "SQLI-OPS-001";

    public override string Title => "Backup eller restore kører markant længere end normalt";

    public override IReadOnlyCollection<Capability> RequiredCapabilities { get; } =
        new[] { Capability.ViewServerStatePermission };

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Elapsed time is measured against snapshot.CapturedAt rather than the current clock, so
        // it matches the moment the data were collected.
        var snapshot = context.Data.Get<LongOperationSnapshot>();

        // Two conditions must both hold: more than Factor times the median, and at least five
        // minutes over it. With a median of 2 min and 5 min elapsed, 5 > 4, but the 3 min excess
        // is under 5, so nothing is reported. With a median of 10 min and 25 min elapsed, 25 > 20
        // and the excess is 15, so a finding is made. The fingerprint uses only command and
        // database, with no start time.
        return Result(
            from operation in snapshot.Running
            where LongOperationHistory.IsBackupOrRestore(operation.Command)
            let median = LongOperationHistory.Median(snapshot, operation)
            let elapsed = operation.Elapsed(snapshot.CapturedAt)
            where median is not null
                  && elapsed > median.Value * Factor
                  && elapsed - median.Value >= TimeSpan.FromMinutes(5)
            select CreateFinding(
                Severity.Medium,
                $"{operation.Command} af {operation.DatabaseName} har kørt "
                    + $"{Format.Age(elapsed)} (normalt {Format.Age(median!.Value)})",
                $"{operation.Command} af {operation.DatabaseName} har kørt mere end dobbelt så "
                    + $"længe som de seneste kørsler (median {Format.Age(median.Value)}). Det kan være "
                    + "langsom backup-storage eller netværk, en database der er vokset, eller en backup "
                    + "der hænger og blokerer den næste.",
                "Se ventetypen for sessionen (BACKUPIO/ASYNC_IO_COMPLETION = backupmålet er langsomt), og "
                    + "tjek backupmålet og netværket. Følg med i forventet sluttid under Langvarige "
                    + "operationer på instansens side.",
                new[]
                {
                    Evidence("Kommando", operation.Command),
                    Evidence("Database", operation.DatabaseName ?? "–"),
                    Evidence("Startet", operation.StartedAt.UtcDateTime.ToString(
                        "yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture)),
                    Evidence("Færdig", Format.Number(operation.PercentComplete, 1) + " %"),
                    Evidence("Forventet slut", operation.EstimatedEnd?.UtcDateTime.ToString(
                        "yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture) ?? "ukendt"),
                    Evidence("Median af seneste kørsler", Format.Age(median.Value)),
                    Evidence("Login", operation.LoginName ?? "–", sensitive: true),
                },
                $"operation: {operation.Command}/{operation.DatabaseName}"));
    }
}
