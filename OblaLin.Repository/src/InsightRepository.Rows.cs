using System.Globalization;
using System.Text;
using System.Text.Json;
using Dapper;
using Microsoft.Data.SqlClient;
using OblaLin.Rules;

namespace OblaLin.Repository;

/// <summary>
/// Persistence layer for the insight repository. Talks Dapper against SqlClient.
/// </summary>
public sealed partial class InsightRepository
{
    /// <summary>Caps the value at 260 characters.</summary>
    internal static string TruncateQueryPlanHandle(string value)
    {
        // Values up to 260 characters come back unchanged. Longer ones keep only their first 260,
        // so a 300-character handle loses its last 40 characters.
        return value.Length <= 260 ? value : value[..260];
    }

    /// <summary>Formats the value in UTC as invariant text, to the second.</summary>
    internal static string FormatDateTimeOffset(DateTimeOffset value)
        => Utc(value).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>varchar(260) column capping: never overrun the column.</summary>
    internal static string TruncateColumn(string value)
        => value.Length <= 260 ? value : value[..260];

    /// <summary>Trims the value and caps it at <paramref name="max"/> characters; null when it is empty or whitespace.</summary>
    internal static string TruncateMarkdownCell(string? value, int max)
        => string.IsNullOrWhiteSpace(value)
            ? null!
            : value.Trim().Length > max ? value.Trim()[..max] : value.Trim();

    /// <summary>Formats the value in UTC as invariant text, to the second.</summary>
    internal static string FormatDateTime(DateTimeOffset value)
        => Utc(value).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
    /// <summary>
    /// Mapped shape for the AX batch-run upsert: Dapper binds its properties to the
    /// insight.AxBatchRuns insert parameters.
    /// </summary>
    private sealed record AxBatchRunRow
    {
        /// <summary>Owning SQL instance name.</summary>
        public string InstanceName { get; init; }

        /// <summary>Target AX database.</summary>
        public string DatabaseName { get; init; } = string.Empty;

        /// <summary>AX batch job identifier.</summary>
        public string JobKey { get; init; } = string.Empty;

        /// <summary>AX batch execution key.</summary>
        public string RunKey { get; init; } = string.Empty;

        /// <summary>Job caption.</summary>
        public string Caption { get; init; }

        /// <summary>AX company the run executed against.</summary>
        public string Company { get; init; }

        /// <summary>Run start time.</summary>
        public DateTime StartedAt { get; init; }

        /// <summary>Run end time.</summary>
        public DateTime EndedAt { get; init; }

        /// <summary>Run status code.</summary>
        public byte Status { get; init; }
    }

    /// <summary>
    /// Mapped shape for one AX counter sample: Dapper binds its properties to the
    /// insight.AxSequenceSamples insert parameters, distinguished by the Kind value.
    /// </summary>
    private sealed record AxSampleRow
    {
        /// <summary>Target AX database.</summary>
        public string DatabaseName { get; init; } = string.Empty;

        /// <summary>Sample kind.</summary>
        public string Kind { get; init; } = "N";

        /// <summary>Task or entity the sample belongs to.</summary>
        public string SequenceKey { get; init; } = string.Empty;

        /// <summary>Sample time.</summary>
        public DateTime SampledAt { get; init; }

        /// <summary>Sampled value.</summary>
        public long Value { get; init; }
    }

    /// <summary>
    /// Mapped shape of a row from insight.Findings: Dapper binds its properties to the
    /// insert/update columns, by matching property name to column name. NOT NULL columns without
    /// a business value of their own - EvidenceJson, ReferencesJson, FixScript - carry their
    /// empty-JSON or empty-text default as the record initializer.
    /// </summary>
    private sealed record FindingRow
    {
        /// <summary>Identity primary key of the finding.</summary>
        public long FindingId { get; init; }

        /// <summary>Owning instance identity.</summary>
        public int InstanceId { get; init; }

        /// <summary>Owning instance name.</summary>
        public string InstanceName { get; init; } = string.Empty;

        /// <summary>Producing rule identifier.</summary>
        public string RuleId { get; init; } = string.Empty;

        /// <summary>Matched subject.</summary>
        public string Subject { get; init; } = string.Empty;

        /// <summary>Severity value.</summary>
        public byte Severity { get; init; }

        /// <summary>Finding title shown on the dashboard.</summary>
        public string Title { get; init; } = string.Empty;

        /// <summary>Technical explanation of what the matched condition means.</summary>
        public string Explanation { get; init; } = string.Empty;

        /// <summary>Recommended action.</summary>
        public string Recommendation { get; init; } = string.Empty;

        /// <summary>JSON array of evidence entries.</summary>
        public string EvidenceJson { get; init; } = "[]";

        /// <summary>JSON array of documentation URL strings.</summary>
        public string ReferencesJson { get; init; } = "[]";

        /// <summary>Corrective T-SQL; empty for analysis-only findings.</summary>
        public string FixScript { get; init; } = string.Empty;

        /// <summary>Time the finding was first seen.</summary>
        public DateTime FirstSeenAt { get; init; }

        /// <summary>Time the finding was last seen.</summary>
        public DateTime LastSeenAt { get; init; }

        /// <summary>Time the finding was resolved; null while it is open.</summary>
        public DateTime? ResolvedAt { get; init; }
    }

    /// <summary>
    /// Defines the mapped shape of one row of the server-wide finding upsert: Dapper binds its
    /// properties to the insight.ServerFindings columns by matching property name to column name.
    /// </summary>
    private sealed partial record ServerFindingRow
    {
        /// <summary>Constructs the row from its 17 values, each taking the property of the same name.</summary>
        public ServerFindingRow(long FindingId, string Scope, int ScopeId, string ScopeName, string RuleId, string Subject, byte Severity, string Title, string Explanation, string Recommendation, string EvidenceJson, string ReferencesJson, DateTime FirstSeenAt, DateTime LastSeenAt, DateTime? ResolvedAt, bool ScopeRemoved, bool ScopePaused)
        {
            // Each parameter shadows the property of the same name, so the "this." prefix is
            // required. Without it, the parameter would be assigned to itself and the property
            // would keep its default.
            this.FindingId = FindingId;
            // Scope and ScopeName are stored exactly as passed. No trimming or column capping
            // happens here, so any length limit must be applied before construction.
            this.Scope = Scope;
            this.ScopeId = ScopeId;
            this.ScopeName = ScopeName;
            this.RuleId = RuleId;
            this.Subject = Subject;
            this.Severity = Severity;
            this.Title = Title;
            this.Explanation = Explanation;
            this.Recommendation = Recommendation;
            // EvidenceJson and ReferencesJson have no "[]" fallback here, unlike FindingRow.
            // Callers must pass the JSON text they want stored.
            this.EvidenceJson = EvidenceJson;
            this.ReferencesJson = ReferencesJson;
            // The timestamps keep whatever Kind the caller gave them, because nothing here
            // converts them to UTC. Mixing local and UTC values would store inconsistent times.
            this.FirstSeenAt = FirstSeenAt;
            this.LastSeenAt = LastSeenAt;
            // A null value marks the finding as still open, and a value marks the time it was
            // resolved. Keep it null until resolution.
            this.ResolvedAt = ResolvedAt;
            // ScopeRemoved and ScopePaused are independent flags, so a row can carry both, either
            // or neither.
            this.ScopeRemoved = ScopeRemoved;
            this.ScopePaused = ScopePaused;
        }

        /// <summary>
        /// Record equality compares this contract first, so two rows are equal only when both are
        /// exactly ServerFindingRow and every member matches. Because the record is sealed, the
        /// contract is always this type.
        /// </summary>
        private Type EqualityContract => typeof(ServerFindingRow);
        /// <summary>Identity of the finding.</summary>
        public long FindingId { get; init; }

        /// <summary>Scope kind of the finding.</summary>
        public string Scope { get; init; }

        /// <summary>Identity of the scope behind ScopeName.</summary>
        public int ScopeId { get; init; }

        /// <summary>Instance or database name of the scope.</summary>
        public string ScopeName { get; init; }

        /// <summary>Producing rule identifier.</summary>
        public string RuleId { get; init; }

        /// <summary>Matched subject.</summary>
        public string Subject { get; init; }

        /// <summary>Severity value.</summary>
        public byte Severity { get; init; }

        /// <summary>Finding title shown on the dashboard.</summary>
        public string Title { get; init; }

        /// <summary>Interpretation text explaining what the measured condition means.</summary>
        public string Explanation { get; init; }

        /// <summary>Remediation guidance.</summary>
        public string Recommendation { get; init; }

        /// <summary>JSON array of evidence entries.</summary>
        public string EvidenceJson { get; init; }

        /// <summary>JSON array of documentation URL strings.</summary>
        public string ReferencesJson { get; init; }

        /// <summary>Time the finding was first seen.</summary>
        public DateTime FirstSeenAt { get; init; }

        /// <summary>Time the finding was last seen.</summary>
        public DateTime LastSeenAt { get; init; }

        /// <summary>Time the finding was resolved; null while it is open.</summary>
        public DateTime? ResolvedAt { get; init; }

        /// <summary>True when the scope has been removed.</summary>
        public bool ScopeRemoved { get; init; }

        /// <summary>True when the scope is paused.</summary>
        public bool ScopePaused { get; init; }

        /// <inheritdoc />
        public override string ToString()
        {
            // This follows the record display form. A row with members prints as "ServerFindingRow
            // { FindingId = 7, Scope = ... }", and one with no printable members prints as
            // "ServerFindingRow { }".
            StringBuilder b = new();
            b.Append("ServerFindingRow");
            b.Append(" { ");
            // PrintMembers returns true only when it wrote at least one member. The extra space
            // then keeps the closing brace apart from the last value.
            if (PrintMembers(b))
            {
                b.Append(' ');
            }
            // The brace is closed whether or not members were printed, so the braces always pair.
            b.Append('}');
            return b.ToString();
        }
    }
}
