using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Performance;

/// <summary>
/// A rule over the analyzed execution plans of the statements in plan cache. Statements are checked
/// heaviest first (by total CPU), and at most <see cref="MaxFindingsPerRule"/> findings are reported.
/// </summary>
public abstract class PlanRule : Rule
{
    public const int MaxFindingsPerRule = 10;

    protected abstract Finding? Check(RuleContext context, AnalyzedStatement s);

    public override IReadOnlyCollection<Capability> RequiredCapabilities => [Capability.DynamicManagementViews];

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        IReadOnlyCollection<AnalyzedStatement> statements = context.Data.Get<PlanAnalysisSnapshot>().Statements;

        // The pipeline is lazy, so Take stops calling Check once ten findings exist. Because
        // statements are sorted by total CPU first, the kept findings are the ten heaviest
        // statements that fail the check, not the first ten in collection order.
        var findings = statements
            .OrderByDescending(static s => s.TotalWorkerTimeUs)
            .Select(s => Check(context, s))
            .OfType<Finding>()
            .Take(MaxFindingsPerRule)
            .ToArray();

        return Result(findings);
    }

    /// <summary>
    /// These are the shared evidence rows every plan rule starts with. The CPU row shows total
    /// seconds and the average in milliseconds, for example 90,000,000 µs total giving "90 s".
    /// </summary>
    protected static List<Evidence> Basics(AnalyzedStatement s) =>
    [
        new("Statement", QueryStoreText.Shorten(s.StatementText), true),
        new("Database", s.DatabaseName ?? "?", false),
        new("Udførelser", Format.Number(s.Executions), false),
        new("CPU i alt / gns.", Format.Number(s.TotalWorkerTimeUs / 1_000_000.0, 0) + " s / " + QueryStoreText.Ms(s.AverageWorkerTimeUs), false),
    ];

    /// <summary>
    /// The subject is keyed by query hash, so statements sharing a hash map to the same subject.
    /// </summary>
    protected static string Subject(AnalyzedStatement s) => "statement: " + s.QueryHash;
}
