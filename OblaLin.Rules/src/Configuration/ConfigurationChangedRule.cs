/*
 * Turns recent changes in the instance configuration snapshot into Low findings. Only areas that
 * ConfigurationFingerprint.IsNotable accepts are kept. The title is chosen from the area and from
 * which of the old and new values is null. Values for service accounts are marked sensitive in the
 * evidence.
 */
using System.Globalization;
using OblaLin.Core.Data;
using OblaLin.Core.Findings;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Configuration;

/// <summary>
/// Rapporterer de seneste ændringer af instansens konfiguration (serverindstillinger,
/// trace flags og tjenestekonti), som fingeraftrykket regner for væsentlige.
/// </summary>
public sealed class ConfigurationChangedRule : Rule
{
    public override string Id => "SQLI-CFG-013";
    public override string Title => "Konfiguration ændret";

    public override RuleEvaluation Evaluate(RuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        return Result(context.Data.Get<InstanceConfigurationSnapshot>().RecentChanges
            .Where(c => ConfigurationFingerprint.IsNotable(c.Area))
            .Select(c =>
            {
                // For service accounts, this flag keeps the values out of the title and marks the
                // from and to evidence as Sensitive.
                var account = c.Area == "Tjenestekonto";
                var what = c.Area == "Trace flag" ? $"Trace flag {c.Name}" : c.Name;

                // The arms are tried in order. A trace flag with no old value reads as switched
                // on, even when both values are null. A trace flag with no new value reads as
                // switched off. A service account only says it changed. Everything else, including
                // a trace flag with both values set, shows from and to with a dash for a null.
                var change = (c.OldValue, c.NewValue) switch
                {
                    (null, _) when c.Area == "Trace flag" => $"{what} er slået til",
                    (_, null) when c.Area == "Trace flag" => $"{what} er slået fra",
                    (_, _) when account => $"Tjenestekontoen for {what} er ændret",
                    _ => $"{what} er ændret fra {c.OldValue ?? "–"} til {c.NewValue ?? "–"}"
                };

                // The subject includes the detection time to the minute, so two changes to the
                // same setting detected at different times give separate subjects.
                return CreateFinding(
                    Severity.Low,
                    change,
                    "En indstilling på instansen er ændret. Det er ikke nødvendigvis et problem, " +
                    "men ændringer af serverindstillinger, trace flags og tjenestekonti bør være " +
                    "planlagte og kendte, fordi de påvirker hele instansen.",
                    "Bekræft, at ændringen var planlagt, og at den er dokumenteret. Hele historikken " +
                    "står under Konfiguration på instansens side.",
                    [
                        new Evidence("Område", c.Area),
                        new Evidence("Indstilling", c.Name),
                        new Evidence("Fra", c.OldValue ?? "–", Sensitive: account),
                        new Evidence("Til", c.NewValue ?? "–", Sensitive: account),
                        new Evidence("Opdaget", c.DetectedAt.UtcDateTime.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture))
                    ],
                    subject: $"config: {c.Area}/{c.Name}/{c.DetectedAt.UtcDateTime:yyyyMMddHHmm}");
            }));
    }
}
