/*
 * Formatting helpers shared by the Query Store and plan rules. They turn microsecond figures into
 * ms or s text, shorten statement text and build a bracketed USE statement. They also supply the
 * common documentation reference.
 */
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Performance;

internal static class QueryStoreText
{
    /// <summary>
    /// PlanRegressionRule caps its ranked findings with this; it is separate from
    /// PlanRule.MaxFindingsPerRule.
    /// </summary>
    public const int MaxFindingsPerRule = 10;

    /// <summary>Microseconds as milliseconds: Query Store's native unit.</summary>
    public static string Ms(double microseconds) => Format.Number(microseconds / 1000, microseconds < 10_000 ? 1 : 0) + " ms";

    /// <summary>
    /// 90,500,000 µs becomes 90.5, then formatted with no decimals.
    /// </summary>
    public static string Seconds(double microseconds) => Format.Number(microseconds / 1_000_000, 0) + " s";

    /// <summary>
    /// A null or empty object name gives only the shortened text.
    /// </summary>
    public static string Describe(QueryPlanStats plan) =>
        string.IsNullOrEmpty(plan.ObjectName) ? Shorten(plan.QueryText) : plan.ObjectName + ": " + Shorten(plan.QueryText);

    /// <summary>
    /// Splitting with null separators splits on whitespace; null text becomes an empty string.
    /// </summary>
    public static string Shorten(string? text)
    {
        // Collapse every run of whitespace in the statement into a single space for the findings.
        var collapsed = string.Join(' ', (text ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // Cut at 300 characters with " …" appended.
        return collapsed.Length > 300 ? collapsed[..300] + " …" : collapsed;
    }

    /// <summary>
    /// Doubling "]" keeps a name like a]b one identifier: [a]]b].
    /// </summary>
    public static string Use(string database) => "USE [" + database.Replace("]", "]]", StringComparison.Ordinal) + "];";

    public static Reference Docs => Engine.Docs.Learn("Query Store usage scenarios", "relational-databases/performance/query-store-usage-scenarios");
}
