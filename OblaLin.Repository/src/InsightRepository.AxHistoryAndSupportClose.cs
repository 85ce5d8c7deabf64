using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;
using OblaLin.Core.DynamicsAx;

namespace OblaLin.Repository;

public sealed partial class InsightRepository
{
    /// <summary>
    /// The latest AX batch runs per database × job that ended on or after <paramref name="since"/>.
    /// </summary>
    /// <param name="instanceId">The instance.</param>
    /// <param name="since">The earliest end time read.</param>
    /// <param name="cancellationToken">To cancel the read early.</param>
    public async Task<AxBatchHistory> AxBatchHistoryAsync(int instanceId, DateTimeOffset since, CancellationToken cancellationToken)
    {
        await using SqlConnection connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // ROW_NUMBER runs after the time filter, so each database and job keeps at most
        // AxBatchRunsPerJob of its newest runs inside the window, not overall.
        IEnumerable<AxBatchRunRow> rows = await connection.QueryAsync<AxBatchRunRow>(
            "SELECT DatabaseName, JobKey, RunKey, Caption, Company, StartedAt, EndedAt, Status\n" +
            "FROM (SELECT r.*, ROW_NUMBER() OVER (PARTITION BY r.DatabaseName, r.JobKey ORDER BY r.EndedAt DESC) AS n\n" +
            "      FROM insight.AxBatchRuns r WHERE r.InstanceId = @instanceId AND r.EndedAt >= @since) x\n" +
            "WHERE n <= @perJob;",
            new { instanceId, since = Utc(since), perJob = AxBatchRunsPerJob }).ConfigureAwait(false);

        var history = new AxBatchHistory();
        foreach (AxBatchRunRow row in rows)
        {
            // The status is cast as stored; a value outside AxBatchStatus still passes through.
            history.Add(
                row.DatabaseName,
                new AxBatchRun(row.JobKey, row.RunKey, row.Caption, row.Company, AsUtc(row.StartedAt), AsUtc(row.EndedAt), (AxBatchStatus)row.Status));
        }

        return history;
    }

    /// <summary>
    /// One server's stored snapshot for <paramref name="area"/>, or null when none is stored or it no longer parses.
    /// </summary>
    /// <param name="id">The server.</param>
    /// <param name="area">The snapshot area.</param>
    /// <param name="cancellationToken">To cancel the read early.</param>
    public async Task<T?> ServerSnapshotAsync<T>(int id, string area, CancellationToken cancellationToken)
        where T : class
    {
        await using SqlConnection connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        string? json = await connection.QuerySingleOrDefaultAsync<string>(
            "SELECT Json FROM insight.ServerSnapshots WHERE ServerId = @id AND Area = @area;",
            new { id, area }).ConfigureAwait(false);
        if (json is null)
        {
            return null;
        }

        // A stored snapshot that no longer fits T reads as absent rather than failing the caller.
        try
        {
            return JsonSerializer.Deserialize<T>(json, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Asks for a support case to be closed; the first requester is kept.
    /// </summary>
    /// <param name="caseId">The support case.</param>
    /// <param name="requestedBy">Who asked for the close.</param>
    /// <param name="comment">An optional closing comment.</param>
    /// <param name="now">When the close was requested.</param>
    /// <param name="cancellationToken">To cancel the write early.</param>
    public async Task<SupportCloseOutcome> RequestSupportCloseAsync(
        long caseId, string requestedBy, string? comment, DateTimeOffset now, CancellationToken cancellationToken)
    {
        await using SqlConnection connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        string? status = await connection.QuerySingleOrDefaultAsync<string>(
            "SELECT Status FROM insight.SupportCases WHERE CaseId = @caseId;",
            new { caseId }).ConfigureAwait(false);
        // A null status means no row for the case.
        switch (status)
        {
            case null:
                return SupportCloseOutcome.NotFound;
            case "Closed":
                return SupportCloseOutcome.AlreadyClosed;
            case "Failed":
                return SupportCloseOutcome.Failed;
        }

        // The UPDATE only matches Pending, Open and CloseRequested, so a status other than the
        // ones handled above still returns Requested even though no row changes.
        await connection.ExecuteAsync(
            "UPDATE insight.SupportCases\n" +
            "SET CloseRequestedAt = COALESCE(CloseRequestedAt, @now), CloseRequestedBy = COALESCE(CloseRequestedBy, @requestedBy),\n" +
            "    CloseComment = COALESCE(@comment, CloseComment), CloseNextAttemptAt = @now,\n" +
            "    Status = CASE WHEN Status = 'Open' THEN 'CloseRequested' ELSE Status END, UpdatedAt = @now\n" +
            "WHERE CaseId = @caseId AND Status IN ('Pending', 'Open', 'CloseRequested');",
            new
            {
                caseId,
                requestedBy = NullIfTooLong(requestedBy, 256),
                comment = NullIfTooLong(comment, 1000),
                now = Utc(now),
            }).ConfigureAwait(false);
        return SupportCloseOutcome.Requested;
    }

    /// <summary>The value, or null when it is longer than <paramref name="max"/> characters.</summary>
    private static string? NullIfTooLong(string? value, int max) => value is { Length: var length } && length > max ? null : value;
}
