using System.Globalization;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Lifecycle;

/// <summary>SQL Server-versionens supportstatus mod Microsofts datoer (<c>support-lifecycle.json</c>).</summary>
public sealed class SupportLifecycleRule : IRule
{
    public const string RuleId = "SQLI-VER-001";

    /// <summary>Extended support der udløber inden for dette vindue nævnes i påmindelsen.</summary>
    public static readonly TimeSpan ExtendedEndWarningWindow = TimeSpan.FromDays(365);

    private static readonly Reference LifecycleReference = new(
        "Microsoft Lifecycle: SQL Server",
        new Uri("https://learn.microsoft.com/lifecycle/products/?terms=SQL%20Server"));

    private RuleKnowledge _knowledge;

    public SupportLifecycleRule(RuleKnowledge knowledge)
    {
        _knowledge = knowledge;
    }

    /// <summary>Convenience til tests.</summary>
    public SupportLifecycleRule(SupportLifecycleCatalog catalog)
        : this(new RuleKnowledge(
            new RulePack(new Version(0, 0), "test", BuildCatalog.LoadEmbedded(), catalog, null))) { }

    public string Id => RuleId;
    public string Title => "SQL Server-versionens supportstatus";

    public IReadOnlyCollection<Core.Instances.Capability> RequiredCapabilities => [];

    public RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        SqlServerRelease release = context.Instance.Release;
        // An unknown release gives a not-measurable result instead of an exception, unlike a
        // missing catalog entry in PatchLevelRule.
        if (release == SqlServerRelease.Unknown)
        {
            return RuleEvaluation.NotMeasurable(
                $"Versionen {context.Instance.Version} er ukendt for regelpakken. Opdater OblaLin Pro.");
        }

        SupportLifecycle? lifecycle = _knowledge.Current.Lifecycle.Find(release);
        // Both dates are needed. A missing entry, or either date missing, gives a not-measurable
        // result rather than a pass.
        if (lifecycle?.MainstreamEnd is not { } mainstreamEnd || lifecycle.ExtendedEnd is not { } extendedEnd)
        {
            return RuleEvaluation.NotMeasurable(
                $"Supportdatoer for {release.DisplayName()} findes endnu ikke i regelpakken.");
        }

        DateOnly today = DateOnly.FromDateTime(context.Now.UtcDateTime);
        string name = release.DisplayName();
        List<Evidence> evidence =
        [
            new Evidence("Version", $"{name} ({context.Instance.Version}, {context.Instance.ProductLevel ?? "ukendt niveau"})"),
            new Evidence("Mainstream support slutter", Format(mainstreamEnd)),
            new Evidence("Extended support slutter", Format(extendedEnd)),
        ];

        // This is checked before mainstream, because a day past the extended end is normally past
        // the mainstream end too, and that case must be Critical. The end date itself still counts
        // as supported, since the test is strict.
        if (today > extendedEnd)
        {
            return RuleEvaluation.Found(new Finding
            {
                RuleId = Id,
                Severity = Severity.Critical,
                Title = $"{name} er uden support fra Microsoft",
                Explanation =
                    $"Extended support for {name} sluttede {Format(extendedEnd)}. Instansen får ingen sikkerhedsopdateringer, " +
                    $"og kendte sårbarheder bliver ikke lukket. Microsoft yder heller ikke support ved nedbrud.",
                Recommendation =
                    "Planlæg en opgradering til en supporteret version. Kør Data Migration Assistant for at finde " +
                    "kompatibilitetsproblemer, og behold databasernes compatibility level ved første opgradering, så " +
                    "query-planerne ikke ændrer sig samtidig.",
                Evidence = evidence,
                References = new[] { LifecycleReference },
            });
        }

        if (today > mainstreamEnd)
        {
            // The result is Medium when extended support ends within 365 days, inclusive, and Info
            // otherwise. An end 364 or 365 days away gives Medium, and 366 gives Info.
            bool soon = extendedEnd.ToDateTime(TimeOnly.MinValue) - today.ToDateTime(TimeOnly.MinValue) <= ExtendedEndWarningWindow;
            return RuleEvaluation.Found(new Finding
            {
                RuleId = Id,
                Severity = soon ? Severity.Medium : Severity.Info,
                Title = soon
                    ? $"{name} mister al support {Format(extendedEnd)}"
                    : $"{name} er i extended support",
                Explanation =
                    $"Mainstream support for {name} sluttede {Format(mainstreamEnd)}. Der kommer kun sikkerhedsopdateringer, " +
                    $"ingen fejlrettelser eller nye CU'er. Fra {Format(extendedEnd)} kommer der slet ingen opdateringer.",
                Recommendation = "Planlæg opgradering til en version i mainstream support, før extended support udløber.",
                Evidence = evidence,
                References = new[] { LifecycleReference },
            });
        }

        // Up to and including the mainstream end date, the rule passes with no finding.
        return RuleEvaluation.Passed();
    }

    /// <summary>
    /// Invariant culture keeps the dates in the same form whatever the server's culture is.
    /// </summary>
    private static string Format(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
