using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Configuration;

/// <summary>
/// Indstillinger, der er sat med sp_configure, men ikke aktiveret endnu. En statisk indstilling træder
/// først i kraft ved næste genstart, en dynamisk kræver RECONFIGURE. Begge dele sker undertiden uden at
/// nogen tænker over det.
/// </summary>
public sealed class PendingConfigurationRule : Rule
{
    /// <summary>
    /// This option is left out of the pending comparison. Any option listed here is never reported
    /// as pending.
    /// </summary>
    private static readonly HashSet<string> Ignored = new(StringComparer.OrdinalIgnoreCase) { "min server memory (MB)" };

    public override string Id => "SQLI-CFG-011";

    public override string Title => "Konfigurationsændringer venter på RECONFIGURE eller genstart";

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Compares each option's configured value with its running value. The names come from the
        // snapshot as they are, and Ignored is matched without regard to case.
        var pending = context.Data.Get<ConfigurationSnapshot>().Options
            .Where(o => o.Value != o.ValueInUse && !Ignored.Contains(o.Name))
            .ToList();

        if (pending.Count == 0)
        {
            return RuleEvaluation.Passed();
        }

        return RuleEvaluation.Found(
            CreateFinding(
                Severity.Low,
                Title,
                "Disse indstillinger er ændret med sp_configure, men den kørende værdi er en anden. "
                + "Ændringen træder i kraft ved næste RECONFIGURE eller genstart, måske uventet, fx når "
                + "nogen ændrer en helt anden indstilling.",
                "Afgør for hver indstilling, om ændringen er ønsket. Kør RECONFIGURE (eller genstart for "
                + "statiske indstillinger), eller sæt værdien tilbage.",
                pending.Select(o => new Evidence(o.Name, $"konfigureret {o.Value}, i brug {o.ValueInUse}")),
                references: [Docs.Learn("Server configuration options", "database-engine/configure-windows/server-configuration-options-sql-server")]));
    }
}
