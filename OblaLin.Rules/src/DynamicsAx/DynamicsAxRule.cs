using System.Globalization;
using OblaLin.Core.Configuration;
using OblaLin.Core.DynamicsAx;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.DynamicsAx;

/// <summary>Grundlag for de regler, der analyserer Dynamics AX-serviceforlængelsens tabeller.</summary>
/// <remarks>
/// <para>
/// <see cref="RequiredCapabilities"/> sætter <see cref="Capability.SelfManagedInfrastructure"/>; på en instans, der ikke
/// har databaser med tabellerne, giver <see cref="Measured{T}"/> "ikke relevant".
/// </para>
/// <para>
/// Hver findings <c>Explanation</c> beskriver årsag → effekt på brugerne → handling – på dansk.
/// </para>
/// </remarks>
public abstract class DynamicsAxRule : Rule
{
    /// <summary>Højst så mange findings af hvert slag pr. database.</summary>
    protected const int MaxFindingsPerDatabase = 25;

    /// <summary>
    /// Returned when the snapshot lists no AX databases at all, so the rule reports "not relevant"
    /// rather than "not measurable".
    /// </summary>
    protected const string NoAxDatabases =
        "Ikke relevant: ingen af de overvågede databaser på instansen er genkendt som Dynamics AX.";

    /// <inheritdoc />
    /// <remarks>
    /// <see cref="Capability.SelfManagedInfrastructure"/> slår reglerne fra på en administreret instans; en instans
    /// uden genkendte AX-databaser håndteres af <see cref="Measured{T}"/>.
    /// </remarks>
    public override IReadOnlyCollection<Capability> RequiredCapabilities =>
        [Capability.SelfManagedInfrastructure];

    /// <summary>Databaserne der kan måles – eller forklaringen på, hvorfor reglen ikke er relevant eller ikke kan måle.</summary>
    protected static (IReadOnlyList<T> Measured, RuleEvaluation? Result) Measured<T>(IReadOnlyList<T> databases,
        Func<T, string> name, Func<T, string?> notMeasurable)
    {
        // An empty list means no database was recognised as AX; this check must come before the
        // measurable filter, or an empty list would give an empty NotMeasurable text.
        if (databases.Count == 0)
        {
            return ([], RuleEvaluation.NotApplicable(NoAxDatabases));
        }

        // A database counts as measurable only when its notMeasurable reason is null; any reason
        // string excludes it.
        var measured = databases.Where(database => notMeasurable(database) is null).ToList();
        // If at least one database is measurable, the result is null and the rule evaluates them.
        // Only when all are unmeasurable do the reasons get joined, one "name: reason" per
        // database.
        return measured.Count > 0
            ? ((IReadOnlyList<T>)measured, null)
            : ([], RuleEvaluation.NotMeasurable(string.Join(" ",
                databases.Select(database => $"{name(database)}: {notMeasurable(database)}"))));
    }

    /// <summary>
    /// Null gives a dash, so evidence always has a value. Invariant culture keeps the format fixed,
    /// e.g. "2024-03-01 14:05 UTC".
    /// </summary>
    protected static string Time(DateTime? utc) => utc?.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture) ?? "–";

    /// <summary>
    /// From two hours up the text is hours with one decimal, e.g. 150 minutes gives "2,5 timer".
    /// Below that it is whole minutes.
    /// </summary>
    protected static string Duration(TimeSpan span) => span.TotalHours >= 2
        ? $"{Format.Number(span.TotalHours, 1)} timer"
        : $"{Format.Number(span.TotalMinutes)} minutter";

    /// <summary>
    /// Null seconds, such as a job with no history median, show as a dash.
    /// </summary>
    protected static string Seconds(double? seconds) => seconds is { } value ? Duration(TimeSpan.FromSeconds(value)) : "–";

    /// <summary>"om ca. 3 dage" eller "inden for et døgn".</summary>
    protected static string DaysText(double days) => days < 1
        ? "inden for et døgn"
        : $"om ca. {Format.Number(days)} dage";

    /// <summary>
    /// The verification note is appended only for unverified versions, so a verified version shows
    /// just its text.
    /// </summary>
    protected static Evidence Version(AxVersion version) => new(
        "AX-version",
        AxVersions.Text(version) + (AxVersions.IsVerified(version)
            ? string.Empty
            : $" – {AxVersions.VerificationText(version)}"));
}

/// <summary>Regler over batchfladen (<c>BATCH</c>/<c>BATCHJOB</c>/<c>BATCHHISTORY</c>).</summary>
public abstract class DynamicsAxBatchRule : DynamicsAxRule
{
    /// <summary>
    /// Runs once per measurable database. The yielded findings are then deduplicated and capped by
    /// Evaluate.
    /// </summary>
    protected abstract IEnumerable<Finding> Check(AxBatchDatabase database, AxThresholds thresholds,
        DateTimeOffset now);

    /// <inheritdoc />
    public override RuleEvaluation Evaluate(RuleContext context)
    {
        // context.Data.Get must not be reached on a null context.
        ArgumentNullException.ThrowIfNull(context);
        var snapshot = context.Data.Get<AxBatchSnapshot>();
        var (databases, notRelevant) = Measured(snapshot.Databases, database => database.Database,
            database => database.NotMeasurable);

        // Findings sharing a Subject keep only the most severe one. The per-database cap of
        // MaxFindingsPerDatabase applies after that deduplication.
        return notRelevant ?? Result(databases.SelectMany(database =>
            Check(database, snapshot.Thresholds, context.Now)
                .GroupBy(finding => finding.Subject, StringComparer.Ordinal)
                .Select(group => group.OrderByDescending(finding => finding.Severity).First())
                .Take(MaxFindingsPerDatabase)));
    }

    /// <summary>Hvor længe et <c>Afvikles</c>-job har kørt – <see langword="null"/> når det ikke kører lige nu.</summary>
    protected static TimeSpan? RunningFor(AxBatchJob job, DateTimeOffset now) =>
        job.Status == AxBatchStatus.Executing && job.Running(now) is { } running && running >= TimeSpan.Zero
            ? running
            : null;

    /// <summary>Om et kørende job allerede er så langt over sin historik, at det er "Hængt"-reglens ansvar.</summary>
    protected static bool IsStuck(AxBatchJob job, TimeSpan running, AxThresholds thresholds) =>
        running >= TimeSpan.FromHours(thresholds.BatchStuckHours)
        && !(job.HistoryRuns >= thresholds.BatchHistoryMinimumRuns
             && job.P90Seconds is { } p90
             && running.TotalSeconds <= p90 * thresholds.BatchLongRunningFactor);

    /// <summary>Et fund om et batchjob med database, job, firma, status og AX-version som dokumentation.</summary>
    protected Finding JobFinding(AxBatchDatabase database, AxBatchJob job, Severity severity, string title,
        string explanation, string recommendation, IEnumerable<Evidence> evidence) => CreateFinding(severity, title,
        explanation, recommendation, [
            new Evidence("Database", database.Database), new Evidence("Batchjob", job.Caption),
            new Evidence("Firma", job.Company ?? "–"),
            new Evidence("Status i AX", StatusText(job.Status) + $" (STATUS = {job.StatusCode.ToString(CultureInfo.InvariantCulture)})"),
            .. evidence,
            Version(database.Version)
        ], DynamicsAxFindings.Subject(database.Database, "batch: " + job.Key));

    /// <summary>
    /// Unrecognised status values fall back to "Ukendt", so the evidence text always has a value.
    /// </summary>
    public static string StatusText(AxBatchStatus status) => status switch
    {
        AxBatchStatus.Hold => "Tilbageholdt",
        AxBatchStatus.Waiting => "Venter",
        AxBatchStatus.Executing => "Udfører",
        AxBatchStatus.Error => "Fejl",
        AxBatchStatus.Finished => "Afsluttet",
        AxBatchStatus.Ready => "Klar",
        AxBatchStatus.NotRun => "Ikke kørt",
        AxBatchStatus.Cancelling => "Annullerer",
        AxBatchStatus.Canceled => "Annulleret",
        _ => "Ukendt"
    };
}
