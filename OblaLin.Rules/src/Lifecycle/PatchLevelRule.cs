/*
 * Decides whether a SQL Server instance runs an older build than the newest one the current rule
 * pack lists for its release, and reports a finding when it does. Each evaluation reads the pack
 * anew from the shared RuleKnowledge, so a pack swapped in at runtime applies from the next call.
 * The build comparison alone decides pass or finding. The support lifecycle sets severity and
 * advice text, and catalog age only adds a staleness note to the evidence.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using OblaLin.Core.Collection;
using OblaLin.Core.Findings;
using OblaLin.Core.Instances;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Lifecycle;

/// <summary>
/// SQLI-VER-002 — instansen kører en ældre build end den seneste build udgivet for dens udgivelse.
/// </summary>
public sealed class PatchLevelRule : Rule
{
    /// <summary>
    /// Ældst katalog man anser for dagsaktuelt. Er kataloget ældre, markeres det som forældet i evidensen.
    /// </summary>
    public static readonly TimeSpan CatalogMaxAge = TimeSpan.FromDays(120);

    /// <summary>
    /// Holds the shared knowledge object rather than a pack, so a later Replace on it is seen by
    /// this rule without rebuilding it.
    /// </summary>
    private RuleKnowledge _knowledge;

    public PatchLevelRule(RuleKnowledge knowledge)
    {
        _knowledge = knowledge;
    }

    /// <summary>
    /// Wraps the given catalogs in a pack with source "test" whose version comes from the catalog
    /// date; AsOf 2024-03-05 gives version 2024.3.5.
    /// </summary>
    public PatchLevelRule(BuildCatalog catalog, SupportLifecycleCatalog lifecycle)
        : this(new RuleKnowledge(new RulePack(
            RulePack.VersionOf(catalog.AsOf), "test", catalog, lifecycle)))
    {
    }

    public override string Id => "SQLI-VER-002";

    public override string Title => "Instansen mangler opdateringer";

    /// <summary>
    /// Empty because the rule uses only the instance's release and version, not any collected data.
    /// </summary>
    public override IReadOnlyCollection<Capability> RequiredCapabilities => [];

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var instance = context.Instance;
        // Read once per call so every value below comes from the same pack even if it is replaced
        // meanwhile.
        var pack = _knowledge.Current;
        var catalog = pack.Builds;
        // A release missing from the catalog raises DataUnavailableException instead of passing
        // silently.
        var latest = catalog.Latest(instance.Release)
            ?? throw new DataUnavailableException(
                $"Regelpakken kender ikke seneste build for {instance.Release.DisplayName()}. Opdater OblaLin Pro.");

        // Equal or newer passes, so an instance ahead of a stale catalog is never flagged.
        if (instance.Version >= latest.Build)
            return RuleEvaluation.Passed();

        var today = DateOnly.FromDateTime(context.Now.UtcDateTime);
        // When the release has no lifecycle entry, extendedEnd is null, inSupport is false,
        // and the finding is only a Suggestion.
        var extendedEnd = pack.Lifecycle.Find(instance.Release)?.ExtendedEnd;
        // The end date is inclusive: on the extended end day itself the instance still counts as
        // supported and gets Medium.
        var inSupport = extendedEnd is not null && today <= extendedEnd;
        // Whole-day gap; AsOf 2024-01-01 and today 2024-05-15 give 135 days, above the 120-day
        // limit, so the catalog evidence is marked stale.
        var catalogAge = today.ToDateTime(TimeOnly.MinValue) - catalog.AsOf.ToDateTime(TimeOnly.MinValue);

        // The update level is shown only inside the product-level parentheses, so it is dropped
        // when the product level is null.
        var installed = $"{instance.Version}"
            + (instance.ProductLevel is null ? string.Empty : $" ({instance.ProductLevel}" + (instance.ProductUpdateLevel is null ? string.Empty : $" {instance.ProductUpdateLevel}") + ")");

        var evidence = new List<Evidence>
        {
            new("Installeret build", installed),
            new("Seneste kendte build", $"{latest.Build} ({latest.Name}, {latest.Kb}, {latest.Released.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)})"),
            new("Katalog pr.", $"{catalog.AsOf.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)} (regelpakke {pack.Version})"
                + (catalogAge > CatalogMaxAge ? " (forældet: opdater regelpakken eller OblaLin Pro for at se nyere opdateringer)" : string.Empty)),
        };

        // The Always On ordering advice is appended to both the supported and unsupported
        // recommendation.
        var finding = CreateFinding(
            inSupport ? Severity.Medium : Severity.Low,
            $"{instance.Release.DisplayName()} kører {instance.Version}; seneste er {latest.Name} ({latest.Build})",
            inSupport
                ? "Instansen mangler opdateringer, som Microsoft har udgivet. Cumulative updates indeholder rettelser af fejl, performanceproblemer og sikkerhedshuller"
                    + (latest.Security ? ", og den seneste er en sikkerhedsopdatering." : ".")
                    + " Microsoft anbefaler at installere CU'er proaktivt."
                : "Versionen er uden for Microsofts support, men instansen mangler også den seneste service pack, som i det mindste retter de kendte fejl fra versionens levetid.",
            (inSupport
                ? $"Installér {latest.Name} ({latest.Kb}). Test først i et testmiljø, og tag en fuld backup inden. "
                  + "Står instansen på GDR-sporet (kun sikkerhedsopdateringer), kan den flyttes til CU-sporet ved at installere seneste CU."
                : $"Installér {latest.Name} ({latest.Kb}) som et første skridt, og planlæg opgradering til en supporteret version (se SQLI-VER-001).")
            + " Ved Always On: opdatér sekundære replikaer først, lav failover, og opdatér derefter den tidligere primære.",
            evidence,
            references:
            [
                new Reference("Seneste opdateringer til SQL Server",
                    new Uri("https://learn.microsoft.com/troubleshoot/sql/releases/download-and-install-latest-updates")),
            ]);

        return RuleEvaluation.Found(finding);
    }
}
