/*
 * Holds two rules that are evaluated per synthetic check. The slow rule takes the configured
 * number of entries from the front of the check's recent runs. It reports only when all of them
 * succeeded yet exceeded the check's warning time. The certificate rule reads the expiry from the
 * first recent run that saw a certificate. It grades how close that expiry is to context.Now
 * against the warning and critical day settings. Both rules return not applicable when the check
 * has no limit or is not HTTPS, and not measurable when there is nothing to read yet.
 */
using System.Globalization;
using OblaLin.Core.Findings;
using OblaLin.Core.SyntheticChecks;
using OblaLin.Rules.Engine;

namespace OblaLin.Rules.Servers;

/// <summary>
/// En synthetic check svarer langsomt. Reglen bygges på de seneste svartider, så tilfældige
/// udsving under et enkelt kald ikke giver fund. Først når grænsen overskrides flere gange i træk,
/// er det et mønster.
/// </summary>
public sealed class SyntheticCheckSlowRule : ScopedRule<SyntheticCheckRuleContext>
{
    public override string Id => "SQLI-SYN-002";
    public override string Title => "Et syntetisk tjek svarer langsomt";

    public override RuleEvaluation Evaluate(SyntheticCheckRuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Checks without WarnMilliseconds are skipped entirely rather than passed.
        if (context.Check.WarnMilliseconds is not { } limit)
            return RuleEvaluation.NotApplicable("Der er ikke sat en grænse for svartid på tjekket.");

        // A setting of 0 or less still requires one run.
        var required = Math.Max(1, context.Settings.SlowRunsBeforeFinding);
        var recent = context.Recent.Take(required).ToList();
        // Any failed run, or any run at or under the limit, makes the rule pass. Example with 3
        // runs and a limit of 2000 ms: 2500, 2100 and 3000 give a finding, but 2500, 2000 and 3000
        // pass.
        if (recent.Count < required || recent.Any(r => !r.Success || r.DurationMs <= limit))
        {
            // Fewer runs than required count as passed, unless there are no runs at all.
            return recent.Count == 0
                ? RuleEvaluation.NotMeasurable("Tjekket har ikke kørt endnu.")
                : RuleEvaluation.Passed();
        }

        // The title shows the min–max range with Danish digit grouping, while the evidence lists
        // the raw numbers in invariant format.
        return RuleEvaluation.Found(CreateFinding(Severity.Medium,
            $"{context.Check.Name} svarer langsomt ({recent.Min(r => r.DurationMs).ToString("N0", CultureInfo.GetCultureInfo("da-DK"))}–{recent.Max(r => r.DurationMs).ToString("N0", CultureInfo.GetCultureInfo("da-DK"))} ms)",
            "Tjekket lykkes, men svaret har de seneste gange taget længere end grænsen. Brugerne oplever det som en langsom applikation, længe før den holder op med at svare.",
            "Se belastningen på serveren (CPU, hukommelse, disk) og på databasen bag i samme tidsrum, fx med Analyse af tidsrum.",
            [
                new Evidence("Svartider", string.Join(", ", recent.Select(r => r.DurationMs.ToString(CultureInfo.InvariantCulture) + " ms"))),
                new Evidence("Grænse", limit.ToString(CultureInfo.InvariantCulture) + " ms"),
                new Evidence("Mål", context.Check.Target)
            ],
            "slow"));
    }
}

/// <summary>
/// Certifikatet på et HTTPS-tjek udløber snart. Når det sker, afviser browsere og integrationer
/// forbindelsen (eller viser en advarsel), og siden er i praksis nede — selv om applikationen
/// selv svarer. Tiden regnes i forhold til kontekstens Now i stedet for
/// <c>DateTimeOffset.UtcNow</c>, så reglen er deterministisk at teste.
/// </summary>
public sealed class CertificateExpiryRule : ScopedRule<SyntheticCheckRuleContext>
{
    public override string Id => "SQLI-SYN-003";
    public override string Title => "TLS-certifikatet udløber snart";

    public override RuleEvaluation Evaluate(SyntheticCheckRuleContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Kind is compared case-sensitively with "Http", and the check must also be HTTPS.
        if (context.Check.Kind != "Http" || !context.Check.Https)
            return RuleEvaluation.NotApplicable("Kun for HTTPS-tjek.");

        // Runs without an expiry, such as ones that never connected, are skipped, so an older
        // reading can still be used.
        var latest = context.Recent.FirstOrDefault(r => r.CertificateExpiresAt is not null);
        if (latest?.CertificateExpiresAt is not { } expires)
            return RuleEvaluation.NotMeasurable("Certifikatet er ikke set endnu (tjekket har ikke fået forbindelse).");

        // This is a number of fractional days, which becomes negative once the certificate has
        // expired.
        var daysLeft = (expires - context.Now).TotalDays;
        // Exactly the warning day count gives a finding. With 30 warning days, 30.5 days left
        // passes and 30.0 does not.
        if (daysLeft > context.Settings.CertificateWarningDays)
            return RuleEvaluation.Passed();

        // Example with 7 critical days: -0.5 days left is Critical, 5.2 is High and 12 is Medium.
        var severity = daysLeft <= 0
            ? Severity.Critical
            : daysLeft <= context.Settings.CertificateCriticalDays
                ? Severity.High
                : Severity.Medium;

        // Less than one day left gets its own wording, and from 1 to under 2 days reads "1 dag".
        // Otherwise the days are floored, so 3.9 reads "3 dage".
        var when = daysLeft <= 0
            ? $"Certifikatet for {context.Check.Name} er udløbet"
            : daysLeft < 1
                ? $"Certifikatet for {context.Check.Name} udløber inden for et døgn"
                : daysLeft < 2
                    ? $"Certifikatet for {context.Check.Name} udløber om 1 dag"
                    : $"Certifikatet for {context.Check.Name} udløber om {Math.Floor(daysLeft).ToString(CultureInfo.InvariantCulture)} dage";

        return RuleEvaluation.Found(CreateFinding(severity, when,
            "Når certifikatet udløber, afviser browsere og integrationer forbindelsen (eller viser en sikkerhedsadvarsel), og siden er i praksis nede.",
            "Forny certifikatet og bind det nye i webserveren (IIS: Bindinger på webstedet). Tjek også, om andre servere bruger samme certifikat.",
            [
                new Evidence("Udløber", SyntheticCheckRules.Time(expires)),
                new Evidence("Certifikat", latest.CertificateSubject ?? "–"),
                new Evidence("Adresse", context.Check.Target)
            ],
            "certificate"));
    }
}
