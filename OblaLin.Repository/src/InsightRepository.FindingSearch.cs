/*
 * Runs a filtered, paged search over findings joined to their instances. The status and sort
 * values pick fixed SQL fragments, and the optional filters are bound as parameters, where a null
 * value switches its condition off. One row beyond the page size is fetched so the caller learns
 * whether another page exists. The page's rows are then converted through Map.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using OblaLin.Core.Findings;
using System.Text.Json;

namespace OblaLin.Repository;

public sealed partial class InsightRepository
{
    public async Task<(IReadOnlyList<StoredFinding> Items, bool HasMore)> GetFindingsFilteredAsync(FindingQuery query, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(query);
        // Keeps the page size within 1..MaxFindingPage, so a Limit of 0 or less still returns one
        // row.
        var take = Math.Clamp(query.Limit, 1, MaxFindingPage);

        // The date filter applies to only one of the two timestamps for explicit
        // Active/Resolved.
        var statusWhere = query.Status switch
        {
            FindingStatus.Active => "f.ResolvedAt IS NULL",
            FindingStatus.Resolved => "f.ResolvedAt IS NOT NULL",
            _ => "1 = 1",
        };
        // For any status other than Active or Resolved, a finding matches if either its first-seen
        // time or its resolved time falls in the range.
        var dateWhere = query.Status switch
        {
            FindingStatus.Active => "(@from IS NULL OR f.FirstSeenAt >= @from) AND (@to IS NULL OR f.FirstSeenAt <= @to)",
            FindingStatus.Resolved => "(@from IS NULL OR f.ResolvedAt >= @from) AND (@to IS NULL OR f.ResolvedAt <= @to)",
            _ => "((@from IS NULL OR f.FirstSeenAt >= @from) AND (@to IS NULL OR f.FirstSeenAt <= @to) OR f.ResolvedAt >= @from AND (@to IS NULL OR f.ResolvedAt <= @to))",
        };

        // FindingId breaks ties so the row order is fixed and OFFSET paging neither repeats nor
        // skips rows. The default sort puts the highest severity first, then the oldest finding.
        var order = query.Sort switch
        {
            FindingSort.FirstSeen => "f.FirstSeenAt DESC, f.FindingId DESC",
            FindingSort.LastSeen => "f.LastSeenAt DESC, f.FindingId DESC",
            FindingSort.Resolved => "f.ResolvedAt DESC, f.FindingId DESC",
            _ => "f.Severity DESC, f.FirstSeenAt, f.FindingId",
        };

        await using var conn = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Only the fixed fragments above are interpolated, and caller values are bound as
        // parameters. A category of "IO" matches a rule id such as "X-IO-1". A database matches a
        // subject of exactly "database: name" or any subject that contains the name.
        var sql = $@"SELECT {FindingColumns}
FROM insight.Findings f JOIN insight.Instances i ON i.InstanceId = f.InstanceId
WHERE {statusWhere} AND {dateWhere}
  AND (@instance IS NULL OR i.Name = @instance)
  AND (@ruleId IS NULL OR f.RuleId = @ruleId)
  AND (@minSeverity IS NULL OR f.Severity >= @minSeverity)
  AND (@category IS NULL OR f.RuleId LIKE N'%-' + @category + N'-%')
  AND (@database IS NULL OR f.Subject = N'database: ' + @database OR f.Subject LIKE N'%' + @database + N'%')
ORDER BY {order}
OFFSET @offset ROWS FETCH NEXT @take ROWS ONLY;";

        // A negative offset is raised to 0, and the timestamps are bound as UTC DateTime values.
        var rows = (await conn.QueryAsync<FindingRow>(
            sql,
            new
            {
                from = query.From?.UtcDateTime,
                to = query.To?.UtcDateTime,
                instance = query.Instance,
                ruleId = query.RuleId,
                minSeverity = (byte?)query.MinSeverity,
                query.Category,
                query.Database,
                offset = Math.Max(0, query.Offset),
                take = take + 1,
            }).ConfigureAwait(false)).ToList();

        // With take 50, a result of 51 rows returns the first 50 with HasMore set to true.
        return (rows.Take(take).Select(Map).ToList(), rows.Count > take);
    }
}
