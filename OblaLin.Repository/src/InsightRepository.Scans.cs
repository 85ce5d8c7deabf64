using System.Text.Json;
using Dapper;
using Microsoft.Data.SqlClient;
using OblaLin.Core.Findings;
using OblaLin.Rules.Engine;

namespace OblaLin.Repository;

/// <summary>Saves active findings and rule states with upserts, using Dapper with parameterized SQL — never interpolation of values.</summary>
public sealed partial class InsightRepository
{
    /// <summary>
    /// Runs one scan's results for an instance through SaveRuleResultsOnceAsync and returns the
    /// findings it added and resolved. A deadlock victim is tried at most three times; the third
    /// deadlock, and any other error, reaches the caller.
    /// </summary>
    public async Task<FindingChanges> ApplyInstanceScanAsync(int instanceId, IReadOnlyList<RuleResult> results, DateTimeOffset evaluatedAt, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(results);

        // The whole transaction is retried when it is chosen as a deadlock victim, with a growing delay between attempts.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return await SaveRuleResultsOnceAsync(instanceId, results, evaluatedAt, cancellationToken).ConfigureAwait(false);
            }
            catch (SqlException ex) when (ex.Number == DeadlockVictim && attempt < 3)
            {
                // Waits 250 ms after the first deadlock and 500 ms after the second. Cancellation
                // during the wait ends the retries.
                await Task.Delay(TimeSpan.FromMilliseconds(250 * attempt), cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Same retry rule as the instance scan, applied to a scope and its id.
    /// </summary>
    public async Task<FindingChanges> ApplyScopedScanAsync(string scope, int scopeId, IReadOnlyList<RuleResult> results, DateTimeOffset evaluatedAt, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(results);

        // A deadlock is retried at most three times, with the delay growing by 250 ms per attempt.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return await SaveScopedRuleResultsOnceAsync(scope, scopeId, results, evaluatedAt, cancellationToken).ConfigureAwait(false);
            }
            catch (SqlException ex) when (ex.Number == DeadlockVictim && attempt < 3)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(250 * attempt), cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Every step shares one transaction, so a deadlock rolls the whole scan back and a retry
    /// starts from an unchanged state.
    /// </summary>
    private async Task<FindingChanges> SaveRuleResultsOnceAsync(int instanceId, IReadOnlyList<RuleResult> results, DateTimeOffset evaluatedAt, CancellationToken cancellationToken)
    {
        var now = Utc(evaluatedAt);
        // Collects the finding id together with the finding itself, so callers can report new
        // findings without reading them back.
        var inserted = new List<(long FindingId, Finding Finding)>();
        var resolved = new List<ResolvedFinding>();

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        // Transaction-scoped app lock serializes the whole select-active → diff → update process against any other concurrent
        // scan. Without it two workers could each read "there's no active finding for this subject", each INSERT a new row,
        // and the active-only unique index would fire for one of them.
        var lockResult = await connection.ExecuteScalarAsync<int>(
            """
            DECLARE @result int;
            EXEC @result = sp_getapplock @Resource = N'OblaLin:Findings', @LockMode = N'Exclusive', @LockOwner = N'Transaction', @LockTimeout = 60000;
            SELECT @result;
            """, transaction: transaction).ConfigureAwait(false);
        // sp_getapplock returns a negative code on timeout, cancel, deadlock or error. Continuing
        // without the lock would lose the serialization described above.
        if (lockResult < 0)
            throw new TimeoutException($"Kunne ikke få lås på fundene (sp_getapplock {lockResult}).");

        foreach (var ruleResult in results)
        {
            // The rule's full recorded state every cycle, no difference check — a skipped/inconclusive result has to fully
            // take over from a previously-captured Error reason rather than leaving the old stored text in place.
            await connection.ExecuteAsync(
                """
                MERGE insight.RuleStates AS t
                USING (SELECT @instanceId AS InstanceId, @ruleId AS RuleId) AS s ON t.InstanceId = s.InstanceId AND t.RuleId = s.RuleId
                WHEN MATCHED THEN UPDATE SET RuleTitle = @title, Outcome = @outcome, Reason = @reason, EvaluatedAt = @now
                WHEN NOT MATCHED THEN INSERT (InstanceId, RuleId, RuleTitle, Outcome, Reason, EvaluatedAt) VALUES (@instanceId, @ruleId, @title, @outcome, @reason, @now);
                """, new { instanceId, ruleId = ruleResult.RuleId, title = ruleResult.RuleTitle, outcome = (byte)ruleResult.Outcome, reason = ruleResult.Reason, now }, transaction).ConfigureAwait(false);

            // Only Passed and Finding results say which subjects are present. Other outcomes leave
            // the active findings untouched rather than resolving them all.
            if (ruleResult.Outcome is not (RuleOutcome.Passed or RuleOutcome.Findings)) continue;

            // Active findings of this rule whose subject is no longer reported are resolved.
            var current = ruleResult.Findings.Select(f => f.Subject ?? string.Empty).ToList();
            // Resolving runs before the upserts, so the rows this rule reports are never touched
            // here. A Passed result with no findings sends an empty JSON array, which resolves
            // every active finding of the rule.
            resolved.AddRange(await connection.QueryAsync<ResolvedFinding>(
                """
                UPDATE insight.Findings SET ResolvedAt = @now
                OUTPUT inserted.FindingId, inserted.RuleId, inserted.Subject, inserted.Title, inserted.Severity
                WHERE InstanceId = @instanceId AND RuleId = @ruleId AND ResolvedAt IS NULL
                  AND Subject NOT IN (SELECT value FROM OPENJSON(@current));
                """, new { instanceId, ruleId = ruleResult.RuleId, now, current = JsonSerializer.Serialize(current, Json) }, transaction).ConfigureAwait(false));

            // Each finding's own RuleId is used for matching. This is expected to equal the
            // result's RuleId, or the resolve step above and this upsert address different rows.
            foreach (var finding in ruleResult.Findings)
            {
                // The active finding for the subject is updated; when there is none, a new one is inserted and its id returned.
                var id = await connection.QuerySingleOrDefaultAsync<long?>(
                    """
                    UPDATE insight.Findings
                    SET Severity = @severity, Title = @title, Explanation = @explanation, Recommendation = @recommendation,
                        EvidenceJson = @evidence, ReferencesJson = @references, FixScript = @fixScript, LastSeenAt = @now
                    WHERE InstanceId = @instanceId AND RuleId = @ruleId AND Subject = @subject AND ResolvedAt IS NULL;

                    IF @@ROWCOUNT = 0
                        INSERT insight.Findings (InstanceId, RuleId, Subject, Severity, Title, Explanation, Recommendation, EvidenceJson, ReferencesJson, FixScript, FirstSeenAt, LastSeenAt)
                        OUTPUT inserted.FindingId
                        VALUES (@instanceId, @ruleId, @subject, @severity, @title, @explanation, @recommendation, @evidence, @references, @fixScript, @now, @now);
                    """, new
                    {
                        instanceId,
                        ruleId = finding.RuleId,
                        subject = finding.Subject ?? string.Empty,
                        severity = (byte)finding.Severity,
                        title = finding.Title,
                        explanation = finding.Explanation,
                        recommendation = finding.Recommendation,
                        evidence = JsonSerializer.Serialize(finding.Evidence, Json),
                        references = JsonSerializer.Serialize(finding.References, Json),
                        fixScript = finding.FixScript,
                        now
                    }, transaction).ConfigureAwait(false);

                // An id comes back only when a new finding was inserted.
                if (id != null) inserted.Add((id.GetValueOrDefault(), finding));
            }
        }
        // Committing also releases the app lock. The lists are returned only after a successful
        // commit, so a retried attempt starts with fresh lists.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);

        return new FindingChanges(inserted, resolved);
    }

    /// <summary>
    /// The scan of a Windows server or synthetic check, saved as an instance scan is but into
    /// ServerRuleStates and ServerFindings, keyed by scope and scope id. One transaction again, so a
    /// deadlock retry starts from an unchanged state.
    /// </summary>
    private async Task<FindingChanges> SaveScopedRuleResultsOnceAsync(string scope, int scopeId, IReadOnlyList<RuleResult> results, DateTimeOffset evaluatedAt, CancellationToken cancellationToken)
    {
        var now = Utc(evaluatedAt);
        var inserted = new List<(long FindingId, Finding Finding)>();
        var resolved = new List<ResolvedFinding>();

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        // The same serialization as for instance findings, on a lock of the scoped findings' own.
        var lockResult = await connection.ExecuteScalarAsync<int>(
            """
            DECLARE @result int;
            EXEC @result = sp_getapplock @Resource = N'OblaLin:ServerFindings', @LockMode = N'Exclusive', @LockOwner = N'Transaction', @LockTimeout = 60000;
            SELECT @result;
            """, transaction: transaction).ConfigureAwait(false);
        if (lockResult < 0)
            throw new TimeoutException($"Kunne ikke få lås på fundene (sp_getapplock {lockResult}).");

        foreach (var ruleResult in results)
        {
            await connection.ExecuteAsync(
                """
                MERGE insight.ServerRuleStates AS t
                USING (SELECT @scope AS Scope, @scopeId AS ScopeId, @ruleId AS RuleId) AS s ON t.Scope = s.Scope AND t.ScopeId = s.ScopeId AND t.RuleId = s.RuleId
                WHEN MATCHED THEN UPDATE SET RuleTitle = @title, Outcome = @outcome, Reason = @reason, EvaluatedAt = @now
                WHEN NOT MATCHED THEN INSERT (Scope, ScopeId, RuleId, RuleTitle, Outcome, Reason, EvaluatedAt) VALUES (@scope, @scopeId, @ruleId, @title, @outcome, @reason, @now);
                """, new { scope, scopeId, ruleId = ruleResult.RuleId, title = ruleResult.RuleTitle, outcome = (byte)ruleResult.Outcome, reason = ruleResult.Reason, now }, transaction).ConfigureAwait(false);

            // As for instances, only Passed and Findings results say which subjects are present.
            if (ruleResult.Outcome is not (RuleOutcome.Passed or RuleOutcome.Findings)) continue;

            resolved.AddRange(await connection.QueryAsync<ResolvedFinding>(
                """
                UPDATE insight.ServerFindings SET ResolvedAt = @now
                OUTPUT inserted.FindingId, inserted.RuleId, inserted.Subject, inserted.Title, inserted.Severity
                WHERE Scope = @scope AND ScopeId = @scopeId AND RuleId = @ruleId AND ResolvedAt IS NULL
                  AND Subject NOT IN (SELECT value FROM OPENJSON(@current));
                """, new { scope, scopeId, ruleId = ruleResult.RuleId, now, current = JsonSerializer.Serialize(ruleResult.Findings.Select(f => f.Subject ?? string.Empty), Json) },
                transaction).ConfigureAwait(false));

            foreach (var finding in ruleResult.Findings)
            {
                var id = await connection.QuerySingleOrDefaultAsync<long?>(
                    """
                    UPDATE insight.ServerFindings
                    SET Severity = @severity, Title = @title, Explanation = @explanation, Recommendation = @recommendation,
                        EvidenceJson = @evidence, ReferencesJson = @references, LastSeenAt = @now
                    WHERE Scope = @scope AND ScopeId = @scopeId AND RuleId = @ruleId AND Subject = @subject AND ResolvedAt IS NULL;

                    IF @@ROWCOUNT = 0
                        INSERT insight.ServerFindings (Scope, ScopeId, RuleId, Subject, Severity, Title, Explanation, Recommendation, EvidenceJson, ReferencesJson, FirstSeenAt, LastSeenAt)
                        OUTPUT inserted.FindingId
                        VALUES (@scope, @scopeId, @ruleId, @subject, @severity, @title, @explanation, @recommendation, @evidence, @references, @now, @now);
                    """, new
                    {
                        scope, scopeId, ruleId = finding.RuleId, subject = finding.Subject ?? string.Empty, severity = (byte)finding.Severity,
                        title = finding.Title, explanation = finding.Explanation, recommendation = finding.Recommendation,
                        evidence = JsonSerializer.Serialize(finding.Evidence, Json), references = JsonSerializer.Serialize(finding.References, Json), now
                    }, transaction).ConfigureAwait(false);
                if (id != null) inserted.Add((id.GetValueOrDefault(), finding));
            }
        }
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);

        return new FindingChanges(inserted, resolved);
    }
}
